/*
 * Converts a straight-line move between two poses into joint samples by interpolating poses and
 * solving inverse kinematics step by step, seeding each solve with the previous joints.
 * TryBuildSequence gives SequentialIkPathBuilder an adaptive policy whose step, in metres of
 * travel, changes from sample to sample. The step halves after a failed solve, a low-dexterity
 * sample or a large joint jump, and it grows after an easy step. TryResolveJointsAtFraction
 * instead walks uniform steps up to one fraction of the move and returns only the final joints.
 * Both methods pass each configuration index on to the next solve.
 */
using System;
using NorraZo.Core.Geometry;
using NorraZo.Core.Kinematics;
using NorraZo.Core.Programs;
using NorraZo.Core.Robots;
using NorraZo.Core.Tools;

namespace NorraZo.Execution.Baking
{
    /// <summary>
    /// Applies adaptive inverse-kinematics stepping for a single linear move.
    /// The step size grows on good iterations, shrinks on problematic ones,
    /// and retries the current segment with a smaller step when IK fails.
    /// </summary>
    internal static class LinearMotionJointStepper
    {
        /// <summary>
        /// Step lengths in metres of tool travel. Shrinking and growing never take the adaptive
        /// step below 0.0025 or above 0.02.
        /// </summary>
        private const double MinimumStepDistanceMeters = 0.0025;
        private const double PreferredStepDistanceMeters = 0.01;
        private const double MaximumStepDistanceMeters = 0.02;
        /// <summary>
        /// Retries halve the step, warning conditions scale it by 0.7, and easy steps scale it by
        /// 1.35.
        /// </summary>
        private const double RetryShrinkFactor = 0.5;
        private const double GrowFactor = 1.35;
        private const double ShrinkFactor = 0.7;
        /// <summary>
        /// A joint delta is the Euclidean norm of the change over six joints in radians. A delta of
        /// 0.12 or more counts as a jump, and a delta of 0.04 or less allows growth.
        /// </summary>
        private const double JointDeltaWarningThresholdRadians = 0.12;
        private const double JointDeltaGrowThresholdRadians = 0.04;
        /// <summary>
        /// Dexterity at or below 0.05 is treated like a joint jump. At or below 0.25 the step is
        /// held instead of grown.
        /// </summary>
        private const double DexterityWarningThreshold = 0.05;
        private const double DexterityRemarkThreshold = 0.25;
        /// <summary>
        /// Tolerance for comparing parameters and step lengths against their bounds.
        /// </summary>
        private const double ParameterTolerance = 1e-12;

        public static bool TryBuildSequence(
            RobotProgramResolver resolver,
            Pose startPose,
            Pose endPose,
            double[] startJoints,
            ToolKinematicState activeTool,
            int? startSolutionIndex,
            OperationProfiler profiler,
            out SampledJointPath sequence,
            out double[] endJoints,
            out int? endSolutionIndex,
            out string failureMessage,
            out JointPositionLimitViolation? limitViolation)
        {
            if (resolver == null)
            {
                throw new ArgumentNullException(nameof(resolver));
            }

            if (startJoints == null)
            {
                throw new ArgumentNullException(nameof(startJoints));
            }

            // Only the position change counts, so a pure rotation has zero travel and
            // GetNextParameter reaches it in a single step to 1.
            double travelDistance = (endPose.Position - startPose.Position).Length;
            using (profiler?.Measure("baking/linear stepper/build sequence"))
            {
                // The error callback appends the solver's message for joint-limit rejections and
                // uses a plain no-solution message otherwise.
                return SequentialIkPathBuilder.TryBuild(
                    (pose, joints, solutionIndex) => resolver.SolveInverseForPath(pose, joints, activeTool, solutionIndex),
                    parameter => Pose.Interpolate(startPose, endPose, parameter),
                    new AdaptiveLinearSamplingPolicy(travelDistance),
                    (parameter, result) => result.WasRejectedByJointPositionLimits
                        ? $"Linear path for command reaches a joint position limit near {parameter:P1}. {result.FailureMessage}"
                        : $"No sequential inverse-kinematics solution exists near {parameter:P1} of the linear path.",
                    startJoints,
                    startSolutionIndex,
                    out sequence,
                    out endJoints,
                    out endSolutionIndex,
                    out failureMessage,
                    out limitViolation);
            }
        }

        public static bool TryResolveJointsAtFraction(
            RobotProgramResolver resolver,
            Pose startPose,
            Pose endPose,
            double[] startJoints,
            ToolKinematicState activeTool,
            double targetFraction,
            int? startSolutionIndex,
            OperationProfiler profiler,
            out double[] joints,
            out int? solutionIndex)
        {
            if (resolver == null)
            {
                throw new ArgumentNullException(nameof(resolver));
            }

            if (startJoints == null)
            {
                throw new ArgumentNullException(nameof(startJoints));
            }

            // Fractions outside [0, 1] are clamped. At or near zero, the call succeeds at once
            // with a copy of the start joints.
            double clampedFraction = Clamp01(targetFraction);
            joints = (double[])startJoints.Clone();
            solutionIndex = startSolutionIndex;

            if (clampedFraction <= ParameterTolerance)
            {
                return true;
            }

            using (profiler?.Measure("baking/linear stepper/resolve at fraction"))
            {
                Pose targetPose = Pose.Interpolate(startPose, endPose, clampedFraction);
                double totalTravelDistance = (targetPose.Position - startPose.Position).Length;
                // The step count depends only on the distance to the target, at 0.01 m per step.
                // Example: fraction 0.5 of a 0.1 m move gives 0.05 m, so 5 steps at parameters
                // 0.1, 0.2, …, 0.5.
                int stepCount = Math.Max(1, (int)Math.Ceiling(totalTravelDistance / PreferredStepDistanceMeters));
                for (int step = 1; step <= stepCount; step++)
                {
                    double parameter = clampedFraction * ((double)step / stepCount);
                    Pose pose = Pose.Interpolate(startPose, endPose, parameter);
                    UrIkContinuationResult result = resolver.SolveInverseForPath(pose, joints, activeTool, solutionIndex);
                    // There is no adaptive retry here. The first step without a solution fails the
                    // call, and joints keeps the last solved step.
                    if (result.Solution == null)
                    {
                        return false;
                    }

                    // Each solution and configuration index becomes the seed for the next step.
                    joints = result.Solution;
                    solutionIndex = result.ConfigurationIndex;
                }
            }

            return true;
        }

        /// <summary>
        /// Holds sampling state for one move. stepDistance changes between calls, and
        /// TryBuildSequence creates a fresh instance for each build.
        /// </summary>
        private sealed class AdaptiveLinearSamplingPolicy : SequentialIkSamplingPolicy
        {
            private readonly double travelDistance;
            private double stepDistance;

            public AdaptiveLinearSamplingPolicy(double travelDistance)
            {
                this.travelDistance = travelDistance;
                stepDistance = GetInitialStepDistance(travelDistance);
            }

            /// <summary>
            /// Estimates capacity from the preferred step, clamped to the range 2 to 256. For
            /// example, a 0.1 m move gives 11.
            /// </summary>
            public override int InitialSampleCapacity
            {
                get
                {
                    return Math.Max(
                        2,
                        (int)Math.Min(
                            256,
                            Math.Ceiling(travelDistance / PreferredStepDistanceMeters) + 1));
                }
            }

            /// <summary>
            /// Returns false once the current parameter reaches 1 within tolerance. Otherwise the
            /// next parameter is the current one plus stepDistance/travelDistance, capped at 1.
            /// </summary>
            public override bool TryGetNextParameter(double currentParameter, out double parameter)
            {
                parameter = GetNextParameter(currentParameter, stepDistance, travelDistance);
                return currentParameter < 1.0 - ParameterTolerance;
            }

            /// <summary>
            /// After a failed solve, halves the step (not below the minimum) and asks for a retry.
            /// Once the step is already minimal, it returns false and declines further retries.
            /// </summary>
            public override bool RetryFailedSolve()
            {
                if (stepDistance <= MinimumStepDistanceMeters + ParameterTolerance)
                {
                    return false;
                }

                stepDistance = Math.Max(MinimumStepDistanceMeters, stepDistance * RetryShrinkFactor);
                return true;
            }

            /// <summary>
            /// If the new sample shows low dexterity or a large joint change, halves the step and
            /// rejects the sample so it is solved again closer in. Otherwise it keeps the sample
            /// and adapts the step for the next one.
            /// </summary>
            public override bool AcceptSample(double parameter, double[] joints, double[] nextJoints)
            {
                double dexterity = UrDexterityCalculator.CalculateDhLess(nextJoints);
                double jointDelta = ComputeJointDelta(joints, nextJoints);
                if (LinearMotionJointStepper.ShouldRetryWithSmallerStep(parameter, stepDistance, dexterity, jointDelta))
                {
                    stepDistance = Math.Max(MinimumStepDistanceMeters, stepDistance * RetryShrinkFactor);
                    return false;
                }

                stepDistance = LinearMotionJointStepper.GetNextStepDistance(stepDistance, dexterity, jointDelta);
                return true;
            }
        }

        private static double Clamp01(double value)
        {
            if (value < 0.0)
            {
                return 0.0;
            }

            if (value > 1.0)
            {
                return 1.0;
            }

            return value;
        }

        /// <summary>
        /// A move no longer than the minimum step takes one step of its own length. Zero travel
        /// uses the preferred step, which GetNextParameter ignores. Longer moves start at 0.01 m,
        /// or at the full distance if that is shorter.
        /// </summary>
        private static double GetInitialStepDistance(double travelDistance)
        {
            if (travelDistance <= MinimumStepDistanceMeters)
            {
                return travelDistance > 0.0 ? travelDistance : PreferredStepDistanceMeters;
            }

            return Math.Min(PreferredStepDistanceMeters, travelDistance);
        }

        /// <summary>
        /// Converts a metric step into a parameter increment. For example, 0.01 m over a 0.4 m move
        /// advances by 0.025. Degenerate travel or a vanishing increment jumps straight to 1.
        /// </summary>
        private static double GetNextParameter(double currentParameter, double stepDistance, double travelDistance)
        {
            if (travelDistance <= ParameterTolerance)
            {
                return 1.0;
            }

            double deltaParameter = stepDistance / travelDistance;
            if (deltaParameter <= ParameterTolerance)
            {
                return 1.0;
            }

            return Math.Min(1.0, currentParameter + deltaParameter);
        }

        /// <summary>
        /// Rejection is skipped at the end of the move and when the step is already minimal, so
        /// those samples are kept despite poor dexterity or a large jump. GetNextStepDistance then
        /// only shrinks the step.
        /// </summary>
        private static bool ShouldRetryWithSmallerStep(
            double parameter,
            double stepDistance,
            double dexterity,
            double jointDelta)
        {
            if (parameter >= 1.0 - ParameterTolerance)
            {
                return false;
            }

            if (stepDistance <= MinimumStepDistanceMeters + ParameterTolerance)
            {
                return false;
            }

            return dexterity <= DexterityWarningThreshold ||
                   jointDelta >= JointDeltaWarningThresholdRadians;
        }

        /// <summary>
        /// The order of the checks matters. Warning conditions shrink the step first, moderate
        /// dexterity holds it, and only then can a small joint delta grow it. Example: 0.01 m with
        /// delta 0.03 and dexterity 0.5 grows to 0.0135 m.
        /// </summary>
        private static double GetNextStepDistance(double currentStepDistance, double dexterity, double jointDelta)
        {
            if (dexterity <= DexterityWarningThreshold ||
                jointDelta >= JointDeltaWarningThresholdRadians)
            {
                return Math.Max(MinimumStepDistanceMeters, currentStepDistance * ShrinkFactor);
            }

            if (dexterity <= DexterityRemarkThreshold)
            {
                return ClampStepDistance(currentStepDistance);
            }

            if (jointDelta <= JointDeltaGrowThresholdRadians)
            {
                return Math.Min(MaximumStepDistanceMeters, currentStepDistance * GrowFactor);
            }

            return ClampStepDistance(currentStepDistance);
        }

        private static double ClampStepDistance(double stepDistance)
        {
            if (stepDistance < MinimumStepDistanceMeters)
            {
                return MinimumStepDistanceMeters;
            }

            if (stepDistance > MaximumStepDistanceMeters)
            {
                return MaximumStepDistanceMeters;
            }

            return stepDistance;
        }

        /// <summary>
        /// Euclidean norm of the change over the first six joints; both arrays need at least six
        /// entries.
        /// </summary>
        private static double ComputeJointDelta(double[] startJoints, double[] endJoints)
        {
            double sumSquared = 0.0;
            for (int index = 0; index < 6; index++)
            {
                double delta = endJoints[index] - startJoints[index];
                sumSquared += delta * delta;
            }

            return Math.Sqrt(sumSquared);
        }
    }
}
