namespace NorraZo.Execution.Remote
{
    // Contiguous ascending values: RobotProgramDeliveryOperation walks the remaining stages as integers.
    public enum RobotProgramDeliveryStage
    {
        Exported = 0,
        Transferred = 1,
        Loaded = 2,
        Started = 3,
        Verified = 4
    }
}
