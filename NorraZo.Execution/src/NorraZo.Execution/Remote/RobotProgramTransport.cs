/*
 * Two transports for sending a robot program: secondary TCP or SFTP.
 */
namespace NorraZo.Execution.Remote
{
    public enum RobotProgramTransport
    {
        SecondaryTcp,
        Sftp
    }
}
