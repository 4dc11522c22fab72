namespace NorraZo.Core.Kinematics
{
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
}
