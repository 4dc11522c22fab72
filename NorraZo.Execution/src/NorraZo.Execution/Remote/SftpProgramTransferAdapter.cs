/*
 * Turns a general program transfer request into an SFTP upload of a script and its program XML. It
 * checks the password and port, builds the upload request from the script and delivery settings,
 * and hands it to a client made by a replaceable factory. Apart from a null request, every failure
 * comes back as a result rather than an exception. Failures after the upload request is built are
 * flagged as possibly leaving files on the robot.
 */
using NorraZo.Execution.Remote.Sftp;

namespace NorraZo.Execution.Remote;

/// <summary>
/// Transfers exact generated URScript and URP files through the robot SFTP service.
/// </summary>
public sealed class SftpProgramTransferAdapter : IRobotProgramTransferAdapter
{
    /// <summary>
    /// Takes host, password and port; the default builds a real client with a 5000 ms timeout.
    /// </summary>
    private readonly Func<string, string, int, ISftpRobotFileClient> createClient;

    /// <summary>
    /// Creates an SFTP transfer adapter with an optional test client factory.
    /// </summary>
    /// <param name="createClient">Creates a client for normalized host, password, and port values.</param>
    public SftpProgramTransferAdapter(
        Func<string, string, int, ISftpRobotFileClient>? createClient = null)
    {
        this.createClient = createClient ?? ((host, password, port) =>
            new SftpRobotFileClient(host, password, port, 5000));
    }

    /// <inheritdoc />
    public RobotProgramTransport Transport => RobotProgramTransport.Sftp;

    /// <inheritdoc />
    public RobotProgramTransferResult Transfer(RobotProgramTransferRequest request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        var deliveryRequest = request.DeliveryRequest;
        // These checks mirror the client's constructor checks, so bad settings return a failure
        // instead of throwing inside the factory.
        if (string.IsNullOrWhiteSpace(deliveryRequest.Password))
        {
            return RobotProgramTransferResult.Failure("Robot Password is required.", null, null, false);
        }

        if (deliveryRequest.Port <= 0 || deliveryRequest.Port > 65_535)
        {
            return RobotProgramTransferResult.Failure("Port must be between 1 and 65535.", null, null, false);
        }

        RobotProgramFileUploadRequest uploadRequest;
        // The constructor throws on a blank script. Its message is returned with no partial-state
        // flag because nothing has been sent.
        try
        {
            uploadRequest = new RobotProgramFileUploadRequest(
                request.ScriptArtifact.Script,
                deliveryRequest.Program.Name,
                deliveryRequest.RemoteFolder,
                documentOptions: deliveryRequest.UrpOptions);
        }
        catch (Exception error)
        {
            return RobotProgramTransferResult.Failure(error.Message, null, null, false);
        }

        try
        {
            // The factory call is inside the try, so errors building the client also become
            // flagged failures.
            var result = createClient(
                    request.NormalizedHost,
                    deliveryRequest.Password,
                    deliveryRequest.Port)
                .UploadProgramFiles(uploadRequest);
            // Prefers the client's resolved paths and falls back to the request's relative paths
            // when the client reports none.
            return result.Succeeded
                ? RobotProgramTransferResult.Success(
                    result.Message,
                    result.UrpRemotePath ?? uploadRequest.UrpRemotePath,
                    result.ScriptRemotePath ?? uploadRequest.ScriptRemotePath)
                : RobotProgramTransferResult.Failure(
                    result.Message,
                    result.UrpRemotePath ?? uploadRequest.UrpRemotePath,
                    result.ScriptRemotePath ?? uploadRequest.ScriptRemotePath,
                    hasPotentialPartialRemoteState: true);
        }
        catch (Exception error)
        {
            return RobotProgramTransferResult.Failure(
                "Could not upload program files: " + error.Message,
                uploadRequest.UrpRemotePath,
                uploadRequest.ScriptRemotePath,
                hasPotentialPartialRemoteState: true);
        }
    }
}
