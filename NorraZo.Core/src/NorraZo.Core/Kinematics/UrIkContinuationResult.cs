namespace NorraZo.Core.Kinematics
{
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
}
