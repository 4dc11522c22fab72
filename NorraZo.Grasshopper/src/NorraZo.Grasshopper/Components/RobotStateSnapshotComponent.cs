/*
 * Reads a single RTDE robot state when the Snapshot input is pressed, keeps the captured states in
 * a history, and outputs them as one tree branch per saved snapshot plus a count. SolveInstance
 * hands the read to history.Update as a callback together with the Snapshot, Append and Clear
 * values. The history decides when the callback runs, and a null return means there is no state to
 * save. The history and the last robot model are stored in the Grasshopper file, so reopened
 * documents show earlier snapshots without a live connection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Execution.Remote;
using NorraZo.Grasshopper.Parameters;
using NorraZo.Plugin;
using NorraZo.RhinoIntegration;
using Rhino.Geometry;

namespace NorraZo.Grasshopper.Components;

/// <summary>
/// Captures one RTDE robot state when its Snapshot button is pressed.
/// </summary>
public sealed class RobotStateSnapshotComponent : RobotStateFeedbackComponent
{
    /// <summary>
    /// Frequency sent with each read request; this component only uses it for the one-shot snapshot
    /// read mode.
    /// </summary>
    private const double SnapshotFrequencyHz = 10.0;

    /// <summary>
    /// Lives for the component's lifetime, so captured states survive across solves and are what
    /// Write and Read serialize.
    /// </summary>
    private readonly RobotStateSnapshotHistory history =
        new RobotStateSnapshotHistory();

    public RobotStateSnapshotComponent()
        : base(
            name: "Robot State Snapshot",
            nickname: "RobotSnapshot",
            description:
                "Reads one robot state on each Snapshot button press. " +
                "Append retains all captured steps.",
            category: "SelteTor",
            subCategory: "  Feedback",
            initialStatus: "No snapshot has been read.")
    {
    }

    public override Guid ComponentGuid =>
        new Guid("A4EEAC73-C420-4D12-ADE6-7D4DC9CE5C80");

    protected override string ConnectedOutputDescription =>
        "True when the most recent RTDE snapshot read succeeded. " +
        "Restored snapshots do not indicate a live connection.";

    protected override void RegisterInputParams(
        GH_InputParamManager pManager)
    {
        pManager.AddTextParameter(
            "Robot IP Address",
            "IP",
            "Robot IP address or host name. Required when capturing a snapshot.",
            GH_ParamAccess.item);
        // Optional so the component can still solve without an address, which lets it show
        // restored snapshots or clear them; the address is only checked once a capture is
        // attempted.
        pManager[0].Optional = true;

        pManager.AddBooleanParameter(
            "Snapshot",
            "S",
            "Reads once on the false-to-true transition. " +
            "Release the button before another capture.",
            GH_ParamAccess.item,
            false);

        pManager.AddPlaneParameter(
            "Robot Base Frame",
            "B",
            "Robot-base plane in document coordinates used to place feedback geometry.",
            GH_ParamAccess.item,
            Plane.WorldXY);

        pManager.AddBooleanParameter(
            "Append",
            "A",
            "Append each successful capture to the saved steps. " +
            "False replaces saved steps on the next successful capture.",
            GH_ParamAccess.item,
            false);

        pManager.AddBooleanParameter(
            "Clear",
            "Clr",
            "Clear saved steps. Clear takes priority over Snapshot.",
            GH_ParamAccess.item,
            false);
    }

    protected override void RegisterOutputParams(
        GH_OutputParamManager pManager)
    {
        base.RegisterOutputParams(pManager);

        // Outputs added by the base class from index 2 onward become trees that carry the whole
        // history; the first two keep the access the base gave them.
        for (int index = 2; index < pManager.ParamCount; index++)
        {
            pManager[index].Access = GH_ParamAccess.tree;
            pManager[index].Description +=
                " One branch per saved snapshot, in capture order.";
        }

        // Registered last, so SolveInstance addresses it as Params.Output.Count - 1.
        pManager.AddIntegerParameter(
            "Count",
            "N",
            "Number of saved snapshots.",
            GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        string ipAddress = string.Empty;
        bool snapshot = false;
        bool append = false;
        bool clear = false;
        Plane robotBaseFrame = Plane.WorldXY;

        // The return value is ignored because the input is optional; an unset address stays empty
        // and is rejected inside the read callback.
        da.GetData(0, ref ipAddress);
        // If any of the remaining inputs cannot be read, the solve stops before touching the
        // history or setting any outputs.
        if (!da.GetData(1, ref snapshot) ||
            !da.GetData(2, ref robotBaseFrame) ||
            !da.GetData(3, ref append) ||
            !da.GetData(4, ref clear))
        {
            return;
        }

        history.Update(
            snapshot,
            append,
            clear,
            () =>
            {
                // These checks sit inside the callback, so their failures are reported only when a
                // capture is actually attempted.
                if (!robotBaseFrame.IsValid)
                {
                    SetFailure(
                        "Robot Base Frame must be a valid plane.",
                        string.Empty,
                        false);
                    return null;
                }

                if (string.IsNullOrWhiteSpace(ipAddress))
                {
                    SetFailure(
                        "Robot IP Address is required.",
                        string.Empty,
                        false);
                    return null;
                }

                using RobotStateReadOperation operation = new RobotStateReadOperation();

                RobotStateReadResult result = operation.Read(
                    new RobotStateReadRequest(
                        ipAddress,
                        SnapshotFrequencyHz,
                        RobotStateReadMode.Snapshot));

                // ApplyReadResult reports both success and failure. A failed read returns null, so
                // nothing is added to the history.
                ApplyReadResult(result, "RTDE snapshot", clearStateOnFailure: false);
                return result.Succeeded ? result.State : null;
            });

        // Clear overrides the count message; the count is shown only after a successful live read,
        // otherwise the message set by a failure or by restoring stays in place.
        if (clear)
        {
            SetInactive("Saved snapshots cleared.", "Snapshots cleared");
        }
        else if (LastConnected)
        {
            Message = $"Snapshots: {history.States.Count}";
        }

        // The plane is checked again here because the callback may not have run. Feedback geometry
        // cannot be placed, but the count is still output.
        if (!robotBaseFrame.IsValid)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Error,
                "Robot Base Frame must be a valid plane.");
            da.SetData(Params.Output.Count - 1, history.States.Count);
            return;
        }

        SetRobotStateOutputs(da, robotBaseFrame, history.States);
        da.SetData(Params.Output.Count - 1, history.States.Count);
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        using MemoryStream stream = new MemoryStream();
        // The history is written as a byte array under its own key before the base data; a missing
        // robot model is stored as an empty string so the key always exists.
        history.Write(stream);
        writer.SetByteArray("SnapshotHistory", stream.ToArray());
        writer.SetString(
            "SnapshotRobotModel",
            LastRobotModel ?? string.Empty);
        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // Base data is read first, then the history. A missing history key resets it to empty
        // instead of leaving the current states in place.
        bool read = base.Read(reader);

        if (reader.ItemExists("SnapshotHistory"))
        {
            using MemoryStream stream = new MemoryStream(
                reader.GetByteArray("SnapshotHistory"));
            history.Read(stream);
        }
        else
        {
            history.Restore(Array.Empty<RobotState>());
        }

        if (reader.ItemExists("SnapshotRobotModel"))
        {
            // The model is only set when the key is present, so a file without it leaves the
            // current model untouched.
            SetRobotModel(reader.GetString("SnapshotRobotModel"));
        }

        // Restored data comes from the file, not the robot, so the component is marked inactive
        // until the next successful Snapshot read.
        SetInactive(
            "Saved snapshots restored. Press Snapshot to read the robot.",
            $"Snapshots: {history.States.Count}");
        return read;
    }

    protected override Bitmap Icon =>
        PlaceholderIconFactory.CreateComponentIcon(
            "Robot State Snapshot_24x24_2.png",
            "Ss");

    public sealed override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override void AppendAdditionalComponentMenuItems(
        ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        AppendRobotStateDebugMenu(menu);
    }
}
