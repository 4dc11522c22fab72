/*
 * Base class for Grasshopper components that publish robot state read over RTDE. It registers a
 * fixed output layout, caches the latest read in fields, and writes either that cache or a state
 * history to the outputs. Derived components record a result through ApplyReadResult, SetFailure
 * or SetInactive, then call SetRobotStateOutputs in the same solve. The cached fields persist
 * between solves, so outputs can keep the last good reading after a failure. An optional Debug
 * output can be inserted at index 1 from the context menu, which shifts every later output by one;
 * a change of robot model calls OnRobotModelChanged.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using NorraZo.Execution.Remote;
using NorraZo.Grasshopper.Parameters;
using NorraZo.RhinoIntegration;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace NorraZo.Grasshopper.Components;

public abstract class RobotStateFeedbackComponent : GH_Component
{
    /// <summary>
    /// The Debug output is inserted right after Connected. SetRobotStateOutputs relies on this
    /// position when it advances its running index.
    /// </summary>
    private const int DebugOutputInsertionIndex = 1;
    private const string DebugOutputName = "Debug";
    private const string DebugOutputNickname = "D";

    /// <summary>
    /// Cache of the last successful read. It is null before the first success and after a clearing
    /// failure; while null, only Connected, Debug and Robot Model are written.
    /// </summary>
    private RobotState? lastState;
    private string? lastRobotModel;
    private string lastStatus;
    private bool lastConnected;
    private string lastDebug = string.Empty;

    protected RobotStateFeedbackComponent(
        string name,
        string nickname,
        string description,
        string category,
        string subCategory,
        string initialStatus)
        : base(name, nickname, description, category, subCategory)
    {
        lastStatus = initialStatus;
    }

    /// <summary>
    /// When true, Joint Speeds, TCP Speed and Elbow Velocity are registered. SetRobotStateOutputs
    /// writes in the same order, so a change in one must be mirrored in the other.
    /// </summary>
    protected virtual bool IncludesMotionOutputs => false;

    protected virtual string ConnectedOutputDescription => "True when the most recent RTDE read succeeded.";

    protected bool LastConnected => lastConnected;

    protected string? LastRobotModel => lastRobotModel;

    /// <summary>
    /// Registration order defines output indices. With motion outputs the order is Connected,
    /// Model, Timestamp, Joints, Joint Speeds, TCP Plane, TCP Speed, Flange, Tool TCP, Elbow, Elbow
    /// Velocity, Robot State and IO State; without them the three speed outputs are absent.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBooleanParameter(
            "Connected",
            "C",
            ConnectedOutputDescription,
            GH_ParamAccess.item);

        pManager.AddTextParameter(
            "Robot Model",
            "M",
            "Robot model reported by Dashboard Server with the series suffix applied, for example ur5e or ur5.",
            GH_ParamAccess.item);

        pManager.AddGenericParameter(
            "Timestamp",
            "T",
            "Time values as [controller timestamp in seconds, local ISO 8601 packet-receipt timestamp].",
            GH_ParamAccess.list);

        pManager.AddNumberParameter(
            "Joints",
            "J",
            "Actual joint positions in radians.",
            GH_ParamAccess.list);

        if (IncludesMotionOutputs)
        {
            pManager.AddNumberParameter(
                "Joint Speeds",
                "JS",
                "Actual joint speeds in radians per second.",
                GH_ParamAccess.list);
        }

        pManager.AddPlaneParameter(
            "TCP Plane",
            "TCP",
            "Actual TCP pose in the selected document base frame.",
            GH_ParamAccess.item);

        if (IncludesMotionOutputs)
        {
            pManager.AddNumberParameter(
                "TCP Speed",
                "V",
                "Actual TCP speed vector, rotated into the selected document base frame.",
                GH_ParamAccess.list);
        }

        pManager.AddPlaneParameter(
            "Flange Plane",
            "F",
            "Robot flange pose in the selected document base frame, calculated from TCP pose and TCP offset.",
            GH_ParamAccess.item);

        pManager.AddPlaneParameter(
            "Tool TCP Plane",
            "TTCP",
            "TCP offset from the robot flange as a plane. Translation is converted from meters to document units.",
            GH_ParamAccess.item);

        pManager.AddPointParameter(
            "Elbow Position",
            "E",
            "Robot elbow position in the selected document base frame.",
            GH_ParamAccess.item);

        if (IncludesMotionOutputs)
        {
            pManager.AddVectorParameter(
                "Elbow Velocity",
                "EV",
                "Robot elbow velocity rotated into the selected document base frame.",
                GH_ParamAccess.item);
        }

        pManager.AddTextParameter(
            "Robot State",
            "ST",
            "State values as [Safety Status, Robot Mode, Program State], with each item prefixed by its label.",
            GH_ParamAccess.list);

        pManager.AddParameter(
            new Param_IoState(),
            "IO State",
            "IO",
            "Current robot I/O state. Connect to the IO State component to expose individual I/O lists.",
            GH_ParamAccess.item);
    }

    /// <summary>
    /// On success every cached field is replaced and Message shows the caller's text. On failure
    /// the status and diagnostics are recorded. When state is kept but the result carries no robot
    /// identity, the model is still cleared while the last state stays.
    /// </summary>
    protected void ApplyReadResult(
        RobotStateReadResult result,
        string successMessage,
        bool clearStateOnFailure)
    {
        if (result.Succeeded)
        {
            lastState = result.State;
            SetRobotModel(result.RobotIdentity.Model);
            lastStatus = result.Status;
            lastDebug = CreateDebugText(result);
            lastConnected = true;
            Message = successMessage;
            return;
        }

        SetFailure(result.Status, CreateDebugText(result), clearStateOnFailure);
        if (!clearStateOnFailure && result.RobotIdentity is null)
        {
            SetRobotModel(null);
        }
    }

    /// <summary>
    /// Marks the component disconnected and raises an error with the status. The cached state and
    /// model survive unless clearState is true.
    /// </summary>
    protected void SetFailure(string status, string diagnostics, bool clearState)
    {
        lastConnected = false;
        if (clearState)
        {
            lastState = null;
            SetRobotModel(null);
        }

        lastStatus = status;
        lastDebug = diagnostics;
        Message = "RTDE error";
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, lastStatus);
    }

    /// <summary>
    /// Unlike SetFailure, this leaves the cached state and model untouched and raises no runtime
    /// message.
    /// </summary>
    protected void SetInactive(string status, string message)
    {
        lastConnected = false;
        lastStatus = status;
        lastDebug = string.Empty;
        Message = message;
    }

    protected void SetRobotStateOutputs(
        IGH_DataAccess da,
        Plane robotBaseFrame,
        IReadOnlyList<RobotState>? history = null)
    {
        // index tracks the next output to write and must advance in registration order.
        int index = 0;
        da.SetData(index++, lastConnected);

        // The Debug output is written at its found position while index is bumped once. This lines
        // up only because Debug sits at index 1, right after Connected.
        int debugOutputIndex = FindDebugOutputIndex();
        if (debugOutputIndex != -1)
        {
            da.SetDataList(debugOutputIndex, new[]
            {
                "Status: " + lastStatus,
                "Debug: " + lastDebug
            });
            index++;
        }

        da.SetData(index++, lastRobotModel);
        // A history, when given, replaces the single-state outputs and needs no cached state.
        if (history is not null)
        {
            SetHistoryOutputs(da, index, history, robotBaseFrame);
            return;
        }

        // Without a cached state the remaining outputs are left unset and appear empty.
        if (lastState is null)
        {
            return;
        }

        // Units are captured once, so every geometry output in this solve uses the same document
        // unit context.
        ProgramUnitContext units = GrasshopperUnitContext.Capture();
        // Format "O" writes the receipt time in ISO 8601 round-trip form next to the controller
        // time in seconds.
        da.SetDataList(index++, new object[]
        {
            lastState.ControllerTimeSeconds,
            lastState.ReceivedAt.ToString("O")
        });
        da.SetDataList(index++, lastState.ActualJoints);
        if (IncludesMotionOutputs)
        {
            da.SetDataList(index++, lastState.ActualJointSpeeds);
        }

        da.SetData(index++, RobotStateOutputConversion.CreateTcpPlane(lastState.ActualTcpPose, units, robotBaseFrame));
        if (IncludesMotionOutputs)
        {
            da.SetDataList(
                index++,
                RobotStateOutputConversion.CreateTcpSpeed(lastState.ActualTcpSpeed, units, robotBaseFrame));
        }
        da.SetData(
            index++,
            RobotStateOutputConversion.CreateFlangePlane(lastState.ActualTcpPose, lastState.TcpOffset, units, robotBaseFrame));
        da.SetData(
            index++,
            RobotStateOutputConversion.CreateToolTcpPlane(lastState.TcpOffset, units));
        da.SetData(
            index++,
            RobotStateOutputConversion.CreatePointFromMeters(lastState.ElbowPosition, units, robotBaseFrame));
        if (IncludesMotionOutputs)
        {
            da.SetData(
                index++,
                RobotStateOutputConversion.CreateVectorFromMeters(lastState.ElbowVelocity, units, robotBaseFrame));
        }
        da.SetDataList(
            index++,
            RobotStateOutputConversion.CreateStateLabels(lastState));
        da.SetData(index, lastState.IoState);
    }

    /// <summary>
    /// Writes one tree per output, placing each state's values on branch {i} for its position i in
    /// the list. The trees cover timestamp, joints, TCP plane, flange plane, tool TCP plane, elbow
    /// position, state labels and I/O state in that order, with no speed or velocity outputs.
    /// </summary>
    private void SetHistoryOutputs(
        IGH_DataAccess da,
        int index,
        IReadOnlyList<RobotState> states,
        Plane baseFrame)
    {
        ProgramUnitContext units = GrasshopperUnitContext.Capture();

        da.SetDataTree(index++, HistoryTree(
            states,
            state => new[]
            {
                new GH_ObjectWrapper(state.ControllerTimeSeconds),
                new GH_ObjectWrapper(state.ReceivedAt.ToString("O"))
            }));
        da.SetDataTree(index++, HistoryTree(
            states,
            state => state.ActualJoints.Select(value => new GH_Number(value))));
        da.SetDataTree(index++, HistoryTree(
            states,
            state => new[]
            {
                new GH_Plane(RobotStateOutputConversion.CreateTcpPlane(
                    state.ActualTcpPose,
                    units,
                    baseFrame))
            }));
        da.SetDataTree(index++, HistoryTree(
            states,
            state => new[]
            {
                new GH_Plane(RobotStateOutputConversion.CreateFlangePlane(
                    state.ActualTcpPose,
                    state.TcpOffset,
                    units,
                    baseFrame))
            }));
        da.SetDataTree(index++, HistoryTree(
            states,
            state => new[]
            {
                new GH_Plane(RobotStateOutputConversion.CreateToolTcpPlane(state.TcpOffset, units))
            }));
        da.SetDataTree(index++, HistoryTree(
            states,
            state => new[]
            {
                new GH_Point(RobotStateOutputConversion.CreatePointFromMeters(
                    state.ElbowPosition,
                    units,
                    baseFrame))
            }));
        da.SetDataTree(index++, HistoryTree(
            states,
            state => RobotStateOutputConversion.CreateStateLabels(state)
                .Select(value => new GH_String(value))));
        da.SetDataTree(index, HistoryTree(
            states,
            state => new[]
            {
                new IoStateGoo(state.IoState)
            }));
    }

    /// <summary>
    /// Three states give branches {0}, {1} and {2}; an empty list gives an empty tree.
    /// </summary>
    private static GH_Structure<T> HistoryTree<T>(
        IReadOnlyList<RobotState> states,
        Func<RobotState, IEnumerable<T>> values)
        where T : IGH_Goo
    {
        var tree = new GH_Structure<T>();
        for (int index = 0; index < states.Count; index++)
        {
            tree.AppendRange(values(states[index]), new GH_Path(index));
        }

        return tree;
    }

    protected void AppendRobotStateDebugMenu(ToolStripDropDown menu)
    {
        // The item is shown checked while the Debug output exists, and clicking it toggles the
        // output.
        Menu_AppendItem(menu, "Show Debug Output", ToggleDebugOutputVisibility, true, FindDebugOutputIndex() != -1);
    }

    protected virtual void OnRobotModelChanged()
    {
    }

    /// <summary>
    /// Outputs are matched by both name and nickname, so renaming this output at registration
    /// breaks the check.
    /// </summary>
    protected static bool IsRobotModelOutput(IGH_Param output) =>
        output.Name == "Robot Model" && output.NickName == "M";

    protected void SetRobotModel(string? robotModel)
    {
        // The comparison ignores case, so a change from "UR5e" to "ur5e" keeps the stored spelling
        // and fires no callback. Null to null also counts as unchanged.
        if (string.Equals(lastRobotModel, robotModel, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        lastRobotModel = robotModel;
        OnRobotModelChanged();
    }

    private void ToggleDebugOutputVisibility(object sender, EventArgs eventArgs)
    {
        int existingIndex = FindDebugOutputIndex();
        if (existingIndex == -1)
        {
            // Adding or removing Debug shifts the index of every later output. The
            // parameter-change notice and the full re-solve below rebuild the outputs with the new
            // layout.
            Params.RegisterOutputParam(CreateDebugOutputParameter(), DebugOutputInsertionIndex);
        }
        else
        {
            Params.UnregisterOutputParameter(Params.Output[existingIndex], true);
        }

        Params.OnParametersChanged();
        ExpireSolution(true);
    }

    private int FindDebugOutputIndex()
    {
        for (int index = 0; index < Params.Output.Count; index++)
        {
            IGH_Param output = Params.Output[index];
            // Returns -1 when the output is absent, and callers treat -1 as hidden.
            if (output.Name == DebugOutputName && output.NickName == DebugOutputNickname)
            {
                return index;
            }
        }

        return -1;
    }

    private static IGH_Param CreateDebugOutputParameter() =>
        new Param_String
        {
            Name = DebugOutputName,
            NickName = DebugOutputNickname,
            Description = "Diagnostic values as [connection or read status, RTDE connection diagnostics].",
            Access = GH_ParamAccess.list
        };

    /// <summary>
    /// Without a failure only the connection diagnostics are returned. With a failure, the
    /// exception text follows " | Exception: " when diagnostics exist; otherwise the exception text
    /// stands alone, or an empty string is returned when there is no exception.
    /// </summary>
    private static string CreateDebugText(RobotStateReadResult result)
    {
        if (result.Failure is null)
        {
            return result.Diagnostics.ConnectionDiagnostics;
        }

        if (!string.IsNullOrWhiteSpace(result.Diagnostics.ConnectionDiagnostics))
        {
            return result.Diagnostics.ConnectionDiagnostics +
                   " | Exception: " + result.Failure.Exception?.ToString();
        }

        return result.Failure.Exception?.ToString() ?? string.Empty;
    }
}
