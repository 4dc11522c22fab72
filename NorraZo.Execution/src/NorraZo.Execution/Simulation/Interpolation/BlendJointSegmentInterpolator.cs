using System;
using NorraZo.Core.Programs;

namespace NorraZo.Execution.Simulation.Interpolation
{
    // Evaluates the shared bounded-jerk blend curve used by export and execution. Source metadata from the
    // baked segment is immutable construction input, making sampling independent of transient playback state.
    internal sealed class BlendJointSegmentInterpolator : IProgramSegmentInterpolator
    {
        public ProgramMotionInterpolation Interpolation => ProgramMotionInterpolation.BlendJoint;

        public ProgramSimulationSample Interpolate(ProgramMotionSegment segment, double normalizedPosition,
                                                   double localParameter, SimulationInterpolationContext context)
        {
            if (segment is null)
                throw new ArgumentNullException(nameof(segment));
            if (context is null)
                throw new ArgumentNullException(nameof(context));
            // Synthetic and older directly-baked segments may lack the complete source vectors needed by
            // JointBlendCurve. Publish the common joint-space end points rather than faulting inspection.
            if (!TryCreateCurve(segment, out JointBlendCurve? curve))
                return JointSegmentInterpolator.InterpolateByJointLerp(segment, normalizedPosition, localParameter, context);
            // TryCreateCurve returned true, so curve is non-null here. The curve is sampled at
            // localParameter, not normalizedPosition.
            double[] joints = curve!.Sample(localParameter);
            return context.CreateSample(segment, normalizedPosition, localParameter, joints);
        }

        /// <summary>
        /// A false return tells Interpolate to fall back to straight joint interpolation instead of
        /// throwing.
        /// </summary>
        private static bool TryCreateCurve(ProgramMotionSegment segment, out JointBlendCurve? curve)
        {
            // Entry, exit and waypoint vectors must all be non-null with exactly six values. Any
            // other length counts as incomplete source metadata.
            if (segment.EntryJointVector is not { Length: 6 } || segment.ExitJointVector is not { Length: 6 } ||
                segment.WaypointJoints is not { Length: 6 })
            {
                curve = null;
                return false;
            }
            // Only the source vectors are checked above. StartJoints and EndJoints are passed as
            // they stand.
            curve = new JointBlendCurve(segment.StartJoints, segment.EndJoints, segment.EntryJointVector,
                                        segment.ExitJointVector);
            return true;
        }
    }
}
