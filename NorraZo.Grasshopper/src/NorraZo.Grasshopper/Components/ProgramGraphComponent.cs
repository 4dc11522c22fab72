/*
 * Displays a baked program as a graph drawn by the component's own attributes; it has no outputs.
 * Each solution first clears the attributes' display, then SolveInstance passes the program, Index
 * and Extent to ProgramGraphComponentAttributes, and any failure is reported as a warning. Read
 * also accepts stored data that has a SourceCount item but no param_input chunks. It writes the
 * current input parameters into a copy of that data and reconnects the recorded sources to the
 * Program input.
 */
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using NorraZo.Core.Programs;
using NorraZo.Grasshopper.Parameters;
using NorraZo.Plugin;
using System.Runtime.InteropServices;

namespace NorraZo.Grasshopper.Components;

public sealed class ProgramGraphComponent : GH_Component
{
    public ProgramGraphComponent()
        : base("Program Graph", "ProgramGraph",
            "Visualizes TCP location, joint positions, and dexterity for a baked robot program.",
            "SelteTor", "   Preview")
    {
    }

    public override Guid ComponentGuid =>
        new("A1B947D2-37B4-4BD8-AE55-55BE4371A9D2");

    /// <summary>
    /// BeforeSolveInstance and SolveInstance reach the graph only through a cast to this attributes
    /// type, so with any other attributes they do nothing.
    /// </summary>
    public override void CreateAttributes() =>
        m_attributes = new ProgramGraphComponentAttributes(this);

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(
            new Param_Program(), "Program", "P", "Baked robot program to display.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Index", "I", "Zero-based plotted position to mark. 0 is the start; each subsequent position is a motion segment endpoint. -1 hides the marker.", GH_ParamAccess.item, -1);
        pManager.AddIntegerParameter("Extent", "E", "Number of plotted positions to show before and after Index. 0 shows the full program.", GH_ParamAccess.item, 0);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
    }

    protected override void BeforeSolveInstance()
    {
        base.BeforeSolveInstance();
        (m_attributes as ProgramGraphComponentAttributes)?.ClearDisplay();
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        BakedRobotProgram? program = null;
        var index = -1;
        var extent = 0;
        if (!da.GetData(0, ref program))
        {
            return;
        }

        da.GetData(1, ref index);
        da.GetData(2, ref extent);
        try
        {
            (m_attributes as ProgramGraphComponentAttributes)?.RefreshGraphData(program!, index, extent);
        }
        catch (Exception exception)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, exception.Message);
        }
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // This path runs only for data that lists sources directly instead of holding per-input
        // chunks, and only when the reader is a GH_Chunk that can be copied.
        if (reader.ItemExists("SourceCount") &&
            !reader.ChunkExists("param_input", 0) &&
            reader is GH_IO.Serialization.GH_Chunk source)
        {
            // The current inputs are written into a copy of the data so that base.Read finds the
            // param_input chunks it expects.
            var chunk = source.CopyValuesToChunk();
            for (var i = 0; i < Params.Input.Count; i++)
            {
                Params.Input[i].Write(chunk.CreateChunk("param_input", i));
            }

            var success = base.Read(chunk);
            // Each stored Source guid is attached to the Program input as a proxy parameter.
            for (var i = 0; i < reader.GetInt32("SourceCount"); i++)
            {
                Params.Input[0].AddSource(new GH_ProxyParameter(reader.GetGuid("Source", i)));
            }

            return success;
        }

        return base.Read(reader);
    }

    protected override Bitmap? Icon =>
        PlaceholderIconFactory.CreateComponentIcon("Program Graph_24x24.png", "Gr");

    public override GH_Exposure Exposure => GH_Exposure.tertiary;
}
