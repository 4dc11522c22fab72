/*
 * Chooses whether state recording stores TCP or joint positions, fixed as 0 and 1.
 */
namespace NorraZo.Execution.Remote
{
    public enum RobotStateRecordingPositionMode
    {
        Tcp = 0,
        Joint = 1
    }
}
