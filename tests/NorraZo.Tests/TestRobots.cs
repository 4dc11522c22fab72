/*
 * Supplies the fixed UR5e model, a small baked program and a started controller that the tests
 * compare against. The three parameter arrays feed both the kinematics and the DH definition, so
 * forward kinematics and the robot model agree. ControllerJoints are given to the controller so
 * tests can compare read joints with its settings.
 */
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Core.Kinematics;
using NorraZo.Core.Programs;
using NorraZo.Core.RobotModel;
using NorraZo.Stubs;

namespace NorraZo.Tests;

internal static class TestRobots
{
    public static readonly double[] Ur5eD = { 0.1625, 0.0, 0.0, 0.1333, 0.0997, 0.0996 };
    public static readonly double[] Ur5eA = { 0.0, -0.425, -0.3922, 0.0, 0.0, 0.0 };
    public static readonly double[] UrAlpha = { Math.PI / 2, 0.0, 0.0, Math.PI / 2, -Math.PI / 2, 0.0 };

    public static UrKinematics Ur5eKinematics() => new(Ur5eD, Ur5eA, UrAlpha);

    public static RobotDhParameters Ur5eDh() => new(Ur5eD, Ur5eA, UrAlpha);

    public static RobotKinematicDefinition Ur5e() => new("ur5e", "UR5e", Ur5eDh(), Array.Empty<RobotJointFrame>());

    /// <summary>
    /// Bakes a three-command program for a UR5e in meters. It moves to fixed joints, moves linearly
    /// 0.05 along x from the pose those joints reach, and shows a message.
    /// </summary>
    public static BakedRobotProgram SimpleProgram(string name = "Simple", string message = "Hello")
    {
        var start = new[] { 0.0, -1.2, 1.4, -1.7, -1.57, 0.3 };
        var robot = Ur5e();
        // The Cartesian target is derived from forward kinematics of the start joints, so it stays
        // reachable next to the start pose.
        var startPose = Pose.FromMatrix(new UrKinematicsSolver(Ur5eKinematics()).Forward(start));
        var commands = new Command[]
        {
            new JointMotionCommand(start, false, Speed.Default, name: "Start"),
            new CartesianMotionCommand(new Pose(startPose.Position + new Vector3(0.05, 0, 0), startPose.Orientation), false, MotionType.MoveL, Speed.Default, name: "Move"),
            new TextMessageCommand(message),
        };
        // Only the baked program of the build result is returned.
        return NorraZo.Execution.Baking.RobotProgramBaker.Build(new RobotProgram(robot, commands, ProgramUnitScale.Meters, true, name)).BakedProgram;
    }

    public static readonly double[] ControllerJoints = { 0.1, -1.2, 1.3, -1.4, -1.5, 0.6 };

    /// <summary>Starts the robot controller stand-in on 127.0.0.1 with known joints, speeds, poses and IO.</summary>
    public static UrControllerStandIn StartController(string programsFolder = "")
    {
        // Every value here is one the tests assert on after reading it back. Logging is turned
        // off.
        var controller = new UrControllerStandIn(new UrControllerStandInSettings
        {
            ProgramsFolder = programsFolder,
            JointValues = ControllerJoints,
            JointSpeeds = new[] { 0.01, 0.02, 0.03, 0.04, 0.05, 0.06 },
            TcpPose = new[] { 0.1, -0.4, 0.3, 0, Math.PI, 0 },
            TcpSpeed = new[] { 0.1, 0.2, 0.3, 0.4, 0.5, 0.6 },
            TcpOffset = new[] { 0, 0, 0.1, 0, 0, 0 },
            ElbowVelocity = new[] { 0.01, 0.02, 0.03 },
            DigitalInputBits = 0b101,
            DigitalOutputBits = 0b10,
            AnalogIoTypes = 0b0110,
            StandardAnalogInput0 = 4.5,
        }) { Log = null };
        // The controller is returned already started, and the caller disposes it.
        controller.Start();
        return controller;
    }
}
