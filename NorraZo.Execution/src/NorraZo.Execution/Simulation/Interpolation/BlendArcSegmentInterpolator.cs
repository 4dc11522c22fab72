/*
 * Samples a blend-arc segment as a joint configuration. A baked joint path takes precedence when
 * the segment has one. Otherwise, if the segment has a circular arc, it builds a target pose from
 * the arc point and the interpolated orientation, then asks the context's resolver for inverse
 * kinematics using several seeds. When there is no circular arc, it uses the linear joint
 * interpolation shared with JointSegmentInterpolator. If no seed gives a solution, the linearly
 * interpolated joints are published, so an unreachable arc point still produces a sample.
 */
using System;
using NorraZo.Core.Geometry;
using NorraZo.Core.Kinematics;
using NorraZo.Core.Programs;

namespace NorraZo.Execution.Simulation.Interpolation
{
    internal sealed class BlendArcSegmentInterpolator : IProgramSegmentInterpolator
    {
        public ProgramMotionInterpolation Interpolation => ProgramMotionInterpolation.BlendArc;

        public ProgramSimulationSample Interpolate(ProgramMotionSegment segment, double normalizedPosition,
                                                   double localParameter, SimulationInterpolationContext context)
        {
            if (segment is null)
                throw new ArgumentNullException(nameof(segment));
            if (context is null)
                throw new ArgumentNullException(nameof(context));
            // A precomputed joint path is sampled directly and no inverse kinematics is solved for
            // this sample.
            if (segment.JointPath is not null)
                return context.CreateSample(segment, normalizedPosition, localParameter,
                    segment.JointPath.Sample(localParameter));
            // A null or non-circular arc cannot supply a point, so straight joint-space
            // interpolation is used instead.
            if (segment.Arc is not CircularArc baseArc)
                return JointSegmentInterpolator.InterpolateByJointLerp(segment, normalizedPosition, localParameter, context);

            // Only the orientation of this interpolated pose is kept. The position comes from the
            // arc at the same parameter on the next line.
            Pose poseAtProgress = Pose.Interpolate(segment.StartPose, segment.EndPose, localParameter);
            var arcPose = new Pose(baseArc.PointAt(localParameter), poseAtProgress.Orientation);
            // These joints are both the first IK seed and the fallback result when every seed
            // fails.
            double[] seedJoints = JointSegmentInterpolator.InterpolateJoints(segment.StartJoints, segment.EndJoints, localParameter);
            double[] solvedJoints = SolveArcJoints(arcPose, seedJoints, segment, context, localParameter) ?? seedJoints;
            return context.CreateSample(segment, normalizedPosition, localParameter, solvedJoints);
        }

        private static double[]? SolveArcJoints(Pose targetPose, double[] seedJoints, ProgramMotionSegment segment,
                                                SimulationInterpolationContext context, double localParameter)
        {
            // Seeds are tried in order: interpolated joints, then start joints, then end joints.
            // The first seed that gives a solution wins.
            double[][] seeds = { seedJoints, segment.StartJoints, segment.EndJoints };
            for (int seedIndex = 0; seedIndex < seeds.Length; seedIndex++)
            {
                // Up to and including the midpoint, the start's solution index is preferred and
                // the end's is the backup; past it, the order is reversed. For example, 0.5
                // prefers StartSolutionIndex and 0.51 prefers EndSolutionIndex.
                int? preferredSolutionIndex = localParameter <= 0.5
                    ? segment.StartSolutionIndex ?? segment.EndSolutionIndex
                    : segment.EndSolutionIndex ?? segment.StartSolutionIndex;
                UrIkResult result = context.Resolver.SolveInverse(targetPose, seeds[seedIndex], segment.ActiveTool,
                    preferredSolutionIndex: preferredSolutionIndex);
                if (result.Solution is not null)
                    return result.Solution;
            }
            // Null tells the caller to use the seed joints.
            return null;
        }
    }
}
