/*
 * Uploads a baked program as URScript straight to a controller's secondary TCP interface, using
 * the shared upload workflow from RobotProgramUploadComponent. The steps run in a fixed order:
 * read the required inputs, unwrap the program, check the Upload toggle, unwrap the options, call
 * BeginUpload, then deliver and record the outcome. Each step can end the solve early, and the
 * base class publishes the result.
 */
using System;
using System.Drawing;
using NorraZo.Execution.Export.UrScript;
using NorraZo.Plugin;

namespace NorraZo.Grasshopper.Components;

/// <summary>
/// Grasshopper component that uploads a baked robot program directly to the controller secondary interface.
/// </summary>
public sealed class DirectUploadComponent : RobotProgramUploadComponent
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DirectUploadComponent"/> class.
    /// </summary>
    public DirectUploadComponent()
        : base(
            "Direct Upload",
            "DirectUpload",
            "Uploads a generated URScript program directly to the robot secondary TCP interface on port 30002.",
            "SelteTor",
            "   Send")
    {
    }

    /// <inheritdoc />
    public override Guid ComponentGuid => new("E444FA2E-7114-418E-8547-7B75157D389D");

    /// <inheritdoc />
    protected override void RegisterInputParams(global::Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddTextParameter(
            "Robot IP Address",
            "IP",
            "Robot IP address or host name.",
            global::Grasshopper.Kernel.GH_ParamAccess.item);

        pManager.AddParameter(
            new NorraZo.Grasshopper.Parameters.Param_Program(),
            "Program",
            "P",
            "Robot program to upload.",
            global::Grasshopper.Kernel.GH_ParamAccess.item);

        pManager.AddBooleanParameter(
            "Upload",
            "U",
            "Set true to upload once. Set false before uploading again.",
            global::Grasshopper.Kernel.GH_ParamAccess.item,
            false);

        pManager.AddParameter(
            new NorraZo.Grasshopper.Parameters.Param_ProgramUploadOptions(),
            "Options",
            "O",
            "Optional upload behavior.",
            global::Grasshopper.Kernel.GH_ParamAccess.item);
        // Index 3 is the Options input, the only optional one.
        pManager[3].Optional = true;
    }

    /// <inheritdoc />
    protected override void RegisterOutputParams(global::Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
    {
        // The output set comes entirely from the base class, which keeps the upload components
        // consistent with each other.
        RegisterUploadResultOutputs(pManager);
    }

    /// <inheritdoc />
    protected override void SolveInstance(global::Grasshopper.Kernel.IGH_DataAccess da)
    {
        string ipAddress = string.Empty;
        da.GetData(0, ref ipAddress);

        object? rawProgram = null;
        object? rawOptions = null;
        bool upload = false;
        // Because of short-circuit evaluation, the Upload toggle is not read when the Program
        // input is missing.
        if (!da.GetData(1, ref rawProgram) || !da.GetData(2, ref upload))
        {
            return;
        }

        // The program is unwrapped before the toggle is checked, so an invalid program is reported
        // even when Upload is false.
        if (!RobotProgramUploadComponent.TryUnwrapProgram(rawProgram, out var bakedProgram))
        {
            SetUploadFailure(da, "Program input is not a valid robot program.");
            return;
        }

        if (IsUploadInactive(da, upload))
        {
            return;
        }

        // Options are read only once the upload is active, so invalid options go unreported while
        // the component is idle.
        da.GetData(3, ref rawOptions);
        if (!RobotProgramUploadComponent.TryUnwrapOptions(rawOptions, out var options))
        {
            SetUploadFailure(da, "Options input is not a valid program upload options object.");
            return;
        }

        if (!BeginUpload(da))
        {
            return;
        }

        // Only the Execution part of the options reaches the request.
        var deliveryResult = DeliveryOperation.Deliver(
            NorraZo.Execution.Remote.RobotProgramDeliveryRequest.ForSecondaryTcp(
                bakedProgram,
                ipAddress,
                options.Execution));
        // Adds nothing when the artifact is null or carries no file-upload guidance.
        AddLargeProgramMessage(deliveryResult.ScriptArtifact);

        // LastUploadSucceeded tracks only the transfer, while the message level follows the
        // overall Succeeded flag. A transfer that succeeds within a failed delivery is therefore
        // recorded as successful but published at Error level.
        LastUploadSucceeded = deliveryResult.TransferSucceeded;
        LastStatus = deliveryResult.Message;
        PublishUploadResult(da, deliveryResult.Succeeded ? global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Blank : global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error);
    }

    private void AddLargeProgramMessage(RobotProgramScriptArtifact? artifact)
    {
        // PreferFileUpload gives a warning and ConsiderFileUpload a remark, both with the same
        // text.
        if (artifact is not null && artifact.Guidance == RobotProgramExportGuidance.PreferFileUpload)
        {
            AddRuntimeMessage(
                global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                "Large robot program detected, consider using FTP upload if you experience issues.");
        }
        else if (artifact is not null && artifact.Guidance == RobotProgramExportGuidance.ConsiderFileUpload)
        {
            AddRuntimeMessage(
                global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Remark,
                "Large robot program detected, consider using FTP upload if you experience issues.");
        }
    }

    /// <inheritdoc />
    protected override System.Drawing.Bitmap Icon =>
        PlaceholderIconFactory.CreateComponentIcon("Direct Upload_24x24.png", "Up");

    /// <inheritdoc />
    public override global::Grasshopper.Kernel.GH_Exposure Exposure => global::Grasshopper.Kernel.GH_Exposure.primary;
}
