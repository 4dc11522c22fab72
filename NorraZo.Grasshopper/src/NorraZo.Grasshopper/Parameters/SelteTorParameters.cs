/*
 * Wraps SelteTor domain values in Grasshopper goo types and defines the wire parameters that carry
 * them. SelteTorGoo<T> saves and restores its value through RobotValueArchive under a
 * SelteTorValue chunk. It converts incoming data through GrasshopperValueConversion and gives
 * subclasses CopyValue for duplication. ProgramGoo and RobotGoo override saving: they write no
 * chunk, report a remark, and ignore any stored chunk on reading. SelteTorParam<TGoo> builds
 * persistent parameters whose prompts are cancelled and whose prompt menu entries are removed.
 * Param_Program and Param_Robot derive from GH_Param instead, so they keep no persistent data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using NorraZo.Plugin;
using NorraZo.Core.Commands;
using NorraZo.Core.Programs;
using NorraZo.Core.Tools;
using NorraZo.Execution.Export.UrScript;
using NorraZo.Execution.Remote;
using NorraZo.Grasshopper.Serialization;
using NorraZo.RhinoIntegration;

namespace NorraZo.Grasshopper.Parameters;

/// <summary>Common Grasshopper goo wrapper for SelteTor values.</summary>
public abstract class SelteTorGoo<T> : GH_Goo<T>
    where T : class
{
    protected SelteTorGoo() { }
    protected SelteTorGoo(T value) : base(value) { }

    /// <summary>
    /// Writes Value into a child chunk named SelteTorValue. Any exception from the archive becomes
    /// a warning on the writer and a false result instead of propagating.
    /// </summary>
    public override bool Write(GH_IWriter writer)
    {
        try
        {
            RobotValueArchive.Write(writer.CreateChunk("SelteTorValue"), Value);
            return true;
        }
        catch (Exception exception)
        {
            writer.AddMessage($"Cannot save {TypeName}: {exception.Message}", GH_Message_Type.warning);
            return false;
        }
    }

    /// <summary>
    /// Value is cleared first, so a missing chunk or a failed read leaves the goo empty and IsValid
    /// false. A missing chunk still counts as success.
    /// </summary>
    public override bool Read(GH_IReader reader)
    {
        Value = null;
        if (!reader.ChunkExists("SelteTorValue")) return true;
        try
        {
            // The chunk name must match the one used in Write. The null-forgiving operator relies
            // on ChunkExists having just confirmed the chunk.
            Value = RobotValueArchive.Read<T>(reader.FindChunk("SelteTorValue")!);
            return true;
        }
        catch (Exception exception)
        {
            reader.AddMessage($"Cannot restore {TypeName}: {exception.Message}", GH_Message_Type.warning);
            return false;
        }
    }

    /// <summary>
    /// The Duplicate overrides of most subclasses use this, so their duplicate goes through
    /// RobotValueArchive.Copy instead of receiving Value directly.
    /// </summary>
    protected T? CopyValue() => RobotValueArchive.Copy(Value);
    /// <summary>
    /// A null Value is how empty goo and failed reads show up to Grasshopper.
    /// </summary>
    public override bool IsValid => Value != null;
    public override string ToString() => Value?.ToString() ?? $"Null {TypeName}";

    /// <summary>
    /// All conversion rules live in GrasshopperValueConversion.TryGet. When it fails, Value is left
    /// unchanged and false is returned.
    /// </summary>
    public override bool CastFrom(object? source)
    {
        if (!GrasshopperValueConversion.TryGet<T>(source, out var converted)) return false;
        Value = converted;
        return true;
    }

    /// <summary>
    /// Script components receive the raw domain object. The null-forgiving operator only affects
    /// compile-time checks, so a null Value is still handed over as null.
    /// </summary>
    public override object ScriptVariable() => Value!;
}

public sealed class CommandGoo : SelteTorGoo<Command>
{
    public CommandGoo() { }
    public CommandGoo(Command value) : base(value) { }
    /// <summary>
    /// Duplicates through CopyValue. ProgramGoo and RobotGoo differ: they hand the same instance to
    /// the new goo.
    /// </summary>
    public override IGH_Goo Duplicate() => new CommandGoo(CopyValue()!);
    public override string TypeName => "Robot Command";
    public override string TypeDescription => "A SelteTor command.";
}

public sealed class MotionCommandGoo : SelteTorGoo<MotionCommand>
{
    public MotionCommandGoo() { }
    public MotionCommandGoo(MotionCommand value) : base(value) { }
    public override IGH_Goo Duplicate() => new MotionCommandGoo(CopyValue()!);
    public override string TypeName => "Robot Motion Command";
    public override string TypeDescription => "A SelteTor motion command.";
}

public sealed class ProgramGoo : SelteTorGoo<BakedRobotProgram>
{
    public ProgramGoo() { }
    public ProgramGoo(BakedRobotProgram value) : base(value) { }
    /// <summary>
    /// Passes the same BakedRobotProgram instance rather than calling CopyValue, so both goo
    /// objects refer to one program.
    /// </summary>
    public override IGH_Goo Duplicate() => new ProgramGoo(Value!);
    // A baked program is a runtime object and is not saved with the document.
    public override bool Write(GH_IWriter writer)
    {
        // An empty goo has nothing to drop, so it reports success without a message.
        if (Value == null) return true;
        writer.AddMessage("Programs cannot be saved. Reconnect Create Program after reopening the document.", GH_Message_Type.remark);
        // Returning false after the remark reports the write as unsuccessful, and no SelteTorValue
        // chunk is created.
        return false;
    }
    public override bool Read(GH_IReader reader)
    {
        Value = null;
        // A stored SelteTorValue chunk is never read. The value stays null, and a remark asks the
        // user to reconnect Create Program.
        if (!reader.ChunkExists("SelteTorValue")) return true;
        reader.AddMessage("Saved programs are no longer supported. Reconnect Create Program.", GH_Message_Type.remark);
        return false;
    }
    public override string TypeName => "Robot Program";
    public override string TypeDescription => "A baked SelteTor program.";
}

public sealed class ProgramUploadOptionsGoo : SelteTorGoo<RobotProgramUploadOptions>
{
    public ProgramUploadOptionsGoo() { }
    public ProgramUploadOptionsGoo(RobotProgramUploadOptions value) : base(value) { }
    public override IGH_Goo Duplicate() => new ProgramUploadOptionsGoo(CopyValue()!);
    public override string TypeName => "Program Upload Options";
    public override string TypeDescription => "Optional behavior added when a robot program is uploaded.";
}

public sealed class RobotGoo : SelteTorGoo<RobotDefinition>
{
    public RobotGoo() { }
    public RobotGoo(RobotDefinition value) : base(value) { }
    /// <summary>
    /// Like ProgramGoo, passes the same RobotDefinition instance instead of copying through
    /// CopyValue.
    /// </summary>
    public override IGH_Goo Duplicate() => new RobotGoo(Value!);
    // Robot definitions are runtime objects and are not saved with the document.
    // Recompute Select Robot after opening a document.
    public override bool Write(GH_IWriter writer)
    {
        if (Value == null) return true;
        writer.AddMessage("Robot definitions cannot be saved. Reconnect Select Robot after reopening the document.", GH_Message_Type.remark);
        return false;
    }
    public override bool Read(GH_IReader reader)
    {
        Value = null;
        // Any stored chunk is ignored, leaving Value null; only a remark is reported.
        if (!reader.ChunkExists("SelteTorValue")) return true;
        reader.AddMessage("Saved robot definitions are no longer supported. Reconnect Select Robot.", GH_Message_Type.remark);
        return false;
    }
    public override string TypeName => "Robot";
    public override string TypeDescription => "A SelteTor definition.";
}

public sealed class SpeedGoo : SelteTorGoo<Speed>
{
    public SpeedGoo() { }
    public SpeedGoo(Speed value) : base(value) { }
    public override IGH_Goo Duplicate() => new SpeedGoo(CopyValue()!);
    public override string TypeName => "Robot Speed";
    public override string TypeDescription => "A SelteTor speed definition.";
}

public sealed class ToolGoo : SelteTorGoo<ToolDefinition>
{
    public ToolGoo() { }
    public ToolGoo(ToolDefinition value) : base(value) { }
    public override IGH_Goo Duplicate() => new ToolGoo(CopyValue()!);
    public override string TypeName => "Robot Tool";
    public override string TypeDescription => "A SelteTor tool definition.";
}

public sealed class IoStateGoo : SelteTorGoo<RobotIoState>
{
    public IoStateGoo() { }
    public IoStateGoo(RobotIoState value) : base(value) { }
    public override IGH_Goo Duplicate() => new IoStateGoo(CopyValue()!);
    public override string TypeName => "Robot IO State";
    public override string TypeDescription => "Current SelteTor input and output state.";
}

/// <summary>
/// Common wire-only parameter behavior. Values cannot be set by prompting.
/// </summary>
public abstract class SelteTorParam<TGoo> : GH_PersistentParam<TGoo>
    where TGoo : class, IGH_Goo, new()
{
    /// <summary>
    /// Derived parameters supply only the name, nickname and description. The category and
    /// subcategory are fixed here for all of them.
    /// </summary>
    protected SelteTorParam(string name, string nickname, string description)
        : base(name, nickname, description, "SelteTor", "    Params") { }

    /// <summary>
    /// The new() constraint on TGoo guarantees this parameterless construction is possible for
    /// every concrete goo type.
    /// </summary>
    protected override TGoo InstantiateT() => new();

    /// <summary>
    /// Cancelling both the singular and plural prompts means Set One and Set Multiple never change
    /// the persistent data, so values arrive only through wires or saved persistent data.
    /// </summary>
    protected override GH_GetterResult Prompt_Singular(ref TGoo value)
    {
        return GH_GetterResult.cancel;
    }

    protected override GH_GetterResult Prompt_Plural(ref System.Collections.Generic.List<TGoo> values)
    {
        return GH_GetterResult.cancel;
    }

    /// <summary>
    /// Left empty so the context menu shows no prompt entries, matching the cancelled prompts
    /// above.
    /// </summary>
    protected override void Menu_AppendPromptOne(ToolStripDropDown menu)
    {
    }

    protected override void Menu_AppendPromptMore(ToolStripDropDown menu)
    {
    }
    /// <summary>
    /// Each concrete parameter supplies an image file name and a short fallback label, both passed
    /// to PlaceholderIconFactory.CreateComponentIcon.
    /// </summary>
    protected abstract string IconFileName { get; }
    protected abstract string IconFallbackLabel { get; }
    protected override System.Drawing.Bitmap Icon => PlaceholderIconFactory.CreateComponentIcon(IconFileName, IconFallbackLabel);
    public override GH_Exposure Exposure => GH_Exposure.primary;
}
public sealed class Param_Command : SelteTorParam<CommandGoo>
{
    public Param_Command() : base("Command", "Command", "Relays SelteTor commands.") { }
    protected override string IconFileName => "Command Param_24x24.png";
    protected override string IconFallbackLabel => "Cmd";
    /// <summary>
    /// Parameter GUIDs identify these types in saved documents and must stay unique and unchanged.
    /// </summary>
    public override Guid ComponentGuid => new("9EB7EE1B-48DE-46E0-98B5-D1B5C432302C");
}

public sealed class Param_MotionCommand : SelteTorParam<MotionCommandGoo>
{
    public Param_MotionCommand() : base("Motion Command", "Motion", "Relays SelteTor motion commands.") { }
    protected override string IconFileName => "Motion Command Param_24x24.png";
    protected override string IconFallbackLabel => "Mot";
    public override Guid ComponentGuid => new("3028D56D-C295-4A2C-A0D9-0A5BBBF74D29");
}

/// <summary>
/// Derives from GH_Param rather than SelteTorParam, so it holds no persistent data and only relays
/// wired values. This matches ProgramGoo refusing to be saved.
/// </summary>
public sealed class Param_Program : GH_Param<ProgramGoo>
{
    public Param_Program()
        : base("Program", "Program", "Relays runtime baked SelteTor programs. Recreate values with Create Program.",
            "SelteTor", "    Params", GH_ParamAccess.item) { }

    protected override ProgramGoo InstantiateT() => new();
    protected override System.Drawing.Bitmap Icon => PlaceholderIconFactory.CreateComponentIcon("Program Param_24x24.png", "Prg");
    public override GH_Exposure Exposure => GH_Exposure.primary;
    public override Guid ComponentGuid => new("C71CF4A7-E8F1-4589-8C62-F517E7DE4CBA");
}

public sealed class Param_ProgramUploadOptions : SelteTorParam<ProgramUploadOptionsGoo>
{
    public Param_ProgramUploadOptions() : base("Options", "Options", "Relays robot program upload options.") { }
    protected override string IconFileName => "Program Options Param_24x24.png";
    protected override string IconFallbackLabel => "Opt";
    public override Guid ComponentGuid => new("BDB21DDE-FD3F-46B7-8157-1DD0F8D06689");
}

/// <summary>
/// Like Param_Program, a non-persistent parameter, matching RobotGoo's runtime-only definitions.
/// </summary>
public sealed class Param_Robot : GH_Param<RobotGoo>
{
    public Param_Robot()
        : base("Robot", "Robot", "Relays runtime SelteTor definitions. Recreate values with Select Robot.",
            "SelteTor", "    Params", GH_ParamAccess.item) { }

    protected override RobotGoo InstantiateT() => new();
    protected override System.Drawing.Bitmap Icon => PlaceholderIconFactory.CreateComponentIcon("Robot Param_24x24.png", "Rob");
    public override GH_Exposure Exposure => GH_Exposure.primary;
    public override Guid ComponentGuid => new("2B895408-EA9A-466A-9677-E17FCFBFEEB1");
}

public sealed class Param_Speed : SelteTorParam<SpeedGoo>
{
    public Param_Speed() : base("Speed", "Speed", "Relays SelteTor speed definitions.") { }
    protected override string IconFileName => "Speed Param_24x24.png";
    protected override string IconFallbackLabel => "Spd";
    public override Guid ComponentGuid => new("AF65EA34-876A-498D-A8B2-E9F4ECA6E71F");
}

public sealed class Param_Tool : SelteTorParam<ToolGoo>
{
    public Param_Tool() : base("Tool", "Tool", "Relays SelteTor tool definitions.") { }
    protected override string IconFileName => "Tool Param_24x24.png";
    protected override string IconFallbackLabel => "Tool";
    public override Guid ComponentGuid => new("7D8722CF-2A35-448A-9B63-1B4B3B2CEFE9");
}

public sealed class Param_IoState : SelteTorParam<IoStateGoo>
{
    public Param_IoState() : base("IO State", "IO", "Relays current SelteTor input and output state.") { }
    protected override string IconFileName => "IO State Param_24x24.png";
    protected override string IconFallbackLabel => "IO";
    public override Guid ComponentGuid => new("A7AA0BFF-FD86-4401-8A38-6BA7F759A714");
}
