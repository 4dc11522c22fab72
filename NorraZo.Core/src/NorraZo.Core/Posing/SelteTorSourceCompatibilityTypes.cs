namespace NorraZo.Core.Posing
{
    using NorraZo.Core.Geometry;
    using NorraZo.Core.Kinematics;
    using NorraZo.Core.RobotModel;
    using NorraZo.Core.Tools;
    using System;
    using System.Collections.Generic;

    public sealed class RobotKinematicPoseResolver
    {
        private readonly UrKinematicsSolver solver;
        private readonly Matrix4x4D[] inverseZeroPoseTransforms;

        public const int SampledJointCount = 6;

        public RobotKinematicPoseResolver(RobotKinematicDefinition robot)
        {
            if (robot == null)
            {
                throw new ArgumentNullException(nameof(robot));
            }

            RobotDhParameters dhParameters = robot.DhParameters;
            UrKinematics kinematics = dhParameters != null
                ? new UrKinematics(dhParameters.D, dhParameters.A, dhParameters.Alpha)
                : UrKinematicsModelLibrary.GetRobotKinematics(robot.Model);
            this.solver = new UrKinematicsSolver(kinematics);

            IReadOnlyList<Matrix4x4D> zeroTransforms = this.solver.ForwardAll(new double[SampledJointCount]);
            Matrix4x4D[] inverseZeroTransforms = new Matrix4x4D[zeroTransforms.Count];
            for (int index = 0; index < zeroTransforms.Count; index++)
            {
                inverseZeroTransforms[index] = zeroTransforms[index].InvertHomogeneous();
            }

            this.inverseZeroPoseTransforms = inverseZeroTransforms;
        }

        public UrKinematicsSolver Solver
        {
            get { return this.solver; }
        }

        public Matrix4x4D ResolveFlangeTransform(double[] joints)
        {
            return this.solver.Forward(joints);
        }

        public IReadOnlyList<Matrix4x4D> ResolveForwardTransforms(double[] joints)
        {
            ValidateJoints(joints);
            return this.solver.ForwardAll(joints);
        }

        public RobotKinematicPoseState Resolve(double[] joints)
        {
            IReadOnlyList<Matrix4x4D> forwardTransforms = this.ResolveForwardTransforms(joints);
            Matrix4x4D[] poseTransforms = new Matrix4x4D[forwardTransforms.Count];
            for (int index = 0; index < poseTransforms.Length; index++)
            {
                poseTransforms[index] = forwardTransforms[index] * this.inverseZeroPoseTransforms[index];
            }

            return new RobotKinematicPoseState(forwardTransforms, poseTransforms);
        }

        private static void ValidateJoints(double[] joints)
        {
            if (joints == null)
            {
                throw new ArgumentNullException(nameof(joints));
            }

            if (joints.Length != SampledJointCount)
            {
                throw new ArgumentException("Joint values must contain exactly 6 values.", nameof(joints));
            }
        }
    }

    public sealed class RobotKinematicPoseState
    {
        public RobotKinematicPoseState(IReadOnlyList<Matrix4x4D> forwardTransforms, IReadOnlyList<Matrix4x4D> poseTransforms)
        {
            if (forwardTransforms == null)
            {
                throw new ArgumentNullException(nameof(forwardTransforms));
            }

            if (poseTransforms == null)
            {
                throw new ArgumentNullException(nameof(poseTransforms));
            }

            if (forwardTransforms.Count != 7 || poseTransforms.Count != forwardTransforms.Count)
            {
                throw new ArgumentException("A pose must contain the base and six joint transforms.");
            }

            this.ForwardTransforms = Array.AsReadOnly(Copy(forwardTransforms));
            this.PoseTransforms = Array.AsReadOnly(Copy(poseTransforms));
        }

        public IReadOnlyList<Matrix4x4D> ForwardTransforms { get; }

        public IReadOnlyList<Matrix4x4D> PoseTransforms { get; }

        public Matrix4x4D FlangeTransform
        {
            get { return this.ForwardTransforms[6]; }
        }

        public Pose FlangePose
        {
            get { return Pose.FromMatrix(this.FlangeTransform); }
        }

        public Matrix4x4D GetTcpTransform(ToolKinematicState tool)
        {
            return tool == null
                ? this.FlangeTransform
                : this.FlangeTransform * tool.FlangeToTcpMatrix;
        }

        public Pose GetTcpPose(ToolKinematicState tool)
        {
            return Pose.FromMatrix(this.GetTcpTransform(tool));
        }

        private static Matrix4x4D[] Copy(IReadOnlyList<Matrix4x4D> values)
        {
            Matrix4x4D[] copy = new Matrix4x4D[values.Count];
            for (int index = 0; index < copy.Length; index++)
            {
                copy[index] = values[index];
            }

            return copy;
        }
    }
}

namespace NorraZo.Core.Kinematics
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;

    public readonly struct JointAngles : IEquatable<JointAngles>
    {
        public JointAngles(double j0, double j1, double j2, double j3, double j4, double j5)
        {
            this.J0 = j0;
            this.J1 = j1;
            this.J2 = j2;
            this.J3 = j3;
            this.J4 = j4;
            this.J5 = j5;
            this.ThrowIfNotFinite();
        }

        public double J0 { get; }

        public double J1 { get; }

        public double J2 { get; }

        public double J3 { get; }

        public double J4 { get; }

        public double J5 { get; }

        public double this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return this.J0;
                    case 1: return this.J1;
                    case 2: return this.J2;
                    case 3: return this.J3;
                    case 4: return this.J4;
                    case 5: return this.J5;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public static JointAngles Lerp(JointAngles start, JointAngles end, double parameter)
        {
            return new JointAngles(
                start.J0 + ((end.J0 - start.J0) * parameter),
                start.J1 + ((end.J1 - start.J1) * parameter),
                start.J2 + ((end.J2 - start.J2) * parameter),
                start.J3 + ((end.J3 - start.J3) * parameter),
                start.J4 + ((end.J4 - start.J4) * parameter),
                start.J5 + ((end.J5 - start.J5) * parameter));
        }

        public bool Equals(JointAngles other)
        {
            return this.J0.Equals(other.J0)
                && this.J1.Equals(other.J1)
                && this.J2.Equals(other.J2)
                && this.J3.Equals(other.J3)
                && this.J4.Equals(other.J4)
                && this.J5.Equals(other.J5);
        }

        public override bool Equals(object obj)
        {
            return obj is JointAngles value && this.Equals(value);
        }

        public override int GetHashCode()
        {
            int hash = this.J0.GetHashCode();
            hash = (hash * 397) ^ this.J1.GetHashCode();
            hash = (hash * 397) ^ this.J2.GetHashCode();
            hash = (hash * 397) ^ this.J3.GetHashCode();
            hash = (hash * 397) ^ this.J4.GetHashCode();
            hash = (hash * 397) ^ this.J5.GetHashCode();
            return hash;
        }

        private void ThrowIfNotFinite()
        {
            for (int index = 0; index < 6; index++)
            {
                if (double.IsNaN(this[index]) || double.IsInfinity(this[index]))
                {
                    throw new ArgumentOutOfRangeException(nameof(J0), "Joint angles must be finite.");
                }
            }
        }
    }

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

    public readonly struct JointPositionLimitViolation
    {
        public JointPositionLimitViolation(int jointIndex, double angleRadians, double minimumRadians, double maximumRadians)
        {
            this.JointIndex = jointIndex;
            this.AngleRadians = angleRadians;
            this.MinimumRadians = minimumRadians;
            this.MaximumRadians = maximumRadians;
        }

        public int JointIndex { get; }

        public double AngleRadians { get; }

        public double MinimumRadians { get; }

        public double MaximumRadians { get; }

        public double AngleDegrees => this.AngleRadians * (180.0 / Math.PI);

        public double MinimumDegrees => this.MinimumRadians * (180.0 / Math.PI);

        public double MaximumDegrees => this.MaximumRadians * (180.0 / Math.PI);

        public override string ToString()
        {
            return $"Joint {this.JointIndex + 1} resolves to {this.AngleDegrees:F2}°, outside its permitted range "
                + $"[{this.MinimumDegrees:F2}°, {this.MaximumDegrees:F2}°].";
        }
    }

    public static class UrDexterityCalculator
    {
        public static double Calculate(double[] joints, UrKinematics kinematics)
        {
            if (joints == null)
            {
                throw new ArgumentNullException(nameof(joints));
            }

            if (kinematics == null)
            {
                throw new ArgumentNullException(nameof(kinematics));
            }

            if (joints.Length != 6)
            {
                throw new ArgumentException("joints must contain exactly 6 values.", nameof(joints));
            }

            double shoulder = joints[1];
            double elbow = joints[2];
            double wrist = joints[3];
            double wristAuxiliary = joints[4];

            return (Math.Sin(elbow) * Math.Sin(wristAuxiliary) * kinematics.A2 * kinematics.A3) *
                (Math.Cos(shoulder) * kinematics.A2 + Math.Cos(shoulder + elbow) * kinematics.A3 +
                    Math.Sin(shoulder + elbow + wrist) * kinematics.D5);
        }

        public static double CalculateDhLess(double[] joints)
        {
            if (joints == null)
            {
                throw new ArgumentNullException(nameof(joints));
            }

            if (joints.Length != 6)
            {
                throw new ArgumentException("joints must contain exactly 6 values.", nameof(joints));
            }

            return Math.Abs(Math.Sin(joints[2]) * Math.Sin(joints[4]));
        }

        public static double CalculateNormalized(double[] joints, UrKinematics kinematics)
        {
            double denominator = Math.Abs(kinematics.A2 * kinematics.A3) *
                (Math.Abs(kinematics.A2) + Math.Abs(kinematics.A3) + Math.Abs(kinematics.D5));
            if (denominator <= 1e-12)
            {
                return 0.0;
            }

            return Math.Min(1.0, Math.Abs(Calculate(joints, kinematics)) / denominator);
        }
    }

    public readonly struct UrIkContinuationResult
    {
        public UrIkContinuationResult(
            double[] solution,
            int? configurationIndex,
            UrIkFailureReason failureReason = UrIkFailureReason.None,
            JointPositionLimitViolation? jointLimitViolation = null)
        {
            this.Solution = solution;
            this.ConfigurationIndex = configurationIndex;
            this.FailureReason = failureReason;
            this.JointLimitViolation = jointLimitViolation;
        }

        public double[] Solution { get; }

        public int? ConfigurationIndex { get; }

        public UrIkFailureReason FailureReason { get; }

        public JointPositionLimitViolation? JointLimitViolation { get; }

        public bool WasRejectedByJointPositionLimits => UrIkFailureDiagnostics.IsJointLimit(this.FailureReason);

        public string FailureMessage => UrIkFailureDiagnostics.Format(this.FailureReason, this.JointLimitViolation);
    }

    internal static class UrIkFailureDiagnostics
    {
        public static bool IsJointLimit(UrIkFailureReason reason)
        {
            return reason == UrIkFailureReason.JointPositionLimitExceeded
                || reason == UrIkFailureReason.PreferredConfigurationExceedsJointPositionLimit;
        }

        public static string Format(UrIkFailureReason reason, JointPositionLimitViolation? jointLimitViolation)
        {
            if (reason == UrIkFailureReason.TargetNotReached)
            {
                return "The inverse-kinematics result does not reach the requested target pose.";
            }

            if (!IsJointLimit(reason))
            {
                return null;
            }

            string message = reason == UrIkFailureReason.PreferredConfigurationExceedsJointPositionLimit
                ? "The preferred IK configuration cannot continue without exceeding a joint position limit."
                : "No IK configuration can reach the target within the joint position limits.";

            return jointLimitViolation.HasValue ? $"{message} {jointLimitViolation.Value}" : message;
        }
    }

    public sealed class UrIkResult
    {
        public UrIkResult(
            double[] solution,
            IReadOnlyList<double[]> solutions,
            double distanceSquared,
            double[] jointWeights,
            int? configurationIndex = null,
            UrIkFailureReason failureReason = UrIkFailureReason.None,
            JointPositionLimitViolation? jointLimitViolation = null)
            : this(solution, solutions, distanceSquared, jointWeights, configurationIndex, failureReason, jointLimitViolation, cloneInputs: true)
        {
        }

        internal static UrIkResult CreateOwned(
            double[] solution,
            double[][] solutions,
            double distanceSquared,
            double[] jointWeights,
            int? configurationIndex,
            UrIkFailureReason failureReason = UrIkFailureReason.None,
            JointPositionLimitViolation? jointLimitViolation = null)
        {
            return new UrIkResult(
                solution,
                solutions,
                distanceSquared,
                jointWeights,
                configurationIndex,
                failureReason,
                jointLimitViolation,
                cloneInputs: false);
        }

        private UrIkResult(
            double[] solution,
            IReadOnlyList<double[]> solutions,
            double distanceSquared,
            double[] jointWeights,
            int? configurationIndex,
            UrIkFailureReason failureReason,
            JointPositionLimitViolation? jointLimitViolation,
            bool cloneInputs)
        {
            this.Solution = cloneInputs && solution != null ? (double[])solution.Clone() : solution;
            this.Solutions = !cloneInputs && solutions is double[][] directSolutions
                ? directSolutions
                : CloneSolutions(solutions);
            this.DistanceSquared = distanceSquared;
            this.JointWeights = cloneInputs ? (double[])jointWeights.Clone() : jointWeights;
            this.ConfigurationIndex = configurationIndex;
            this.FailureReason = failureReason;
            this.JointLimitViolation = jointLimitViolation;
        }

        public double[] Solution { get; }

        public IReadOnlyList<double[]> Solutions { get; }

        public double DistanceSquared { get; }

        public double[] JointWeights { get; }

        public int? ConfigurationIndex { get; }

        public UrIkFailureReason FailureReason { get; }

        public JointPositionLimitViolation? JointLimitViolation { get; }

        public bool WasRejectedByJointPositionLimits => UrIkFailureDiagnostics.IsJointLimit(this.FailureReason);

        public string FailureMessage => UrIkFailureDiagnostics.Format(this.FailureReason, this.JointLimitViolation);

        private static double[][] CloneSolutions(IReadOnlyList<double[]> solutions)
        {
            double[][] copy = new double[solutions.Count][];
            for (int index = 0; index < solutions.Count; index++)
            {
                copy[index] = (double[])solutions[index].Clone();
            }

            return copy;
        }
    }

    public sealed class UrKinematics
    {
        private const double HalfPi = Math.PI / 2.0;

        public UrKinematics(double[] d, double[] a, double[] alpha)
        {
            this.D = ValidateSixValues(d, nameof(d));
            this.A = ValidateSixValues(a, nameof(a));
            this.Alpha = ValidateSixValues(alpha, nameof(alpha));
            this.CosAlpha = new[]
            {
                Math.Cos(this.Alpha[0]),
                Math.Cos(this.Alpha[1]),
                Math.Cos(this.Alpha[2]),
                Math.Cos(this.Alpha[3]),
                Math.Cos(this.Alpha[4]),
                Math.Cos(this.Alpha[5])
            };
            this.SinAlpha = new[]
            {
                Math.Sin(this.Alpha[0]),
                Math.Sin(this.Alpha[1]),
                Math.Sin(this.Alpha[2]),
                Math.Sin(this.Alpha[3]),
                Math.Sin(this.Alpha[4]),
                Math.Sin(this.Alpha[5])
            };
        }

        public double[] D { get; }

        public double[] A { get; }

        public double[] Alpha { get; }

        public double[] CosAlpha { get; }

        public double[] SinAlpha { get; }

        public double D1 => this.D[0];

        public double A2 => this.A[1];

        public double A3 => this.A[2];

        public double D4 => this.D[3];

        public double D5 => this.D[4];

        public double D6 => this.D[5];

        public static UrKinematics FromYaml(string yaml)
        {
            if (string.IsNullOrWhiteSpace(yaml))
            {
                throw new ArgumentException("YAML content is required.", nameof(yaml));
            }

            Dictionary<string, double> shoulder = ParseScalarMap(yaml, "shoulder");
            ParseScalarMap(yaml, "upper_arm");
            Dictionary<string, double> forearm = ParseScalarMap(yaml, "forearm");
            Dictionary<string, double> wrist1 = ParseScalarMap(yaml, "wrist_1");
            Dictionary<string, double> wrist2 = ParseScalarMap(yaml, "wrist_2");
            Dictionary<string, double> wrist3 = ParseScalarMap(yaml, "wrist_3");

            double[] d = new[]
            {
                shoulder["z"],
                0.0,
                0.0,
                wrist1["z"],
                Math.Abs(wrist2["y"]),
                Math.Abs(wrist3["y"])
            };
            double[] a = new[]
            {
                0.0,
                forearm["x"],
                wrist1["x"],
                0.0,
                0.0,
                0.0
            };
            double[] alpha = new[]
            {
                HalfPi,
                0.0,
                0.0,
                HalfPi,
                -HalfPi,
                0.0
            };

            return new UrKinematics(d, a, alpha);
        }

        private static Dictionary<string, double> ParseScalarMap(string yaml, string sectionName)
        {
            string pattern = Regex.Escape(sectionName)
                + @":\s*([\s\S]*?)(?:\n\s{2}[A-Za-z_][^:\n]*:|$)";

            Match sectionMatch = new Regex(pattern, RegexOptions.CultureInvariant).Match(yaml);
            if (!sectionMatch.Success)
            {
                throw new InvalidOperationException($"Missing \"{sectionName}\" section in kinematics YAML.");
            }

            Dictionary<string, double> values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            string[] lines = sectionMatch.Groups[1].Value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                Match pair = Regex.Match(line, @"^\s*([a-z_]+):\s*([^\s#]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                if (pair.Success
                    && double.TryParse(
                        pair.Groups[2].Value,
                        NumberStyles.Float | NumberStyles.AllowThousands,
                        CultureInfo.InvariantCulture,
                        out double value))
                {
                    values[pair.Groups[1].Value] = value;
                }
            }

            return values;
        }

        private static double[] ValidateSixValues(double[] values, string paramName)
        {
            if (values == null)
            {
                throw new ArgumentNullException(paramName);
            }

            if (values.Length != 6)
            {
                throw new ArgumentException(paramName + " must contain exactly 6 values.", paramName);
            }

            double[] copy = (double[])values.Clone();
            for (int index = 0; index < copy.Length; index++)
            {
                if (double.IsNaN(copy[index]) || double.IsInfinity(copy[index]))
                {
                    throw new ArgumentException(paramName + " must contain only finite values.", paramName);
                }
            }

            return copy;
        }
    }
}
