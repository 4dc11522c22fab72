/*
 * Carries one motion segment through baking: its interpolation kind, joint and pose endpoints,
 * blend radius and weight. Results attached later, such as a sampled joint path, an arc and blend
 * vectors, travel with it too.
 */
using NorraZo.Core.Geometry;
using NorraZo.Core.Programs;

namespace NorraZo.Execution.Baking;

/// <summary>
/// One motion segment of a planned step; blending may still trim it.
/// </summary>
internal sealed class PlannedSubsegment
{
    /// <summary>
    /// Both solution indices are optional and stay null unless they are passed.
    /// </summary>
    public PlannedSubsegment(
        ProgramMotionInterpolation interpolation,
        bool usesJointSpaceMotion,
        double[] startJoints,
        double[] endJoints,
        Pose startPose,
        Pose endPose,
        double? blendRadius,
        double weight,
        int? startSolutionIndex = null,
        int? endSolutionIndex = null)
    {
        Interpolation = interpolation;
        UsesJointSpaceMotion = usesJointSpaceMotion;
        StartJoints = startJoints;
        EndJoints = endJoints;
        StartPose = startPose;
        EndPose = endPose;
        BlendRadius = blendRadius;
        Weight = weight;
        StartSolutionIndex = startSolutionIndex;
        EndSolutionIndex = endSolutionIndex;
    }

    /// <summary>
    /// These members are fixed at construction. The members below have setters, so later stages can
    /// replace endpoints and attach results.
    /// </summary>
    public ProgramMotionInterpolation Interpolation { get; }
    public bool UsesJointSpaceMotion { get; }
    public double? BlendRadius { get; }
    public int? StartSolutionIndex { get; }
    public int? EndSolutionIndex { get; }
    public double[] StartJoints { get; set; }
    public double[] EndJoints { get; set; }
    public Pose StartPose { get; set; }
    public Pose EndPose { get; set; }
    /// <summary>
    /// Null until a later stage assigns it, as are the other nullable members below.
    /// </summary>
    public SampledJointPath? JointPath { get; set; }
    public double Weight { get; set; }
    public CircularArc? Arc { get; set; }
    /// <summary>
    /// Zero until it is set.
    /// </summary>
    public double BlendDistance { get; set; }
    public double[]? WaypointJoints { get; set; }
    public double[]? EntryJointVector { get; set; }
    public double[]? ExitJointVector { get; set; }
}
