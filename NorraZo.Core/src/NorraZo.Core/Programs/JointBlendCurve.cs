/*
 * Builds a cubic Bézier blend for each joint between two six-joint configurations. The inner
 * control points sit 0.45 of the entry vector past the start and 0.45 of the exit vector before
 * the end. Inputs are copied and checked for length and finiteness, and the linear fallback is
 * decided once in the constructor. Sample evaluates the blend at a clamped parameter.
 * GetDerivativeBounds gives per-joint upper bounds on the first and second derivatives with
 * respect to that parameter, taken from the control-point differences.
 */
using System;
using System.Collections.Generic;

namespace NorraZo.Core.Programs
{
    /// <summary>
    /// Minimal cubic Hermite curve between two native joint configurations.
    ///
    /// When either endpoint vector is zero-length, the curve falls back to
    /// linear interpolation between the two configurations.
    /// </summary>
    public sealed class JointBlendCurve
    {
        // Native joint tensions make an accepted blend tangent to the incoming
        // and outgoing native motion directions at its cubic endpoints.
        private const double HandleTension = 0.45;
        /// <summary>
        /// Compared against the Euclidean length of a whole six-joint vector, not against each
        /// joint separately.
        /// </summary>
        private const double DegenerateVectorTolerance = 1e-12;

        private readonly double[] startJoints;
        private readonly double[] endJoints;
        private readonly double[] entryJointVector;
        private readonly double[] exitJointVector;
        /// <summary>
        /// Set once from both endpoint vectors, and switches both Sample and the derivative bounds
        /// to the straight-line form.
        /// </summary>
        private readonly bool usesLinearInterpolation;

        public JointBlendCurve(
            IReadOnlyList<double> startJoints,
            IReadOnlyList<double> endJoints,
            IReadOnlyList<double> entryJointVector,
            IReadOnlyList<double> exitJointVector)
        {
            this.startJoints = CopyAndValidate(startJoints, nameof(startJoints));
            this.endJoints = CopyAndValidate(endJoints, nameof(endJoints));
            this.entryJointVector = CopyAndValidate(entryJointVector, nameof(entryJointVector));
            this.exitJointVector = CopyAndValidate(exitJointVector, nameof(exitJointVector));
            usesLinearInterpolation = IsDegenerate(this.entryJointVector)
                || IsDegenerate(this.exitJointVector);
        }

        public bool UsesLinearInterpolation => usesLinearInterpolation;

        /// <summary>
        /// Adds the six per-joint bounds into one scalar each, so the result is the total over all
        /// joints, not the largest single joint's bound.
        /// </summary>
        public void GetDerivativeBounds(out double velocity, out double acceleration)
        {
            double[] velocities = new double[6];
            double[] accelerations = new double[6];
            GetDerivativeBounds(velocities, accelerations);

            velocity = 0d;
            acceleration = 0d;
            for (int i = 0; i < velocities.Length; i++)
            {
                velocity += velocities[i];
                acceleration += accelerations[i];
            }
        }

        /// <summary>
        /// Requires caller-supplied arrays of exactly six elements and overwrites every element.
        /// </summary>
        public void GetDerivativeBounds(double[] velocities, double[] accelerations)
        {
            if (velocities == null || velocities.Length != 6)
            {
                throw new ArgumentException(
                    "Six velocity bounds are required.",
                    nameof(velocities)
                );
            }

            if (accelerations == null || accelerations.Length != 6)
            {
                throw new ArgumentException(
                    "Six acceleration bounds are required.",
                    nameof(accelerations)
                );
            }

            // These bounds rest on the convex hull property. The curve's derivative is three times
            // a quadratic Bézier over consecutive control-point differences, and its second
            // derivative is six times a line between second differences. So the largest absolute
            // difference bounds each one.
            for (int i = 0; i < startJoints.Length; i++)
            {
                if (usesLinearInterpolation)
                {
                    // For the straight line, the derivative is the constant end minus start and
                    // the second derivative is zero.
                    velocities[i] = Math.Abs(endJoints[i] - startJoints[i]);
                    accelerations[i] = 0d;
                    continue;
                }

                double start = startJoints[i];
                double startControl = start + entryJointVector[i] * HandleTension;
                double end = endJoints[i];
                double endControl = end - exitJointVector[i] * HandleTension;
                double firstSpan = Math.Max(
                    Math.Abs(startControl - start),
                    Math.Max(
                        Math.Abs(endControl - startControl),
                        Math.Abs(end - endControl)
                    )
                );
                // Example: start 0, end 1, and entry and exit vectors of 1 give control points
                // 0.45 and 0.55. The differences are 0.45, 0.10 and 0.45, so the velocity bound is
                // 1.35. Both second differences are 0.35, so the acceleration bound is 2.1.
                velocities[i] = 3d * firstSpan;
                double secondSpan = Math.Max(
                    Math.Abs(
                        endControl
                        - 2d * startControl
                        + start
                    ),
                    Math.Abs(
                        end
                        - 2d * endControl
                        + startControl
                    )
                );
                accelerations[i] = 6d * secondSpan;
            }
        }

        public double[] Sample(double parameter)
        {
            // Parameters below zero or above one are clamped, while NaN or infinity throw instead.
            double u = Clamp01(parameter);
            if (usesLinearInterpolation)
            {
                return InterpolateLinearly(u);
            }

            double inverse = 1d - u;
            double inverseSquared = inverse * inverse;
            double cubedInverse = inverseSquared * inverse;
            double uSquared = u * u;
            double cubedU = uSquared * u;
            double[] result = new double[6];
            for (int i = 0; i < result.Length; i++)
            {
                double startControl = startJoints[i]
                    + entryJointVector[i] * HandleTension;
                double endControl = endJoints[i]
                    - exitJointVector[i] * HandleTension;
                // Bernstein form of the cubic. With the example control points 0.45 and 0.55, u =
                // 0.5 gives 0.16875 + 0.20625 + 0.125 = 0.5.
                result[i] = cubedInverse * startJoints[i]
                    + 3d * inverseSquared * u * startControl
                    + 3d * inverse * uSquared * endControl
                    + cubedU * endJoints[i];
            }

            return result;
        }

        private double[] InterpolateLinearly(double parameter)
        {
            double[] result = new double[6];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = startJoints[i]
                    + (endJoints[i] - startJoints[i]) * parameter;
            }

            return result;
        }

        private static double[] CopyAndValidate(
            IReadOnlyList<double> values,
            string parameterName)
        {
            if (values == null)
            {
                throw new ArgumentNullException(parameterName);
            }

            if (values.Count != 6)
            {
                throw new ArgumentException(
                    string.Format(
                        "{0} must contain exactly {1} values.",
                        parameterName,
                        6
                    ),
                    parameterName
                );
            }

            double[] result = new double[6];
            for (int i = 0; i < result.Length; i++)
            {
                // Rejecting NaN and infinity here means every later sample and bound is computed
                // from finite inputs.
                if (double.IsNaN(values[i]) || double.IsInfinity(values[i]))
                {
                    throw new ArgumentException(
                        parameterName + " must contain only finite values.",
                        parameterName
                    );
                }

                result[i] = values[i];
            }

            return result;
        }

        private static bool IsDegenerate(IReadOnlyList<double> vector)
        {
            double length = 0d;
            for (int i = 0; i < vector.Count; i++)
            {
                length += vector[i] * vector[i];
            }

            // A vector this short would place its control point on its endpoint.
            return Math.Sqrt(length) <= DegenerateVectorTolerance;
        }

        private static double Clamp01(double parameter)
        {
            if (double.IsNaN(parameter) || double.IsInfinity(parameter))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(parameter),
                    "The sample parameter must be finite."
                );
            }

            if (parameter < 0d)
            {
                return 0d;
            }

            return parameter > 1d ? 1d : parameter;
        }
    }
}
