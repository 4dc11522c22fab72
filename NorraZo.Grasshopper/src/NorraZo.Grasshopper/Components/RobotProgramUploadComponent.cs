/*
 * Abstract base for Grasshopper components that upload a robot program, sharing a delivery
 * operation, the last result and two outputs, Uploaded and Status. It runs a one-shot trigger.
 * IsUploadInactive re-arms the latch while Upload is false, and BeginUpload lets only the first
 * solve with Upload true proceed. Later solves republish the stored result with a remark instead
 * of uploading again. SetLastUploadResult writes output indices 0 and 1, so derived components
 * need RegisterUploadResultOutputs to add these two outputs before any others.
 */
using NorraZo.Core.Programs;
using NorraZo.Execution.Export.UrScript;
using NorraZo.Execution.Remote;
using Grasshopper;
using Grasshopper.Kernel;

namespace NorraZo.Grasshopper.Components
{
    public abstract class RobotProgramUploadComponent : GH_Component
    {
        /// <summary>
        /// Set by BeginUpload and cleared only when Upload is seen as false.
        /// </summary>
        private bool uploadWasRequested;

        protected RobotProgramDeliveryOperation DeliveryOperation { get; } = new();

        /// <summary>
        /// Shown until the first attempt sets a real status.
        /// </summary>
        protected string LastStatus { get; set; } = "No upload attempted.";

        protected RobotProgramUploadComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        protected bool LastUploadSucceeded { get; set; }

        protected void RegisterUploadResultOutputs(GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter(
                "Uploaded",
                "OK",
                "True when the most recent upload attempt succeeded.",
                GH_ParamAccess.item);
            pManager.AddTextParameter(
                "Status",
                "S",
                "Upload status or error message.",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// When Upload is false, this re-arms the trigger and still writes the stored result, so
        /// outputs are not left empty.
        /// </summary>
        protected bool IsUploadInactive(IGH_DataAccess da, bool upload)
        {
            if (upload)
                return false;

            uploadWasRequested = false;
            SetLastUploadResult(da);
            return true;
        }

        /// <summary>
        /// Returns true only on the first call since the last re-arm; any repeat publishes the
        /// stored result and returns false.
        /// </summary>
        protected bool BeginUpload(IGH_DataAccess da)
        {
            if (!uploadWasRequested)
            {
                uploadWasRequested = true;
                return true;
            }

            SetLastUploadResult(da);
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Remark,
                "Upload already triggered. Set Upload to false, then true to upload again.");
            return false;
        }

        protected void SetUploadFailure(IGH_DataAccess da, string message)
        {
            LastUploadSucceeded = false;
            LastStatus = message;
            SetLastUploadResult(da);
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
        }

        protected void PublishUploadResult(IGH_DataAccess da, GH_RuntimeMessageLevel messageLevel)
        {
            SetLastUploadResult(da);
            AddRuntimeMessage(messageLevel, LastStatus);
        }

        /// <summary>
        /// Virtual so derived components can write extra outputs; the base writes indices 0 and 1.
        /// </summary>
        protected virtual void SetLastUploadResult(IGH_DataAccess da)
        {
            da.SetData(0, LastUploadSucceeded);
            da.SetData(1, LastStatus);
        }

        protected static bool TryUnwrapProgram(object? value, out BakedRobotProgram? program)
        {
            return GrasshopperValueConversion.TryGet(value, out program);
        }

        protected static bool TryUnwrapOptions(object? value, out RobotProgramUploadOptions options)
        {
            // Null options count as success and fall back to Default; any other value must
            // convert.
            if (value is null)
            {
                options = RobotProgramUploadOptions.Default;
                return true;
            }

            return GrasshopperValueConversion.TryGet(value, out options);
        }
    }
}
