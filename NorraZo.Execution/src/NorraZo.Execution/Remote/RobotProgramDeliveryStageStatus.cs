/*
 * Three outcomes a program delivery stage can report: succeeded, failed or skipped.
 */
namespace NorraZo.Execution.Remote
{
    public enum RobotProgramDeliveryStageStatus
    {
        Succeeded,
        Failed,
        Skipped
    }
}
