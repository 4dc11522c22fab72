/*
 * Converts a baked robot program into URScript text lines. The program must be present and valid
 * for execution before the exporter runs. Blocking diagnostics and exporter exceptions become
 * component errors, and in those cases no code is output.
 */
using Grasshopper.Kernel;
using NorraZo.Core.Programs;
using NorraZo.Execution.Export.UrScript;
using NorraZo.Grasshopper.Parameters;
using NorraZo.Plugin;

namespace NorraZo.Grasshopper.Components;

public sealed class CreateCodeComponent : GH_Component
{
    public CreateCodeComponent()
        : base("Create Code", "CreateCode", "Generates URScript code from a robot program.", "SelteTor", "    Program")
    {
    }

    public override Guid ComponentGuid => new Guid("E143526B-3B79-4C80-85FC-A596FF677C44");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new Param_Program(), "Program", "P", "Robot program to post-process.", GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Code", "C", "Generated URScript program split into lines.", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        BakedRobotProgram? program = null;

        if (!da.GetData(0, ref program))
        {
            return;
        }

        // GetData can succeed while still yielding a null item, so this separate check reports a
        // missing program explicitly.
        if (program is null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Program is required.");
            return;
        }

        // All blocking diagnostics are joined into one message, so diagnostics "A" and "B" appear
        // as "A | B".
        if (!program.IsValidForExecution)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Error,
                "Program has blocking bake diagnostics: " + string.Join(" | ", program.BlockingDiagnostics));
            return;
        }

        // Any exception thrown during export becomes the component error, and the Code output is
        // left unset.
        try
        {
            var exporter = new UrScriptProgramExporter();
            da.SetDataList(0, exporter.ExportLines(program));
        }
        catch (Exception exception)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, exception.Message);
        }
    }

    protected override System.Drawing.Bitmap Icon => PlaceholderIconFactory.CreateComponentIcon("Create Code_24x24.png", "CrC");

    public override GH_Exposure Exposure => GH_Exposure.secondary;
}
