namespace NorraZo.Core.Kinematics
{
    using System.Collections.Generic;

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
}
