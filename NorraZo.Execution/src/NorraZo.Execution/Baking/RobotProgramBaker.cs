/*
 * Compiles an editable robot program into a timed plan in three ordered passes that share one
 * BakeState (current joints, a has-pose flag and the last IK configuration index) and one
 * BakeContext (IK joint strings, warnings and blocking diagnostics). Planning walks the commands
 * in flattened execution order and turns each motion command into a planned step whose subsegments
 * carry start and end joints, poses, weights and optional sampled joint paths. When blends are
 * requested, a second pass rewrites adjacent motion steps in place: it trims the shared corner off
 * both neighbours and appends an arc or joint-space blend subsegment to the incoming step.
 * Assembly then gives every subsegment a contiguous normalized span on one robot-wide timeline
 * from 0 to 1 and gathers forward-kinematics poses for playback. Blending must run after planning
 * and before assembly, because it changes subsegment endpoints and weights that the timeline is
 * built from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Core.Kinematics;
using NorraZo.Core.Programs;
using NorraZo.Core.Tools;

namespace NorraZo.Execution.Baking;

/// <summary>
/// Compiles an editable robot program into an immutable timed export plan.
/// Baking performs forward and inverse kinematics once, rejects unsafe motion,
/// and computes robot-wide normalized segment boundaries.
/// </summary>
public static class RobotProgramBaker
{
    /// <summary>
    /// Largest per-joint gap, in radians, allowed between the last IK sample of a blend arc and the
    /// start joints of the path that follows it; a larger gap on any joint rejects the blend.
    /// </summary>
    private const double BlendEndpointJointToleranceRadians = 0.001;
    /// <summary>
    /// Number of arc steps used when sampling a blend arc, so its joint path holds 17 samples at
    /// fractions 0, 1/16, 2/16 through 1.
    /// </summary>
    private const int SegmentArcSampleCount = 16;

    // Robot-wide timeline: each subsegment's normalized span is proportional
    // to its weight; when no subsegment has a positive weight, every
    // subsegment gets the same span.
    // Preserves profiler wraps around each step so that the
    // per-command profile view still breaks down assembly cost.
    private static (ProgramMotionSegment[] Segments, BakedProgramStep[] Steps) AssemblePlannedSteps(
        IReadOnlyList<PlannedStep> plannedSteps,
        OperationProfiler? profiler)
    {
        // First pass: count subsegments and sum their weights so the second pass can divide by the
        // total and place each span in one go.
        var totalSegments = 0;
        var totalWeight = 0.0;
        using (profiler?.Measure("baking/assemble steps/sum weights"))
        {
            foreach (var step in plannedSteps)
            {
                if (step is not PlannedMotionStep motionStep) continue;
                totalSegments += motionStep.Subsegments.Count;
                foreach (var subsegment in motionStep.Subsegments)
                {
                    // Zero and negative weights add nothing; for example, weights 2, -1 and 3 give
                    // a total of 5.
                    totalWeight += subsegment.Weight > 0.0 ? subsegment.Weight : 0.0;
                }
            }
        }
        // An effectively zero total would make the spans undefined. In that case each subsegment
        // counts as weight 1 and the total becomes the subsegment count, so four subsegments each
        // get a span of 0.25.
        var useUniformSegmentDistribution = totalWeight <= 1e-12;
        if (useUniformSegmentDistribution)
        {
            totalWeight = totalSegments;
        }

        var accumulatedWeight = 0.0;
        // Programs with no motion, such as all scripts or all failed commands, produce an empty
        // segment list.
        var segments = totalSegments == 0
            ? Array.Empty<ProgramMotionSegment>()
            : new ProgramMotionSegment[totalSegments];
        // Holds one baked step per planned step at the same index, including motion steps that
        // ended up with no subsegments.
        var bakedSteps = new BakedProgramStep[plannedSteps.Count];
        var segmentIndex = 0;
        for (var stepIndex = 0; stepIndex < plannedSteps.Count; stepIndex++)
        {
            using var stepProfileScope = profiler?.Measure("baking/assemble steps/command");
            var step = plannedSteps[stepIndex];
            // Script steps have no geometry and do not advance the accumulated weight, so they
            // occupy no time span on the timeline.
            if (step is PlannedScriptStep scriptStep)
            {
                bakedSteps[stepIndex] = new BakedScriptStep(
                    scriptStep.CommandIndex,
                    scriptStep.Command);
                continue;
            }

            // Planning only ever produces script steps and motion steps, so any step that is not a
            // script step is a motion step.
            var motionStep = (PlannedMotionStep)step;
            var stepSegments = motionStep.Subsegments.Count == 0
                ? Array.Empty<ProgramMotionSegment>()
                : new ProgramMotionSegment[motionStep.Subsegments.Count];
            for (var subsegmentIndex = 0; subsegmentIndex < motionStep.Subsegments.Count; subsegmentIndex++)
            {
                using var segmentProfileScope = profiler?.Measure("baking/assemble steps/segment");
                var subsegment = motionStep.Subsegments[subsegmentIndex];
                var normalizedWeight = GetNormalizedSegmentWeight(subsegment, useUniformSegmentDistribution);
                // The last subsegment of the whole program is pinned to end at exactly 1.0, so
                // rounding in the running sum cannot leave a gap. With weights 1, 1 and 1 and a
                // total of 3, the ends are about 0.333, 0.667 and exactly 1.0.
                var normalizedEnd = segmentIndex == totalSegments - 1
                    ? 1.0
                    : accumulatedWeight + normalizedWeight / totalWeight;
                // Each segment starts where the previous one ended, which keeps the spans
                // contiguous across step boundaries. The index passed in is the position within
                // this step, not the global position.
                var segment = CreateProgramMotionSegment(
                    motionStep,
                    subsegment,
                    subsegmentIndex,
                    accumulatedWeight,
                    normalizedEnd);
                // The same segment object is stored both in this step's own list and in the
                // program-wide list.
                stepSegments[subsegmentIndex] = segment;
                segments[segmentIndex++] = segment;
                // The next segment starts from the clamped or pinned end, not from a freshly
                // recomputed sum.
                accumulatedWeight = normalizedEnd;
            }
            bakedSteps[stepIndex] = new BakedMotionStep(
                motionStep.CommandIndex,
                motionStep.MotionCommand,
                stepSegments);
        }

        return (segments, bakedSteps);
    }

    /// <summary>
    /// Applies the same rule as the summing pass, so each subsegment's share matches what went into
    /// the total.
    /// </summary>
    private static double GetNormalizedSegmentWeight(
        PlannedSubsegment subsegment,
        bool useUniformDistribution)
    {
        if (useUniformDistribution)
        {
            return 1.0;
        }

        return subsegment.Weight > 0.0 ? subsegment.Weight : 0.0;
    }

    /// <summary>
    /// Copies the planned subsegment's kinematic data and adds the normalized span. The command's
    /// runtime type name is recorded next to its display name.
    /// </summary>
    private static ProgramMotionSegment CreateProgramMotionSegment(
        PlannedMotionStep step,
        PlannedSubsegment subsegment,
        int segmentIndex,
        double normalizedStart,
        double normalizedEnd)
    {
        return new ProgramMotionSegment(
            step.CommandIndex,
            segmentIndex,
            step.MotionCommand.Name,
            step.MotionCommand.GetType().Name,
            subsegment.Interpolation,
            subsegment.StartJoints,
            subsegment.EndJoints,
            subsegment.StartPose,
            subsegment.EndPose,
            step.ActiveTool,
            subsegment.UsesJointSpaceMotion,
            subsegment.Arc,
            subsegment.WaypointJoints,
            subsegment.EntryJointVector,
            subsegment.ExitJointVector,
            subsegment.BlendDistance,
            subsegment.Weight,
            subsegment.StartSolutionIndex,
            subsegment.EndSolutionIndex,
            subsegment.JointPath,
            normalizedStart,
            normalizedEnd);
    }

    // FK-only output per motion step: the blend entry pose (if any), the
    // authored pose, then the blend exit pose (if any).
    private static IReadOnlyList<Pose> BuildFkPoseOutputs(IReadOnlyList<PlannedStep> plannedSteps)
    {
        // Only motion steps that planned successfully contribute poses, so the list does not line
        // up one-to-one with the steps. The capacity is only an initial size.
        var fkPoses = new List<Pose>(plannedSteps.Count);
        foreach (var step in plannedSteps.OfType<PlannedMotionStep>())
        {
            // A motion step whose planning failed has no authored pose and is skipped entirely,
            // together with any blend poses it might hold.
            if (!step.AuthoredFkPose.HasValue)
            {
                continue;
            }

            var authoredPose = step.AuthoredFkPose.Value;
            // Entry and exit poses exist only when a joint-space blend was created from this step
            // in the blend pass.
            if (step.BlendEntryFkPose.HasValue)
            {
                fkPoses.Add(step.BlendEntryFkPose.Value);
            }

            fkPoses.Add(authoredPose);

            if (step.BlendExitFkPose.HasValue)
            {
                fkPoses.Add(step.BlendExitFkPose.Value);
            }
        }

        return fkPoses;
    }

    /// <summary>
    /// Converts an editable program into a baked program, the solved joint values
    /// per motion command, and the forward-kinematics poses for playback.
    /// </summary>
    public static RobotProgramBuildResult Build(
        RobotProgram program,
        OperationProfiler? profiler = null,
        bool simulateBlends = false)
    {
        // A null program is rejected before any profiling scope opens.
        if (program is null)
        {
            throw new ArgumentNullException(nameof(program));
        }

        // Outer profiling scope; each stage below opens its own nested section under this one.
        using var profileScope = profiler?.Measure("baking");
        RobotProgramResolver resolver;
        using (profiler?.Measure("baking/setup resolver"))
        {
            // One resolver serves every stage, so robot geometry and unit conversion are set up
            // once per bake.
            resolver = new RobotProgramResolver(program.Robot, program.UnitScale);
        }
        // The bake starts with no known pose, so the first motion command decides where the robot
        // starts.
        var state = new BakeState
        {
            HasCurrentPose = false,
        };
        // Collects the outputs that outlive planning: formatted IK joint values, warnings and
        // blocking diagnostics.
        var context = new BakeContext();

        List<PlannedStep> plannedSteps;
        using (profiler?.Measure("baking/plan authored steps"))
        {
            plannedSteps = PlanAuthoredSteps(program, resolver, state, context, profiler);
        }

        // Without this pass, consecutive motions meet at sharp corners exactly as planned.
        if (simulateBlends)
        {
            using (profiler?.Measure("baking/apply blends"))
            {
                ApplyStepBlends(plannedSteps, resolver, context, profiler);
            }
        }

        BakedRobotProgram bakedProgram;
        IReadOnlyList<Pose> fkPoses;
        using (profiler?.Measure("baking/final assembly"))
        {
            (bakedProgram, fkPoses) = BuildBakedProgram(program, plannedSteps, context, profiler);
        }

        // IkJointValues holds one entry for each motion command that planned successfully, in
        // execution order.
        return new RobotProgramBuildResult(
            bakedProgram,
            context.IkJointValues,
            fkPoses);
    }

    // Assembles the baked program and its FK playback poses, each under
    // its own profile section.
    private static (BakedRobotProgram Program, IReadOnlyList<Pose> PlaybackPoses) BuildBakedProgram(
        RobotProgram program,
        IReadOnlyList<PlannedStep> plannedSteps,
        BakeContext context,
        OperationProfiler? profiler)
    {
        // Segments and steps are assembled before playback poses are built; both read the planned
        // steps but neither changes them.
        ProgramMotionSegment[] segments;
        BakedProgramStep[] bakedSteps;
        using (profiler?.Measure("baking/assemble steps"))
        {
            var assembled = AssemblePlannedSteps(plannedSteps, profiler);
            segments = assembled.Segments;
            bakedSteps = assembled.Steps;
        }

        IReadOnlyList<Pose> playbackPoses;
        using (profiler?.Measure("baking/build fk outputs"))
        {
            playbackPoses = BuildFkPoseOutputs(plannedSteps);
        }

        // Warnings and blocking diagnostics gathered during planning and blending are passed to
        // the baked program together.
        return (
            new BakedRobotProgram(
                program.Robot,
                program.UnitScale,
                segments,
                context.Warnings,
                program.Name,
                bakedSteps,
                blockingDiagnostics: context.BlockingDiagnostics),
            playbackPoses);
    }

    // Iterates adjacent-step pairs once. Two profiled inner sections
    // (pair / record fk outputs) start AFTER the structural skip-continues,
    // which run for the overwhelming majority of planned steps and have
    // nothing to measure anyway.
    private static void ApplyStepBlends(
        List<PlannedStep> steps,
        RobotProgramResolver resolver,
        BakeContext context,
        OperationProfiler? profiler)
    {
        // Remembers the most recent motion step that had subsegments. It is reset whenever a
        // script step or an empty motion step appears, so a blend never spans one.
        PlannedMotionStep? previousMotionStep = null;

        foreach (var step in steps)
        {
            if (step is not PlannedMotionStep motionStep ||
                motionStep.Subsegments.Count == 0)
            {
                previousMotionStep = null;
                continue;
            }

            // The current step always becomes the candidate incoming step for the next iteration,
            // whether or not a pair is blended here.
            var incomingStep = previousMotionStep;
            previousMotionStep = motionStep;
            // Only directly consecutive commands are paired. For example, motions at indices 3 and
            // 5, with an unsupported command at 4 that added no step, are not blended.
            if (incomingStep is null || motionStep.CommandIndex != incomingStep.CommandIndex + 1)
            {
                continue;
            }

            using (profiler?.Measure("baking/apply blends/pair"))
            {
                // Each step's first subsegment is its own motion; blends are appended after it.
                // The outgoing step's first subsegment is therefore still its main motion when it
                // becomes the incoming step on the next pair.
                var incoming = incomingStep.Subsegments[0];
                var outgoing = motionStep.Subsegments[0];

                if (!TryCreateBlendTransition(
                        incomingStep,
                        incoming,
                        motionStep,
                        outgoing,
                        resolver,
                        out var blendSegment,
                        out var warning,
                        profiler))
                {
                    // Silent rejections, such as a missing blend radius or a tool change, return
                    // no warning, so only meaningful failures are reported.
                    if (!string.IsNullOrWhiteSpace(warning))
                    {
                        context.Warnings.Add(warning);
                    }

                    // On failure both neighbouring subsegments are left untouched, and the corner
                    // stays sharp.
                    continue;
                }

                // Only joint-space blends record entry and exit poses for the editor; arc blends
                // do not.
                if (blendSegment.Interpolation == ProgramMotionInterpolation.JointBlend)
                {
                    using (profiler?.Measure("baking/apply blends/record fk outputs"))
                    {
                        // FK-only editor history: where the blend joins the
                        // incoming path and where it leaves for the outgoing one.
                        incomingStep.BlendEntryFkPose = resolver.SolveForwardPose(
                            blendSegment.StartJoints,
                            incomingStep.ActiveTool);
                        incomingStep.BlendExitFkPose = resolver.SolveForwardPose(
                            blendSegment.EndJoints,
                            incomingStep.ActiveTool);
                    }
                }

                // The blend is appended after the incoming motion, so assembly places it between
                // the trimmed incoming leg and the trimmed outgoing leg.
                incomingStep.Subsegments.Add(blendSegment);
            }
        }
    }

    private static bool TryCreateBlendTransition(
        PlannedMotionStep incomingStep,
        PlannedSubsegment incoming,
        PlannedMotionStep outgoingStep,
        PlannedSubsegment outgoing,
        RobotProgramResolver resolver,
        out PlannedSubsegment blendSegment,
        out string? warning,
        OperationProfiler? profiler)
    {
        // A joint-space neighbor on either side is blended in joint space;
        // otherwise both linear legs are joined by a tangent arc.
        if (incoming.UsesJointSpaceMotion || outgoing.UsesJointSpaceMotion)
        {
            return TryCreateJointBlend(
                incomingStep, incoming, outgoingStep, outgoing,
                resolver, out blendSegment, out warning, profiler);
        }

        // The arc path additionally requires both legs to be linear; circular or other Cartesian
        // legs are rejected there without a warning.
        return TryCreateBlendArc(
            incomingStep, incoming, outgoingStep, outgoing,
            resolver, out blendSegment, out warning, profiler);
    }

    private static bool TryCreateBlendArc(
        PlannedMotionStep incomingStep,
        PlannedSubsegment incoming,
        PlannedMotionStep outgoingStep,
        PlannedSubsegment outgoing,
        RobotProgramResolver resolver,
        out PlannedSubsegment blendSegment,
        out string? warning,
        OperationProfiler? profiler)
    {
        // The out parameter must be assigned on every return; callers read it only when the method
        // returns true.
        blendSegment = null!;
        warning = null;

        // Only a straight-to-straight corner gets a tangent arc. Any other pairing is declined
        // without a warning.
        if (incoming.Interpolation != ProgramMotionInterpolation.Linear ||
            outgoing.Interpolation != ProgramMotionInterpolation.Linear)
        {
            return false;
        }

        // The blend size comes from the incoming command alone; the outgoing command's radius
        // plays no part in this corner.
        if (!incoming.BlendRadius.HasValue || incoming.BlendRadius.Value <= 1e-12)
        {
            return false;
        }

        // Different tool offsets would move the TCP differently on each side, so a tool change
        // never blends.
        if (!AreCompatibleTools(incomingStep.ActiveTool, outgoingStep.ActiveTool))
        {
            return false;
        }

        // Leg directions are taken from the start and end positions only, which assumes straight
        // legs, as ensured above.
        var inVector = incoming.EndPose.Position - incoming.StartPose.Position;
        var outVector = outgoing.EndPose.Position - outgoing.StartPose.Position;
        var inLength = inVector.Length;
        var outLength = outVector.Length;
        // A leg with no translation has no direction to be tangent to.
        if (inLength <= 1e-12 || outLength <= 1e-12)
        {
            return false;
        }

        inVector /= inLength;
        outVector /= outLength;

        // The cross product gives the plane holding both legs. Parallel or opposite legs have no
        // unique plane, and the cross product is zero.
        var planeNormal = Vector3.Cross(inVector, outVector);
        if (planeNormal.Length <= 1e-12)
        {
            return false;
        }

        planeNormal = planeNormal.Normalized();
        // The absolute signed angle lies between 0 and pi. Nearly straight and nearly reversing
        // corners are rejected just after.
        var turnAngle = Math.Abs(SignedAngle(inVector, outVector, planeNormal));
        if (turnAngle <= 1e-6 || Math.Abs(Math.PI - turnAngle) <= 1e-6)
        {
            return false;
        }

        // The radius is converted from document units to meters and used as the distance back from
        // the corner along each leg, not as the arc's own radius.
        var radiusMeters = resolver.UnitScale.DocumentLengthToMeters(incoming.BlendRadius.Value);
        // Subtracting 1e-9 keeps the trim point strictly inside the shorter leg, so neither leg
        // shrinks to zero length.
        var maxDistance = Math.Min(inLength, outLength) - 1e-9;
        if (maxDistance <= 1e-12)
        {
            warning = $"Blend could not be created for command \"{incomingStep.MotionCommand.Name}\" because one neighboring linear segment is too short.";
            return false;
        }

        // The blend distance is clamped to the shorter leg. For example, a 0.05 m radius with legs
        // of 0.3 m and 0.02 m gives about 0.02 m.
        var blendLength = Math.Min(radiusMeters, maxDistance);
        if (blendLength <= 1e-12)
        {
            return false;
        }

        // Fractions along each leg where the tangent points sit. With a 0.3 m incoming leg and a
        // 0.05 m blend distance, the start fraction is about 0.833; the end fraction is the blend
        // distance divided by the outgoing length.
        var startFraction = (inLength - blendLength) / inLength;
        var endFraction = blendLength / outLength;
        var blendStartPose = Pose.Interpolate(incoming.StartPose, incoming.EndPose, startFraction);
        var blendEndPose = Pose.Interpolate(outgoing.StartPose, outgoing.EndPose, endFraction);
        var blendStartPoint = blendStartPose.Position;
        var blendEndPoint = blendEndPose.Position;

        // Each direction lies in the corner plane at right angles to its leg. Lines through the
        // two tangent points along these directions meet at the arc centre.
        var inDirection = Vector3.Cross(planeNormal, inVector).Normalized();
        var outDirection = Vector3.Cross(planeNormal, outVector).Normalized();

        if (!TryIntersectLines(blendStartPoint, inDirection, blendEndPoint, outDirection, planeNormal, out var center))
        {
            warning = $"Blend could not be created for command \"{incomingStep.MotionCommand.Name}\" because the tangent arc construction failed.";
            return false;
        }

        // Tangent points equally far from the corner give equal radii to the centre; a mismatch
        // over 1e-6 means the construction is inconsistent.
        var radius = (blendStartPoint - center).Length;
        var endRadius = (blendEndPoint - center).Length;
        if (radius <= 1e-12 || Math.Abs(radius - endRadius) > 1e-6)
        {
            warning = $"Blend could not be created for command \"{incomingStep.MotionCommand.Name}\" because the tangent arc radii do not match.";
            return false;
        }

        // Local arc frame: x points from the centre to the start point, z is the plane normal, and
        // y completes a right-handed frame.
        var xAxis = (blendStartPoint - center).Normalized();
        var yAxis = Vector3.Cross(planeNormal, xAxis).Normalized();
        var orientation = CreatePose(center, xAxis, yAxis, planeNormal);
        var startOffset = blendStartPoint - center;
        var endOffset = blendEndPoint - center;
        // The sweep is signed about the plane normal and, together with the frame, fixes the
        // direction in which the arc runs.
        var sweepAngle = SignedAngle(startOffset, endOffset, planeNormal);
        // Joints at the tangent points are sampled from the existing legs, so the arc starts and
        // ends on joint values the neighbours actually pass through.
        var incomingStartSample = EvaluateSegmentAtFraction(
            incomingStep,
            incoming,
            startFraction,
            resolver,
            profiler);
        var outgoingEndSample = EvaluateSegmentAtFraction(
            outgoingStep,
            outgoing,
            endFraction,
            resolver,
            profiler);
        var startJoints = incomingStartSample.Joints;
        var endJoints = outgoingEndSample.Joints;
        var arc = new CircularArc(orientation, radius, sweepAngle);
        // The IK configuration is taken from the incoming leg's end, or its start when no end
        // index is known, so the arc keeps that leg's arm configuration.
        if (!TryBuildBlendArcJointPath(
                incomingStep,
                incoming.EndSolutionIndex ?? incoming.StartSolutionIndex,
                arc,
                blendStartPose,
                blendEndPose,
                startJoints,
                endJoints,
                resolver,
                out var jointPath,
                out warning,
                profiler))
        {
            return false;
        }

        // Splice, don't snap: the incoming motion now runs all the way to the
        // arc's start tangent point (continuous in joint and Cartesian space)
        // and the outgoing motion resumes from the arc end. The previously
        // crisp waypoint is cut by the arc; no straight chord is ever
        // emitted, so there is no corner overshoot.
        incoming.EndPose = blendStartPose;
        incoming.EndJoints = startJoints;
        // Keeps only the part of the cached joint path up to the trim point; a leg without a
        // cached path stays without one.
        incoming.JointPath = TrimJointPath(incoming.JointPath, 0.0, incomingStartSample.Parameter);
        // The weight is recomputed from the shortened leg so the timeline gives it a smaller
        // share.
        incoming.Weight = ComputePoseWeight(
            incoming.StartPose,
            incoming.EndPose,
            incoming.StartJoints,
            incoming.EndJoints);

        outgoing.StartPose = blendEndPose;
        outgoing.StartJoints = endJoints;
        outgoing.JointPath = TrimJointPath(outgoing.JointPath, outgoingEndSample.Parameter, 1.0);
        outgoing.Weight = ComputePoseWeight(
            outgoing.StartPose,
            outgoing.EndPose,
            outgoing.StartJoints,
            outgoing.EndJoints);

        // The arc is a Cartesian segment, not a joint-space one. Its weight is the arc length, so
        // a 0.1 m radius over a pi/2 sweep gives about 0.157.
        blendSegment = new PlannedSubsegment(
            ProgramMotionInterpolation.BlendArc,
            false,
            startJoints,
            endJoints,
            blendStartPose,
            blendEndPose,
            incoming.BlendRadius,
            Math.Abs(radius * sweepAngle))
        {
            Arc = arc,
            BlendDistance = blendLength,
            JointPath = jointPath,
        };
        return true;
    }

    // Blends a corner where either neighbor moves in joint space.
    // The corner is rounded directly in joint space so each retained endpoint
    // remains an exact IK solution.
    private static bool TryCreateJointBlend(
        PlannedMotionStep incomingStep,
        PlannedSubsegment incoming,
        PlannedMotionStep outgoingStep,
        PlannedSubsegment outgoing,
        RobotProgramResolver resolver,
        out PlannedSubsegment blendSegment,
        out string? warning,
        OperationProfiler? profiler)
    {
        blendSegment = null!;
        warning = null;

        // As with the arc blend, the incoming command alone sets the blend size, and a missing or
        // zero radius declines silently.
        if (!incoming.BlendRadius.HasValue ||
            incoming.BlendRadius.Value <= 1e-12)
        {
            return false;
        }

        if (!AreCompatibleTools(
                incomingStep.ActiveTool,
                outgoingStep.ActiveTool))
        {
            return false;
        }

        // For a joint-space segment the length is the joint-vector norm; otherwise it is the
        // Cartesian distance, or the joint norm when the position does not move.
        var incomingLength = GetSegmentTraversalLength(incoming);
        var outgoingLength = GetSegmentTraversalLength(outgoing);
        if (incomingLength <= 1e-12 || outgoingLength <= 1e-12)
        {
            warning = $"Blend could not be created for command \"{incomingStep.MotionCommand.Name}\" because one neighboring segment is too short.";
            return false;
        }

        var radiusMeters = resolver.UnitScale.DocumentLengthToMeters(incoming.BlendRadius.Value);
        // The 1e-9 margin keeps each trim point strictly inside the shorter neighbour.
        var maxDistance = Math.Min(incomingLength, outgoingLength) - 1e-9;
        if (maxDistance <= 1e-12)
        {
            warning = $"Blend could not be created for command \"{incomingStep.MotionCommand.Name}\" because one neighboring segment is too short.";
            return false;
        }

        // The blend distance is clamped so that neither neighbour is consumed entirely.
        var blendDistance = Math.Min(radiusMeters, maxDistance);
        if (blendDistance <= 1e-12)
        {
            return false;
        }

        // These fractions are used only when the distance search below finds no crossing.
        var incomingEndFraction = (incomingLength - blendDistance) / incomingLength;
        var outgoingStartFraction = blendDistance / outgoingLength;
        var waypointPose = incoming.EndPose;
        // The waypoint is the original corner, captured before the incoming subsegment is trimmed
        // below, and copied into an array the blend owns.
        var waypointJoints = (double[])incoming.EndJoints.Clone();
        // The first choice is the point on the incoming segment whose tool position is exactly the
        // blend distance from the corner; if no such point is found, the fraction estimate is used
        // instead.
        var incomingEntry = TryFindSegmentTrimAtCartesianDistance(
                incomingStep,
                incoming,
                waypointPose.Position,
                blendDistance,
                resolver,
                searchFromEnd: true,
                out var trimmedIncomingEntry,
                profiler)
            ? trimmedIncomingEntry
            : EvaluateSegmentAtFraction(
                incomingStep,
                incoming,
                incomingEndFraction,
                resolver,
                profiler);
        // The same search runs forward from the start of the outgoing segment to find where the
        // blend exits.
        var outgoingExit = TryFindSegmentTrimAtCartesianDistance(
                outgoingStep,
                outgoing,
                waypointPose.Position,
                blendDistance,
                resolver,
                searchFromEnd: false,
                out var trimmedOutgoingExit,
                profiler)
            ? trimmedOutgoingExit
            : EvaluateSegmentAtFraction(
                outgoingStep,
                outgoing,
                outgoingStartFraction,
                resolver,
                profiler);
        var entryPose = incomingEntry.ToolPose;
        var exitPose = outgoingExit.ToolPose;
        var entryJoints = incomingEntry.Joints;
        var exitJoints = outgoingExit.Joints;
        // Entry and exit vectors describe how the joints approach and leave the corner, and they
        // shape the blend curve between the entry and exit joints.
        var entryVector = SubtractJoints(waypointJoints, entryJoints);
        var exitVector = SubtractJoints(exitJoints, waypointJoints);

        // Marked as joint-space, with a weight equal to the joint-vector distance from entry to
        // exit.
        var jointBlend = new PlannedSubsegment(
            ProgramMotionInterpolation.JointBlend,
            true,
            entryJoints,
            exitJoints,
            entryPose,
            exitPose,
            incoming.BlendRadius,
            ComputeJointWeight(entryJoints, exitJoints))
        {
            WaypointJoints = waypointJoints,
            EntryJointVector = entryVector,
            ExitJointVector = exitVector,
            BlendDistance = blendDistance,
        };

        // The curve is built here only to check it against the joint limits before anything is
        // changed.
        var blendCurve = new JointBlendCurve(
            jointBlend.StartJoints,
            jointBlend.EndJoints,
            jointBlend.EntryJointVector,
            jointBlend.ExitJointVector);
        // Validation runs before trimming, so a rejected blend leaves both neighbours exactly as
        // planned.
        if (!TryValidateJointBlendPath(
                blendCurve,
                resolver.Robot.JointPositionLimits,
                out var blendLimitViolation))
        {
            warning = $"Blend could not be created for command \"{incomingStep.MotionCommand.Name}\" because it would exceed a joint position limit. {blendLimitViolation}";
            return false;
        }

        incoming.EndPose = entryPose;
        incoming.EndJoints = entryJoints;
        incoming.JointPath = TrimJointPath(incoming.JointPath, 0.0, incomingEntry.Parameter);
        // The trimmed neighbours are reweighted by their new lengths; an arc would be weighted by
        // its arc length instead.
        incoming.Weight = ComputeSegmentWeight(incoming);

        outgoing.StartPose = exitPose;
        outgoing.StartJoints = exitJoints;
        outgoing.JointPath = TrimJointPath(outgoing.JointPath, outgoingExit.Parameter, 1.0);
        outgoing.Weight = ComputeSegmentWeight(outgoing);
        blendSegment = jointBlend;
        return true;
    }

    private static double[] ResolveClosestJoints(
        RobotProgramResolver resolver,
        Pose targetPose,
        double[] seedJoints,
        double[] startJoints,
        double[] endJoints,
        ToolKinematicState tool,
        OperationProfiler? profiler,
        int? preferredSolutionIndex = null)
    {
        // Seeds are tried in order: the interpolated joints, then the segment's start joints, then
        // its end joints. The first seed that yields any IK solution wins.
        var candidates = new[] { seedJoints, startJoints, endJoints };
        for (var index = 0; index < candidates.Length; index++)
        {
            using var candidateScope = profiler?.Measure("baking/evaluate segment/circular/ik candidate");
            var result = resolver.SolveInverse(
                targetPose,
                candidates[index],
                tool,
                preferredSolutionIndex: preferredSolutionIndex);
            if (result.Solution is not null)
            {
                return result.Solution;
            }
        }

        // When every seed fails, the interpolated joints are returned unchanged, so callers always
        // get a joint vector.
        return seedJoints;
    }

    // Samples the arc with continuous inverse kinematics starting from the
    // start joints; the last sample must join the following path's start
    // joints continuously.
    private static bool TryBuildBlendArcJointPath(
        PlannedMotionStep step,
        int? preferredSolutionIndex,
        CircularArc arc,
        Pose startPose,
        Pose endPose,
        double[] startJoints,
        double[] endJoints,
        RobotProgramResolver resolver,
        out SampledJointPath? jointPath,
        out string? warning,
        OperationProfiler? profiler)
    {
        // Both outputs stay null unless the whole arc is sampled and joins its end.
        jointPath = null;
        warning = null;

        // Each IK sample is seeded by the previous solution, so the path follows one continuous
        // branch from the start joints.
        var continuationJoints = startJoints;
        var builder = new SampledJointPath.Builder(SegmentArcSampleCount + 1);
        // The first sample is the given start joints exactly, which matches where the trimmed
        // incoming leg ends.
        builder.Append(0.0, startJoints);
        for (var sampleIndex = 1; sampleIndex <= SegmentArcSampleCount; sampleIndex++)
        {
            var fraction = sampleIndex / (double)SegmentArcSampleCount;
            // Position follows the arc while orientation is interpolated between the two endpoint
            // poses.
            var interpolatedPose = Pose.Interpolate(startPose, endPose, fraction);
            var candidatePose = new Pose(arc.PointAt(fraction), interpolatedPose.Orientation);

            UrIkContinuationResult sampleResult;
            using (profiler?.Measure("baking/apply blends/arc/validate ik"))
            {
                // The IK call is seeded from the previous sample and reports a failure reason when
                // no continuous solution is found.
                sampleResult = resolver.SolveInverseForPath(
                    candidatePose,
                    continuationJoints,
                    step.ActiveTool,
                    preferredSolutionIndex: preferredSolutionIndex);
            }
            if (sampleResult.Solution is null)
            {
                var reason = sampleResult.FailureMessage ?? "no continuous inverse-kinematics solution was found";
                warning = $"Blend could not be created for command \"{step.MotionCommand.Name}\" because {reason}";
                return false;
            }

            continuationJoints = sampleResult.Solution;
            // Later samples prefer the configuration the previous sample actually reached.
            preferredSolutionIndex = sampleResult.ConfigurationIndex;
            // Only the final sample is checked against the outgoing leg's start joints, within the
            // 0.001 rad tolerance on every joint.
            if (sampleIndex == SegmentArcSampleCount &&
                !HasContinuousEndpoint(continuationJoints, endJoints))
            {
                warning = $"Blend could not be created for command \"{step.MotionCommand.Name}\" because its validated arc endpoint does not join the following path continuously.";
                return false;
            }

            // The final sample stores the outgoing start joints themselves, so the arc and the
            // next leg share exactly the same joint values.
            builder.Append(
                fraction,
                sampleIndex == SegmentArcSampleCount ? endJoints : continuationJoints);
        }

        jointPath = builder.Build();
        return true;
    }

    // Every joint must match within a small tolerance.
    private static bool HasContinuousEndpoint(
        IReadOnlyList<double> actual,
        IReadOnlyList<double> expected)
    {
        // Exactly six joints are compared, so both lists must hold at least six values.
        for (var index = 0; index < 6; index++)
        {
            if (Math.Abs(actual[index] - expected[index]) >
                BlendEndpointJointToleranceRadians)
            {
                return false;
            }
        }

        return true;
    }

    // Samples the blend curve and rejects it if any sample exceeds a joint
    // position limit.
    private static bool TryValidateJointBlendPath(
        JointBlendCurve curve,
        JointPositionLimits limits,
        out JointPositionLimitViolation violation)
    {
        // Sampling 32 intervals gives 33 checks, including both endpoints of the curve.
        const int sampleCount = 32;

        for (var sampleIndex = 0; sampleIndex <= sampleCount; sampleIndex++)
        {
            var normalized = sampleIndex / (double)sampleCount;
            var joints = curve.Sample(normalized);
            if (limits.TryGetViolation(joints, out violation))
            {
                return false;
            }
        }

        // No violation was found; the out value is only defaulted to satisfy the signature.
        violation = default;
        return true;
    }

    /// <summary>
    /// Finds the point on a segment whose tool position is targetDistance from the waypoint. It
    /// marches 32 even steps from one end and bisects the first bracket in which the distance error
    /// changes sign.
    /// </summary>
    private static bool TryFindSegmentTrimAtCartesianDistance(
        PlannedMotionStep step,
        PlannedSubsegment segment,
        Vector3 waypointPosition,
        double targetDistance,
        RobotProgramResolver resolver,
        bool searchFromEnd,
        out SegmentSample sample,
        OperationProfiler? profiler)
    {
        using var trimScope = profiler?.Measure("baking/apply blends/joint/trim search");
        sample = default;
        SegmentSample endpoint;
        using (profiler?.Measure("baking/apply blends/joint/trim search/evaluate endpoint"))
        {
            // The search starts at the end next to the waypoint: fraction 1 for an incoming
            // segment and 0 for an outgoing one.
            endpoint = EvaluateSegmentAtFraction(
                step,
                segment,
                searchFromEnd ? 1.0 : 0.0,
                resolver,
                profiler);
        }
        // The error is the distance to the waypoint minus the target. If the endpoint is at the
        // waypoint with a 0.05 m target, the error starts at -0.05.
        var endpointError = (endpoint.ToolPose.Position - waypointPosition).Length - targetDistance;
        if (Math.Abs(endpointError) <= 1e-6)
        {
            sample = endpoint;
            return true;
        }

        const int segmentCount = 32;
        for (var sampleIndex = 1; sampleIndex <= segmentCount; sampleIndex++)
        {
            var fraction = sampleIndex / (double)segmentCount;
            // Searching from the end walks fractions 31/32, 30/32 and so on down to 0; otherwise
            // it walks 1/32 up to 1.
            var searchFraction = searchFromEnd ? 1.0 - fraction : fraction;
            SegmentSample current;
            using (profiler?.Measure("baking/apply blends/joint/trim search/evaluate sample"))
            {
                current = EvaluateSegmentAtFraction(
                    step,
                    segment,
                    searchFraction,
                    resolver,
                    profiler);
            }
            var currentError = (current.ToolPose.Position - waypointPosition).Length - targetDistance;
            if (Math.Abs(currentError) <= 1e-6)
            {
                sample = current;
                return true;
            }

            // Without a sign change the window just slides forward; an exact zero counts as
            // neither sign.
            if (!HaveOppositeSigns(endpointError, currentError))
            {
                endpoint = current;
                endpointError = currentError;
                continue;
            }

            // Ordering the bracket by parameter lets the bisection treat low and high the same way
            // in both search directions.
            var low = endpoint;
            var high = current;
            if (low.Parameter > high.Parameter)
            {
                (low, high) = (high, low);
            }

            var lowError = (low.ToolPose.Position - waypointPosition).Length - targetDistance;
            var highError = (high.ToolPose.Position - waypointPosition).Length - targetDistance;
            // 24 halvings shrink a 1/32 bracket to about 1/32 divided by 2^24, unless a midpoint
            // lands within 1e-6 earlier.
            for (var iteration = 0; iteration < 24; iteration++)
            {
                var midpoint = (low.Parameter + high.Parameter) * 0.5;
                SegmentSample bisection;
                using (profiler?.Measure("baking/apply blends/joint/trim search/evaluate midpoint"))
                {
                    bisection = EvaluateSegmentAtFraction(
                        step,
                        segment,
                        midpoint,
                        resolver,
                        profiler);
                }
                var midpointError = (bisection.ToolPose.Position - waypointPosition).Length - targetDistance;
                if (Math.Abs(midpointError) <= 1e-6)
                {
                    sample = bisection;
                    return true;
                }

                if (HaveOppositeSigns(lowError, midpointError))
                {
                    high = bisection;
                    highError = midpointError;
                }
                else
                {
                    low = bisection;
                    lowError = midpointError;
                }
            }

            // Returns whichever bracket end has the smaller error. On a tie it takes the end
            // nearer the far side of the search, high when searching from the end and low
            // otherwise.
            sample = searchFromEnd
                ? Math.Abs(highError) <= Math.Abs(lowError) ? high : low
                : Math.Abs(lowError) <= Math.Abs(highError) ? low : high;
            return true;
        }

        // No sign change was found along the whole segment, so the caller falls back to its
        // fraction estimate.
        return false;
    }

    private static SegmentSample EvaluateSegmentAtFraction(
        PlannedMotionStep step,
        PlannedSubsegment segment,
        double fraction,
        RobotProgramResolver resolver,
        OperationProfiler? profiler)
    {
        using var segmentScope = profiler?.Measure("baking/evaluate segment");
        // Out-of-range fractions are clamped, so a sample always lies on the segment, and its
        // Parameter reports the clamped value.
        var clampedFraction = Clamp01(fraction);

        // In joint-space motion the joints are interpolated linearly and the pose is whatever
        // forward kinematics gives for them.
        if (segment.UsesJointSpaceMotion)
        {
            double[] jointValues;
            Pose toolPose;
            using (profiler?.Measure("baking/evaluate segment/joint/interpolate joints"))
            {
                jointValues = InterpolateJoints(segment.StartJoints, segment.EndJoints, clampedFraction);
            }
            using (profiler?.Measure("baking/evaluate segment/joint/forward kinematics"))
            {
                toolPose = resolver.SolveForwardPose(jointValues, step.ActiveTool);
            }
            return new SegmentSample(clampedFraction, jointValues, toolPose);
        }

        // Linear and circular moves start from an interpolated Cartesian pose; how the joints are
        // found depends on the motion type and any cached path.
        if (segment.Interpolation is ProgramMotionInterpolation.Linear or ProgramMotionInterpolation.Circular)
        {
            Pose targetPose;
            using (profiler?.Measure("baking/evaluate segment/cartesian/interpolate pose"))
            {
                targetPose = Pose.Interpolate(segment.StartPose, segment.EndPose, clampedFraction);
            }

            double[] joints;
            if (segment.Interpolation == ProgramMotionInterpolation.Linear)
            {
                // The cached path from planning is preferred; the stepper and then plain joint
                // interpolation are fallbacks.
                if (segment.JointPath is not null)
                {
                    using var sampleScope = profiler?.Measure("baking/evaluate segment/linear/sample cached sequence");
                    joints = segment.JointPath.Sample(clampedFraction);
                }
                else if (LinearMotionJointStepper.TryResolveJointsAtFraction(
                             resolver,
                             segment.StartPose,
                             segment.EndPose,
                             segment.StartJoints,
                             step.ActiveTool,
                             clampedFraction,
                             segment.StartSolutionIndex,
                             profiler,
                             out var linearJoints,
                             out _))
                {
                    joints = linearJoints;
                }
                else
                {
                    using var fallbackScope = profiler?.Measure("baking/evaluate segment/linear/fallback interpolate joints");
                    joints = InterpolateJoints(segment.StartJoints, segment.EndJoints, clampedFraction);
                }
            }
            else if (segment.JointPath is not null)
            {
                // For a circular move with a cached path, the pose is recomputed from the sampled
                // joints so that joints and pose describe the same point.
                joints = segment.JointPath.Sample(clampedFraction);
                targetPose = resolver.SolveForwardPose(joints, step.ActiveTool);
            }
            else
            {
                double[] seedJoints;
                using (profiler?.Measure("baking/evaluate segment/circular/interpolate seed joints"))
                {
                    // Interpolated joints serve as the first IK seed; the configuration index
                    // preferred depends on which half of the segment the fraction falls in.
                    seedJoints = InterpolateJoints(segment.StartJoints, segment.EndJoints, clampedFraction);
                }
                joints = ResolveClosestJoints(
                    resolver,
                    targetPose,
                    seedJoints,
                    segment.StartJoints,
                    segment.EndJoints,
                    step.ActiveTool,
                    profiler,
                    preferredSolutionIndex: GetPreferredSolutionIndex(
                        segment.StartSolutionIndex,
                        segment.EndSolutionIndex,
                        clampedFraction));
            }

            return new SegmentSample(clampedFraction, joints, targetPose);
        }

        // Other interpolations, such as a blend arc sampled here, fall back to joint interpolation
        // followed by forward kinematics.
        var fallbackJoints = InterpolateJoints(segment.StartJoints, segment.EndJoints, clampedFraction);
        var fallbackPose = resolver.SolveForwardPose(fallbackJoints, step.ActiveTool);
        return new SegmentSample(clampedFraction, fallbackJoints, fallbackPose);
    }

    private static bool AreCompatibleTools(ToolKinematicState? left, ToolKinematicState? right)
    {
        // Two missing tools are compatible; a tool on only one side is not.
        if (left is null || right is null)
        {
            return left is null && right is null;
        }

        var leftFlange = left.FlangeToTcp;
        var rightFlange = right.FlangeToTcp;
        // The absolute quaternion dot is used because q and -q describe the same rotation, so both
        // give a dot of 1.
        var dot = Math.Abs(
            leftFlange.Orientation.X * rightFlange.Orientation.X +
            leftFlange.Orientation.Y * rightFlange.Orientation.Y +
            leftFlange.Orientation.Z * rightFlange.Orientation.Z +
            leftFlange.Orientation.W * rightFlange.Orientation.W);

        // Offsets must agree within 1e-9 on every axis and the rotations must be equal within the
        // same tolerance.
        return Math.Abs(leftFlange.Position.X - rightFlange.Position.X) <= 1e-9 &&
               Math.Abs(leftFlange.Position.Y - rightFlange.Position.Y) <= 1e-9 &&
               Math.Abs(leftFlange.Position.Z - rightFlange.Position.Z) <= 1e-9 &&
               Math.Abs(1.0 - dot) <= 1e-9;
    }

    private static int? GetPreferredSolutionIndex(
        int? startSolutionIndex,
        int? endSolutionIndex,
        double fraction)
    {
        // The first half, including 0.5 itself, prefers the start configuration and the second
        // half prefers the end, each falling back to the other when missing.
        return fraction <= 0.5
            ? startSolutionIndex ?? endSolutionIndex
            : endSolutionIndex ?? startSolutionIndex;
    }

    private static double GetSegmentTraversalLength(PlannedSubsegment segment)
    {
        // The result is measured in joint units for joint-space segments and in meters otherwise,
        // with the pose weight's fallback for pure rotation.
        return segment.UsesJointSpaceMotion
            ? ComputeJointWeight(segment.StartJoints, segment.EndJoints)
            : ComputePoseWeight(
                segment.StartPose,
                segment.EndPose,
                segment.StartJoints,
                segment.EndJoints);
    }

    private static double ComputePoseWeight(
        Pose startPose,
        Pose endPose,
        IReadOnlyList<double> startJoints,
        IReadOnlyList<double> endJoints)
    {
        var delta = endPose.Position - startPose.Position;
        var positionWeight = delta.Length;
        // A move with no translation, such as a pure reorientation, falls back to its joint
        // distance so it still gets a share of the timeline.
        return positionWeight > 1e-12 ? positionWeight : ComputeJointWeight(startJoints, endJoints);
    }

    private static double[] InterpolateJoints(
        IReadOnlyList<double> startJoints,
        IReadOnlyList<double> endJoints,
        double parameter)
    {
        // The result always has six entries; a parameter of 0 gives the start joints and 1 gives
        // the end joints.
        var result = new double[6];
        for (var index = 0; index < result.Length; index++)
        {
            result[index] = startJoints[index] + (endJoints[index] - startJoints[index]) * parameter;
        }

        return result;
    }

    private static double[] SubtractJoints(
        IReadOnlyList<double> left,
        IReadOnlyList<double> right)
    {
        // Always six entries, each computed as left minus right.
        var result = new double[6];
        for (var index = 0; index < result.Length; index++)
        {
            result[index] = left[index] - right[index];
        }
        return result;
    }

    private static double ComputeSegmentWeight(PlannedSubsegment segment)
    {
        if (segment.Interpolation == ProgramMotionInterpolation.BlendArc)
        {
            // Blend arc subsegments always carry an arc, and their weight is the arc length.
            var arc = segment.Arc!.Value;
            return Math.Abs(arc.Radius * arc.SweepAngleRadians);
        }

        return GetSegmentTraversalLength(segment);
    }

    private static bool HaveOppositeSigns(double a, double b)
    {
        // Zero counts as neither sign, so a value exactly at zero never forms a bracket.
        return (a < 0.0 && b > 0.0) || (a > 0.0 && b < 0.0);
    }

    private static double Clamp01(double value)
    {
        // Values below 0 become 0 and values above 1 become 1.
        if (value < 0.0)
        {
            return 0.0;
        }

        return value > 1.0 ? 1.0 : value;
    }

    private static double SignedAngle(Vector3 from, Vector3 to, Vector3 normal)
    {
        // The atan2 of the cross product projected on the normal and the dot product gives an
        // angle in (-pi, pi], positive when turning counterclockwise about the normal; from x to y
        // about z it is pi/2.
        var cross = Vector3.Dot(Vector3.Cross(from, to), normal);
        var dot = Vector3.Dot(from, to);
        return Math.Atan2(cross, dot);
    }

    private static Pose CreatePose(Vector3 origin, Vector3 xAxis, Vector3 yAxis, Vector3 zAxis)
    {
        // The axes form the rotation columns and the origin forms the translation column of a
        // homogeneous transform.
        return Pose.FromMatrix(new Matrix4x4D(
            xAxis.X, yAxis.X, zAxis.X, origin.X,
            xAxis.Y, yAxis.Y, zAxis.Y, origin.Y,
            xAxis.Z, yAxis.Z, zAxis.Z, origin.Z,
            0, 0, 0, 1));
    }

    private static bool TryIntersectLines(
        Vector3 line1Point,
        Vector3 line1Direction,
        Vector3 line2Point,
        Vector3 line2Direction,
        Vector3 planeNormal,
        out Vector3 intersection)
    {
        // Solving p1 + d1*t = p2 + d2*s within the plane by crossing both sides with d2 gives t =
        // ((p2 - p1) x d2) . n divided by (d1 x d2) . n. Parallel directions make the denominator
        // zero.
        var denominator = Vector3.Dot(Vector3.Cross(line1Direction, line2Direction), planeNormal);
        if (Math.Abs(denominator) <= 1e-12)
        {
            intersection = Vector3.Zero;
            return false;
        }

        var delta = Vector3.Cross(line2Point - line1Point, line2Direction);
        var parameter = Vector3.Dot(delta, planeNormal) / denominator;
        intersection = line1Point + line1Direction * parameter;
        return true;
    }

    private static SampledJointPath? TrimJointPath(
        SampledJointPath? path,
        double startFraction,
        double endFraction)
    {
        // A segment without a cached path keeps none; otherwise only the part between the two
        // fractions is kept.
        return path?.Trim(startFraction, endFraction);
    }

    // Plans every command in execution order; groups are flattened by
    // AppendPlannedSteps.
    private static List<PlannedStep> PlanAuthoredSteps(
        RobotProgram program,
        RobotProgramResolver resolver,
        BakeState state,
        BakeContext context,
        OperationProfiler? profiler)
    {
        // The capacity matches the top-level command count; groups may add more steps than that.
        var steps = new List<PlannedStep>(program.Commands.Count);
        var commandIndex = 0;

        foreach (var command in program.Commands)
        {
            // The command index is shared by reference, so numbering continues through nested
            // groups.
            AppendPlannedSteps(command, resolver, state, context, profiler, program, steps, ref commandIndex);
        }

        return steps;
    }

    // Dispatches a command to its planner. Group commands recurse into their
    // inner commands, so command indices follow the flattened execution order.
    // Unsupported command types produce a blocking diagnostic.
    private static void AppendPlannedSteps(
        Command command,
        RobotProgramResolver resolver,
        BakeState state,
        BakeContext context,
        OperationProfiler? profiler,
        RobotProgram program,
        List<PlannedStep> steps,
        ref int commandIndex)
    {
        if (command is CommandGroup group)
        {
            // Pure structural wrapper: the group produces no baked geometry of
            // its own, so it plans as if its children were authored at the top
            // level. Execution order, and therefore command indices, are
            // unchanged (groups remain flattened).
            foreach (var child in group.Commands)
            {
                AppendPlannedSteps(child, resolver, state, context, profiler, program, steps, ref commandIndex);
            }

            return;
        }

        // The index is taken before dispatch, so unsupported commands still use up a number and
        // break blend adjacency.
        var currentCommandIndex = commandIndex;
        commandIndex++;

        switch (command)
        {
            case JointMotionCommand jointMotion:
                steps.Add(PlanJointStep(jointMotion, currentCommandIndex, resolver, state, context, program, profiler));
                break;
            case CartesianMotionCommand cartesianMotion:
                steps.Add(PlanCartesianStep(cartesianMotion, currentCommandIndex, resolver, state, context, profiler));
                break;
            case CircularMotionCommand circularMotion:
                steps.Add(PlanCircularStep(circularMotion, currentCommandIndex, resolver, state, context, profiler));
                break;
            case ScriptCommand scriptCommand:
                steps.Add(new PlannedScriptStep(currentCommandIndex, scriptCommand));
                break;
            default:
                // Unsupported commands add no planned step and report a 1-based command number.
                context.AddBlockingDiagnostic(
                    $"Command {currentCommandIndex + 1} \"{command.Name}\" of type {command.GetType().Name} is not supported by the baker.");
                break;
        }
    }

    private static PlannedMotionStep PlanJointStep(
        JointMotionCommand jointMotion,
        int commandIndex,
        RobotProgramResolver resolver,
        BakeState state,
        BakeContext context,
        RobotProgram program,
        OperationProfiler? profiler)
    {
        using var jointScope = profiler?.Measure("baking/joint command");
        // Every motion planner resolves the tool from its own command, so a later command can
        // change the tool.
        var activeTool = ResolveActiveTool(jointMotion);
        double[] targetJoints;
        using (profiler?.Measure("baking/joint command/resolve target"))
        {
            // Relative targets are offsets from the current joints, not absolute positions.
            targetJoints = ResolveJointTarget(jointMotion, state.CurrentJoints);
        }
        // Without a known pose, the motion starts at its own target, making it a zero-length move.
        var previousJoints = state.HasCurrentPose ? state.CurrentJoints : targetJoints;
        Pose previousPose;
        Pose targetPose;
        // Single profile wrap covering both FK calls (previous + target).
        using (profiler?.Measure("baking/joint command/forward kinematics"))
        {
            previousPose = resolver.SolveForwardPose(previousJoints, activeTool);
            targetPose = resolver.SolveForwardPose(targetJoints, activeTool);
        }

        var step = new PlannedMotionStep(commandIndex, jointMotion, activeTool);
        // Both ends are checked against the joint limits. On failure the step keeps no subsegments
        // and the bake state is left unchanged.
        if (!TryValidateJointMotion(commandIndex, previousJoints, targetJoints, resolver, context))
        {
            return step;
        }

        // With initial-pose inference, the first joint command only sets the starting pose: it
        // records its IK values and pose but adds no motion.
        if (!state.HasCurrentPose && program.InferInitialPoseFromFirstCommand)
        {
            context.IkJointValues.Add(FormatJointValues(targetJoints));
            step.AuthoredFkPose = targetPose;
            state.HasCurrentPose = true;
            state.CurrentJoints = targetJoints;
            state.CurrentSolutionIndex = null;

            return step;
        }

        using (profiler?.Measure("baking/joint command/store results"))
        {
            context.IkJointValues.Add(FormatJointValues(targetJoints));
            step.AuthoredFkPose = targetPose;
            // A joint-space subsegment weighted by the Euclidean distance between its joint
            // vectors.
            step.Subsegments.Add(new PlannedSubsegment(
                ProgramMotionInterpolation.Joint,
                true,
                previousJoints,
                targetJoints,
                previousPose,
                targetPose,
                jointMotion.BlendRadius,
                ComputeJointWeight(previousJoints, targetJoints)));
        }
        // No configuration index is kept after a joint move, so the next IK call is not steered
        // toward a branch.
        state.HasCurrentPose = true;
        state.CurrentJoints = targetJoints;
        state.CurrentSolutionIndex = null;
        return step;
    }

    private static PlannedMotionStep PlanCartesianStep(
        CartesianMotionCommand cartesianMotion,
        int commandIndex,
        RobotProgramResolver resolver,
        BakeState state,
        BakeContext context,
        OperationProfiler? profiler)
    {
        using var cartesianScope = profiler?.Measure("baking/cartesian command");
        var activeTool = ResolveActiveTool(cartesianMotion);
        // This only warns; planning goes on using the identity pose as the current pose.
        if (cartesianMotion.IsRelative && !state.HasCurrentPose)
        {
            context.Warnings.Add($"Relative cartesian command \"{cartesianMotion.Name}\" requires a current pose.");
        }

        // A Cartesian target with joint motion type is reached through IK and then moved to in
        // joint space.
        var usesJointSpaceMotion = cartesianMotion.Type == MotionType.Joint;
        double[] joints = state.CurrentJoints;
        var preferredSolutionIndex = state.CurrentSolutionIndex;
        Pose currentPose;
        using (profiler?.Measure("baking/cartesian command/forward kinematics"))
        {
            // Without a current pose, the identity pose is the reference for resolving relative
            // targets.
            currentPose = state.HasCurrentPose
                ? resolver.SolveForwardPose(joints, activeTool)
                : Pose.Identity;
        }
        Pose authoredPose;
        double[] referenceJoints;
        Pose referenceTargetPose;
        int? referenceSolutionIndex;
        SampledJointPath? jointPath = null;
        var hasFailure = false;

        using (profiler?.Measure("baking/cartesian command/prepare target"))
        {
            authoredPose = resolver.ResolveCartesianTargetPose(cartesianMotion, currentPose);
        }

        // By default the motion ends where it starts; the branches below replace these values with
        // solved ones.
        referenceJoints = joints;
        referenceTargetPose = currentPose;
        referenceSolutionIndex = state.CurrentSolutionIndex;

        // IK is needed either to find the joint target for a joint-space move or to infer a
        // starting pose when none is known yet.
        if (usesJointSpaceMotion || !state.HasCurrentPose)
        {
            UrIkResult result;
            Pose? resolvedTarget;
            using (profiler?.Measure(usesJointSpaceMotion
                        ? "baking/cartesian command/inverse kinematics"
                        : "baking/cartesian command/infer initial ik"))
            {
                using (profiler?.Measure("baking/inverse kinematics total"))
                {
                    result = resolver.SolveInverseWithPose(
                        authoredPose,
                        state.CurrentJoints,
                        activeTool,
                        out resolvedTarget,
                        preferredSolutionIndex: preferredSolutionIndex);
                }
            }
            if (result.Solution is null)
            {
                AddIkFailureDiagnostic(context, commandIndex, cartesianMotion, result);
                hasFailure = true;
            }
            else
            {
                // When no pose is known, the solved target becomes the start too, so a linear move
                // here runs from the target to itself.
                if (!state.HasCurrentPose)
                {
                    joints = result.Solution;
                    currentPose = resolvedTarget.Value;
                    preferredSolutionIndex = result.ConfigurationIndex;
                }

                if (usesJointSpaceMotion)
                {
                    referenceJoints = result.Solution;
                    referenceSolutionIndex = result.ConfigurationIndex;
                    referenceTargetPose = resolvedTarget.Value;
                }
            }
        }

        // Linear moves are solved by the stepper, which builds the cached joint path and the final
        // joints in one pass.
        if (!hasFailure && !usesJointSpaceMotion)
        {
            using (profiler?.Measure("baking/cartesian command/sequential linear solve"))
            {
                using var ikScope = profiler?.Measure("baking/inverse kinematics total");
                if (!LinearMotionJointStepper.TryBuildSequence(
                        resolver,
                        currentPose,
                        authoredPose,
                        joints,
                        activeTool,
                        preferredSolutionIndex,
                        profiler,
                        out jointPath,
                        out referenceJoints,
                        out referenceSolutionIndex,
                        out var failure,
                        out var limitViolation))
                {
                    // A joint-limit violation gets the standard joint-limit message; any other
                    // failure uses the stepper's message or a generic one.
                    if (limitViolation.HasValue)
                    {
                        context.AddBlockingDiagnostic(
                            FormatJointLimitDiagnostic(commandIndex, limitViolation.Value));
                    }
                    else
                    {
                        context.AddBlockingDiagnostic(
                            failure ?? $"No sequential IK path found for command \"{cartesianMotion.Name}\".");
                    }
                    hasFailure = true;
                }
                else
                {
                    // After a successful linear solve, the exact authored pose is the target, not
                    // a pose recomputed by forward kinematics.
                    referenceTargetPose = authoredPose;
                }
            }
        }

        var step = new PlannedMotionStep(commandIndex, cartesianMotion, activeTool);
        // A failed step has no subsegments and leaves the bake state unchanged, so the next
        // command starts from the last successful pose.
        if (hasFailure)
        {
            return step;
        }

        using (profiler?.Measure("baking/cartesian command/store results"))
        {
            context.IkJointValues.Add(FormatJointValues(referenceJoints));
            step.AuthoredFkPose = referenceTargetPose;
            // The start configuration index is the one in effect before the move, and the end
            // index is the one the solve reached.
            step.Subsegments.Add(new PlannedSubsegment(
                usesJointSpaceMotion ? ProgramMotionInterpolation.Joint : ProgramMotionInterpolation.Linear,
                usesJointSpaceMotion,
                joints,
                referenceJoints,
                currentPose,
                referenceTargetPose,
                cartesianMotion.BlendRadius,
                usesJointSpaceMotion
                    ? ComputeJointWeight(joints, referenceJoints)
                    : ComputePoseWeight(currentPose, referenceTargetPose, joints, referenceJoints),
                preferredSolutionIndex,
                referenceSolutionIndex)
            {
                JointPath = jointPath,
            });
        }
        // Later commands start from these joints and this configuration.
        state.HasCurrentPose = true;
        state.CurrentJoints = referenceJoints;
        state.CurrentSolutionIndex = referenceSolutionIndex;
        return step;
    }

    private static PlannedMotionStep PlanCircularStep(
        CircularMotionCommand circularMotion,
        int commandIndex,
        RobotProgramResolver resolver,
        BakeState state,
        BakeContext context,
        OperationProfiler? profiler)
    {
        using var circularScope = profiler?.Measure("baking/circular command");
        var activeTool = ResolveActiveTool(circularMotion);
        // A circle needs a start point, so without a current pose the command blocks the bake
        // instead of inferring one.
        if (!state.HasCurrentPose)
        {
            context.AddBlockingDiagnostic($"Circular command \"{circularMotion.Name}\" requires a preceding robot pose.");
            return new PlannedMotionStep(commandIndex, circularMotion, activeTool);
        }

        var currentPose = resolver.SolveForwardPose(state.CurrentJoints, activeTool);
        var targetPoses = resolver.ResolveCircularTargetPoses(circularMotion, currentPose);
        // The current pose, the midpoint and the endpoint must form a proper circle.
        if (!CircularMotionPath.TryCreate(
                currentPose,
                targetPoses.Midpoint,
                targetPoses.Endpoint,
                circularMotion.OrientationMode,
                out var path))
        {
            context.AddBlockingDiagnostic($"Circular command \"{circularMotion.Name}\" requires three distinct, non-collinear path points.");
            return new PlannedMotionStep(commandIndex, circularMotion, activeTool);
        }

        var step = new PlannedMotionStep(commandIndex, circularMotion, activeTool);

        SampledJointPath jointPath;
        double[] finalJoints;
        int? finalPreferredSolutionIndex;
        string? failure;
        JointPositionLimitViolation? limitViolation;
        // The stepper walks the circle with continuous IK from the current joints and reports
        // either a limit violation or a failure message.
        if (!CircularMotionJointStepper.TryBuildSequence(
                resolver,
                path,
                state.CurrentJoints,
                activeTool,
                state.CurrentSolutionIndex,
                out jointPath,
                out finalJoints,
                out finalPreferredSolutionIndex,
                out failure,
                out limitViolation))
        {
            if (limitViolation.HasValue)
            {
                context.AddBlockingDiagnostic(
                    FormatJointLimitDiagnostic(commandIndex, limitViolation.Value));
            }
            else
            {
                context.AddBlockingDiagnostic(
                    failure ?? $"Unable to plan circular command \"{circularMotion.Name}\".");
            }

            return step;
        }

        // The target pose is taken from the path's end, which may differ in orientation from the
        // authored endpoint depending on the orientation mode.
        var target = path.PointAt(1.0);
        context.IkJointValues.Add(FormatJointValues(finalJoints));
        step.AuthoredFkPose = target;
        // The subsegment is weighted by its arc length, radius times the absolute sweep.
        step.Subsegments.Add(new PlannedSubsegment(
            ProgramMotionInterpolation.Circular,
            false,
            state.CurrentJoints,
            finalJoints,
            currentPose,
            target,
            circularMotion.BlendRadius,
            Math.Abs(path.Arc.Radius * path.Arc.SweepAngleRadians),
            state.CurrentSolutionIndex,
            finalPreferredSolutionIndex)
        {
            Arc = path.Arc,
            JointPath = jointPath,
        });

        // The has-pose flag is already true here, since this point is reached only with a known
        // pose.
        state.CurrentJoints = finalJoints;
        state.CurrentSolutionIndex = finalPreferredSolutionIndex;

        return step;
    }

    private static double[] ResolveJointTarget(JointMotionCommand command, double[] currentJoints)
    {
        // The target is cloned so adding the offsets never changes the command's own array.
        var target = (double[])command.JointTarget.Clone();
        if (!command.IsRelative)
        {
            return target;
        }

        for (var index = 0; index < target.Length; index++)
        {
            // For example, an offset of 0.1 on a joint that is currently at 1.0 gives a target of
            // 1.1.
            target[index] += currentJoints[index];
        }

        return target;
    }

    private static string FormatJointValues(IReadOnlyList<double> joints)
    {
        // Values are joined with a comma and a space, using default number formatting.
        return string.Join(", ", joints);
    }

    private static ToolKinematicState? ResolveActiveTool(MotionCommand command)
    {
        return ToolKinematicState.FromTool(command.Tool);
    }

    private static bool TryValidateJointMotion(
        int commandIndex,
        IReadOnlyList<double> startJoints,
        IReadOnlyList<double> endJoints,
        RobotProgramResolver resolver,
        BakeContext context)
    {
        // The start is checked first, and only the first violation found is reported.
        if (resolver.Robot.JointPositionLimits.TryGetViolation(startJoints, out var startViolation))
        {
            context.AddBlockingDiagnostic(FormatJointLimitDiagnostic(commandIndex, startViolation));
            return false;
        }

        if (resolver.Robot.JointPositionLimits.TryGetViolation(endJoints, out var endViolation))
        {
            context.AddBlockingDiagnostic(FormatJointLimitDiagnostic(commandIndex, endViolation));
            return false;
        }

        return true;
    }

    private static void AddIkFailureDiagnostic(
        BakeContext context,
        int commandIndex,
        MotionCommand command,
        UrIkResult result)
    {
        // A joint-limit violation takes priority over any general failure message.
        if (result?.JointLimitViolation is { } violation)
        {
            context.AddBlockingDiagnostic(FormatJointLimitDiagnostic(commandIndex, violation));
            return;
        }

        var reason = result?.FailureMessage ?? "No inverse-kinematics solution was found.";
        context.AddBlockingDiagnostic(
            $"Unable to plan command \"{command.Name}\". {reason}");
    }

    private static string FormatJointLimitDiagnostic(
        int commandIndex,
        JointPositionLimitViolation violation)
    {
        // Both numbers are 1-based: command index 2 with joint index 0 reads "Command 3: ... Joint
        // 1".
        return $"Command {commandIndex + 1}: Joint Limit exceeded in Joint {violation.JointIndex + 1}";
    }

    private static double ComputeJointWeight(
        IReadOnlyList<double> startJoints,
        IReadOnlyList<double> endJoints)
    {
        var sum = 0.0;
        // The Euclidean norm of the joint differences over the start list's length; deltas of 0.3
        // and 0.4 give 0.5.
        for (var index = 0; index < startJoints.Count; index++)
        {
            var delta = endJoints[index] - startJoints[index];
            sum += delta * delta;
        }

        return Math.Sqrt(sum);
    }
}
