/*
 * Holds the mutable state shared during baking: the robot's current joints and configuration, the
 * lists of reported texts, and a per-parameter sample record.
 */
using System.Collections.Generic;
using NorraZo.Core.Geometry;

namespace NorraZo.Execution.Baking;

/// <summary>
/// Where the robot stands between planned commands.
/// </summary>
internal sealed class BakeState
{
    public bool HasCurrentPose { get; set; }
    /// <summary>
    /// Six zeros until set. HasCurrentPose, false by default, tells whether these values hold a
    /// real pose.
    /// </summary>
    public double[] CurrentJoints { get; set; } = new double[6];
    /// <summary>
    /// Null when no configuration branch is known yet.
    /// </summary>
    public int? CurrentSolutionIndex { get; set; }
}

/// <summary>
/// Collects the texts that baking reports.
/// </summary>
internal sealed class BakeContext
{
    public List<string> IkJointValues { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<string> BlockingDiagnostics { get; } = new();

    public void AddBlockingDiagnostic(string diagnostic)
    {
        BlockingDiagnostics.Add(diagnostic);
    }
}

/// <summary>
/// Stores the joints array as given, without copying it.
/// </summary>
internal readonly struct SegmentSample
{
    public SegmentSample(double parameter, double[] joints, Pose toolPose)
    {
        Parameter = parameter;
        Joints = joints;
        ToolPose = toolPose;
    }

    public double Parameter { get; }
    public double[] Joints { get; }
    public Pose ToolPose { get; }
}
