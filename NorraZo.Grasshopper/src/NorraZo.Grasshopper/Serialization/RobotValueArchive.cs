/*
 * Converts robot program values (commands with nested groups, speeds, tool definitions, upload
 * options and IO state) to and from Grasshopper GH_IO archive chunks, and deep-copies them by
 * writing to a loose chunk and reading it back. Write and Read<T> are the entry points. Each
 * creates a fresh context, stores a version, a presence flag and a type tag on the outer chunk,
 * then hands off to per-type writers and readers that nest further chunks. Commands and tools
 * reached more than once are stored once as numbered definitions and afterwards as references, so
 * reading must meet definitions in the same pre-order the writer numbered them. Doubles, enums,
 * collection counts and nesting depth are validated, and any violation throws
 * InvalidDataException.
 */
using System.Runtime.InteropServices;
using GH_IO.Serialization;
using global::Grasshopper.Kernel.Types;
using Rhino.Geometry;
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Core.Tools;
using NorraZo.Execution.Export.UrScript;
using NorraZo.Execution.Remote;
using NorraZo.RhinoIntegration;

namespace NorraZo.Grasshopper.Serialization;

internal static class RobotValueArchive
{
    /// <summary>
    /// Read rejects any archive whose stored version differs from this value, older or newer, so a
    /// change to the layout must raise it.
    /// </summary>
    internal const int Version = 1;
    /// <summary>
    /// Caps both the size of each collection and the total number of commands visited in one Write
    /// or Read, including commands stored only as references.
    /// </summary>
    private const int MaxItems = 1_000_000;
    /// <summary>
    /// Only command groups add a level, so depth runs from 0 for the top command up to 64. A group
    /// nested 65 levels below the top throws.
    /// </summary>
    private const int MaxDepth = 64;

    /// <summary>
    /// Per-Write bookkeeping that lets shared commands and tools be emitted once and detects a
    /// group that contains itself.
    /// </summary>
    private sealed class WriteContext
    {
        /// <summary>
        /// Maps each command already started to its definition index, assigned in pre-order (a
        /// group before its children).
        /// </summary>
        public readonly Dictionary<Command, int> Commands = new();
        /// <summary>
        /// Holds only the commands on the current recursion path. Meeting one of them again means a
        /// cycle, as opposed to a harmless second use of a finished command.
        /// </summary>
        public readonly HashSet<Command> ActiveCommands = new();
        public readonly Dictionary<ToolDefinition, int> Tools = new();
        /// <summary>
        /// Counts down once per command visit, so reused references also consume the budget.
        /// </summary>
        public int Remaining = MaxItems;
    }

    /// <summary>
    /// Mirror of WriteContext for reading: resolves stored reference numbers back to the objects
    /// already built.
    /// </summary>
    private sealed class ReadContext
    {
        public readonly Dictionary<int, Command> Commands = new();
        public readonly Dictionary<int, ToolDefinition> Tools = new();
        /// <summary>
        /// The definition index the next command must carry. Any gap or reordering in the archive
        /// is rejected.
        /// </summary>
        public int NextCommand;
        public int Remaining = MaxItems;
    }

    /// <summary>
    /// Order of checks matters. The cycle test must come before the reference lookup, because an
    /// ancestor already has a definition index and would otherwise be written as a reference to
    /// itself.
    /// </summary>
    private static void WriteCommand(GH_IWriter writer, Command command, WriteContext context, int depth)
    {
        if (depth > MaxDepth || --context.Remaining < 0) throw new InvalidDataException("Command snapshot is too large or deeply nested.");
        if (context.ActiveCommands.Contains(command)) throw new InvalidDataException("Cyclic command groups cannot be saved.");
        // A command reached a second time, for example the same instance listed twice in a group,
        // is stored as just its earlier index.
        if (context.Commands.TryGetValue(command, out int reference)) { writer.SetInt32("Reference", reference); return; }
        // Index equals the number of commands defined so far. For a group G holding A twice, G
        // gets 0, A gets 1, and the second A becomes Reference 1.
        writer.SetInt32("Definition", context.Commands.Count);
        context.Commands.Add(command, context.Commands.Count);
        context.ActiveCommands.Add(command);
        writer.SetGuid("Id", command.Id);
        writer.SetString("Name", command.Name);
        // Shared motion fields go in before the Kind tag. ReadCommand looks items up by name, so
        // it can read Kind first and these afterwards.
        if (command is MotionCommand motion)
        {
            writer.SetBoolean("Relative", motion.IsRelative);
            WriteSpeed(writer.CreateChunk("Speed"), motion.Speed);
            writer.SetBoolean("ToolPresent", motion.Tool is not null);
            // Tools use their own numbering in the same context, so one tool shared by many
            // motions is written in full only once.
            if (motion.Tool is not null) WriteTool(writer.CreateChunk("Tool"), motion.Tool, context);
            WriteOptional(writer, "BlendRadius", motion.BlendRadius);
        }
        // Each case writes a Kind string that ReadCommand must match exactly. Adding a command
        // type needs a case here and an arm there.
        switch (command)
        {
            case JointMotionCommand joint:
                writer.SetString("Kind", "joint-motion"); WriteNumbers(writer, "Target", joint.JointTarget);
                break;
            case CartesianMotionCommand cartesian:
                writer.SetString("Kind", "cartesian-motion"); WritePose(writer, "Target", cartesian.Target);
                WriteEnum(writer, "MotionType", cartesian.Type);
                writer.SetBoolean("RelativeReferencePresent", cartesian.RelativeReference.HasValue);
                if (cartesian.RelativeReference.HasValue) WritePose(writer, "RelativeReference", cartesian.RelativeReference.Value);
                break;
            case CircularMotionCommand circular:
                writer.SetString("Kind", "circular-motion"); WritePose(writer, "Via", circular.Via);
                WritePose(writer, "Target", circular.Target); WriteEnum(writer, "OrientationMode", circular.OrientationMode);
                break;
            case CommandGroup group:
                // Children are written one level deeper with the same context, so references and
                // the item budget span the whole tree.
                writer.SetString("Kind", "group"); WriteCommands(writer, group.Commands, context, depth + 1);
                break;
            case RawScriptCommand script:
                writer.SetString("Kind", "raw-script"); WriteStrings(writer, "Lines", script.Lines);
                break;
            case SleepCommand sleep:
                writer.SetString("Kind", "sleep"); WriteNumber(writer, "Duration", sleep.DurationSeconds);
                break;
            case TextMessageCommand text:
                writer.SetString("Kind", "text-message"); writer.SetString("Message", text.Message);
                writer.SetString("SecondaryMessage", text.SecondaryMessage);
                break;
            case PopupCommand popup:
                writer.SetString("Kind", "popup"); writer.SetString("Message", popup.Message);
                writer.SetString("Title", popup.Title); writer.SetBoolean("Warning", popup.Warning);
                writer.SetBoolean("Error", popup.Error); writer.SetBoolean("Blocking", popup.Blocking);
                break;
            case SetDigitalOutCommand output:
                writer.SetString("Kind", "digital-output"); writer.SetInt32("Output", output.OutputIndex); writer.SetBoolean("Value", output.Value);
                break;
            case SetConfigurableDigitalOutCommand output:
                writer.SetString("Kind", "configurable-output"); writer.SetInt32("Output", output.OutputIndex); writer.SetBoolean("Value", output.Value);
                break;
            case SetAnalogOutCommand output:
                writer.SetString("Kind", "analog-output"); writer.SetInt32("Output", output.OutputIndex);
                WriteEnum(writer, "Domain", output.Domain); WriteNumber(writer, "Value", output.Value);
                break;
            default:
                throw new InvalidDataException($"Unsupported command type: {command.GetType().Name}.");
        }
        // Removed only after all children are written, so a command may reappear later as a
        // reference but not inside itself.
        context.ActiveCommands.Remove(command);
    }

    /// <summary>
    /// Rebuilds a command from a chunk written by WriteCommand, applying the same depth and item
    /// limits.
    /// </summary>
    private static Command ReadCommand(GH_IReader reader, ReadContext context, int depth)
    {
        if (depth > MaxDepth || --context.Remaining < 0) throw new InvalidDataException("Command snapshot is too large or deeply nested.");
        if (reader.ItemExists("Reference"))
        {
            // Commands enter the lookup only after they are fully built (below), so a reference to
            // an ancestor still under construction is not found and is treated as cyclic.
            if (!context.Commands.TryGetValue(reader.GetInt32("Reference"), out Command? reference))
                throw new InvalidDataException("Invalid or cyclic command reference.");
            return reference;
        }
        int definition = reader.GetInt32("Definition");
        // Incremented before children are read, matching the writer's pre-order numbering.
        if (definition != context.NextCommand++) throw new InvalidDataException("Invalid command definition.");
        Guid id = reader.GetGuid("Id");
        string name = reader.GetString("Name");
        string kind = reader.GetString("Kind");
        bool relative = false;
        Speed? speed = null;
        ToolDefinition? tool = null;
        double? blend = null;
        // These three kinds are the only ones whose motion fields are read. Other kinds leave
        // relative, speed, tool and blend at their defaults.
        if (kind is "joint-motion" or "cartesian-motion" or "circular-motion")
        {
            relative = reader.GetBoolean("Relative"); speed = ReadSpeed(Chunk(reader, "Speed"));
            if (reader.GetBoolean("ToolPresent")) tool = ReadTool(Chunk(reader, "Tool"), context);
            blend = ReadOptional(reader, "BlendRadius");
        }
        // Joint targets must hold exactly 6 numbers and poses exactly 7. The Present flags decide
        // whether optional fields are read.
        Command result = kind switch
        {
            "joint-motion" => new JointMotionCommand(ReadNumbers(reader, "Target", 6), relative, speed, tool, blend, name, id),
            "cartesian-motion" => new CartesianMotionCommand(ReadPose(reader, "Target"), relative, EnumValue<MotionType>(reader, "MotionType"), speed, tool, blend,
                reader.GetBoolean("RelativeReferencePresent") ? ReadPose(reader, "RelativeReference") : null, name, id),
            "circular-motion" => new CircularMotionCommand(ReadPose(reader, "Via"), ReadPose(reader, "Target"), relative, speed, EnumValue<CircularOrientationMode>(reader, "OrientationMode"), tool, blend, name, id),
            "group" => new CommandGroup(ReadCommands(reader, context, depth + 1), name, id),
            "raw-script" => new RawScriptCommand(ReadStrings(reader, "Lines"), name, id),
            "sleep" => new SleepCommand(Number(reader, "Duration"), name, id),
            "text-message" => new TextMessageCommand(reader.GetString("Message"), reader.GetString("SecondaryMessage"), name, id),
            "popup" => new PopupCommand(reader.GetString("Message"), reader.GetString("Title"), reader.GetBoolean("Warning"), reader.GetBoolean("Error"), reader.GetBoolean("Blocking"), name, id),
            "digital-output" => new SetDigitalOutCommand(reader.GetInt32("Output"), reader.GetBoolean("Value"), name, id),
            "configurable-output" => new SetConfigurableDigitalOutCommand(reader.GetInt32("Output"), reader.GetBoolean("Value"), name, id),
            "analog-output" => new SetAnalogOutCommand(reader.GetInt32("Output"), EnumValue<AnalogOutputDomain>(reader, "Domain"), Number(reader, "Value"), name, id),
            _ => throw new InvalidDataException($"Unknown command kind: {kind}.")
        };
        // Registered only after construction so that later siblings can refer to this command by
        // its definition index.
        context.Commands.Add(definition, result);
        return result;
    }

    private static void WriteCommands(GH_IWriter writer, IReadOnlyList<Command> commands, WriteContext context, int depth)
    {
        // Items are stored as indexed "Item" chunks under a "Commands" chunk, with the count
        // stored first so the reader can size its array.
        GH_IWriter list = writer.CreateChunk("Commands"); WriteCount(list, commands.Count);
        for (int i = 0; i < commands.Count; i++) WriteCommand(list.CreateChunk("Item", i), commands[i], context, depth);
    }

    private static Command[] ReadCommands(GH_IReader reader, ReadContext context, int depth)
    {
        // Count is bounds-checked before the array is allocated, so a corrupted count cannot
        // request a huge array.
        GH_IReader list = Chunk(reader, "Commands"); Command[] result = new Command[Count(list)];
        for (int i = 0; i < result.Length; i++) result[i] = ReadCommand(Item(list, i), context, depth);
        return result;
    }

    /// <summary>
    /// A null value is stored as just the version and a false HasValue flag, and no Value chunk is
    /// written.
    /// </summary>
    internal static void Write(GH_IWriter writer, object? value)
    {
        writer.SetInt32("Version", Version); writer.SetBoolean("HasValue", value is not null);
        if (value is null) return;
        GH_IWriter chunk = writer.CreateChunk("Value");
        // A new context per call means references never cross between separate archives.
        var context = new WriteContext();
        switch (value)
        {
            case Command command: writer.SetString("Type", "command"); WriteCommand(chunk, command, context, 0); break;
            case Speed speed: writer.SetString("Type", "speed"); WriteSpeed(chunk, speed); break;
            case ToolDefinition tool: writer.SetString("Type", "tool"); WriteTool(chunk, tool, context); break;
            case RobotProgramUploadOptions options: writer.SetString("Type", "upload-options"); WriteOptions(chunk, options); break;
            case RobotIoState io: writer.SetString("Type", "io-state"); WriteIo(chunk, io); break;
            // Only these five types can be archived. Anything else throws rather than being
            // silently skipped.
            default: throw new InvalidDataException($"Unsupported SelteTor value: {value.GetType().Name}.");
        }
    }

    /// <summary>
    /// Returns null only when the archive stored no value. A stored value of another type throws
    /// instead of yielding null.
    /// </summary>
    internal static T? Read<T>(GH_IReader reader) where T : class
    {
        if (reader.GetInt32("Version") != Version) throw new InvalidDataException("Unsupported SelteTor archive version.");
        if (!reader.GetBoolean("HasValue")) return null;
        GH_IReader chunk = Chunk(reader, "Value"); var context = new ReadContext();
        object? value = reader.GetString("Type") switch
        {
            "command" => ReadCommand(chunk, context, 0), "speed" => ReadSpeed(chunk), "tool" => ReadTool(chunk, context),
            "upload-options" => ReadOptions(chunk), "io-state" => ReadIo(chunk), _ => throw new InvalidDataException("Unknown SelteTor archive type.")
        };
        return value as T ?? throw new InvalidDataException($"Archive value is not a {typeof(T).Name}.");
    }

    /// <summary>
    /// Produces a deep copy by round-tripping through an in-memory chunk, so the copy passes the
    /// same validation and limits as a saved file.
    /// </summary>
    internal static T? Copy<T>(T? value) where T : class
    {
        if (value is null) return default;
        // Speed instances are handed back as they are, with no round trip.
        if (value is Speed) return value;
        var chunk = new GH_LooseChunk("Snapshot");
        // Copying a tool, or a motion command that holds one, also registers the meshes found for
        // the source tool against the new tool inside ReadTool.
        Write(chunk, value);
        return Read<T>(chunk);
    }

    /// <summary>
    /// Turns a missing chunk (FindChunk returning null) into a descriptive InvalidDataException
    /// instead of a later null dereference.
    /// </summary>
    private static GH_IReader Chunk(GH_IReader reader, string name) => reader.FindChunk(name) ?? throw new InvalidDataException($"Missing {name} chunk.");
    private static GH_IReader Item(GH_IReader reader, int index) => reader.FindChunk("Item", index) ?? throw new InvalidDataException($"Missing item {index}.");
    /// <summary>
    /// Counts outside 0..MaxItems are rejected on write as well as on read, so archives that cannot
    /// be loaded are never produced.
    /// </summary>
    private static void WriteCount(GH_IWriter writer, int count) { if (count < 0 || count > MaxItems) throw new InvalidDataException("Invalid archive collection size."); writer.SetInt32("Count", count); }
    /// <summary>
    /// NaN and infinities are refused on both sides, so any double read back is finite.
    /// </summary>
    private static void WriteNumber(GH_IWriter writer, string name, double value) { if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidDataException($"{name} must be finite."); writer.SetDouble(name, value); }
    private static int Count(GH_IReader reader) { int count = reader.GetInt32("Count"); if (count < 0 || count > MaxItems) throw new InvalidDataException("Invalid archive collection size."); return count; }
    private static double Number(GH_IReader reader, string name) { double value = reader.GetDouble(name); if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidDataException($"{name} must be finite."); return value; }
    /// <summary>
    /// Stored as the enum's underlying integer. Values not defined by the enum, including combined
    /// flags, are refused.
    /// </summary>
    private static void WriteEnum<T>(GH_IWriter writer, string name, T value) where T : struct { if (!Enum.IsDefined(typeof(T), value)) throw new InvalidDataException($"Invalid {name}."); writer.SetInt32(name, Convert.ToInt32(value)); }
    private static T EnumValue<T>(GH_IReader reader, string name) where T : struct { int raw = reader.GetInt32(name); if (!Enum.IsDefined(typeof(T), raw)) throw new InvalidDataException($"Invalid {name}."); return (T)Enum.ToObject(typeof(T), raw); }
    private static void WriteNumbers(GH_IWriter writer, string name, IEnumerable<double> values)
    {
        // The values are enumerated only once, and the Count item is written before the indexed
        // "Number" entries.
        GH_IWriter chunk = writer.CreateChunk(name); double[] numbers = values.ToArray(); WriteCount(chunk, numbers.Length);
        for (int i = 0; i < numbers.Length; i++) { if (double.IsNaN(numbers[i]) || double.IsInfinity(numbers[i])) throw new InvalidDataException("Non-finite snapshot value."); chunk.SetDouble("Number", i, numbers[i]); }
    }
    /// <summary>
    /// When expected is given, the stored count must match it exactly. Poses need 7 and vectors
    /// need 3.
    /// </summary>
    private static double[] ReadNumbers(GH_IReader reader, string name, int? expected = null)
    {
        GH_IReader chunk = Chunk(reader, name); int count = Count(chunk);
        if (expected.HasValue && count != expected.Value) throw new InvalidDataException($"Invalid {name} dimensions.");
        var result = new double[count]; for (int i = 0; i < count; i++) { result[i] = chunk.GetDouble("Number", i); if (double.IsNaN(result[i]) || double.IsInfinity(result[i])) throw new InvalidDataException($"Non-finite {name}."); }
        return result;
    }
    private static void WriteStrings(GH_IWriter writer, string name, IEnumerable<string> values)
    {
        // Strings themselves are not checked, only the number of entries.
        GH_IWriter chunk = writer.CreateChunk(name); string[] strings = values.ToArray(); WriteCount(chunk, strings.Length);
        for (int i = 0; i < strings.Length; i++) chunk.SetString("Text", i, strings[i]);
    }
    private static string[] ReadStrings(GH_IReader reader, string name)
    {
        GH_IReader chunk = Chunk(reader, name); var result = new string[Count(chunk)];
        for (int i = 0; i < result.Length; i++) result[i] = chunk.GetString("Text", i); return result;
    }
    /// <summary>
    /// Writes a NamePresent flag and, only when set, the value itself. ReadOptional reads the value
    /// only if that flag is true.
    /// </summary>
    private static void WriteOptional(GH_IWriter writer, string name, double? value) { writer.SetBoolean(name + "Present", value.HasValue); if (value.HasValue) WriteNumber(writer, name, value.Value); }
    private static double? ReadOptional(GH_IReader reader, string name) => reader.GetBoolean(name + "Present") ? Number(reader, name) : null;
    /// <summary>
    /// Order is position X, Y, Z and then orientation X, Y, Z, W, which ReadPose relies on when it
    /// rebuilds the pose from indices 0 to 6.
    /// </summary>
    private static void WritePose(GH_IWriter writer, string name, Pose pose) => WriteNumbers(writer, name, new[] { pose.Position.X, pose.Position.Y, pose.Position.Z, pose.Orientation.X, pose.Orientation.Y, pose.Orientation.Z, pose.Orientation.W });
    private static Pose ReadPose(GH_IReader reader, string name) { var n = ReadNumbers(reader, name, 7); return new(new(n[0], n[1], n[2]), new(n[3], n[4], n[5], n[6])); }
    private static void WriteVector(GH_IWriter writer, string name, Vector3 vector) => WriteNumbers(writer, name, [vector.X, vector.Y, vector.Z]);
    private static Vector3 ReadVector(GH_IReader reader, string name) { var n = ReadNumbers(reader, name, 3); return new(n[0], n[1], n[2]); }
    /// <summary>
    /// The four settings are positional (linear speed, linear acceleration, joint speed, joint
    /// acceleration) and are followed by the optional Time value.
    /// </summary>
    private static void WriteSpeed(GH_IWriter writer, Speed speed) { WriteNumbers(writer, "Settings", new[] { speed.LinearSpeed, speed.LinearAcceleration, speed.JointSpeed, speed.JointAcceleration }); WriteOptional(writer, "Time", speed.TimeValue); }
    private static Speed ReadSpeed(GH_IReader reader) { var n = ReadNumbers(reader, "Settings", 4); return new(n[0], n[1], n[2], n[3], ReadOptional(reader, "Time")); }
    /// <summary>
    /// Tool numbering is separate from command numbering but follows the same definition and
    /// reference scheme.
    /// </summary>
    private static void WriteTool(GH_IWriter writer, ToolDefinition tool, WriteContext context)
    {
        if (context.Tools.TryGetValue(tool, out int reference)) { writer.SetInt32("Reference", reference); return; }
        writer.SetInt32("Definition", context.Tools.Count); context.Tools.Add(tool, context.Tools.Count);
        // A null name is stored as an empty string, so a tool read back has an empty name rather
        // than null.
        WritePose(writer, "Tcp", tool.Tcp); writer.SetString("Name", tool.Name ?? string.Empty);
        WriteVector(writer, "CenterOfGravity", tool.CenterOfGravity); WriteNumber(writer, "WeightKg", tool.WeightKg);
        // Meshes come from the visual registry, not the tool. A tool with no registry entry is
        // saved with both meshes absent.
        RhinoToolVisualRegistry.ToolVisual? visual = RhinoToolVisualRegistry.Get(tool);
        WriteMesh(writer, "Visual", visual?.Mesh); WriteMesh(writer, "Collision", visual?.CollisionMesh);
    }
    private static ToolDefinition ReadTool(GH_IReader reader, ReadContext context)
    {
        // Tool references are resolved against tools already read in this archive, in the order
        // they were defined.
        if (reader.ItemExists("Reference")) { if (!context.Tools.TryGetValue(reader.GetInt32("Reference"), out ToolDefinition? reference)) throw new InvalidDataException("Invalid tool reference."); return reference; }
        int id = reader.GetInt32("Definition"); if (id != context.Tools.Count) throw new InvalidDataException("Invalid tool definition.");
        var tool = new ToolDefinition(ReadPose(reader, "Tcp"), reader.GetString("Name"), ReadVector(reader, "CenterOfGravity"), Number(reader, "WeightKg"));
        // Each tool read from an archive is a new instance and gets its meshes registered in the
        // visual registry, even when both are null.
        RhinoToolVisualRegistry.Set(tool, ReadMesh(reader, "Visual"), ReadMesh(reader, "Collision")); context.Tools.Add(id, tool); return tool;
    }
    /// <summary>
    /// GH_Mesh.Write reports failure through its return value, which is turned into an exception
    /// here.
    /// </summary>
    private static void WriteMesh(GH_IWriter writer, string name, Mesh? mesh) { writer.SetBoolean(name + "Present", mesh is not null); if (mesh is not null && !new GH_Mesh(mesh).Write(writer.CreateChunk(name))) throw new InvalidDataException($"Cannot save {name} mesh."); }
    /// <summary>
    /// The mesh must both read successfully and produce a non-null value. Otherwise reading fails.
    /// </summary>
    private static Mesh? ReadMesh(GH_IReader reader, string name) { if (!reader.GetBoolean(name + "Present")) return null; var goo = new GH_Mesh(); return goo.Read(Chunk(reader, name)) && goo.Value is not null ? goo.Value : throw new InvalidDataException($"Cannot read {name} mesh."); }
    /// <summary>
    /// Only the Comments list passes through the count checks. ProgressInterval is stored as given.
    /// </summary>
    private static void WriteOptions(GH_IWriter writer, RobotProgramUploadOptions options) { writer.SetBoolean("Timer", options.AddProgramTimer); writer.SetBoolean("Confirmation", options.AddStartConfirmation); writer.SetInt32("ProgressInterval", options.LogProgressEveryNTargets); writer.SetBoolean("Repeat", options.RepeatProgram); WriteStrings(writer, "Comments", options.Comments); }
    private static RobotProgramUploadOptions ReadOptions(GH_IReader reader) => new(reader.GetBoolean("Timer"), reader.GetBoolean("Confirmation"), reader.GetInt32("ProgressInterval"), reader.GetBoolean("Repeat"), ReadStrings(reader, "Comments"));
    /// <summary>
    /// Packs several boolean groups into one bit field, one after another. For groups of sizes 8, 8
    /// and 2, the first group fills bits 0 to 7, the second bits 8 to 15 and the third bits 16 and
    /// 17.
    /// </summary>
    private static ulong DigitalBits(params IReadOnlyList<bool>[] groups) { ulong result = 0; int offset = 0; foreach (var group in groups) { for (int i = 0; i < group.Count; i++) if (group[i]) result |= 1UL << (offset + i); offset += group.Count; } return result; }
    /// <summary>
    /// A bit is set only for Voltage. Every other signal type leaves its bit clear.
    /// </summary>
    private static uint AnalogBits(params IReadOnlyList<RobotIoAnalogSignalType>[] groups) { uint result = 0; int offset = 0; foreach (var group in groups) { for (int i = 0; i < group.Count; i++) if (group[i] == RobotIoAnalogSignalType.Voltage) result |= 1U << (offset + i); offset += group.Count; } return result; }
    private static void WriteIo(GH_IWriter writer, RobotIoState io)
    {
        // Standard, configurable and tool channels share one field in that order. ReadIo accepts
        // at most 18 bits here.
        writer.SetInt32("Inputs", (int)DigitalBits(io.StandardDigitalInputs, io.ConfigurableDigitalInputs, io.ToolDigitalInputs));
        writer.SetInt32("Outputs", (int)DigitalBits(io.StandardDigitalOutputs, io.ConfigurableDigitalOutputs, io.ToolDigitalOutputs));
        writer.SetInt32("AnalogTypes", (int)AnalogBits(io.StandardAnalogInputTypes, io.StandardAnalogOutputTypes));
        writer.SetInt32("ToolAnalogTypes", (int)AnalogBits(io.ToolAnalogInputTypes));
        // The analog values are stored as one flat list of standard inputs, then standard outputs,
        // then tool inputs. ReadIo requires exactly six in total.
        WriteNumbers(writer, "AnalogValues", io.StandardAnalogInputs.Concat(io.StandardAnalogOutputs).Concat(io.ToolAnalogInputs));
        writer.SetInt32("ToolVoltage", io.ToolOutputVoltage); WriteNumber(writer, "ToolCurrent", io.ToolOutputCurrent);
    }
    private static RobotIoState ReadIo(GH_IReader reader)
    {
        double[] analog = ReadNumbers(reader, "AnalogValues", 6);
        int inputs = reader.GetInt32("Inputs"), outputs = reader.GetInt32("Outputs"), types = reader.GetInt32("AnalogTypes"), toolTypes = reader.GetInt32("ToolAnalogTypes");
        // Upper limits give 18 digital bits per direction, 4 standard analog type bits and 2 tool
        // analog type bits. Negative values are rejected as well.
        if (inputs is < 0 or > 0x3ffff || outputs is < 0 or > 0x3ffff || types is < 0 or > 0xf || toolTypes is < 0 or > 3) throw new InvalidDataException("Invalid IO channel bits.");
        // The first four analog values follow the standard type bits and the last two follow the
        // tool type bits, in the same order the writer concatenated them.
        return new((ulong)inputs, (ulong)outputs, (uint)types, analog[0], analog[1], analog[2], analog[3], (uint)toolTypes, analog[4], analog[5], reader.GetInt32("ToolVoltage"), Number(reader, "ToolCurrent"));
    }
}
