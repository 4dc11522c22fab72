using System;

namespace NorraZo.Core.Commands;

/// <summary>
/// Pairs a velocity with an acceleration for one kind of motion.
/// </summary>
public readonly struct MotionSpeedSettings
{
    public MotionSpeedSettings(double velocity, double acceleration)
    {
        Velocity = velocity;
        Acceleration = acceleration;
    }

    public double Velocity { get; }
    public double Acceleration { get; }
}

/// <summary>
/// Holds linear and joint velocity and acceleration, plus an optional time value, and picks the
/// pair that matches a motion type.
/// </summary>
public sealed class Speed
{
    public const double DefaultLinearSpeed = 0.2;
    public const double DefaultLinearAcceleration = 2.2;
    public const double DefaultJointSpeed = 1.0471975511965976;
    public const double DefaultJointAcceleration = 1.3962634015954636;

    /// <summary>
    /// No argument is validated, so zero, negative or non-finite values are stored as given.
    /// </summary>
    public Speed(double linearSpeed, double linearAcceleration,
        double jointSpeed, double jointAcceleration, double? timeValue = null)
    {
        LinearSpeed = linearSpeed;
        LinearAcceleration = linearAcceleration;
        JointSpeed = jointSpeed;
        JointAcceleration = jointAcceleration;
        TimeValue = timeValue;
    }

    public double LinearSpeed { get; }
    public double LinearAcceleration { get; }
    public double JointSpeed { get; }
    public double JointAcceleration { get; }
    /// <summary>
    /// TimeValue is only stored here; none of the selectors below read it.
    /// </summary>
    public double? TimeValue { get; }

    public MotionSpeedSettings LinearMotion => new(LinearSpeed, LinearAcceleration);
    public MotionSpeedSettings JointMotion => new(JointSpeed, JointAcceleration);

    /// <summary>
    /// MoveJ selects the joint pair and MoveL the linear pair; any other value throws.
    /// </summary>
    public MotionSpeedSettings ForMotionType(MotionType motionType) => motionType switch
    {
        MotionType.MoveJ => JointMotion,
        MotionType.MoveL => LinearMotion,
        _ => throw new ArgumentOutOfRangeException(nameof(motionType))
    };

    /// <summary>
    /// A single instance is shared by every caller, including MotionCommand when it is given a null
    /// speed.
    /// </summary>
    public static Speed Default { get; } = new(
        DefaultLinearSpeed, DefaultLinearAcceleration,
        DefaultJointSpeed, DefaultJointAcceleration);
}
