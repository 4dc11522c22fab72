namespace NorraZo.Core.Kinematics
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public sealed class JointPositionLimits
    {
        public const int JointCount = 6;

        // Keep limit checks tolerant of tiny double rounding introduced by matrix-derived IK.
        private const double ComparisonToleranceRadians = 1e-9;
        private readonly double[] minimumRadians;
        private readonly double[] maximumRadians;

        public JointPositionLimits(IEnumerable<double> minimumRadians, IEnumerable<double> maximumRadians)
        {
            this.minimumRadians = CopyAndValidate(minimumRadians, nameof(minimumRadians));
            this.maximumRadians = CopyAndValidate(maximumRadians, nameof(maximumRadians));

            for (int index = 0; index < JointCount; index++)
            {
                if (this.minimumRadians[index] > this.maximumRadians[index])
                {
                    throw new ArgumentException(
                        $"The minimum position for joint {index + 1} cannot exceed its maximum position.",
                        nameof(minimumRadians));
                }
            }
        }

        public static JointPositionLimits Default { get; } = CreateUniform(-2.0 * Math.PI, 2.0 * Math.PI);

        public IReadOnlyList<double> MinimumRadians => Array.AsReadOnly((double[])this.minimumRadians.Clone());

        public IReadOnlyList<double> MaximumRadians => Array.AsReadOnly((double[])this.maximumRadians.Clone());

        public static JointPositionLimits CreateUniform(double minimumRadians, double maximumRadians)
        {
            double[] minimums = Enumerable.Repeat(minimumRadians, JointCount).ToArray();
            double[] maximums = Enumerable.Repeat(maximumRadians, JointCount).ToArray();
            return new JointPositionLimits(minimums, maximums);
        }

        public bool Contains(IReadOnlyList<double> joints)
        {
            return !this.TryGetViolation(joints, out _);
        }

        public bool TryGetViolation(IReadOnlyList<double> joints, out JointPositionLimitViolation violation)
        {
            if (joints == null)
            {
                throw new ArgumentNullException(nameof(joints));
            }

            if (joints.Count != JointCount)
            {
                throw new ArgumentException($"{nameof(joints)} must contain exactly {JointCount} values.", nameof(joints));
            }

            for (int index = 0; index < JointCount; index++)
            {
                double angle = joints[index];
                if (double.IsNaN(angle) || double.IsInfinity(angle))
                {
                    throw new ArgumentException($"{nameof(joints)} must contain only finite values.", nameof(joints));
                }

                if (angle < this.minimumRadians[index] - ComparisonToleranceRadians
                    || angle > this.maximumRadians[index] + ComparisonToleranceRadians)
                {
                    violation = new JointPositionLimitViolation(
                        index,
                        angle,
                        this.minimumRadians[index],
                        this.maximumRadians[index]);
                    return true;
                }
            }

            violation = default;
            return false;
        }

        private static double[] CopyAndValidate(IEnumerable<double> values, string parameterName)
        {
            if (values == null)
            {
                throw new ArgumentNullException(parameterName);
            }

            double[] copy = values.ToArray();
            if (copy.Length != JointCount)
            {
                throw new ArgumentException($"{parameterName} must contain exactly {JointCount} values.", parameterName);
            }

            for (int index = 0; index < copy.Length; index++)
            {
                if (double.IsNaN(copy[index]) || double.IsInfinity(copy[index]))
                {
                    throw new ArgumentException(parameterName + " must contain only finite values.", parameterName);
                }
            }

            return copy;
        }
    }
}
