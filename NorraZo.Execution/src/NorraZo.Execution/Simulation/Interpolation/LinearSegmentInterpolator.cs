/*
 * Computes simulation samples along a linear-motion segment at a local parameter between 0 and 1.
 * Endpoints snap to the segment's stored joints. Interior points first use the segment's
 * precomputed joint path, then a pose-based step through LinearMotionJointStepper, and finally
 * JointSegmentInterpolator as the fallback.
 */
using System;
using NorraZo.Core.Programs;
using NorraZo.Execution.Baking;

namespace NorraZo.Execution.Simulation.Interpolation
{
    internal sealed class LinearSegmentInterpolator : IProgramSegmentInterpolator
    {
        public ProgramMotionInterpolation Interpolation
        {
            get { return ProgramMotionInterpolation.Linear; }
        }

        public ProgramSimulationSample Interpolate(
            ProgramMotionSegment segment,
            double normalizedPosition,
            double localParameter,
            SimulationInterpolationContext context)
        {
            if (segment == null)
                throw new ArgumentNullException("segment");
            if (context == null)
                throw new ArgumentNullException("context");

            // Values within 1e-12 of either end, or outside the 0 to 1 range, return exactly the
            // start or end joints. For example, a parameter of -0.2 gives the start and 1.3 gives
            // the end.
            if (localParameter <= 1.0e-12)
                return context.CreateSample(segment, normalizedPosition, localParameter, segment.StartJoints);

            if (localParameter >= 1.0 - 1.0e-12)
                return context.CreateSample(segment, normalizedPosition, localParameter, segment.EndJoints);

            double[] joints = segment.JointPath != null
                ? segment.JointPath.Sample(localParameter)
                : null;
            // Reached when the segment has no joint path or its sample returned null. If stepping
            // from the start pose to the end pose fails, the joints come from
            // JointSegmentInterpolator.InterpolateJoints between the stored start and end joints.
            if (joints == null)
            {
                double[] steppedJoints;
                int? steppedIndex;
                joints = LinearMotionJointStepper.TryResolveJointsAtFraction(
                    context.Resolver,
                    segment.StartPose,
                    segment.EndPose,
                    segment.StartJoints,
                    segment.ActiveTool,
                    localParameter,
                    segment.StartSolutionIndex,
                    context.Profiler,
                    out steppedJoints,
                    out steppedIndex)
                    ? steppedJoints
                    : JointSegmentInterpolator.InterpolateJoints(
                        segment.StartJoints,
                        segment.EndJoints,
                        localParameter);
            }

            return context.CreateSample(segment, normalizedPosition, localParameter, joints);
        }
    }
}
