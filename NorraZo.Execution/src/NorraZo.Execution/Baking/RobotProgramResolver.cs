/*
 * Connects program targets to the kinematic solver for one robot. Cartesian and circular targets
 * are first brought into robot coordinates, or composed onto the current pose when they are
 * relative. Inverse solving turns a TCP target into a flange target through the tool's inverse
 * offset and asks the solver for a solution. It then checks that solution by forward kinematics
 * and replaces one that misses the target with a TargetNotReached result. Forward solving and
 * per-link pose resolution go through a shared RobotKinematicPoseResolver built from the same
 * robot definition.
 */
using System;
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Core.Kinematics;
using NorraZo.Core.Posing;
using NorraZo.Core.RobotModel;
using NorraZo.Core.Tools;

namespace NorraZo.Execution.Baking;

/// <summary>
/// Resolves program poses and joint solutions for one robot. Poses are TCP poses
/// in metres in the robot's base frame, as the controller reads them.
/// </summary>
public sealed class RobotProgramResolver
{
    /// <summary>
    /// Largest allowed distance between the reached and the target position: 1e-6 metres.
    /// </summary>
    private const double PositionToleranceMeters = 1e-6;
    /// <summary>
    /// Compared against 1 - |q·t| of the two orientation quaternions. For unit quaternions a small
    /// angle θ gives about θ²/8, so the limit allows roughly 0.0028 rad.
    /// </summary>
    private const double OrientationTolerance = 1e-6;

    private readonly RobotKinematicPoseResolver poseResolver;

    public RobotProgramResolver(RobotKinematicDefinition robot, ProgramUnitScale unitScale)
    {
        Robot = robot ?? throw new ArgumentNullException(nameof(robot));
        UnitScale = unitScale;
        // The robot null check above runs first, so the pose resolver never receives null.
        poseResolver = new RobotKinematicPoseResolver(robot);
    }

    public RobotKinematicDefinition Robot { get; }

    public ProgramUnitScale UnitScale { get; }

    public UrKinematicsSolver Solver => poseResolver.Solver;

    public Pose SolveForwardPose(double[] joints, ToolKinematicState? tool)
    {
        var flange = poseResolver.ResolveFlangeTransform(joints);
        return Pose.FromMatrix(tool == null ? flange : flange * tool.FlangeToTcpMatrix);
    }

    public RobotKinematicPoseState ResolvePose(double[] joints)
    {
        return poseResolver.Resolve(joints);
    }

    public UrIkResult SolveInverse(Pose target, double[] seed, ToolKinematicState? tool, int? preferredSolutionIndex = null)
    {
        // Discards the resolved pose that SolveInverseWithPose reports.
        return SolveInverseWithPose(target, seed, tool, out _, preferredSolutionIndex);
    }

    public UrIkContinuationResult SolveInverseForPath(Pose target, double[] currentJoints, ToolKinematicState? tool, int? preferredSolutionIndex)
    {
        // Without a preferred branch, falls back to the solution closest to the current joints.
        if (!preferredSolutionIndex.HasValue)
        {
            var result = SolveInverse(target, currentJoints, tool);
            return new UrIkContinuationResult(result.Solution, result.ConfigurationIndex, result.FailureReason, result.JointLimitViolation);
        }

        // With a branch index, the solver continues on that configuration near the current joints,
        // within the robot's joint limits.
        var continuation = Solver.ContinueInverseSolution(
            FlangeMatrix(target, tool), currentJoints, preferredSolutionIndex.Value, Robot.JointPositionLimits);
        // A continuation without a solution is returned unchanged; only a found solution that
        // misses the target is replaced.
        if (continuation.Solution != null && !Reaches(continuation.Solution, target, tool, out _))
            return new UrIkContinuationResult(null, null, UrIkFailureReason.TargetNotReached);

        return continuation;
    }

    public UrIkResult SolveInverseWithPose(Pose target, double[] seed, ToolKinematicState? tool, out Pose? resolvedTarget, int? preferredSolutionIndex = null)
    {
        // The seed picks the closest candidate. The preferred index, when given, is passed on, and
        // the joint limits bound every candidate.
        var result = Solver.FindClosestInverseSolution(
            FlangeMatrix(target, tool), seed, null, preferredSolutionIndex, Robot.JointPositionLimits);
        resolvedTarget = null;
        if (result.Solution == null)
            return result;

        // The failure result keeps the solver's candidate list, distance and weights, but has no
        // chosen solution or configuration index.
        if (!Reaches(result.Solution, target, tool, out var reached))
            return new UrIkResult(null, result.Solutions, result.DistanceSquared, result.JointWeights, null, UrIkFailureReason.TargetNotReached);

        resolvedTarget = reached;
        return result;
    }

    public Pose ResolveCartesianTargetPose(CartesianMotionCommand command, Pose currentPose)
    {
        if (command == null) throw new ArgumentNullException(nameof(command));

        var frame = new RobotCoordinateFrame(Robot.BaseFrame);
        if (!command.IsRelative)
            return frame.ToRobotCoordinates(command.Target);

        // Without a reference, the reference is the identity and the target is not converted, so
        // the result is currentPose * target, an offset in the current TCP frame.
        var reference = command.RelativeReference == null ? Pose.Identity : frame.ToRobotCoordinates(command.RelativeReference.Value);
        var relativeTarget = command.RelativeReference == null ? command.Target : frame.ToRobotCoordinates(command.Target);
        // With a reference R, the target's offset from R is reapplied at the current pose: current
        // * (R inverse * target).
        return currentPose * (reference.Inverse() * relativeTarget);
    }

    public (Pose Midpoint, Pose Endpoint) ResolveCircularTargetPoses(CircularMotionCommand command, Pose currentPose)
    {
        if (command == null) throw new ArgumentNullException(nameof(command));

        // Relative via and target poses are offsets in the current pose's frame and get no frame
        // conversion.
        if (command.IsRelative)
            return (currentPose * command.Via, currentPose * command.Target);

        var frame = new RobotCoordinateFrame(Robot.BaseFrame);
        return (frame.ToRobotCoordinates(command.Via), frame.ToRobotCoordinates(command.Target));
    }

    private static Matrix4x4D FlangeMatrix(Pose target, ToolKinematicState? tool)
    {
        // Right-multiplying by the TCP-to-flange offset turns the TCP target into the flange
        // target that the solver works with.
        return tool == null ? target.ToMatrix() : target.ToMatrix() * tool.TcpToFlangeMatrix;
    }

    private bool Reaches(double[] joints, Pose target, ToolKinematicState? tool, out Pose reached)
    {
        reached = SolveForwardPose(joints, tool);
        // Taking the absolute value treats q and -q as the same rotation.
        var orientationDot = Math.Abs(
            reached.Orientation.X * target.Orientation.X +
            reached.Orientation.Y * target.Orientation.Y +
            reached.Orientation.Z * target.Orientation.Z +
            reached.Orientation.W * target.Orientation.W);
        return (reached.Position - target.Position).Length <= PositionToleranceMeters &&
               1.0 - orientationDot <= OrientationTolerance;
    }
}
