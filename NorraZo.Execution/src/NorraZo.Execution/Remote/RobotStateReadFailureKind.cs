/*
 * Tells whether a failed robot state read came from the dashboard or RTDE.
 */
namespace NorraZo.Execution.Remote
{
    public enum RobotStateReadFailureKind
    {
        Dashboard,
        Rtde
    }
}
