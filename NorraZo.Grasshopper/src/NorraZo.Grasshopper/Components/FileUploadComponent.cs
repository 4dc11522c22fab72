/*
 * Grasshopper component that uploads a baked robot program's URP and script files to a robot over
 * SFTP, optionally asks the robot to load the URP, and reports the outcome. SolveInstance reads
 * inputs by name rather than fixed index, because a menu toggle can insert a Port input ahead of
 * Options and shift the later indexes. It hands one delivery request to DeliveryOperation and
 * turns the stage results into a status line and warnings. After a successful transfer it shows a
 * Dashboard popup on the robot that names the program and flags a robot model mismatch. The remote
 * file paths are kept in fields so SetLastUploadResult can publish them.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using NorraZo.Core.Programs;
using NorraZo.Execution.Export.UrScript;
using NorraZo.Execution.Remote;
using NorraZo.Execution.Remote.Dashboard;
using NorraZo.Execution.Remote.Sftp;
using NorraZo.Grasshopper.Parameters;

namespace NorraZo.Grasshopper.Components;

/// <summary>
/// Uploads generated URScript program files over SFTP on port 22.
/// </summary>
public sealed class FileUploadComponent : RobotProgramUploadComponent, IGH_VariableParameterComponent
{
    /// <summary>
    /// Port input name and nickname share one value, so FindInputIndex finds the toggled input by
    /// either of them.
    /// </summary>
    private const string PortInputName = "Port";
    private const string PortInputNickname = "Port";
    /// <summary>
    /// Remote paths from the latest delivery; they are empty until a delivery reports them, and a
    /// missing path from the result is stored as empty rather than null.
    /// </summary>
    private string lastUrpPath = string.Empty;
    private string lastScriptPath = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="FileUploadComponent"/> class.
    /// </summary>
    public FileUploadComponent()
        : base(
            "File Upload",
            "FileUpload",
            "Uploads generated URScript program files to the robot over SFTP on port 22.",
            "SelteTor",
            "   Send")
    {
    }

    /// <inheritdoc />
    public override Guid ComponentGuid => new("FD66AACE-F591-4490-AE70-ED33B2E320EC");

    /// <inheritdoc />
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // Registration order fixes indexes 0 IP, 1 Program, 2 Password, 3 Folder, 4 Upload, 5
        // Load, 6 Options; the Optional flags below address those indexes, so inserting an input
        // earlier would shift them.
        pManager.AddTextParameter(
            "Robot IP Address",
            "IP",
            "Robot IP address or host name.",
            GH_ParamAccess.item);
        pManager.AddParameter(
            new Param_Program(),
            "Program",
            "P",
            "Robot program to upload.",
            GH_ParamAccess.item);
        // The default password here is repeated as the local default in SolveInstance, so an
        // unread input and an unconnected input give the same value.
        pManager.AddTextParameter(
            "Robot Password",
            "PW",
            "Robot root password.",
            GH_ParamAccess.item,
            "easybot");
        pManager[2].Optional = true;
        pManager.AddTextParameter(
            "Folder",
            "F",
            "Optional subfolder inside the robot programs folder.",
            GH_ParamAccess.item,
            string.Empty);
        pManager[3].Optional = true;
        pManager.AddBooleanParameter(
            "Upload",
            "U",
            "Set true to upload once. Set false before uploading again.",
            GH_ParamAccess.item,
            false);
        pManager[4].Optional = true;
        pManager.AddBooleanParameter(
            "Load Program",
            "L",
            "Load the uploaded URP file when the robot is in Remote mode.",
            GH_ParamAccess.item,
            false);
        pManager[5].Optional = true;
        pManager.AddParameter(
            new Param_ProgramUploadOptions(),
            "Options",
            "O",
            "Optional upload behavior.",
            GH_ParamAccess.item);
        pManager[6].Optional = true;
    }

    /// <inheritdoc />
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        RegisterUploadResultOutputs(pManager);
        // These two outputs follow the base result outputs, and SetLastUploadResult writes them at
        // indexes 2 and 3, so the two must stay in step.
        pManager.AddTextParameter(
            "URP Path",
            "URP",
            "Full remote path of the uploaded URP file.",
            GH_ParamAccess.item);
        pManager.AddTextParameter(
            "Script Path",
            "Script",
            "Full remote path of the uploaded script file.",
            GH_ParamAccess.item);
    }

    /// <inheritdoc />
    protected override void SolveInstance(IGH_DataAccess da)
    {
        // Locals hold defaults; an optional input that fails to read leaves its default in place,
        // because the TryReadInput results for those inputs are ignored.
        string ipAddress = string.Empty;
        object? programValue = null;
        object? optionsValue = null;
        string password = "easybot";
        string remoteFolder = string.Empty;
        bool upload = false;
        bool loadProgram = false;
        int port = SftpRobotFileClient.DefaultPort;

        // Upload is checked first so that, while the trigger is off, missing IP or Program inputs
        // raise no error.
        if (!TryReadInput<bool>(da, "Upload", "U", ref upload))
        {
            SetUploadFailure(da, "The Upload input is missing or invalid.");
            return;
        }

        if (IsUploadInactive(da, upload))
        {
            return;
        }

        if (!TryReadInput<string>(da, "Robot IP Address", "IP", ref ipAddress)
            || !TryReadInput<object?>(da, "Program", "P", ref programValue))
        {
            SetUploadFailure(da, "Robot IP Address and Program inputs are required when uploading.");
            return;
        }
        // Password, Folder and Load Program are optional, so a failed read here is not an error.
        TryReadInput<string>(da, "Robot Password", "PW", ref password);
        TryReadInput<string>(da, "Folder", "F", ref remoteFolder);
        TryReadInput<bool>(da, "Load Program", "L", ref loadProgram);

        // Options is located by parameter type, falling back to its name, because the Port input
        // may sit before it.
        int optionsIndex = OptionsInputIndex();
        if (optionsIndex >= 0)
        {
            da.GetData(optionsIndex, ref optionsValue);
        }

        // Without the Port input the SFTP client's default port is used.
        int portIndex = PortInputIndex();
        if (portIndex != -1)
        {
            da.GetData(portIndex, ref port);
        }

        if (!TryUnwrapProgram(programValue, out BakedRobotProgram program))
        {
            SetUploadFailure(da, "Program input is not a valid robot program.");
            return;
        }

        if (!TryUnwrapOptions(optionsValue, out RobotProgramUploadOptions uploadOptions))
        {
            SetUploadFailure(da, "Options input is not a valid program upload options object.");
            return;
        }

        // BeginUpload is only reached after every input has been validated, so bad input never
        // starts a delivery.
        if (!BeginUpload(da))
        {
            return;
        }

        // The request may load the program but never starts it or checks that it runs; loadProgram
        // is the only execution flag taken from the inputs.
        RobotProgramDeliveryRequest deliveryRequest = RobotProgramDeliveryRequest.ForSftp(
            program,
            ipAddress,
            password,
            port,
            remoteFolder,
            uploadOptions.Execution,
            uploadOptions.Urp,
            new RobotProgramDeliveryExecutionOptions(
                loadProgram,
                startProgram: false,
                verifyProgramRunning: false));

        RobotProgramDeliveryResult result = DeliveryOperation.Deliver(deliveryRequest);
        LastUploadSucceeded = result.TransferSucceeded;
        // The status text joins the messages of every stage that was not Skipped, separated by
        // single spaces.
        LastStatus = string.Join(" ", System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(result.Stages, stage => stage.Status != RobotProgramDeliveryStageStatus.Skipped),
            stage => stage.Message));
        lastUrpPath = result.UrpRemotePath ?? string.Empty;
        lastScriptPath = result.ScriptRemotePath ?? string.Empty;

        // A failed load is only a warning; success or failure of the component follows
        // TransferSucceeded alone.
        RobotProgramDeliveryStageResult loadStage = result.GetStage(RobotProgramDeliveryStage.Loaded);
        if (loadStage.Status == RobotProgramDeliveryStageStatus.Failed)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, loadStage.Message);
        }
        // The popup is only attempted after a successful transfer, and its own failure cannot
        // change LastUploadSucceeded, which is already set.
        if (result.TransferSucceeded)
        {
            ShowUploadedProgramPopup(ipAddress, lastUrpPath, program.Robot.Model, loadStage);
        }

        PublishUploadResult(
            da,
            result.TransferSucceeded
                ? GH_RuntimeMessageLevel.Remark
                : GH_RuntimeMessageLevel.Error);
    }

    /// <inheritdoc />
    protected override System.Drawing.Bitmap? Icon => Plugin.PlaceholderIconFactory.CreateComponentIcon("File Upload_24x24.png", "SFTP");

    /// <inheritdoc />
    public override GH_Exposure Exposure => GH_Exposure.primary;

    /// <summary>
    /// Adds component-specific menu options.
    /// </summary>
    /// <param name="menu">Context menu.</param>
    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        // The menu item is shown checked while a Port input exists, and clicking it flips that
        // state.
        Menu_AppendItem(menu, "Port Input", TogglePortInput, true, PortInputIndex() != -1);
    }

    /// <summary>
    /// Toggles the optional SFTP port input.
    /// </summary>
    /// <param name="sender">Menu item.</param>
    /// <param name="eventArgs">Event data.</param>
    private void TogglePortInput(object sender, EventArgs eventArgs)
    {
        // An absent port input is inserted just before Options, or appended when there is no
        // Options input, so the option-handling order stays intact.
        int portIndex = PortInputIndex();
        if (portIndex == -1)
        {
            int optionsIndex = OptionsInputIndex();
            Params.RegisterInputParam(CreatePortParameter(), optionsIndex >= 0 ? optionsIndex : Params.Input.Count);
        }
        else
        {
            Params.UnregisterInputParameter(Params.Input[portIndex], true);
        }

        // Parameter layout is refreshed and the solution expired so the new input set takes effect
        // at once.
        Params.OnParametersChanged();
        ExpireSolution(true);
    }

    /// <summary>
    /// Opens a Dashboard connection to the robot and shows one popup made of the relative program
    /// path, the load message unless loading succeeded, and any model mismatch warning.
    /// </summary>
    private void ShowUploadedProgramPopup(
        string ipAddress,
        string urpPath,
        string programRobotModel,
        RobotProgramDeliveryStageResult loadResult)
    {
        try
        {
            using DashboardRobotClient dashboardClient = new(ipAddress, DashboardRobotClient.DefaultPort, 1000);
            string message = $"New Robot program uploaded: {GetProgramRelativePath(urpPath)}";
            if (loadResult.Status != RobotProgramDeliveryStageStatus.Succeeded)
            {
                message += $" {loadResult.Message}";
            }

            message += GetRobotModelMismatchWarning(dashboardClient, programRobotModel);
            dashboardClient.ShowPopup(message);
            LastStatus += " Dashboard popup shown.";
        }
        catch (Exception exception)
        {
            string message = $"Program files were uploaded, but the Dashboard popup could not be shown: {exception.Message}";
            LastStatus = $"{LastStatus} {message}";
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
        }
    }

    /// <summary>
    /// Returns empty when the program's model equals the robot's, ignoring case; otherwise returns
    /// a warning that starts with a space so it can be appended directly.
    /// </summary>
    private static string GetRobotModelMismatchWarning(DashboardRobotClient dashboardClient, string programRobotModel)
    {
        RobotStateReadIdentity robotIdentity = RobotStateReadOperation.NormalizeRobotIdentity(dashboardClient.GetRobotIdentification());
        string robotModel = robotIdentity.Model;
        return string.Equals(programRobotModel, robotModel, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : $" WARNING: Program is for {programRobotModel}; connected robot is {robotModel} ({GetSeriesName(robotIdentity)}).";
    }

    /// <summary>
    /// Strips everything up to the first "programs/", ignoring case, e.g. "/x/programs/sub/job.urp"
    /// becomes "sub/job.urp"; without it, the part after the last slash is kept, e.g.
    /// "/data/job.urp" becomes "job.urp", and a path with no slash is returned unchanged.
    /// </summary>
    private static string GetProgramRelativePath(string urpPath)
    {
        int programsIndex = urpPath.IndexOf("programs/", StringComparison.OrdinalIgnoreCase);
        if (programsIndex >= 0)
        {
            return urpPath[(programsIndex + "programs/".Length)..];
        }

        int lastSeparatorIndex = urpPath.LastIndexOf('/');
        return lastSeparatorIndex < 0 ? urpPath : urpPath[(lastSeparatorIndex + 1)..];
    }

    private static string GetSeriesName(RobotStateReadIdentity robotIdentity)
    {
        // Any identity that is not e-Series is labelled CB-Series.
        return robotIdentity.IsESeries ? "e-Series" : "CB-Series";
    }

    /// <inheritdoc />
    protected override void SetLastUploadResult(IGH_DataAccess da)
    {
        // The base writes its own result outputs first; the URP and script paths fill the two
        // outputs registered after them.
        base.SetLastUploadResult(da);
        da.SetData(2, lastUrpPath);
        da.SetData(3, lastScriptPath);
    }

    /// <summary>
    /// Creates the optional SFTP port input.
    /// </summary>
    /// <returns>Integer input parameter.</returns>
    private static IGH_Param CreatePortParameter()
    {
        Param_Integer parameter = new()
        {
            Name = PortInputName,
            NickName = PortInputNickname,
            Description = "Robot SFTP server port.",
            Access = GH_ParamAccess.item,
            Optional = true
        };
        // Persistent data gives an unconnected port input the default port instead of no value.
        parameter.SetPersistentData(SftpRobotFileClient.DefaultPort);
        return parameter;
    }

    private int PortInputIndex()
    {
        return FindInputIndex(PortInputName, PortInputNickname);
    }

    /// <summary>
    /// Returns false when the input is absent or Grasshopper yields no data; value is only
    /// overwritten on a successful read.
    /// </summary>
    private bool TryReadInput<T>(IGH_DataAccess da, string name, string nickname, ref T value)
    {
        int inputIndex = FindInputIndex(name, nickname);
        return inputIndex >= 0 && da.GetData(inputIndex, ref value);
    }

    /// <summary>
    /// Matches on name or nickname and returns the first hit, or -1 when no input matches.
    /// </summary>
    private int FindInputIndex(string name, string nickname)
    {
        for (int inputIndex = 0; inputIndex < Params.Input.Count; inputIndex++)
        {
            IGH_Param input = Params.Input[inputIndex];
            if (input.Name == name || input.NickName == nickname)
            {
                return inputIndex;
            }
        }

        return -1;
    }

    private int OptionsInputIndex()
    {
        for (int inputIndex = 0; inputIndex < Params.Input.Count; inputIndex++)
        {
            if (Params.Input[inputIndex] is Param_ProgramUploadOptions)
            {
                return inputIndex;
            }
        }

        return FindInputIndex("Options", "O");
    }

    /// <inheritdoc />
    bool IGH_VariableParameterComponent.CanInsertParameter(GH_ParameterSide side, int index)
    {
        // Refusing every insert and remove keeps users from changing inputs through the zoomable
        // UI; the port input is only toggled from the context menu.
        return false;
    }

    /// <inheritdoc />
    bool IGH_VariableParameterComponent.CanRemoveParameter(GH_ParameterSide side, int index)
    {
        return false;
    }

    /// <inheritdoc />
    IGH_Param? IGH_VariableParameterComponent.CreateParameter(GH_ParameterSide side, int index)
    {
        return null;
    }

    /// <inheritdoc />
    bool IGH_VariableParameterComponent.DestroyParameter(GH_ParameterSide side, int index)
    {
        return false;
    }

    /// <inheritdoc />
    void IGH_VariableParameterComponent.VariableParameterMaintenance()
    {
    }
}
