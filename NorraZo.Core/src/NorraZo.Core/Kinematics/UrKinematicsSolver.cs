/*
 * Forward and closed-form inverse kinematics for a six-joint arm built from the Denavit–Hartenberg
 * parameters in UrKinematics. Forward multiplies six link matrices from base to flange.
 * SolveInverse returns eight joint arrays whose index bits choose the branch: bit 2 selects the
 * minus shoulder offset in θ1, bit 1 the negative θ5 and bit 0 the negative θ3.
 * FindClosestInverseSolution wraps each branch to its 2π-equivalent nearest the current joints,
 * ranks them by weighted travel and checks joint limits, while ContinueInverseSolution solves only
 * one fixed branch. Acos and Asin arguments are clamped, so unreachable targets still yield angles
 * rather than errors.
 */
using System;
using System.Collections.Generic;

namespace NorraZo.Core.Kinematics
{
    public sealed class UrKinematicsSolver
    {
        private const double Tau = 2.0 * Math.PI;
        /// <summary>
        /// Floors radii and distances that are later divided by, so a target on the base axis does
        /// not divide by zero.
        /// </summary>
        private const double Epsilon = 1e-9;

        public UrKinematicsSolver(UrKinematics kinematics)
        {
            Kinematics = kinematics ?? throw new ArgumentNullException(nameof(kinematics));
        }

        public UrKinematics Kinematics { get; }

        /// <summary>
        /// Keeps one configuration across successive targets. Only that branch is solved, and each
        /// joint is shifted by whole turns to lie nearest its current value. A limit violation is
        /// returned as a failure, with no fallback to other branches.
        /// </summary>
        public UrIkContinuationResult ContinueInverseSolution(
            Matrix4x4D targetTransform,
            double[] currentJoints,
            int configurationIndex,
            JointPositionLimits jointPositionLimits = null)
        {
            ValidateJoints(currentJoints, nameof(currentJoints));
            targetTransform.ThrowIfNotFinite(nameof(targetTransform));
            if (configurationIndex < 0 || configurationIndex >= 8)
                throw new ArgumentOutOfRangeException(nameof(configurationIndex), "The IK configuration index must be from zero through seven.");

            var joints = SolveInverseConfiguration(targetTransform, configurationIndex);
            for (var jointIndex = 0; jointIndex < joints.Length; jointIndex++)
                joints[jointIndex] = WrapToNearest(joints[jointIndex], currentJoints[jointIndex]);

            if ((jointPositionLimits ?? JointPositionLimits.Default).TryGetViolation(joints, out var violation))
                return new UrIkContinuationResult(null, null, UrIkFailureReason.PreferredConfigurationExceedsJointPositionLimit, violation);

            return new UrIkContinuationResult(joints, configurationIndex, UrIkFailureReason.None, null);
        }

        /// <summary>
        /// Follows the same steps as SolveInverse for a single index, taking the sign choices from
        /// its bits; the two must stay in step so that an index means the same branch in both.
        /// </summary>
        private double[] SolveInverseConfiguration(Matrix4x4D t06, int configurationIndex)
        {
            // Wrist centre: the flange position (fourth column) moved back by D6 along the tool z
            // axis (third column); only x and y are needed for θ1.
            var wcX = t06.M02 * -Kinematics.D6 + t06.M03;
            var wcY = t06.M12 * -Kinematics.D6 + t06.M13;

            var theta1Base = Math.Atan2(wcY, wcX);
            var radiusXy = Math.Max(Math.Sqrt(wcX * wcX + wcY * wcY), Epsilon);
            // acos(D4/r) is the shoulder offset angle at horizontal radius r. When r falls below
            // |D4|, the clamp yields 0 or π instead of NaN, and the two shoulder branches then
            // coincide or mirror.
            var shoulderOffset = Math.Acos(Clamp(Kinematics.D4 / radiusXy, -1.0, 1.0));
            var theta1 = (configurationIndex & 0b100) == 0
                ? Math.PI / 2.0 + theta1Base + shoulderOffset
                : Math.PI / 2.0 + theta1Base - shoulderOffset;

            var t01 = DhMatrix(0, theta1);
            var t01Inverse = t01.InvertHomogeneous();
            var t16 = t01Inverse * t06;
            // θ5 follows from the z of the flange position in frame 1, minus D4 and divided by D6.
            var theta5Argument = Clamp((t16.M23 - Kinematics.D4) / Kinematics.D6, -1.0, 1.0);
            var theta5 = Math.Acos(theta5Argument);
            if ((configurationIndex & 0b010) != 0)
                theta5 = -theta5;

            var t61 = t06.InvertHomogeneous() * t01;
            var theta6SinDivisor = Math.Sin(theta5);
            // When sin θ5 ≈ 0, θ6 is undetermined, so it is set to zero and the remaining rotation
            // goes to the joints solved afterwards.
            var theta6 = Math.Abs(theta6SinDivisor) < 1e-12
                ? 0.0
                : Math.Atan2(-t61.M12 / theta6SinDivisor, t61.M02 / theta6SinDivisor);

            // T14 = T01⁻¹·T06·(T45·T56)⁻¹ removes the known first, fifth and sixth joints, leaving
            // the chain through joints 2, 3 and 4.
            var t14 = ComputeT14(t06, theta1, theta5, theta6);
            // The point is the T14 origin moved back by D4 along its y axis.
            ExtractP31(t14, out var p31X, out var p31Y, out var p31Z);
            var distanceSquared = p31X * p31X + p31Y * p31Y + p31Z * p31Z;
            // Law of cosines for the elbow: with A2 = A3 = 1 and a squared distance of 2 the
            // cosine is 0, so θ3 = ±π/2. Distances beyond reach are clamped to a straight or fully
            // folded arm.
            var elbowArgument = Clamp((distanceSquared - Kinematics.A2 * Kinematics.A2 - Kinematics.A3 * Kinematics.A3) /
                                      (2.0 * Kinematics.A2 * Kinematics.A3), -1.0, 1.0);
            var theta3 = Math.Acos(elbowArgument);
            if ((configurationIndex & 0b001) != 0)
                theta3 = -theta3;

            var distance = Math.Max(Math.Sqrt(distanceSquared), Epsilon);
            var secondArgument = Clamp(Kinematics.A3 * Math.Sin(theta3) / distance, -1.0, 1.0);
            // θ2 combines the direction to that point with the angle the forearm adds, asin(A3·sin
            // θ3 / distance).
            var theta2 = -Math.Atan2(p31Y, -p31X) + Math.Asin(secondArgument);

            var t12Inverse = DhMatrix(1, theta2).InvertHomogeneous();
            var t23Inverse = DhMatrix(2, theta3).InvertHomogeneous();
            var t34 = t23Inverse * t12Inverse * t14;
            // After joints 2 and 3 are removed, what remains of T14 is joint 4's rotation, read
            // from its first column.
            var theta4 = Math.Atan2(t34.M10, t34.M00);

            return new[] { theta1, theta2, theta3, theta4, theta5, theta6 };
        }

        /// <summary>
        /// Solves the joints in dependency order over a shared buffer: θ1 for both shoulder signs,
        /// then θ5 per shoulder, θ6 per shoulder–wrist pair, θ3 per trio, and finally θ2 and θ4 per
        /// index. Angles are not wrapped to any range.
        /// </summary>
        public IReadOnlyList<double[]> SolveInverse(Matrix4x4D targetTransform)
        {
            targetTransform.ThrowIfNotFinite(nameof(targetTransform));

            var t06 = targetTransform;
            var solutions = CreateSolutionBuffer();

            var wcX = t06.M02 * -Kinematics.D6 + t06.M03;
            var wcY = t06.M12 * -Kinematics.D6 + t06.M13;

            var theta1Base = Math.Atan2(wcY, wcX);
            var radiusXy = Math.Max(Math.Sqrt(wcX * wcX + wcY * wcY), Epsilon);
            var shoulderOffset = Math.Acos(Clamp(Kinematics.D4 / radiusXy, -1.0, 1.0));

            var theta1Positive = Math.PI / 2.0 + theta1Base + shoulderOffset;
            var theta1Negative = Math.PI / 2.0 + theta1Base - shoulderOffset;

            // Indices 0–3 take the plus shoulder branch and indices 4–7 the minus branch, which
            // fixes bit 2 of the index.
            for (var offset = 0; offset < 4; offset++)
            {
                solutions[offset][0] = theta1Positive;
                solutions[offset + 4][0] = theta1Negative;
            }

            // θ5 depends only on θ1, so it is computed once per shoulder and written to all four
            // of its indices, positive for the first two and negative for the last two.
            for (var baseIndex = 0; baseIndex <= 4; baseIndex += 4)
            {
                var t01 = DhMatrix(0, solutions[baseIndex][0]);
                var t01Inverse = t01.InvertHomogeneous();
                var t16 = t01Inverse * t06;
                var theta5Argument = Clamp((t16.M23 - Kinematics.D4) / Kinematics.D6, -1.0, 1.0);
                var theta5 = Math.Acos(theta5Argument);

                solutions[baseIndex][4] = theta5;
                solutions[baseIndex + 1][4] = theta5;
                solutions[baseIndex + 2][4] = -theta5;
                solutions[baseIndex + 3][4] = -theta5;
            }

            var t06Inverse = t06.InvertHomogeneous();
            // θ6 depends on θ1 and θ5, so it is computed at the even index of each pair and copied
            // to the odd index, which differs only in the elbow sign.
            for (var baseIndex = 0; baseIndex <= 4; baseIndex += 4)
            {
                for (var branchOffset = 0; branchOffset <= 2; branchOffset += 2)
                {
                    var index = baseIndex + branchOffset;

                    var t01 = DhMatrix(0, solutions[index][0]);
                    var t61 = t06Inverse * t01;
                    var sinTheta5 = Math.Sin(solutions[index][4]);
                    var theta6 = Math.Abs(sinTheta5) < 1e-12
                        ? 0.0
                        : Math.Atan2(-t61.M12 / sinTheta5, t61.M02 / sinTheta5);

                    solutions[index][5] = theta6;
                    solutions[index + 1][5] = theta6;
                }
            }

            for (var baseIndex = 0; baseIndex <= 4; baseIndex += 4)
            {
                for (var branchOffset = 0; branchOffset <= 2; branchOffset += 2)
                {
                    var index = baseIndex + branchOffset;

                    // Each (θ1, θ5, θ6) triple yields one elbow cosine; the even index takes +θ3
                    // and the odd index -θ3.
                    var t14 = ComputeT14(targetTransform, solutions[index][0], solutions[index][4], solutions[index][5]);

                    ExtractP31(t14, out var p31X, out var p31Y, out var p31Z);
                    var distanceSquared = p31X * p31X + p31Y * p31Y + p31Z * p31Z;
                    var theta3Argument = Clamp((distanceSquared - Kinematics.A2 * Kinematics.A2 - Kinematics.A3 * Kinematics.A3) /
                                               (2.0 * Kinematics.A2 * Kinematics.A3), -1.0, 1.0);
                    var theta3 = Math.Acos(theta3Argument);

                    solutions[index][2] = theta3;
                    solutions[index + 1][2] = -theta3;
                }
            }

            for (var index = 0; index < solutions.Length; index++)
            {
                // θ2 and θ4 depend on each index's own θ3, so they are solved per index.
                var t14 = ComputeT14(targetTransform, solutions[index][0], solutions[index][4], solutions[index][5]);

                ExtractP31(t14, out var p31X, out var p31Y, out var p31Z);
                var distance = Math.Max(Math.Sqrt(p31X * p31X + p31Y * p31Y + p31Z * p31Z), Epsilon);
                var theta3 = solutions[index][2];
                var theta2Argument = Clamp(Kinematics.A3 * Math.Sin(theta3) / distance, -1.0, 1.0);

                solutions[index][1] = -Math.Atan2(p31Y, -p31X) + Math.Asin(theta2Argument);

                var t12Inverse = DhMatrix(1, solutions[index][1]).InvertHomogeneous();
                var t23Inverse = DhMatrix(2, theta3).InvertHomogeneous();
                var t34 = t23Inverse * t12Inverse * t14;

                solutions[index][3] = Math.Atan2(t34.M10, t34.M00);
            }

            return solutions;
        }

        /// <summary>
        /// Ranks all eight branches after wrapping each joint to the turn nearest its current
        /// value. A preferred index from 0 to 7 wins outright even when another branch is closer,
        /// and it fails if it breaks a limit; other preferred values are ignored. Otherwise the
        /// closest in-limit branch wins. If every branch breaks a limit, the result is a failure
        /// carrying the nearest violation.
        /// </summary>
        public UrIkResult FindClosestInverseSolution(
            Matrix4x4D targetTransform,
            double[] currentJoints,
            double[] jointWeights = null,
            int? preferredSolutionIndex = null,
            JointPositionLimits jointPositionLimits = null)
        {
            ValidateJoints(currentJoints, nameof(currentJoints));
            var weights = NormalizeJointWeights(jointWeights);
            var limits = jointPositionLimits ?? JointPositionLimits.Default;
            var solutions = SolveInverse(targetTransform);
            var normalizedSolutions = new double[solutions.Count][];
            var distancesSquared = new double[solutions.Count];
            var violations = new JointPositionLimitViolation?[solutions.Count];
            var bestIndex = -1;
            var bestDistance = double.PositiveInfinity;
            var fallbackIndex = -1;
            var fallbackDistance = double.PositiveInfinity;

            for (var index = 0; index < solutions.Count; index++)
            {
                var candidate = ResolveNearestEquivalentSolution(solutions[index], currentJoints);
                normalizedSolutions[index] = candidate;
                var distance = ComputeTravelDistanceSquared(candidate, currentJoints, weights);
                distancesSquared[index] = distance;
                // Violating and in-limit candidates are ranked separately, and strict less-than
                // keeps the lowest index among equal distances.
                if (limits.TryGetViolation(candidate, out var violation))
                {
                    violations[index] = violation;
                    if (distance < fallbackDistance)
                    {
                        fallbackDistance = distance;
                        fallbackIndex = index;
                    }
                }
                else if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = index;
                }
            }

            if (preferredSolutionIndex.HasValue && preferredSolutionIndex.Value >= 0 && preferredSolutionIndex.Value < 8)
            {
                var preferredIndex = preferredSolutionIndex.Value;
                if (violations[preferredIndex].HasValue)
                    return UrIkResult.CreateOwned(null, normalizedSolutions, distancesSquared[preferredIndex], weights, null, UrIkFailureReason.PreferredConfigurationExceedsJointPositionLimit, violations[preferredIndex]);

                return UrIkResult.CreateOwned(normalizedSolutions[preferredIndex], normalizedSolutions, distancesSquared[preferredIndex], weights, preferredIndex, UrIkFailureReason.None, null);
            }

            if (bestIndex >= 0)
                return UrIkResult.CreateOwned(normalizedSolutions[bestIndex], normalizedSolutions, bestDistance, weights, bestIndex, UrIkFailureReason.None, null);

            // A negative bestIndex means no candidate stayed within limits; fallbackIndex stays -1
            // only when no violating distance was below infinity.
            var fallback = fallbackIndex < 0 ? null : violations[fallbackIndex];
            return UrIkResult.CreateOwned(null, normalizedSolutions, fallbackDistance, weights, null, UrIkFailureReason.JointPositionLimitExceeded, fallback);
        }

        public Matrix4x4D Forward(double[] joints)
        {
            ValidateJoints(joints, nameof(joints));
            return CalculateForward(joints, null);
        }

        public IReadOnlyList<Matrix4x4D> ForwardAll(double[] joints)
        {
            ValidateJoints(joints, nameof(joints));

            // Seven entries: index 0 is the identity base frame and index k is the product through
            // link k, so the last entry equals Forward's result.
            var transforms = new Matrix4x4D[7];
            CalculateForward(joints, transforms);
            return transforms;
        }

        private Matrix4x4D CalculateForward(double[] joints, Matrix4x4D[] transforms)
        {
            var current = Matrix4x4D.Identity;
            if (transforms != null)
                transforms[0] = current;

            for (var index = 0; index < 6; index++)
            {
                current *= DhMatrix(index, joints[index]);
                if (transforms != null)
                    transforms[index + 1] = current;
            }

            return current;
        }

        /// <summary>
        /// Standard DH link transform Rz(θ)·Tz(d)·Tx(a)·Rx(α), using the link's a and d and the
        /// precomputed cos α and sin α.
        /// </summary>
        private Matrix4x4D DhMatrix(int linkIndex, double theta)
        {
            var cos = Math.Cos(theta);
            var sin = Math.Sin(theta);
            var cosAlpha = Kinematics.CosAlpha[linkIndex];
            var sinAlpha = Kinematics.SinAlpha[linkIndex];
            var a = Kinematics.A[linkIndex];
            var d = Kinematics.D[linkIndex];

            return new Matrix4x4D(
                cos, -sin * cosAlpha, sin * sinAlpha, a * cos,
                sin, cos * cosAlpha, -cos * sinAlpha, a * sin,
                0.0, sinAlpha, cosAlpha, d,
                0.0, 0.0, 0.0, 1.0);
        }

        private void ExtractP31(Matrix4x4D t14, out double x, out double y, out double z)
        {
            x = t14.M01 * -Kinematics.D4 + t14.M03;
            y = t14.M11 * -Kinematics.D4 + t14.M13;
            z = t14.M21 * -Kinematics.D4 + t14.M23;
        }

        private Matrix4x4D ComputeT14(Matrix4x4D t06, double theta1, double theta5, double theta6)
        {
            var t01Inverse = DhMatrix(0, theta1).InvertHomogeneous();
            var t56 = DhMatrix(5, theta6);
            var t45 = DhMatrix(4, theta5);
            var t46Inverse = (t45 * t56).InvertHomogeneous();
            return t01Inverse * t06 * t46Inverse;
        }

        private static double[] ResolveNearestEquivalentSolution(double[] solution, double[] currentJoints)
        {
            // Returns a new array and leaves the solver's buffer unchanged.
            var candidate = new double[6];
            for (var index = 0; index < 6; index++)
                candidate[index] = WrapToNearest(solution[index], currentJoints[index]);

            return candidate;
        }

        private static double[] NormalizeJointWeights(double[] jointWeights)
        {
            var resolved = new double[6];
            // Null means equal weights of 1; a zero weight drops that joint from the travel
            // ranking.
            if (jointWeights == null)
            {
                for (var index = 0; index < resolved.Length; index++)
                    resolved[index] = 1.0;

                return resolved;
            }

            if (jointWeights.Length != 6)
                throw new ArgumentException($"{nameof(jointWeights)} must contain exactly 6 numeric values.", nameof(jointWeights));

            for (var index = 0; index < jointWeights.Length; index++)
            {
                var weight = jointWeights[index];
                if (double.IsNaN(weight) || double.IsInfinity(weight) || weight < 0.0)
                    throw new ArgumentException($"{nameof(jointWeights)} must contain finite non-negative numbers.", nameof(jointWeights));

                resolved[index] = weight;
            }

            return resolved;
        }

        private static double Clamp(double value, double min, double max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        private static double WrapToNearest(double angle, double reference)
        {
            // Adds the whole number of turns that brings the angle nearest the reference. For
            // angle 3.0 and reference -3.0, (-6.0)/2π ≈ -0.955 rounds to -1, giving 3.0 - 2π ≈
            // -3.283, which is 0.283 from the reference instead of 6.0.
            return angle + Math.Round((reference - angle) / Tau) * Tau;
        }

        private static double ComputeTravelDistanceSquared(
            double[] solution,
            double[] currentJoints,
            double[] weights)
        {
            // Weighted sum of squared joint deltas, left without a square root because it is only
            // compared.
            var distance = 0.0;
            for (var index = 0; index < 6; index++)
            {
                var delta = solution[index] - currentJoints[index];
                distance += weights[index] * delta * delta;
            }

            return distance;
        }

        private static void ValidateJoints(double[] joints, string paramName)
        {
            if (joints == null)
                throw new ArgumentNullException(paramName);
            if (joints.Length != 6)
                throw new ArgumentException($"{paramName} must contain exactly 6 joint values.", paramName);

            for (var index = 0; index < joints.Length; index++)
            {
                if (double.IsNaN(joints[index]) || double.IsInfinity(joints[index]))
                    throw new ArgumentException($"{paramName} must contain only finite values.", paramName);
            }
        }

        private static double[][] CreateSolutionBuffer()
        {
            // Eight zero-filled six-element arrays, filled in by SolveInverse's passes.
            var buffer = new double[8][];
            for (var index = 0; index < buffer.Length; index++)
                buffer[index] = new double[6];

            return buffer;
        }
    }
}
