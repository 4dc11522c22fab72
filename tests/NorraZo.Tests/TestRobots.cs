using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Core.Kinematics;
using NorraZo.Core.Programs;
using NorraZo.Core.RobotModel;

namespace NorraZo.Tests;

internal static class TestRobots
{
    public static readonly double[] Ur5eD = { 0.1625, 0.0, 0.0, 0.1333, 0.0997, 0.0996 };
    public static readonly double[] Ur5eA = { 0.0, -0.425, -0.3922, 0.0, 0.0, 0.0 };
    public static readonly double[] UrAlpha = { Math.PI / 2, 0.0, 0.0, Math.PI / 2, -Math.PI / 2, 0.0 };

    public static UrKinematics Ur5eKinematics() => new(Ur5eD, Ur5eA, UrAlpha);

    public static RobotDhParameters Ur5eDh() => new(Ur5eD, Ur5eA, UrAlpha);

    public static RobotKinematicDefinition Ur5e() => new("ur5e", "UR5e", Ur5eDh(), Array.Empty<RobotJointFrame>());

    public static BakedRobotProgram SimpleProgram(string name = "Simple", string message = "Hello")
    {
        var start = new[] { 0.0, -1.2, 1.4, -1.7, -1.57, 0.3 };
        var robot = Ur5e();
        var startPose = Pose.FromMatrix(new UrKinematicsSolver(Ur5eKinematics()).Forward(start));
        var commands = new Command[]
        {
            new JointMotionCommand(start, false, Speed.Default, name: "Start"),
            new CartesianMotionCommand(new Pose(startPose.Position + new Vector3(0.05, 0, 0), startPose.Orientation), false, MotionType.MoveL, Speed.Default, name: "Move"),
            new TextMessageCommand(message),
        };
        return NorraZo.Execution.Baking.RobotProgramBaker.Build(new RobotProgram(robot, commands, ProgramUnitScale.Meters, true, name)).BakedProgram;
    }
}
