/*
 * Samples a circular segment from its baked joint path, or falls back to linear joint
 * interpolation when the segment has no path.
 */
using NorraZo.Core.Programs;

namespace NorraZo.Execution.Simulation.Interpolation
{
    internal sealed class CircularSegmentInterpolator : IProgramSegmentInterpolator
    {
        public ProgramMotionInterpolation Interpolation => ProgramMotionInterpolation.Circular;

        public ProgramSimulationSample Interpolate(ProgramMotionSegment segment, double normalizedPosition,
                                                   double localParameter, SimulationInterpolationContext context)
        {
            if (segment.JointPath is null)
                return JointSegmentInterpolator.InterpolateByJointLerp(segment, normalizedPosition, localParameter, context);
            // The local parameter goes straight to the path, so the path alone decides the joints
            // along the arc.
            double[] joints = segment.JointPath.Sample(localParameter);
            return context.CreateSample(segment, normalizedPosition, localParameter, joints);
        }
    }
}
