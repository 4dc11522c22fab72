/*
 * Chooses whether state recording overwrites or appends, with values fixed as 0 and 1.
 */
namespace NorraZo.Execution.Remote
{
    public enum RobotStateRecordingWriteMode
    {
        Overwrite = 0,
        Append = 1
    }
}
