/*
 * Creates the transfer adapter for a given transport value.
 */
namespace NorraZo.Execution.Remote
{
    public interface IRobotProgramTransferAdapterFactory
    {
        IRobotProgramTransferAdapter Create(RobotProgramTransport transport);
    }
}
