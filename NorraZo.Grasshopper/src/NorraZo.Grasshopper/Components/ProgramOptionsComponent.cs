/*
 * Reads four settings and a list of comments from the component inputs and turns them into one
 * RobotProgramUploadOptions value on the single output. Inputs are read by position, so the
 * indices in SolveInstance must follow the order used in RegisterInputParams. If the options
 * constructor throws ArgumentOutOfRangeException, its message becomes an error on the component
 * and no output is set.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using NorraZo.Execution.Export.UrScript;
using NorraZo.Plugin;

namespace NorraZo.Grasshopper.Components;

public sealed class ProgramOptionsComponent : GH_Component
{
    public ProgramOptionsComponent()
        : base("Program Options", "Options", "Creates optional behavior to include when a robot program is uploaded.", "SelteTor", "   Send")
    {
    }

    public override Guid ComponentGuid => new("733A2272-B413-4CC8-BB8B-1CD4E2C2E87D");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // The defaults given here let the component solve with nothing wired. Each default matches
        // the initial local value in SolveInstance.
        pManager.AddBooleanParameter("Add Program Timer", "Timer", "Add a thread that tracks elapsed program time.", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Add Start Confirmation", "Confirm", "Show a blocking popup before the program starts.", GH_ParamAccess.item, false);
        // The value is passed on unchanged. Any range check happens inside the options
        // constructor, not here.
        pManager.AddIntegerParameter("Log Progress", "Log", "Write a log message every N motion targets. Set to 0 to disable.", GH_ParamAccess.item, 0);
        pManager.AddBooleanParameter("Repeat Program", "Repeat", "Repeat the program until it is stopped.", GH_ParamAccess.item, false);
        pManager.AddTextParameter("Add Comment", "Comment", "Comments added to the URP file. Ignored by Direct Upload.", GH_ParamAccess.list);
        // This is the only input marked optional. Persistent data gives the list a default value,
        // so it still has data when no wire is connected.
        pManager[4].Optional = true;
        ((Param_String)pManager[4]).SetPersistentData(string.Empty);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new Parameters.Param_ProgramUploadOptions(), "Options", "Options", "Robot program upload options.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // These values are kept for any input whose GetData call fails, because the return values
        // below are not checked.
        var addProgramTimer = false;
        var addStartConfirmation = false;
        var logProgressEvery = 0;
        var repeatProgram = false;
        var comments = new List<string>();

        DA.GetData(0, ref addProgramTimer);
        DA.GetData(1, ref addStartConfirmation);
        DA.GetData(2, ref logProgressEvery);
        DA.GetData(3, ref repeatProgram);
        // GetDataList appends to the existing list, which starts empty, so only the supplied
        // comments end up in the options.
        DA.GetDataList(4, comments);

        try
        {
            DA.SetData(0, new RobotProgramUploadOptions(addProgramTimer, addStartConfirmation, logProgressEvery, repeatProgram, comments));
        }
        catch (ArgumentOutOfRangeException ex)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
        }
    }

    protected override System.Drawing.Bitmap Icon =>
        PlaceholderIconFactory.CreateComponentIcon("Program  Options_24x24.png", "Opt");

    public override GH_Exposure Exposure => GH_Exposure.secondary;
}
