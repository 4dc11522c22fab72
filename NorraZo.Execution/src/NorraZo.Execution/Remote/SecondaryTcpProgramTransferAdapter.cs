using NorraZo.Execution.Remote.SecondaryTcp;

namespace NorraZo.Execution.Remote;

/// <summary>
/// Transfers exact generated URScript to a UR controller's Secondary TCP ASCII program-entry port.
/// </summary>
public sealed class SecondaryTcpProgramTransferAdapter : IRobotProgramTransferAdapter
{
    private readonly Func<string, ISecondaryTcpRobotClient> createClient;

    /// <summary>
    /// Creates a Secondary TCP transfer adapter with an optional test client factory.
    /// </summary>
    /// <param name="createClient">Creates a client for a normalized robot host.</param>
    public SecondaryTcpProgramTransferAdapter(Func<string, ISecondaryTcpRobotClient>? createClient = null)
    {
        // A new client is created for each transfer, and nothing is kept between calls.
        this.createClient = createClient ?? (static host => new SecondaryTcpRobotClient(host, SecondaryTcpRobotClient.DefaultPort, 3000));
    }

    /// <inheritdoc />
    public RobotProgramTransport Transport => RobotProgramTransport.SecondaryTcp;

    /// <inheritdoc />
    public RobotProgramTransferResult Transfer(RobotProgramTransferRequest request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Any exception, including one from creating the client, becomes a failure with no remote
        // paths and no partial-state flag. Transfer throws only for a null request.
        try
        {
            var result = createClient(request.NormalizedHost)
                .SendProgram(request.ScriptArtifact.Script);
            return result.Succeeded
                ? RobotProgramTransferResult.Success(result.Message, null, null)
                : RobotProgramTransferResult.Failure(result.Message, null, null, false);
        }
        catch (Exception error)
        {
            return RobotProgramTransferResult.Failure("Could not upload URScript: " + error.Message, null, null, false);
        }
    }
}
