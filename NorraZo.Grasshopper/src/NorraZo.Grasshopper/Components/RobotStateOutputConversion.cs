/*
 * Converts values reported by the robot in its metric base frame (poses, points, vectors and
 * speeds) into Rhino document geometry or arrays placed by a user-supplied base plane, and formats
 * numeric status codes as readable labels. Each method that takes a base plane first turns it into
 * a metric pose through CreateBasePose. It then composes or applies that pose to the robot values.
 * Plane and point results are scaled back into document units only at the end, while
 * CreateTcpSpeed and CreateTcpPose return unscaled arrays. Pose arrays hold three position values
 * followed by a three-component rotation vector.
 */
using System;
using System.Collections.Generic;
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
using Quaternion = NorraZo.Core.Geometry.Quaternion;

namespace NorraZo.Grasshopper.Components;

internal static class RobotStateOutputConversion
{
    public static Plane CreateTcpPlane(
        IReadOnlyList<double> tcpPose,
        ProgramUnitContext unitContext,
        Plane robotBaseFrame)
    {
        // The base pose is built in metres so that composing it with the metre-based TCP pose
        // mixes no units; PlaneFromPose rescales the composed result into document units.
        Pose basePose = CreateBasePose(robotBaseFrame, unitContext);
        Pose pose = basePose * CreatePose(tcpPose);
        return RhinoGeometryConversions.PlaneFromPose(
            pose,
            unitContext.MetersToDocumentScale);
    }

    public static Plane CreateFlangePlane(
        IReadOnlyList<double> actualTcpPose,
        IReadOnlyList<double> tcpOffset,
        ProgramUnitContext unitContext,
        Plane robotBaseFrame)
    {
        // The reported TCP pose equals flange times tool offset, so multiplying by the inverse of
        // the offset on the right recovers the flange pose before the base frame is applied.
        Pose tcpPose = CreatePose(actualTcpPose);
        Pose tool = CreatePose(tcpOffset);
        Pose flange = tcpPose * tool.Inverse();
        Pose basePose = CreateBasePose(robotBaseFrame, unitContext);

        return RhinoGeometryConversions.PlaneFromPose(
            basePose * flange,
            unitContext.MetersToDocumentScale);
    }

    public static Plane CreateToolTcpPlane(
        IReadOnlyList<double> tcpOffset,
        ProgramUnitContext unitContext)
    {
        // No base frame is applied here, so the plane stays relative to the flange and is only
        // rescaled to document units.
        Pose pose = CreatePose(tcpOffset);
        return RhinoGeometryConversions.PlaneFromPose(
            pose,
            unitContext.MetersToDocumentScale);
    }

    public static Point3d CreatePointFromMeters(
        IReadOnlyList<double> values,
        ProgramUnitContext unitContext,
        Plane robotBaseFrame)
    {
        Pose basePose = CreateBasePose(robotBaseFrame, unitContext);
        // Points take the full base transform, rotation plus translation. For example, with
        // MetersToDocumentScale 1000 and a world-XY base at the origin, (0.5, 0, 0) becomes (500,
        // 0, 0).
        Vector3 point = basePose.TransformPoint(new Vector3(
            values[0],
            values[1],
            values[2]));
        double scale = unitContext.MetersToDocumentScale;

        return new Point3d(
            scale * point.X,
            scale * point.Y,
            scale * point.Z);
    }

    public static Vector3d CreateVectorFromMeters(
        IReadOnlyList<double> values,
        ProgramUnitContext unitContext,
        Plane robotBaseFrame)
    {
        Pose basePose = CreateBasePose(robotBaseFrame, unitContext);
        // Vectors use only the base orientation and ignore its origin, so moving the base plane
        // does not change a direction or offset.
        Vector3 vector = basePose.Orientation.Rotate(new Vector3(
            values[0],
            values[1],
            values[2]));
        double scale = unitContext.MetersToDocumentScale;

        return new Vector3d(
            scale * vector.X,
            scale * vector.Y,
            scale * vector.Z);
    }

    public static IReadOnlyList<double> CreateTcpSpeed(
        IReadOnlyList<double> tcpSpeed,
        ProgramUnitContext unitContext,
        Plane robotBaseFrame)
    {
        // Both halves of the six-value speed are rotated into the base-plane orientation. No
        // document scale is applied, so the values keep the units they arrived in.
        Quaternion rotation = CreateBasePose(robotBaseFrame, unitContext).Orientation;
        Vector3 linearSpeed = rotation.Rotate(new Vector3(
            tcpSpeed[0],
            tcpSpeed[1],
            tcpSpeed[2]));
        Vector3 angularSpeed = rotation.Rotate(new Vector3(
            tcpSpeed[3],
            tcpSpeed[4],
            tcpSpeed[5]));

        return new[]
        {
            linearSpeed.X,
            linearSpeed.Y,
            linearSpeed.Z,
            angularSpeed.X,
            angularSpeed.Y,
            angularSpeed.Z
        };
    }

    public static IReadOnlyList<double> CreateTcpPose(
        IReadOnlyList<double> tcpPose,
        ProgramUnitContext unitContext,
        Plane robotBaseFrame)
    {
        Pose basePose = CreateBasePose(robotBaseFrame, unitContext);
        Pose pose = basePose * CreatePose(tcpPose);
        // The position comes from a base pose built in metres and is returned without
        // MetersToDocumentScale, and the orientation is returned as a rotation vector, so the
        // array has the same layout as the input.
        Vector3 rotationVector = pose.ToRotationVector();

        return new[]
        {
            pose.Position.X,
            pose.Position.Y,
            pose.Position.Z,
            rotationVector.X,
            rotationVector.Y,
            rotationVector.Z
        };
    }

    public static string[] CreateStateLabels(RobotState state)
    {
        if (state is null)
        {
            throw new ArgumentNullException(nameof(state));
        }

        // Each label shows the raw code and its name, for example safety status 3 gives "Safety
        // Status: 3: PROTECTIVE_STOP".
        return new[]
        {
            "Safety Status: " + FormatSafetyStatus(state.SafetyStatus),
            "Robot Mode: " + FormatRobotMode(state.RobotMode),
            "Program State: " + FormatProgramState(state.ProgramState)
        };
    }

    private static Pose CreateBasePose(
        Plane robotBaseFrame,
        ProgramUnitContext unitContext)
    {
        // Every public method except CreateToolTcpPlane and CreateStateLabels passes through this
        // check, so an invalid base plane raises ArgumentException instead of producing geometry.
        if (!robotBaseFrame.IsValid)
        {
            throw new ArgumentException(
                "Robot Base Frame must be a valid plane.",
                nameof(robotBaseFrame));
        }

        return RhinoGeometryConversions.PoseFromPlane(
            robotBaseFrame,
            unitContext.DocumentToMetersScale);
    }

    private static Pose CreatePose(IReadOnlyList<double> pose)
    {
        // Needs at least six values; a shorter list fails in the indexer.
        return Pose.FromRotationVector(
            new Vector3(pose[0], pose[1], pose[2]),
            new Vector3(pose[3], pose[4], pose[5]));
    }

    private static string FormatSafetyStatus(int value)
    {
        // Codes missing from the lookup table, such as 10, still print their number, for example
        // "10: UNKNOWN".
        return value.ToString() + ": " + GetSafetyStatusName(value);
    }

    private static string FormatRobotMode(int value)
    {
        return value.ToString() + ": " + GetRobotModeName(value);
    }

    private static string FormatProgramState(int value)
    {
        return value.ToString() + ": " + GetProgramStateName(value);
    }

    private static string GetSafetyStatusName(int value)
    {
        // The codes are not contiguous: 10, 11 and 21 have no entry and fall through to UNKNOWN
        // along with any other value.
        return value switch
        {
            1 => "NORMAL",
            2 => "REDUCED",
            3 => "PROTECTIVE_STOP",
            4 => "RECOVERY",
            5 => "SAFEGUARD_STOP",
            6 => "SYSTEM_EMERGENCY_STOP",
            7 => "ROBOT_EMERGENCY_STOP",
            8 => "VIOLATION",
            9 => "FAULT",
            12 => "AUTOMATIC_MODE_SAFEGUARD_STOP",
            13 => "SYSTEM_THREE_POSITION_ENABLING_STOP",
            14 => "TP_THREE_POSITION_ENABLING_STOP",
            15 => "IMMI_EMERGENCY_STOP",
            16 => "IMMI_SAFEGUARD_STOP",
            17 => "PROFISAFE_WAITING_FOR_PARAMETERS",
            18 => "PROFISAFE_AUTOMATIC_MODE_SAFEGUARD_STOP",
            19 => "PROFISAFE_SAFEGUARD_STOP",
            20 => "PROFISAFE_EMERGENCY_STOP",
            22 => "SAFETY_API_SAFEGUARD_STOP",
            _ => "UNKNOWN"
        };
    }

    private static string GetRobotModeName(int value)
    {
        return value switch
        {
            0 => "DISCONNECTED",
            1 => "CONFIRM_SAFETY",
            2 => "BOOTING",
            3 => "POWER_OFF",
            4 => "POWER_ON",
            5 => "IDLE",
            6 => "BACKDRIVE",
            7 => "RUNNING",
            8 => "UPDATING",
            9 => "POWERING_OFF",
            10 => "ARM_BOOTING",
            11 => "ARM_UPDATING",
            _ => "UNKNOWN"
        };
    }

    private static string GetProgramStateName(int value)
    {
        return value switch
        {
            0 => "STOPPING",
            1 => "STOPPED",
            2 => "RUNNING",
            3 => "PAUSING",
            4 => "PAUSED",
            5 => "RESUMING",
            6 => "RETRACTING",
            _ => "UNKNOWN"
        };
    }
}
