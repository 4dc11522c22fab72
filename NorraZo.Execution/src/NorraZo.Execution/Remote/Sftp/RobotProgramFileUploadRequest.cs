using System.Text;

namespace NorraZo.Execution.Remote.Sftp;

/// <summary>
/// Describes one exact generated program pair ready for upload to a robot's SFTP programs folder.
/// </summary>
public sealed class RobotProgramFileUploadRequest
{
    /// <summary>
    /// Default UR program file name used when a control input is blank.
    /// </summary>
    public const string DefaultProgramName = "SelteTorGH";

    /// <summary>
    /// Creates a validated program upload request.
    /// </summary>
    /// <param name="script">Exact ASCII URScript text. Non-ASCII characters are rejected before upload.</param>
    /// <param name="programName">User-entered display and file-name stem.</param>
    /// <param name="remoteFolder">User-entered SFTP folder or relative path.</param>
    /// <param name="uploadTimestamp">Timestamp used for both generated file names.</param>
    /// <param name="comments">Program comments copied into the UR program XML.</param>
    /// <param name="documentOptions">Validated UR document metadata and pedigree options.</param>
    public RobotProgramFileUploadRequest(
        string script,
        string programName,
        string remoteFolder,
        DateTime? uploadTimestamp = null,
        IEnumerable<string>? comments = null,
        UrpDocumentOptions? documentOptions = null)
    {
        // A whitespace-only script is rejected here. The upload client checks again and reports it
        // as a failure result instead of throwing.
        if (string.IsNullOrWhiteSpace(script))
        {
            throw new ArgumentException("Generated URScript is empty.", nameof(script));
        }

        Script = script;
        // A null name becomes empty, which sanitizes to DefaultProgramName.
        ProgramName = programName?.Trim() ?? string.Empty;
        SanitizedProgramName = SanitizeProgramName(ProgramName);
        // Both file names share this one local timestamp, so the script and program stay paired.
        // Minute resolution means two uploads in the same minute collide and get a duplicate
        // suffix.
        UploadTimestamp = uploadTimestamp ?? DateTime.Now;
        // Format: stem, underscore, two-digit year, month, day, underscore, 24-hour hour and
        // minute. Example: "My Prog 1" gives "MyProg1_" followed by the timestamp.
        TimestampedProgramName =
            $"{SanitizedProgramName}_{UploadTimestamp:yyMMdd_HHmm}";
        RemoteFolder = NormalizeRemoteFolder(remoteFolder);
        // When documentOptions is supplied, the comments argument is ignored. Comments always come
        // from DocumentOptions.
        DocumentOptions =
            documentOptions ?? new UrpDocumentOptions(comments, "default", "default", "5.11.11", "5.11.11");
        Comments = DocumentOptions.Comments;
        ScriptFileName = TimestampedProgramName + "_programscript.script";
        UrpFileName = TimestampedProgramName + ".urp";
        ScriptRemotePath = CombineRemotePath(RemoteFolder, ScriptFileName);
        UrpRemotePath = CombineRemotePath(RemoteFolder, UrpFileName);
    }

    /// <summary>
    /// Gets the URScript text to upload without XML-escaping.
    /// </summary>
    public string Script { get; }

    /// <summary>
    /// Gets the trimmed user-entered program name.
    /// </summary>
    public string ProgramName { get; }

    /// <summary>
    /// Gets the ASCII-only program file-name stem derived from the user-entered program name.
    /// </summary>
    public string SanitizedProgramName { get; }

    /// <summary>
    /// Gets the upload timestamp used for both file names.
    /// </summary>
    public DateTime UploadTimestamp { get; }

    /// <summary>
    /// Gets the ASCII-only program stem shared by both generated file names.
    /// </summary>
    public string TimestampedProgramName { get; }

    /// <summary>
    /// Gets the normalized remote folder without leading, trailing, or duplicate slashes.
    /// </summary>
    public string RemoteFolder { get; }

    /// <summary>
    /// Gets ASCII-representable comment strings embedded as URProgram Comment elements.
    /// </summary>
    public IReadOnlyList<string> Comments { get; }

    /// <summary>
    /// Gets validated metadata and pedigree values embedded in the UR program XML.
    /// </summary>
    public UrpDocumentOptions DocumentOptions { get; }

    /// <summary>
    /// Gets the generated URScript remote file name.
    /// </summary>
    public string ScriptFileName { get; }

    /// <summary>
    /// Gets the generated UR program remote file name.
    /// </summary>
    public string UrpFileName { get; }

    /// <summary>
    /// Gets the remote URScript path relative to the remote folder.
    /// </summary>
    public string ScriptRemotePath { get; }

    /// <summary>
    /// Gets the remote UR program path relative to the remote folder.
    /// </summary>
    public string UrpRemotePath { get; }

    /// <summary>
    /// Normalizes POSIX separators and empty upload folders.
    /// </summary>
    /// <param name="remoteFolder">User-entered remote folder.</param>
    /// <returns>Normalized relative POSIX remote folder.</returns>
    public static string NormalizeRemoteFolder(string? remoteFolder)
    {
        // Backslashes become slashes, then repeated slashes collapse. The loop is needed because
        // one Replace turns "///" into "//". Example: "\a//b/" gives "a/b".
        var normalized = remoteFolder?.Trim().Replace('\\', '/') ?? string.Empty;
        while (normalized.AsSpan().Contains("//".AsSpan(), StringComparison.Ordinal))
        {
            normalized = normalized.Replace("//", "/");
        }

        normalized = normalized.Trim('/');
        // "." stands for the programs folder itself, and CombineRemotePath adds no prefix for it.
        return string.IsNullOrWhiteSpace(normalized) ? "." : normalized;
    }

    /// <summary>
    /// Builds program XML that references the exact uploaded URScript file.
    /// </summary>
    /// <param name="scriptRemotePath">Path of the script already uploaded to the robot.</param>
    /// <returns>UTF-8 UR application XML text.</returns>
    public string CreateUrpXml(string scriptRemotePath)
    {
        if (string.IsNullOrWhiteSpace(scriptRemotePath))
        {
            throw new ArgumentException("Script remote path is required.", nameof(scriptRemotePath));
        }

        return new UrpDocumentBuilder().Build(
            SanitizedProgramName,
            scriptRemotePath,
            DocumentOptions);
    }

    /// <summary>
    /// Numbering starts at 2, so the first collision becomes "-2" after the timestamp.
    /// </summary>
    internal RobotProgramFileUploadRequest WithDuplicateSuffix(int duplicateNumber)
    {
        if (duplicateNumber < 2)
        {
            throw new ArgumentOutOfRangeException(
                nameof(duplicateNumber),
                "Duplicate number must be at least 2.");
        }

        // The copy is rebuilt from the original name and timestamp, so suffixes replace each other
        // rather than stacking.
        return new RobotProgramFileUploadRequest(
            Script,
            ProgramName,
            RemoteFolder,
            UploadTimestamp,
            duplicateNumber,
            DocumentOptions);
    }

    /// <summary>
    /// Tries the unsuffixed request first, then -2, -3 and so on, each built from the original
    /// request. The loop runs for as long as alreadyExists returns true.
    /// </summary>
    internal static RobotProgramFileUploadRequest ResolveAvailableName(
        RobotProgramFileUploadRequest request,
        Func<RobotProgramFileUploadRequest, bool> alreadyExists)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (alreadyExists is null)
        {
            throw new ArgumentNullException(nameof(alreadyExists));
        }

        var candidate = request;
        var duplicateNumber = 2;
        while (alreadyExists(candidate))
        {
            candidate = request.WithDuplicateSuffix(duplicateNumber);
            duplicateNumber++;
        }

        return candidate;
    }

    /// <summary>
    /// Used only for suffixed copies. The script and options come from an already-constructed
    /// request, so the script is not rechecked, and the options must be non-null.
    /// </summary>
    private RobotProgramFileUploadRequest(
        string script,
        string programName,
        string remoteFolder,
        DateTime uploadTimestamp,
        int duplicateNumber,
        UrpDocumentOptions documentOptions)
    {
        Script = script;
        ProgramName = programName;
        SanitizedProgramName = SanitizeProgramName(ProgramName);
        UploadTimestamp = uploadTimestamp;
        TimestampedProgramName =
            $"{SanitizedProgramName}_{UploadTimestamp:yyMMdd_HHmm}-{duplicateNumber}";
        RemoteFolder = NormalizeRemoteFolder(remoteFolder);
        DocumentOptions = documentOptions ??
            throw new ArgumentNullException(nameof(documentOptions));
        Comments = DocumentOptions.Comments;
        ScriptFileName = TimestampedProgramName + "_programscript.script";
        UrpFileName = TimestampedProgramName + ".urp";
        ScriptRemotePath = CombineRemotePath(RemoteFolder, ScriptFileName);
        UrpRemotePath = CombineRemotePath(RemoteFolder, UrpFileName);
    }

    private static string CombineRemotePath(string remoteFolder, string fileName) =>
        remoteFolder == "." ? fileName : remoteFolder + "/" + fileName;

    /// <summary>
    /// Keeps only ASCII letters and digits. Example: "Mon Prog-1" gives "MonProg1". If nothing
    /// remains, DefaultProgramName is used.
    /// </summary>
    private static string SanitizeProgramName(string programName)
    {
        var builder = new StringBuilder(programName.Length);
        foreach (var character in programName.Trim())
        {
            if ((character >= 'A' && character <= 'Z') ||
                (character >= 'a' && character <= 'z') ||
                (character >= '0' && character <= '9'))
            {
                builder.Append(character);
            }
        }

        var sanitized = builder.ToString();
        return string.IsNullOrWhiteSpace(sanitized) ? DefaultProgramName : sanitized;
    }
}
