/*
 * Carries out a transfer request over the transport that Transport reports.
 */
namespace NorraZo.Execution.Remote
{
    public interface IRobotProgramTransferAdapter
    {
        RobotProgramTransport Transport { get; }

        RobotProgramTransferResult Transfer(RobotProgramTransferRequest request);
    }
}
