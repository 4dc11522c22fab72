/*
 * Provides straight-line joint-space interpolation for joint moves. It also exposes the same
 * interpolation as static helpers, which the blend and circular interpolators use as their
 * fallback.
 */
using System;
using NorraZo.Core.Programs;

namespace NorraZo.Execution.Simulation.Interpolation
{
    internal sealed class JointSegmentInterpolator : IProgramSegmentInterpolator
    {
        public ProgramMotionInterpolation Interpolation => ProgramMotionInterpolation.Joint;

        public ProgramSimulationSample Interpolate(ProgramMotionSegment segment, double normalizedPosition,
                                                   double localParameter, SimulationInterpolationContext context)
        {
            if (segment is null)
                throw new ArgumentNullException(nameof(segment));
            if (context is null)
                throw new ArgumentNullException(nameof(context));
            return InterpolateByJointLerp(segment, normalizedPosition, localParameter, context);
        }

        /// <summary>
        /// Builds the six joint values, then lets the context assemble the sample, so the sample
        /// fields are filled the same way as in the other interpolators.
        /// </summary>
        internal static ProgramSimulationSample InterpolateByJointLerp(ProgramMotionSegment segment,
                                                                       double normalizedPosition,
                                                                       double localParameter,
                                                                       SimulationInterpolationContext context)
        {
            double[] joints = InterpolateJoints(segment.StartJoints, segment.EndJoints, localParameter);
            return context.CreateSample(segment, normalizedPosition, localParameter, joints);
        }

        /// <summary>
        /// Each axis is start + (end - start) * parameter, and the parameter is not clamped. For
        /// start 0, end 2 and parameter 0.25, the result is 0.5; a parameter of 1.5 gives 3. Both
        /// arrays must hold at least six values, and any extra entries are ignored.
        /// </summary>
        internal static double[] InterpolateJoints(double[] startJoints, double[] endJoints, double parameter)
        {
            // A new array is returned on every call, so callers may keep or modify it.
            var joints = new double[6];
            for (int axis = 0; axis < joints.Length; axis++)
                joints[axis] = startJoints[axis] + ((endJoints[axis] - startJoints[axis]) * parameter);
            return joints;
        }
    }
}
