using NorraZo.Core.Kinematics;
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
}
