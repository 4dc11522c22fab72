/*
 * Records robot joint or TCP positions through a RobotStateRecordingSession, polling it from
 * ordinary Grasshopper solves so the canvas is not blocked. Each SolveInstance reads the seven
 * inputs and packs them into a RobotStateRecordingRequest. It passes the request to the session's
 * Update and turns the returned update into messages and outputs. When the update asks for it,
 * ScheduleNextUpdate queues a delayed solution on the document. The schedulePending flag stops a
 * second callback from being queued while one is waiting. Dropdown value lists for the two mode
 * inputs are added when the component is added to a document, and the session is disposed on
 * removal or document close.
 */
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using NorraZo.Execution.Remote;
using NorraZo.Execution.Remote.RTDE;
using NorraZo.Grasshopper.Parameters;
using System;
using System.Linq;
using Grasshopper;

namespace NorraZo.Grasshopper.Components
{
    public sealed class RtdeRecordingComponent : GH_Component
    {
        /// <summary>
        /// These input indexes must match the registration order in RegisterInputParams: Position
        /// Mode is the second input and Write Mode is the seventh. SolveInstance and the value-list
        /// helpers both rely on them.
        /// </summary>
        private const int PositionModeInputIndex = 1;
        private const int WriteModeInputIndex = 6;
        /// <summary>
        /// SolveInstance casts these integer codes to the recording enums by numeric value, and the
        /// dropdown items use them as their values. Each dropdown choice therefore selects the enum
        /// member with that number.
        /// </summary>
        private const int TcpModeValue = 0;
        private const int JointModeValue = 1;
        private const int OverwriteModeValue = 0;
        private const int AppendModeValue = 1;
        /// <summary>
        /// Set when a delayed solution is queued. It is cleared by that callback, or on removal or
        /// document close, so repeated solves during one wait don't stack callbacks.
        /// </summary>
        private bool schedulePending;

        /// <summary>
        /// One session per component instance that lives across solves, so any state carried
        /// between Update calls is held here rather than in the component.
        /// </summary>
        private readonly RobotStateRecordingSession recordingSession = new RobotStateRecordingSession();

        public RtdeRecordingComponent()
            : base(
                "Position Recording",
                "PositionRecord",
                "Records robot joint or TCP positions without blocking Grasshopper.",
                "SelteTor",
                "  Feedback")
        {
        }

        public override Guid ComponentGuid
            => new Guid("56105C51-CF6C-458C-A915-E6EDC3B2D71D");

        /// <summary>
        /// Registration order fixes the indexes that SolveInstance reads by number (0 and 2 to 5)
        /// and by constant. Reordering these calls means changing both.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter(
                "Robot IP Address",
                "IP",
                "Robot IP address or host name.",
                GH_ParamAccess.item);

            pManager.AddIntegerParameter(
                "Position Mode",
                "M",
                "Recorded position mode. Use 0 for TCP or 1 for Joint.",
                GH_ParamAccess.item,
                TcpModeValue);

            pManager.AddNumberParameter(
                "Recording Frequency",
                "Hz",
                "RTDE recording frequency in Hertz. Values above 500 Hz are clamped.",
                GH_ParamAccess.item,
                10.0);

            pManager.AddBooleanParameter(
                "Record",
                "R",
                "Record robot state while true. A rising edge starts a new recording.",
                GH_ParamAccess.item,
                false);

            pManager.AddNumberParameter(
                "Maximum Record Time",
                "MaxT",
                "Maximum recording time in seconds. Use 0 for no time limit.",
                GH_ParamAccess.item,
                60.0);

            pManager.AddPlaneParameter(
                "Robot Base Frame",
                "B",
                "Robot-base plane in document coordinates used to place recorded TCP geometry.",
                GH_ParamAccess.item,
                Rhino.Geometry.Plane.WorldXY);

            pManager.AddIntegerParameter(
                "Write Mode",
                "W",
                "Use 0 to overwrite prior samples when recording starts or 1 to append the new recording.",
                GH_ParamAccess.item,
                OverwriteModeValue);
        }

        /// <summary>
        /// Output order matches the SetData indexes 0 to 5 used in SetOutputs.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter(
                "Recording",
                "R",
                "True while the worker is actively recording.",
                GH_ParamAccess.item);

            pManager.AddTextParameter(
                "Status",
                "S",
                "Recording status.",
                GH_ParamAccess.item);

            pManager.AddIntegerParameter(
                "Count",
                "C",
                "Number of recorded samples.",
                GH_ParamAccess.item);

            pManager.AddNumberParameter(
                "Controller Time",
                "T",
                "Robot controller timestamp in seconds for each sample.",
                GH_ParamAccess.list);

            pManager.AddNumberParameter(
                "Joint Positions",
                "J",
                "Recorded joint positions in radians, one branch per sample in Joint mode.",
                GH_ParamAccess.tree);

            pManager.AddPlaneParameter(
                "TCP Planes",
                "TCP",
                "Recorded TCP planes in TCP mode. Translation is converted from meters to document units.",
                GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            var ipAddress = string.Empty;
            var positionModeValue = TcpModeValue;
            var writeModeValue = OverwriteModeValue;
            var recordingFrequencyHz = 10.0;
            var maximumRecordTimeSeconds = 0.0;
            var record = false;
            var robotBaseFrame = Rhino.Geometry.Plane.WorldXY;

            // The result of this read is ignored, so an unconnected IP input leaves ipAddress as
            // string.Empty. The solve then continues and passes that empty string to the session.
            da.GetData(0, ref ipAddress);

            // If any other input fails to read, the solve ends with no outputs and no new
            // schedule. This also stops the polling loop until something else expires the
            // component.
            if (!da.GetData(PositionModeInputIndex, ref positionModeValue)
                || !da.GetData(2, ref recordingFrequencyHz)
                || !da.GetData(3, ref record)
                || !da.GetData(4, ref maximumRecordTimeSeconds)
                || !da.GetData(5, ref robotBaseFrame)
                || !da.GetData(WriteModeInputIndex, ref writeModeValue))
            {
                return;
            }

            // This is checked before Update, so a bad frame stops the solve without the session
            // being touched.
            if (!robotBaseFrame.IsValid)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "Robot Base Frame must be a valid plane.");
                return;
            }

            // Both mode integers are cast straight to their enums. Frequency and time limit go to
            // the session exactly as read.
            var update = recordingSession.Update(new RobotStateRecordingRequest(
                ipAddress,
                (RobotStateRecordingPositionMode)positionModeValue,
                (RobotStateRecordingWriteMode)writeModeValue,
                recordingFrequencyHz,
                record,
                maximumRecordTimeSeconds));

            // Message is the short text Grasshopper draws under the component on the canvas.
            Message = update.DisplayMessage;

            // Errors and warnings are reported but don't stop the outputs from being written
            // below.
            if (update.Error is not null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, update.Error);
            }

            foreach (var warning in update.Warnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            }

            SetOutputs(da, update, robotBaseFrame);

            // Scheduling comes last and only when the session asks for it. ScheduleFrequencyHz,
            // not the input frequency, sets the delay.
            if (update.ShouldSchedule)
            {
                ScheduleNextUpdate(update.ScheduleFrequencyHz);
            }
        }

        /// <summary>
        /// Resetting schedulePending before disposing means a later ScheduleNextUpdate is not
        /// blocked by a flag left set.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            schedulePending = false;
            recordingSession.Dispose();
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Only the Close context disposes the session; other context changes leave it running.
        /// </summary>
        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            if (context == GH_DocumentContext.Close)
            {
                schedulePending = false;
                recordingSession.Dispose();
            }

            base.DocumentContextChanged(document, context);
        }

        /// <summary>
        /// After the base registration, each helper adds its dropdown only if the matching input
        /// has no source.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            AddPositionModeValueList(document);
            AddWriteModeValueList(document);
        }

        protected override System.Drawing.Bitmap Icon
            => NorraZo.Plugin.PlaceholderIconFactory.CreateComponentIcon(
                "Record Robot_24x24.png",
                "Rec");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// All six outputs are written on every call. The outputs for the mode not in use get empty
        /// data instead of keeping earlier values. Count, the time list and the TCP plane list all
        /// follow sample order, one item per sample. The branch is chosen by update.PositionMode as
        /// reported by the session, not by the raw input.
        /// </summary>
        private void SetOutputs(
            IGH_DataAccess da,
            RobotStateRecordingUpdate update,
            Rhino.Geometry.Plane robotBaseFrame)
        {
            var samples = update.Samples;
            // Captured once per call and shared by every plane conversion, so all planes from one
            // solve use the same document units.
            var unitContext = GrasshopperUnitContext.Capture();

            da.SetData(0, update.IsRecording);
            da.SetData(1, update.Status);
            da.SetData(2, samples.Length);
            da.SetDataList(
                3,
                Array.ConvertAll(
                    samples,
                    sample => sample.State.ControllerTimeSeconds));

            if (update.PositionMode == RobotStateRecordingPositionMode.Joint)
            {
                da.SetDataTree(4, BuildJointTree(samples));
                da.SetDataList(5, Array.Empty<Rhino.Geometry.Plane>());
                return;
            }

            // Any mode other than Joint, including TCP, takes this path. J gets an empty tree and
            // TCP gets one plane per sample, built from ActualTcpPose and placed relative to
            // robotBaseFrame.
            da.SetDataTree(4, new GH_Structure<GH_Number>());
            da.SetDataList(
                5,
                Array.ConvertAll(
                    samples,
                    sample => RobotStateOutputConversion.CreateTcpPlane(
                        sample.State.ActualTcpPose,
                        unitContext,
                        robotBaseFrame)));
        }

        private void ScheduleNextUpdate(double frequencyHz)
        {
            // A callback is already waiting, and it will expire the component anyway.
            if (schedulePending)
            {
                return;
            }

            // OnPingDocument is null when the component is not in a document. Nothing is scheduled
            // then, and the flag stays clear.
            var document = OnPingDocument();

            if (document is null)
            {
                return;
            }

            // The flag is set before ScheduleSolution, so a solve that runs before the callback
            // fires stops at the guard above.
            schedulePending = true;

            // The delay is the sample period in milliseconds, clamped to 100–500. For example, 10
            // Hz gives 1000/10 = 100 ms and 4 Hz gives 250 ms. 1 Hz gives 1000, which becomes 500,
            // and 50 Hz gives 20, which is raised to 100. The canvas therefore refreshes at most
            // about ten times a second whatever the recording rate.
            var delayMilliseconds = Math.Max(
                100,
                Math.Min(
                    500,
                    (int)Math.Round(1000.0 / frequencyHz)));

            // The callback clears the flag first, then expires the component without recomputing.
            // The scheduled solution that follows reruns SolveInstance, which polls the session
            // and may schedule again.
            document.ScheduleSolution(delayMilliseconds, _ =>
            {
                schedulePending = false;
                ExpireSolution(false);
            });
        }

        /// <summary>
        /// Adds a TCP/Joint dropdown and wires it to Position Mode only when that input exists and
        /// has no source. An input the user has already wired, or one wired by an earlier call, is
        /// left alone.
        /// </summary>
        private void AddPositionModeValueList(GH_Document document)
        {
            if (Params.Input.Count <= PositionModeInputIndex
                || Params.Input[PositionModeInputIndex].Sources.Count > 0)
            {
                return;
            }

            var valueList = new global::Grasshopper.Kernel.Special.GH_ValueList
            {
                Name = "Position Mode",
                NickName = "Position Mode",
                Description = "Recorded position mode.",
                ListMode = global::Grasshopper.Kernel.Special.GH_ValueListMode.DropDown
            };

            // Item values are the mode constants as text, which Grasshopper converts for the
            // integer input. SelectItem(0) picks TCP, matching the input's default.
            valueList.ListItems.Clear();
            valueList.ListItems.Add(new global::Grasshopper.Kernel.Special.GH_ValueListItem("TCP", TcpModeValue.ToString()));
            valueList.ListItems.Add(new global::Grasshopper.Kernel.Special.GH_ValueListItem("Joint", JointModeValue.ToString()));
            valueList.SelectItem(0);
            // Attributes must exist before Pivot can be set. The offset puts the list 170 units
            // left of the component, near its top.
            valueList.CreateAttributes();

            if (Attributes is not null && valueList.Attributes is not null)
            {
                var position = Attributes.Pivot;
                valueList.Attributes.Pivot = new System.Drawing.PointF(
                    position.X - 170,
                    position.Y + 24);
            }

            // The list is added to the document before being wired as the input's source.
            document.AddObject(valueList, false);
            Params.Input[PositionModeInputIndex].AddSource(valueList);
        }

        /// <summary>
        /// Same steps as AddPositionModeValueList, for the Write Mode input. Overwrite is selected
        /// by default, and the list sits lower (Y + 174), beside the last input.
        /// </summary>
        private void AddWriteModeValueList(GH_Document document)
        {
            if (Params.Input.Count <= WriteModeInputIndex
                || Params.Input[WriteModeInputIndex].Sources.Count > 0)
            {
                return;
            }

            var valueList = new global::Grasshopper.Kernel.Special.GH_ValueList
            {
                Name = "Write Mode",
                NickName = "Write Mode",
                Description = "Controls whether a new recording overwrites or appends samples.",
                ListMode = global::Grasshopper.Kernel.Special.GH_ValueListMode.DropDown
            };

            valueList.ListItems.Clear();
            valueList.ListItems.Add(new global::Grasshopper.Kernel.Special.GH_ValueListItem("Overwrite", OverwriteModeValue.ToString()));
            valueList.ListItems.Add(new global::Grasshopper.Kernel.Special.GH_ValueListItem("Append", AppendModeValue.ToString()));
            valueList.SelectItem(0);
            valueList.CreateAttributes();

            if (Attributes is not null && valueList.Attributes is not null)
            {
                var position = Attributes.Pivot;
                valueList.Attributes.Pivot = new System.Drawing.PointF(
                    position.X - 170,
                    position.Y + 174);
            }

            document.AddObject(valueList, false);
            Params.Input[WriteModeInputIndex].AddSource(valueList);
        }

        /// <summary>
        /// Builds one branch per sample, named by sample.Index rather than array position, holding
        /// that sample's ActualJoints values in order. Append adds to an existing branch if two
        /// samples share an Index, and an empty array gives an empty tree.
        /// </summary>
        private static GH_Structure<GH_Number> BuildJointTree(RecordedRobotStateSample[] samples)
        {
            var tree = new GH_Structure<GH_Number>();

            foreach (var sample in samples)
            {
                var path = new GH_Path(sample.Index);

                foreach (var joint in sample.State.ActualJoints)
                {
                    tree.Append(new GH_Number(joint), path);
                }
            }

            return tree;
        }
    }
}
