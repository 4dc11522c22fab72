namespace NorraZo.Core.Geometry;

/// <summary>
/// Describes a robot base frame in a larger workcell.
/// </summary>
public readonly struct RobotCoordinateFrame
{
    public RobotCoordinateFrame(Pose baseFrame)
    {
        BaseFrame = baseFrame;
    }

    public Pose BaseFrame { get; }

    /// <summary>
    /// Inverse of ToWorldCoordinates, so converting a pose one way and back returns it.
    /// </summary>
    public Pose ToRobotCoordinates(Pose worldPose)
    {
        return BaseFrame.Inverse() * worldPose;
    }

    public Pose ToWorldCoordinates(Pose robotPose)
    {
        return BaseFrame * robotPose;
    }
}
