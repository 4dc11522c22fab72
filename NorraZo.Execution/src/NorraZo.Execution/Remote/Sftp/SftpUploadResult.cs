namespace NorraZo.Execution.Remote.Sftp;

/// <summary>
/// Result from uploading generated URScript and UR program XML to a robot SFTP programs folder.
/// </summary>
public sealed class SftpUploadResult
{
    /// <summary>
    /// Instances come only from Success and Failure, so Succeeded is true only for results built by
    /// Success.
    /// </summary>
    private SftpUploadResult(bool succeeded, string message, string? urpRemotePath, string? scriptRemotePath)
    {
        Succeeded = succeeded;
        Message = message;
        UrpRemotePath = urpRemotePath;
        ScriptRemotePath = scriptRemotePath;
    }

    /// <summary>
    /// Gets a value indicating whether both generated files were uploaded.
    /// </summary>
    public bool Succeeded { get; }

    /// <summary>
    /// Gets a user-friendly status or diagnostic message.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Gets the uploaded .urp remote path when available.
    /// </summary>
    public string? UrpRemotePath { get; }

    /// <summary>
    /// Gets the uploaded generated URScript remote path when available.
    /// </summary>
    public string? ScriptRemotePath { get; }

    /// <summary>
    /// Creates a successful upload result.
    /// </summary>
    /// <param name="message">User-friendly success message.</param>
    /// <param name="urpRemotePath">Uploaded .urp remote path.</param>
    /// <param name="scriptRemotePath">Uploaded generated URScript remote path.</param>
    /// <returns>Successful upload result.</returns>
    public static SftpUploadResult Success(string message, string urpRemotePath, string scriptRemotePath)
    {
        // The paths here are the resolved remote paths of the uploaded files.
        return new SftpUploadResult(true, message, urpRemotePath, scriptRemotePath);
    }

    /// <summary>
    /// Creates a failed upload result.
    /// </summary>
    /// <param name="message">User-friendly failure message.</param>
    /// <param name="urpRemotePath">Attempted or partially uploaded .urp remote path, when known.</param>
    /// <param name="scriptRemotePath">Attempted or partially uploaded generated URScript remote path, when known.</param>
    /// <returns>Failed upload result.</returns>
    public static SftpUploadResult Failure(string message, string? urpRemotePath = null, string? scriptRemotePath = null)
    {
        // The paths default to null. When given, they name the intended files and do not confirm
        // that anything was written.
        return new SftpUploadResult(false, message, urpRemotePath, scriptRemotePath);
    }
}
