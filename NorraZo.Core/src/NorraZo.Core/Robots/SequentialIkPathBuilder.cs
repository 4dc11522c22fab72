/*
 * Walks a path from parameter zero. For each next parameter the policy offers, it builds a pose
 * with poseAt and calls solve, seeded with the last accepted joints and configuration index.
 * Accepted solutions are appended to a SampledJointPath. The first failed solve that the policy
 * does not retry ends the walk, with a message from describeFailure and the result's joint-limit
 * violation. On success the final joints and configuration index are returned, so the next segment
 * can continue from them.
 */
using System;
using NorraZo.Core.Geometry;
using NorraZo.Core.Kinematics;
using NorraZo.Core.Programs;

namespace NorraZo.Core.Robots
{
    /// <summary>
    /// Walks a Cartesian path in parameter order, solving each sample from the previous joints.
    /// </summary>
    public static class SequentialIkPathBuilder
    {
        public static bool TryBuild(
            Func<Pose, double[], int?, UrIkContinuationResult> solve,
            Func<double, Pose> poseAt,
            SequentialIkSamplingPolicy policy,
            Func<double, UrIkContinuationResult, string> describeFailure,
            double[] startJoints,
            int? startSolutionIndex,
            out SampledJointPath sequence,
            out double[] endJoints,
            out int? endSolutionIndex,
            out string failureMessage,
            out JointPositionLimitViolation? limitViolation)
        {
            if (solve == null) throw new ArgumentNullException(nameof(solve));
            if (poseAt == null) throw new ArgumentNullException(nameof(poseAt));
            if (policy == null) throw new ArgumentNullException(nameof(policy));
            if (describeFailure == null) throw new ArgumentNullException(nameof(describeFailure));
            if (startJoints == null) throw new ArgumentNullException(nameof(startJoints));

            // Capacity is at least one, because the start sample is always appended.
            var builder = new SampledJointPath.Builder(Math.Max(1, policy.InitialSampleCapacity));
            // The clone keeps the recorded start sample, and an endJoints returned without any
            // further samples, from being the caller's own array.
            double[] joints = (double[])startJoints.Clone();
            int? solutionIndex = startSolutionIndex;
            double current = 0.0;
            builder.Append(current, joints);

            while (policy.TryGetNextParameter(current, out double next))
            {
                // Seeding with the previous joints and branch index keeps consecutive samples on
                // one continuous solution.
                UrIkContinuationResult result = solve(poseAt(next), joints, solutionIndex);
                if (result.Solution == null)
                {
                    // Retrying leaves current unchanged, so the policy must offer a different
                    // parameter on its next call; otherwise the same solve repeats.
                    if (policy.RetryFailedSolve())
                    {
                        continue;
                    }

                    // On failure every output except the message and the limit violation is null.
                    sequence = null;
                    endJoints = null;
                    endSolutionIndex = null;
                    failureMessage = describeFailure(next, result);
                    limitViolation = result.JointLimitViolation;
                    return false;
                }

                // A rejected sample is neither recorded nor used as the next seed, and current
                // stays unchanged here as well.
                if (!policy.AcceptSample(next, joints, result.Solution))
                {
                    continue;
                }

                builder.Append(next, result.Solution);
                joints = result.Solution;
                // A solution without a configuration index keeps the previous index as the
                // preferred branch.
                solutionIndex = result.ConfigurationIndex ?? solutionIndex;
                current = next;
            }

            sequence = builder.Build();
            endJoints = joints;
            endSolutionIndex = solutionIndex;
            failureMessage = null;
            limitViolation = null;
            return true;
        }
    }
}
