using System;
using System.Collections.Generic;
using System.Linq;
using NorraZo.Core.Programs; using NorraZo.Execution.Baking;

namespace NorraZo.Execution.Simulation;

/// <summary>
/// Deterministic sampled signals matching <see cref="ProgramMotionSampler"/>: joint, Cartesian, and
/// normalized dexterity. Points are joined in list order; interval commands supply step-wise context.
/// </summary>
public sealed class ProgramGraphData
{
    private ProgramGraphData(List<ProgramGraphPoint> tcpX, List<ProgramGraphPoint> tcpY, List<ProgramGraphPoint> tcpZ,
        IReadOnlyList<List<ProgramGraphPoint>> joints, List<ProgramGraphPoint> dexterity,
        List<bool> intervalUsesJointSpaceMotion)
    {
        TcpX = tcpX.AsReadOnly();
        TcpY = tcpY.AsReadOnly();
        TcpZ = tcpZ.AsReadOnly();
        // Each joint series is wrapped separately so callers cannot mutate the inner lists either.
        JointPositions = Array.AsReadOnly(joints.Select(series => (IReadOnlyList<ProgramGraphPoint>)series.AsReadOnly()).ToArray());
        Dexterity = dexterity.AsReadOnly();
        IntervalUsesJointSpaceMotion = intervalUsesJointSpaceMotion.AsReadOnly();
    }

    /// <summary>TCP X in unit scale.</summary>
    public IReadOnlyList<ProgramGraphPoint> TcpX { get; }
    /// <summary>TCP Y in unit scale.</summary>
    public IReadOnlyList<ProgramGraphPoint> TcpY { get; }
    /// <summary>TCP Z in unit scale.</summary>
    public IReadOnlyList<ProgramGraphPoint> TcpZ { get; }
    /// <summary>Joints 1-6 in radians.</summary>
    public IReadOnlyList<IReadOnlyList<ProgramGraphPoint>> JointPositions { get; }
    /// <summary>Normalized dexterity from 0 (singular) to 1 (isotropic).</summary>
    public IReadOnlyList<ProgramGraphPoint> Dexterity { get; }
    /// <summary>Motion kind of each command interval.</summary>
    public IReadOnlyList<bool> IntervalUsesJointSpaceMotion { get; }

    /// <summary>Sample one baked program.</summary>
    /// <exception cref="ArgumentNullException">Program is null.</exception>
    public static ProgramGraphData Sample(BakedRobotProgram program)
    {
        if (program is null) throw new ArgumentNullException(nameof(program));
        // Points are shared between neighbouring segments, so N segments give N + 1 points. For
        // example, 3 segments give 4 points per series. An empty program gives 0 points, not 1.
        int pointCount = program.MotionSegments.Count == 0 ? 0 : program.MotionSegments.Count + 1;
        var tcpX = new List<ProgramGraphPoint>(pointCount);
        var tcpY = new List<ProgramGraphPoint>(pointCount);
        var tcpZ = new List<ProgramGraphPoint>(pointCount);
        var joints = Enumerable.Range(0, 6).Select(_ => new List<ProgramGraphPoint>(pointCount)).ToArray();
        var dexterity = new List<ProgramGraphPoint>(pointCount);
        var intervalUsesJointSpaceMotion = new List<bool>(program.MotionSegments.Count);
        // An empty program returns empty series without building a resolver or sampler.
        if (pointCount == 0) return new ProgramGraphData(tcpX, tcpY, tcpZ, joints, dexterity, intervalUsesJointSpaceMotion);
        var sampler = new ProgramMotionSampler(new RobotProgramResolver(program.Robot, program.UnitScale));
        void AddSample(ProgramMotionSegment segment, double position, double localParameter)
        {
            ProgramSimulationSample sample = sampler.Sample(segment, position, localParameter);
            tcpX.Add(new ProgramGraphPoint(position, sample.ToolPose.Position.X));
            tcpY.Add(new ProgramGraphPoint(position, sample.ToolPose.Position.Y));
            tcpZ.Add(new ProgramGraphPoint(position, sample.ToolPose.Position.Z));
            // This is bounded by both counts. A sample with fewer than six joints leaves the
            // trailing series empty, and joints past the sixth are dropped.
            for (int joint = 0; joint < joints.Length && joint < sample.Joints.Length; ++joint) joints[joint].Add(new ProgramGraphPoint(position, sample.Joints[joint]));
            dexterity.Add(new ProgramGraphPoint(position, sample.Dexterity));
        }
        // Only the first segment contributes its start. Every later segment adds just its end, so
        // each segment's start is represented by the previous segment's end point.
        ProgramMotionSegment first = program.MotionSegments[0];
        AddSample(first, first.NormalizedStart, 0);
        foreach (ProgramMotionSegment segment in program.MotionSegments)
        {
            // There is one flag per segment. Flag i describes the span between point i and point i
            // + 1, so this list is always one shorter than each point series.
            intervalUsesJointSpaceMotion.Add(segment.UsesJointSpaceMotion);
            AddSample(segment, segment.NormalizedEnd, 1);
        }
        return new ProgramGraphData(tcpX, tcpY, tcpZ, joints, dexterity, intervalUsesJointSpaceMotion);
    }
}

/// <summary>One deterministic graph point keyed by normalized project-motion position.</summary>
public readonly struct ProgramGraphPoint
{
    /// <param name="position">Normalized project-motion position.</param>
    /// <param name="value">Sample value.</param>
    public ProgramGraphPoint(double position, double value)
    {
        Position = position;
        Value = value;
    }

    /// <summary>Normalized project-motion position in [0, 1].</summary>
    public double Position { get; }

    /// <summary>Sample value.</summary>
    public double Value { get; }
}
