/*
 * Turns one circular arc into a sorted list of path parameters. It then passes these to
 * SequentialIkPathBuilder with an inverse-kinematics solver bound to the active tool, and that
 * builder walks the arc and returns either joint samples or a failure. Sample spacing comes from
 * arc length, so each step covers at most a fixed distance along the arc. The via point is added
 * as an extra sample, and near-duplicate parameters are removed before any solving starts.
 */
using System;
using System.Collections.Generic;
using NorraZo.Core.Geometry;
using NorraZo.Core.Kinematics;
using NorraZo.Core.Programs;
using NorraZo.Core.Robots;
using NorraZo.Core.Tools;

namespace NorraZo.Execution.Baking
{
    /// <summary>
    /// Builds forward-continuous joint samples for one circular motion command.
    /// </summary>
    internal static class CircularMotionJointStepper
    {
        /// <summary>
        /// Upper bound, in metres of arc length, between neighbouring samples; segmentCount is
        /// derived from it.
        /// </summary>
        private const double MaximumStepDistanceMeters = 0.01;

        public static bool TryBuildSequence(
            RobotProgramResolver resolver,
            CircularMotionPath path,
            double[] startJoints,
            ToolKinematicState activeTool,
            int? startSolutionIndex,
            out SampledJointPath sequence,
            out double[] endJoints,
            out int? endSolutionIndex,
            out string failureMessage,
            out JointPositionLimitViolation? limitViolation)
        {
            // Arc length divided by the step is rounded up, with at least one segment. Example:
            // radius 0.2 m and sweep π/2 give about 0.314 m of arc, so 32 segments at parameters
            // 0, 1/32, …, 1. Abs makes a negative sweep produce the same count.
            int segmentCount = Math.Max(
                1,
                (int)Math.Ceiling(
                    Math.Abs(path.Arc.Radius * path.Arc.SweepAngleRadians) / MaximumStepDistanceMeters));
            var parameters = new List<double>(segmentCount + 2) { 0.0 };
            // The via parameter is added only when it lies strictly inside (0, 1), because at
            // either end it would duplicate 0 or 1.
            if (path.ViaParameter > 1e-12 && path.ViaParameter < 1.0 - 1e-12)
            {
                parameters.Add(path.ViaParameter);
            }

            for (int index = 1; index < segmentCount; index++)
            {
                parameters.Add((double)index / segmentCount);
            }

            parameters.Add(1.0);
            // Sorting moves the via parameter into place among the evenly spaced values, so the
            // list runs from 0 up to 1.
            parameters.Sort();

            var compacted = new List<double>(parameters.Count);
            foreach (double parameter in parameters)
            {
                // Keeps a value only if it lies more than 1e-12 past the last kept one. For
                // example, a via parameter of 0.5 that equals 16/32 is dropped, so no parameter is
                // solved twice.
                if (compacted.Count == 0 || parameter - compacted[compacted.Count - 1] > 1e-12)
                {
                    compacted.Add(parameter);
                }
            }

            parameters = compacted;

            // The failure callback prefers the solver's own message and otherwise names the
            // failing position as a percentage with one decimal.
            return SequentialIkPathBuilder.TryBuild(
                (pose, joints, solutionIndex) => resolver.SolveInverseForPath(pose, joints, activeTool, solutionIndex),
                path.PointAt,
                new FixedIkSamplingPolicy(parameters),
                (parameter, result) => result.FailureMessage
                    ?? $"No sequential inverse-kinematics solution exists near {parameter:P1} of the circular path.",
                startJoints,
                startSolutionIndex,
                out sequence,
                out endJoints,
                out endSolutionIndex,
                out failureMessage,
                out limitViolation);
        }
    }
}
