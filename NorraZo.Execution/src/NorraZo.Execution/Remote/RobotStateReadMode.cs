namespace NorraZo.Execution.Remote
{
    /// <summary>
    /// RobotStateReadOperation uses the mode only to choose the wording of the success status.
    /// </summary>
    public enum RobotStateReadMode
    {
        // One state on request.
        Snapshot,

        // Polled continuously: each read returns the newest state.
        Latest
    }
}
