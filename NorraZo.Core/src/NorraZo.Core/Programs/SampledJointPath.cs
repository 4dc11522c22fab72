/*
 * Stores a six-joint path as parallel arrays: sorted parameters in [0, 1], and a flat row-major
 * array holding six joint values per sample. The public constructor copies and validates its
 * inputs. FromSamples and Builder validate while gathering, then pass their arrays to a private
 * constructor that keeps them without copying. Sample interpolates linearly between neighbouring
 * samples found by binary search. Trim cuts out a sub-range and renormalizes it to [0, 1] through
 * FromSamples.
 */
using System;
using System.Collections.Generic;

namespace NorraZo.Core.Programs
{
    /// <summary>
    /// Dense joint path used by program motion segments, sampled at
    /// strictly increasing parameters from zero through one.
    /// </summary>
    public sealed class SampledJointPath
    {
        public const int JointCount = 6;
        /// <summary>
        /// Used both as the minimum gap between consecutive parameters and as the snapping distance
        /// at the ends of the path in Sample.
        /// </summary>
        private const double ParameterTolerance = 1e-12;

        private readonly double[] parameters;
        /// <summary>
        /// Sample k occupies indices k*6 through k*6+5, so sample 2, joint 3 is at index 15.
        /// </summary>
        private readonly double[] jointValues;

        public SampledJointPath(double[] parameters, double[] jointValues)
        {
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));
            if (jointValues == null) throw new ArgumentNullException(nameof(jointValues));
            if (parameters.Length == 0)
                throw new ArgumentException("At least one sample is required.", nameof(parameters));
            if (jointValues.Length != parameters.Length * JointCount)
                throw new ArgumentException("Joint sample count does not match parameters.", nameof(jointValues));

            SampleCount = parameters.Length;
            this.parameters = (double[])parameters.Clone();
            this.jointValues = (double[])jointValues.Clone();
            // Validation runs on the copies, so the caller cannot change the arrays between the
            // check and their use.
            ValidateParameters(this.parameters);
            ValidateJointValues(this.jointValues);
        }

        /// <summary>
        /// Takes ownership of the arrays as given. When they come from Builder they may be longer
        /// than sampleCount, which is why lookups are limited to SampleCount.
        /// </summary>
        private SampledJointPath(
            double[] parameters,
            double[] jointValues,
            int sampleCount
        )
        {
            this.parameters = parameters;
            this.jointValues = jointValues;
            SampleCount = sampleCount;
        }

        public int SampleCount { get; }

        public static SampledJointPath FromSamples(
            IReadOnlyList<double> parameters,
            IReadOnlyList<double[]> jointSamples
        )
        {
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));
            if (jointSamples == null) throw new ArgumentNullException(nameof(jointSamples));
            if (jointSamples.Count != parameters.Count)
                throw new ArgumentException("Joint sample count does not match parameters.", nameof(jointSamples));

            double[] parameterValues = new double[parameters.Count];
            double[] values = new double[jointSamples.Count * JointCount];
            for (int sample = 0; sample < jointSamples.Count; sample++)
            {
                parameterValues[sample] = parameters[sample];
                double[] joints = jointSamples[sample];
                if (joints == null)
                    throw new ArgumentException("Joint samples cannot contain null values.", nameof(jointSamples));
                if (joints.Length != JointCount)
                    throw new ArgumentException(
                        "Joint samples must contain exactly " + JointCount + " values.",
                        nameof(jointSamples)
                    );
                Array.Copy(joints, 0, values, sample * JointCount, JointCount);
            }

            // Zero samples passes the count check above and skips the loop, so this is where it is
            // rejected.
            if (parameterValues.Length == 0)
                throw new ArgumentException("At least one sample is required.", nameof(parameters));

            ValidateParameters(parameterValues);
            ValidateJointValues(values);

            return new SampledJointPath(
                parameterValues,
                values,
                parameterValues.Length
            );
        }

        public double[] Sample(double parameter)
        {
            double u = Clamp01(parameter);

            // A parameter at or below the first sample, within tolerance, returns that sample. A
            // path with one sample returns it for any parameter.
            if (SampleCount == 1 || u <= parameters[0] + ParameterTolerance)
                return GetJoints(0);

            // Likewise, a parameter at or above the last sample returns it. So the path is held
            // constant beyond its first and last parameters when they are not exactly 0 and 1.
            if (u >= parameters[SampleCount - 1] - ParameterTolerance)
                return GetJoints(SampleCount - 1);

            // The search is limited to SampleCount because arrays handed over by Builder can be
            // longer than the count in use.
            int insertion = Array.BinarySearch(
                parameters,
                0,
                SampleCount,
                u
            );
            if (insertion >= 0)
                return GetJoints(insertion);

            // A negative result is the bitwise complement of the first larger index. Example:
            // parameters 0, 0.5, 1 and u = 0.25 give insertion 1, so a = 0, b = 1 and t = 0.5. The
            // end checks above keep both indices in range.
            insertion = ~insertion;
            int a = insertion - 1;
            int b = insertion;
            double pa = parameters[a];
            double pb = parameters[b];
            double t = (u - pa) / (pb - pa);

            double[] result = new double[JointCount];
            int ai = a * JointCount;
            int bi = b * JointCount;
            for (int i = 0; i < JointCount; i++)
                result[i] = jointValues[ai + i]
                    + (jointValues[bi + i] - jointValues[ai + i]) * t;
            return result;
        }

        /// <summary>
        /// Both bounds are clamped, and they are swapped if reversed, so the trimmed path always
        /// runs forward.
        /// </summary>
        public SampledJointPath Trim(double startParameter, double endParameter)
        {
            double a = Clamp01(startParameter);
            double b = Clamp01(endParameter);
            if (b < a)
            {
                double tmp = b;
                b = a;
                a = tmp;
            }

            double[] startJoints = Sample(a);
            // A range narrower than the tolerance becomes a constant path with two identical
            // samples at 0 and 1.
            if (b - a <= ParameterTolerance)
            {
                return FromSamples(
                    new[] { 0.0, 1.0 },
                    new[]
                    {
                        startJoints,
                        (double[])startJoints.Clone()
                    }
                );
            }

            List<double> sampleParameters =
                new List<double>(SampleCount + 2) { 0.0 };
            List<double[]> sampleValues =
                new List<double[]>(SampleCount + 2) { startJoints };
            for (int sample = 0; sample < SampleCount; sample++)
            {
                double parameter = parameters[sample];
                // Interior samples within tolerance of either bound are skipped. The interpolated
                // endpoints already stand there, and keeping both would break strict ordering.
                if (parameter <= a + ParameterTolerance ||
                    parameter >= b - ParameterTolerance)
                    continue;

                // Example: trimming 0.25 to 0.75 of parameters 0, 0.5, 1 keeps the middle sample
                // at (0.5 - 0.25) / 0.5 = 0.5, between interpolated endpoints at 0 and 1.
                sampleParameters.Add((parameter - a) / (b - a));
                sampleValues.Add(GetJoints(sample));
            }

            sampleParameters.Add(1d);
            sampleValues.Add(Sample(b));
            return FromSamples(sampleParameters, sampleValues);
        }

        private static void ValidateParameters(IReadOnlyList<double> values)
        {
            double previous = double.NegativeInfinity;
            for (int i = 0; i < values.Count; i++)
            {
                double value = values[i];
                if (double.IsNaN(value) || double.IsInfinity(value) ||
                    value < 0d || value > 1d)
                    throw new ArgumentException(
                        "Sample parameters must be finite values from zero through one.",
                        nameof(values)
                    );
                // The gap must exceed the tolerance, so parameters closer than 1e-12 count as
                // duplicates.
                if (i > 0 && value <= previous + ParameterTolerance)
                    throw new ArgumentException(
                        "Sample parameters must be strictly increasing.",
                        nameof(values)
                    );
                previous = value;
            }
        }

        private static void ValidateJointValues(IReadOnlyList<double> values)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (double.IsNaN(values[i]) || double.IsInfinity(values[i]))
                    throw new ArgumentException(
                        "Joint samples must contain only finite values.",
                        nameof(values)
                    );
            }
        }

        private double[] GetJoints(int index)
        {
            double[] result = new double[JointCount];
            Array.Copy(jointValues, index * JointCount, result, 0, JointCount);
            return result;
        }

        private static double Clamp01(double parameter)
        {
            if (double.IsNaN(parameter) || double.IsInfinity(parameter))
                throw new ArgumentOutOfRangeException(
                    nameof(parameter),
                    "The sample parameter must be finite."
                );
            if (parameter < 0d)
                return 0d;
            return parameter > 1d ? 1d : parameter;
        }

        /// <summary>
        /// Collects samples in growable buffers and hands them over to a
        /// SampledJointPath without copying when built.
        /// </summary>
        public sealed class Builder
        {
            /// <summary>
            /// parameters and jointValues grow together. count is the number of samples appended,
            /// and built marks that the arrays have been handed over.
            /// </summary>
            private double[] parameters;
            private double[] jointValues;
            private int count;
            private bool built;

            public Builder(int initialCapacity = 8)
            {
                if (initialCapacity < 0)
                    throw new ArgumentOutOfRangeException(nameof(initialCapacity));
                parameters = new double[initialCapacity];
                jointValues = new double[checked(initialCapacity * JointCount)];
            }

            public void Append(double parameter, double[] joints)
            {
                EnsureOpen();
                if (joints == null) throw new ArgumentNullException(nameof(joints));
                if (joints.Length != JointCount)
                    throw new ArgumentException(
                        "Joint samples must contain exactly " + JointCount + " values.",
                        nameof(joints)
                    );
                if (double.IsNaN(parameter) || double.IsInfinity(parameter) ||
                    parameter < 0d || parameter > 1d)
                    throw new ArgumentOutOfRangeException(
                        nameof(parameter),
                        "Sample parameters must be finite values from zero through one."
                    );
                // Same ordering rule as ValidateParameters, checked only against the last appended
                // sample, so samples must arrive in increasing order.
                if (count > 0 && parameter <= parameters[count - 1] + ParameterTolerance)
                    throw new ArgumentException(
                        "Sample parameters must be strictly increasing.",
                        nameof(parameter)
                    );
                // All checks run before anything is written, so a rejected sample leaves the
                // builder unchanged.
                ValidateJointValues(joints);

                if (count == parameters.Length)
                {
                    // Capacity doubles, with a minimum of four. An initial capacity of zero
                    // therefore grows to 4, then 8, 16 and so on, and checked makes overflow throw
                    // instead of wrapping.
                    int capacity = Math.Max(4, checked(count * 2));
                    Array.Resize(ref parameters, capacity);
                    Array.Resize(ref jointValues, checked(capacity * JointCount));
                }

                parameters[count] = parameter;
                Array.Copy(joints, 0, jointValues, count * JointCount, JointCount);
                count++;
            }

            public SampledJointPath Build()
            {
                EnsureOpen();
                if (count == 0)
                    throw new InvalidOperationException("At least one sample is required.");

                // The arrays, possibly longer than count, go to the path without copying. The
                // builder then drops them and refuses further use, so it can no longer write into
                // the path's storage.
                SampledJointPath result = new SampledJointPath(parameters, jointValues, count);
                built = true;
                parameters = Array.Empty<double>();
                jointValues = Array.Empty<double>();
                return result;
            }

            private void EnsureOpen()
            {
                if (built)
                    throw new InvalidOperationException(
                        "The path builder has already transferred its samples."
                    );
            }
        }

    }
}
