/*
 * Polls a robot's state over RTDE on a timer while Activate is true and publishes it through the
 * outputs defined by RobotStateFeedbackComponent. Each solve runs in order: it checks the inputs,
 * does one read through the single RobotStateReadOperation, caches the result in the base class
 * and writes the outputs. It then asks the document to solve again after one polling interval, so
 * the solve loop is the poll loop. Turning the monitor off, giving a bad frequency or address,
 * removing the component or closing the document disposes the reader and stops rescheduling.
 */
using Grasshopper.Kernel;
using NorraZo.Execution.Remote;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NorraZo.Grasshopper.Components;

public sealed class RobotStateComponent : RobotStateFeedbackComponent
{
    private const double DefaultPollFrequencyHz = 10.0;
    private const double MaximumPollFrequencyHz = 500.0;

    /// <summary>
    /// Set while a scheduled solution is waiting, so several solves within one interval add at most
    /// one callback. It is cleared by the callback itself and on removal or close.
    /// </summary>
    private bool pollSchedulePending;
    private readonly RobotStateReadOperation readOperation = new();
    /// <summary>
    /// Last accepted frequency. It stays unchanged when a requested value is rejected.
    /// </summary>
    private double pollFrequencyHz = DefaultPollFrequencyHz;

    public RobotStateComponent()
        : base(
            "Robot State Monitor",
            "RobotStateMonitor",
            "Reads the current robot state from RTDE on port 30004 while active.",
            "SelteTor",
            "  Feedback",
            "Monitor is inactive.")
    {
    }

    public override Guid ComponentGuid => new("5A8F812F-C0C1-469B-84ED-16A70E6F9D29");

    protected override bool IncludesMotionOutputs => true;

    /// <summary>
    /// Keeps the Robot Model output out of the per-poll expiry. Its downstream consumers then
    /// recompute only when OnRobotModelChanged reports a new model, not on every poll.
    /// </summary>
    protected override void ExpireDownStreamObjects()
    {
        foreach (IGH_Param output in Params.Output)
        {
            if (!IsRobotModelOutput(output))
            {
                output.ExpireSolution(false);
            }
        }
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter(
            "Robot IP Address",
            "IP",
            "Robot IP address or host name.",
            GH_ParamAccess.item);

        pManager.AddBooleanParameter(
            "Activate",
            "P",
            "Continuously read robot state while true.",
            GH_ParamAccess.item,
            false);

        pManager.AddNumberParameter(
            "Frequency",
            "Hz",
            "RTDE output and Grasshopper polling frequency in Hertz. Values above 500 Hz are clamped.",
            GH_ParamAccess.item,
            DefaultPollFrequencyHz);

        pManager.AddPlaneParameter(
            "Robot Base Frame",
            "B",
            "Robot-base plane in document coordinates used to place feedback geometry.",
            GH_ParamAccess.item,
            Plane.WorldXY);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        string ip = string.Empty;
        bool active = false;
        double requestedFrequencyHz = DefaultPollFrequencyHz;
        Plane robotBaseFrame = Plane.WorldXY;

        da.GetData(0, ref ip);
        // The address result is ignored because an empty address only matters while active. If any
        // other input cannot be read, the solve ends with no outputs set.
        if (!da.GetData(1, ref active) || !da.GetData(2, ref requestedFrequencyHz) || !da.GetData(3, ref robotBaseFrame))
        {
            return;
        }

        if (!robotBaseFrame.IsValid)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Robot Base Frame must be a valid plane.");
            return;
        }

        if (!TrySetPollFrequency(requestedFrequencyHz))
        {
            // Each early exit disposes the reader but still writes outputs, so the last cached
            // state stays visible while Connected reports false.
            readOperation.Dispose();
            SetFailure("Polling frequency must be greater than zero.", string.Empty, false);
            SetRobotStateOutputs(da, robotBaseFrame);
            return;
        }

        if (!active)
        {
            readOperation.Dispose();
            SetInactive("Monitor is inactive.", "RTDE off");
            SetRobotStateOutputs(da, robotBaseFrame);
            return;
        }

        if (string.IsNullOrWhiteSpace(ip))
        {
            readOperation.Dispose();
            SetFailure("Robot IP Address is required.", string.Empty, false);
            SetRobotStateOutputs(da, robotBaseFrame);
            return;
        }

        // Sends the clamped frequency, not the raw input. clearStateOnFailure false keeps the
        // previous state on the outputs when a read fails.
        RobotStateReadResult result = readOperation.Read(new RobotStateReadRequest(ip, pollFrequencyHz, RobotStateReadMode.Latest));
        ApplyReadResult(result, $"RTDE active {pollFrequencyHz:0.##} Hz", clearStateOnFailure: false);
        SetRobotStateOutputs(da, robotBaseFrame);
        // Only the active path reaches this call, so any early return above ends polling.
        ScheduleNextPoll();
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        pollSchedulePending = false;
        readOperation.Dispose();
        base.RemovedFromDocument(document);
    }

    public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
    {
        if (context == GH_DocumentContext.Close)
        {
            pollSchedulePending = false;
            readOperation.Dispose();
        }

        base.DocumentContextChanged(document, context);
    }

    protected override Bitmap Icon => Plugin.PlaceholderIconFactory.CreateComponentIcon("Robot State Monitor_24x24.png", "St");

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        AppendRobotStateDebugMenu(menu);
    }

    protected override void OnRobotModelChanged()
    {
        foreach (IGH_Param output in Params.Output)
        {
            if (IsRobotModelOutput(output))
            {
                output.ExpireSolution(false);
                return;
            }
        }
    }

    private void ScheduleNextPoll()
    {
        if (pollSchedulePending)
        {
            return;
        }

        var document = OnPingDocument();
        if (document is null)
        {
            return;
        }

        pollSchedulePending = true;
        // Clears the flag before expiring this component, so the solve it triggers can schedule
        // the next poll.
        document.ScheduleSolution(GetPollIntervalMilliseconds(), _ =>
        {
            pollSchedulePending = false;
            ExpireSolution(false);
        });
    }

    private bool TrySetPollFrequency(double requestedFrequencyHz)
    {
        // Rejects NaN, infinities, zero and negatives. A value above the limit, such as 750 Hz,
        // becomes 500 Hz with a warning, and the solve continues.
        if (double.IsNaN(requestedFrequencyHz) || double.IsInfinity(requestedFrequencyHz) || requestedFrequencyHz <= 0.0)
        {
            return false;
        }

        pollFrequencyHz = Math.Min(requestedFrequencyHz, MaximumPollFrequencyHz);
        if (requestedFrequencyHz > MaximumPollFrequencyHz)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Polling frequency is limited to 500 Hz.");
        }

        return true;
    }

    /// <summary>
    /// Rounds the period to whole milliseconds: 10 Hz gives 100 ms, 3 Hz gives 333 ms and 500 Hz
    /// gives 2 ms. The result is never below 1 ms.
    /// </summary>
    private int GetPollIntervalMilliseconds() =>
        Math.Max(1, (int)Math.Round(1000.0 / pollFrequencyHz));
}
