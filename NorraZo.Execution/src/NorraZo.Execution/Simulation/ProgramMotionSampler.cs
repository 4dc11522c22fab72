using System;
using System.Collections.Generic;
using NorraZo.Core.Geometry; using NorraZo.Core.Kinematics; using NorraZo.Core.Programs; using NorraZo.Core.Posing; using NorraZo.Core.Tools; using NorraZo.Execution.Baking; using NorraZo.Execution.Remote; using NorraZo.Execution.Simulation.Interpolation;
namespace NorraZo.Execution.Simulation;

/// <summary>Samples motion segments through the interpolator registered for their interpolation kind.</summary>
public sealed class ProgramMotionSampler
{
    /// <summary>
    /// The registry is built once per process and shared by every sampler instance.
    /// </summary>
    private static readonly IReadOnlyDictionary<ProgramMotionInterpolation, IProgramSegmentInterpolator> Interpolators = CreateInterpolators();
    private readonly RobotProgramResolver resolver;
    private readonly SimulationInterpolationContext context;

    /// <summary>Create a closed-form sampler for one baked program.</summary>
    /// <exception cref="ArgumentNullException">Resolver is null.</exception>
    public ProgramMotionSampler(RobotProgramResolver resolver)
    {
        this.resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        // This profiler-free context is reused by every unprofiled call. Profiled calls get a
        // fresh context instead.
        context = new SimulationInterpolationContext(resolver, null);
    }

    /// <summary>Evaluate any supported motion segment.</summary>
    /// <param name="segment">Segment to sample.</param>
    /// <param name="normalizedPosition">The project position within [<see cref="ProgramMotionSegment.NormalizedStart"/>, <see cref="ProgramMotionSegment.NormalizedEnd"/>].</param>
    /// <param name="localParameter">Local progress in [0,1].</param>
    /// <exception cref="ArgumentNullException">Segment is null.</exception>
    /// <exception cref="InvalidOperationException">No deterministic interpolator is registered.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The project or local parameter is out of range.</exception>
    public ProgramSimulationSample Sample(ProgramMotionSegment segment, double normalizedPosition, double localParameter, OperationProfiler profiler = null)
    {
        if (segment is null) throw new ArgumentNullException(nameof(segment));
        // Only non-finite positions are rejected here.
        if (double.IsNaN(normalizedPosition) || double.IsInfinity(normalizedPosition)) throw new ArgumentOutOfRangeException(nameof(normalizedPosition));
        // The explicit NaN test is required because NaN fails both comparisons and would otherwise
        // pass. Both 0 and 1 are accepted.
        if (double.IsNaN(localParameter) || localParameter < 0 || localParameter > 1) throw new ArgumentOutOfRangeException(nameof(localParameter));
        // A Linear segment flagged for joint-space motion is routed to the Joint interpolator.
        // Other kinds keep their own interpolator regardless of the flag.
        var kind = segment.UsesJointSpaceMotion && segment.Interpolation == ProgramMotionInterpolation.Linear ? ProgramMotionInterpolation.Joint : segment.Interpolation;
        if (!Interpolators.TryGetValue(kind, out var interpolator)) throw new InvalidOperationException($"No interpolator registered for {kind}.");
        return interpolator.Interpolate(segment, normalizedPosition, localParameter, profiler is null ? context : new SimulationInterpolationContext(resolver, profiler));
    }

    private static IReadOnlyDictionary<ProgramMotionInterpolation, IProgramSegmentInterpolator> CreateInterpolators()
    {
        var map = new Dictionary<ProgramMotionInterpolation, IProgramSegmentInterpolator>();
        // Each interpolator is keyed by the kind it reports. Two interpolators reporting the same
        // kind make Add throw during static initialization, which surfaces as a
        // TypeInitializationException on first use of the class.
        foreach (var interpolator in new IProgramSegmentInterpolator[] { new JointSegmentInterpolator(), new LinearSegmentInterpolator(), new CircularSegmentInterpolator(), new BlendArcSegmentInterpolator(), new BlendJointSegmentInterpolator() }) map.Add(interpolator.Interpolation, interpolator);
        return map;
    }
}

/// <summary>One deterministic sample of a baked program's closed-form motion.</summary>
public sealed class ProgramSimulationSample
{
    /// <summary>I/O state attributed to this sample.</summary>
    public RobotIoState IoState { get; internal set; } = CreateEmptyIoState();

    /// <summary>URScript commands attributed to this sample, in program order.</summary>
    public IReadOnlyList<string> CurrentUrScript { get; internal set; } = Array.Empty<string>();

    /// <summary>Create a sample from an already computed pose; intended for samplers and tests.</summary>
    /// <exception cref="ArgumentNullException">Segment or kinematic pose is null.</exception>
    public ProgramSimulationSample(ProgramMotionSegment segment, double normalizedPosition, double localParameter,
        double[] joints, double dexterity, RobotKinematicPoseState kinematicPose, ToolKinematicState activeTool)
    {
        Segment = segment ?? throw new ArgumentNullException(nameof(segment)); NormalizedPosition = normalizedPosition; LocalParameter = localParameter;
        // The copy keeps later changes to the caller's array from altering this sample.
        Joints = (double[])joints.Clone(); Dexterity = dexterity; KinematicPose = kinematicPose ?? throw new ArgumentNullException(nameof(kinematicPose));
        // ToolPose is the flange pose with the active tool applied, while FlangePose ignores the
        // tool.
        FlangePose = kinematicPose.FlangePose; ToolPose = kinematicPose.GetTcpPose(activeTool); ActiveTool = activeTool; }
    /// <summary>Composite motion segment containing the sample.</summary>
    public ProgramMotionSegment Segment { get; }
    /// <summary>Normalized project position within [0, 1].</summary>
    public double NormalizedPosition { get; }
    /// <summary>Zero-based segment progress used by graph samplers.</summary>
    public double LocalParameter { get; }
    /// <summary>Joint angles in radians; the array is defensively copied.</summary>
    public double[] Joints { get; }
    /// <summary>Normalized dexterity from 0 (singular) to 1 (isotropic).</summary>
    public double Dexterity { get; }
    /// <summary>Flange pose of the sample.</summary>
    public Pose FlangePose { get; }
    /// <summary>TCP pose of the sample with the active tool applied.</summary>
    public Pose ToolPose { get; }
    /// <summary>Kinematic pose state the sample was built from.</summary>
    public RobotKinematicPoseState KinematicPose { get; }
    /// <summary>Tool attached to the flange, or null for none.</summary>
    public ToolKinematicState ActiveTool { get; }

    private static RobotIoState CreateEmptyIoState()
    {
        // Every field is zero, which serves as the default I/O state until a sampler assigns one
        // through the internal setter.
        return new RobotIoState(0UL, 0UL, 0U, 0.0, 0.0, 0.0, 0.0, 0U, 0.0, 0.0, 0, 0.0);
    }
}
