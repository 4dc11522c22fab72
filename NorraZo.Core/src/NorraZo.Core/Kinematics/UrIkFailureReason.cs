namespace NorraZo.Core.Kinematics
{
    public enum UrIkFailureReason
    {
        None,
        TargetNotReached,
        JointPositionLimitExceeded,
        PreferredConfigurationExceedsJointPositionLimit
    }
}
