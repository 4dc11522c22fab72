/*
 * Uploads a generated script and a matching program XML file to a robot over SFTP with password
 * login, turning each failure kind into a failed result with a message. UploadProgramFiles checks
 * the script, then Upload connects and finds a programs folder under or beside the login
 * directory. It then resolves and creates the requested subfolder, picks file names not yet
 * present, and writes the script before the XML that points at it. Path helpers normalise slashes
 * so server and request folders combine the same way. Each call opens and disposes its own
 * connection; instance fields hold only settings.
 */
using System.Net.Sockets;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace NorraZo.Execution.Remote.Sftp;

/// <summary>
/// Uploads generated URScript and matching UR program XML files through the robot's SSH/SFTP service.
/// </summary>
public sealed class SftpRobotFileClient : ISftpRobotFileClient
{
    /// <summary>
    /// Default UR SSH/SFTP port.
    /// </summary>
    public const int DefaultPort = 22;

    /// <summary>
    /// UR SFTP username.
    /// </summary>
    public const string DefaultUsername = "root";

    /// <summary>
    /// Default Universal Robots password for SFTP login.
    /// </summary>
    public const string DefaultPassword = "easybot";

    /// <summary>
    /// Applied both to connecting and to each individual SFTP operation.
    /// </summary>
    private const int DefaultTimeoutMilliseconds = 5000;

    private readonly string ipAddress;
    private readonly string password;
    private readonly int port;
    private readonly int timeoutMilliseconds;

    /// <summary>
    /// Creates an SFTP client for one robot.
    /// </summary>
    /// <param name="ipAddress">Robot IP address.</param>
    /// <param name="password">Robot SSH/SFTP password.</param>
    /// <param name="port">Robot SSH/SFTP port.</param>
    /// <param name="timeoutMilliseconds">Connection and operation timeout in milliseconds.</param>
    public SftpRobotFileClient(string ipAddress, string password, int port = DefaultPort, int timeoutMilliseconds = DefaultTimeoutMilliseconds)
    {
        if (string.IsNullOrWhiteSpace(ipAddress))
        {
            throw new ArgumentException("Robot IP address is required.", nameof(ipAddress));
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentException("Robot password is required.", nameof(password));
        }

        // Rejects ports outside the TCP range before any connection is attempted.
        if (port <= 0 || port > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), "SFTP port must be between 1 and 65535.");
        }

        if (timeoutMilliseconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds), "Timeout must be greater than zero.");
        }

        // The trimmed address is used both to connect and in every result message.
        this.ipAddress = ipAddress.Trim();
        this.password = password;
        this.port = port;
        this.timeoutMilliseconds = timeoutMilliseconds;
    }

    /// <inheritdoc />
    public SftpUploadResult UploadProgramFiles(RobotProgramFileUploadRequest request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Content checks return a failed result carrying the request's planned paths instead of
        // throwing, and no connection is opened.
        if (string.IsNullOrWhiteSpace(request.Script))
        {
            return SftpUploadResult.Failure(
                "Generated URScript is empty.",
                request.UrpRemotePath,
                request.ScriptRemotePath);
        }

        // Upload encodes the script as ASCII, which would turn such characters into '?', so the
        // script is refused up front.
        if (ContainsNonAscii(request.Script))
        {
            return SftpUploadResult.Failure(
                "Generated URScript contains non-ASCII characters. Rename the program or remove non-ASCII script text before uploading.",
                request.UrpRemotePath,
                request.ScriptRemotePath);
        }

        // More specific SSH.NET exception types are caught before their bases. Failure results
        // carry the request's relative paths, because the resolved absolute ones stay local to
        // Upload.
        try
        {
            var paths = Upload(request);
            // The folder note appears only when EnsureDirectoryExists made at least one directory.
            return SftpUploadResult.Success(
                paths.CreatedUploadFolder
                    ? $"Uploaded URScript files to {ipAddress}:{port}. Created remote folder '{paths.UploadFolder}'."
                    : $"Uploaded URScript files to {ipAddress}:{port}.",
                paths.UrpRemotePath,
                paths.ScriptRemotePath);
        }
        catch (SshAuthenticationException)
        {
            return SftpUploadResult.Failure(
                $"Could not authenticate to {ipAddress}:{port} as {DefaultUsername}. Check the robot password.",
                request.UrpRemotePath,
                request.ScriptRemotePath);
        }
        catch (TimeoutException)
        {
            return SftpUploadResult.Failure(
                $"Connection to {ipAddress}:{port} timed out after {timeoutMilliseconds} ms. " +
                "Check robot IP, network connection, and SFTP availability.",
                request.UrpRemotePath,
                request.ScriptRemotePath);
        }
        catch (SocketException error)
        {
            return SftpUploadResult.Failure(
                $"Could not connect to {ipAddress}:{port}. Check robot IP, network connection, and SFTP availability. Socket error: {error.Message}",
                request.UrpRemotePath,
                request.ScriptRemotePath);
        }
        catch (SftpPathNotFoundException error)
        {
            return SftpUploadResult.Failure(
                "Remote folder could not be found or created: " + error.Message,
                request.UrpRemotePath,
                request.ScriptRemotePath);
        }
        catch (SftpPermissionDeniedException error)
        {
            return SftpUploadResult.Failure(
                "Permission denied during SFTP upload: " + error.Message,
                request.UrpRemotePath,
                request.ScriptRemotePath);
        }
        catch (SshConnectionException error)
        {
            return SftpUploadResult.Failure(
                "SFTP connection failed: " + error.Message,
                request.UrpRemotePath,
                request.ScriptRemotePath);
        }
        catch (SshException error)
        {
            return SftpUploadResult.Failure(
                "SFTP upload failed: " + error.Message,
                request.UrpRemotePath,
                request.ScriptRemotePath);
        }
        catch (Exception error)
        {
            return SftpUploadResult.Failure(
                "SFTP upload failed: " + error.Message,
                request.UrpRemotePath,
                request.ScriptRemotePath);
        }
    }

    private UploadedProgramPaths Upload(RobotProgramFileUploadRequest request)
    {
        var authenticationMethod = new PasswordAuthenticationMethod(DefaultUsername, password);
        // ConnectionInfo.Timeout bounds the connect and handshake; OperationTimeout below bounds
        // each SFTP request.
        var connectionInfo = new ConnectionInfo(ipAddress, port, DefaultUsername, authenticationMethod)
        {
            Timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds)
        };

        using var client = new SftpClient(connectionInfo)
        {
            OperationTimeout = TimeSpan.FromMilliseconds(timeoutMilliseconds)
        };

        client.Connect();

        // After Connect, WorkingDirectory is the login directory, which anchors the programs
        // folder search.
        var entryDirectory = NormalizeEntryDirectory(client.WorkingDirectory);
        var programsFolder = ResolveProgramsFolder(client, entryDirectory);
        var uploadFolder = ResolveUploadFolder(programsFolder, request.RemoteFolder);
        var createdUploadFolder = EnsureDirectoryExists(client, uploadFolder);
        // Uniqueness is checked in the resolved folder after it exists. The chosen request may
        // carry a duplicate suffix, so the paths below come from it rather than from the original.
        var uniqueRequest = ResolveUniqueFileName(client, uploadFolder, request);
        var scriptPath = CombineRemotePath(uploadFolder, uniqueRequest.ScriptFileName);
        var urpPath = CombineRemotePath(uploadFolder, uniqueRequest.UrpFileName);
        // The XML references the resolved script path, which can differ from the request's
        // relative ScriptRemotePath.
        var urpXml = uniqueRequest.CreateUrpXml(scriptPath);

        // The script is sent first and always ends with a newline, so the XML never points at a
        // file not yet written.
        using (var scriptStream = new MemoryStream(
            Encoding.ASCII.GetBytes(EnsureTrailingNewline(uniqueRequest.Script))))
        {
            client.UploadFile(scriptStream, scriptPath, canOverride: true);
        }

        // UTF-8 without a byte order mark.
        using (var urpStream = new MemoryStream(new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(urpXml)))
        {
            client.UploadFile(urpStream, urpPath, canOverride: true);
        }

        client.Disconnect();
        return new UploadedProgramPaths(
            urpPath,
            scriptPath,
            uploadFolder,
            createdUploadFolder);
    }

    /// <summary>
    /// A candidate counts as taken when either of its two files exists, so both files always share
    /// one stem. If stem S has an existing .urp, S-2 is tried next, then S-3.
    /// </summary>
    private static RobotProgramFileUploadRequest ResolveUniqueFileName(
        SftpClient client,
        string uploadFolder,
        RobotProgramFileUploadRequest request)
    {
        return RobotProgramFileUploadRequest.ResolveAvailableName(
            request,
            candidate =>
                client.Exists(CombineRemotePath(uploadFolder, candidate.UrpFileName)) ||
                client.Exists(CombineRemotePath(uploadFolder, candidate.ScriptFileName)));
    }

    /// <summary>
    /// For a login directory "/home/u", this tries "/home/u/programs" and then "/home/programs".
    /// </summary>
    private static string ResolveProgramsFolder(SftpClient client, string entryDirectory)
    {
        var normalizedEntry = NormalizeEntryDirectory(entryDirectory);
        var candidate = CombineRemotePath(normalizedEntry, "programs");
        if (DirectoryExists(client, candidate))
        {
            return candidate;
        }

        var siblingCandidate = CombineRemotePath(
            GetParentRemoteDirectory(normalizedEntry),
            "programs");
        if (DirectoryExists(client, siblingCandidate))
        {
            return siblingCandidate;
        }

        // InvalidOperationException reaches the general catch in UploadProgramFiles and is
        // reported as "SFTP upload failed".
        throw new InvalidOperationException(
            $"Could not find a remote programs folder at '{candidate}' or '{siblingCandidate}'. " +
            "Check the robot SFTP login directory and program storage path.");
    }

    /// <summary>
    /// A leading "programs/" is stripped case-insensitively, so "programs/jobs" and "jobs" both
    /// resolve to the programs folder plus "/jobs". A bare "programs" has no slash and becomes a
    /// subfolder named programs.
    /// </summary>
    private static string ResolveUploadFolder(string programsFolder, string requestedRemoteFolder)
    {
        var normalizedRequest = RobotProgramFileUploadRequest.NormalizeRemoteFolder(requestedRemoteFolder);
        if (normalizedRequest == ".")
        {
            return programsFolder;
        }

        if (normalizedRequest.StartsWith("programs/", StringComparison.OrdinalIgnoreCase))
        {
            var programsRelativePath = normalizedRequest.Substring("programs/".Length);
            return CombineRemotePath(programsFolder, programsRelativePath);
        }

        return CombineRemotePath(programsFolder, normalizedRequest);
    }

    /// <summary>
    /// Only path-not-found maps to false; other SFTP errors propagate to the caller.
    /// </summary>
    private static bool DirectoryExists(SftpClient client, string remoteFolder)
    {
        try
        {
            return client.GetAttributes(remoteFolder).IsDirectory;
        }
        catch (SftpPathNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Walks the path from its start and creates each missing segment. For
    /// "/home/u/programs/jobs/a" with jobs missing, it creates jobs and then a, and returns true.
    /// </summary>
    private static bool EnsureDirectoryExists(SftpClient client, string remoteFolder)
    {
        var target = NormalizeEntryDirectory(remoteFolder);
        if (target == "/" || target == "." || client.Exists(target))
        {
            return false;
        }

        var createdAny = false;
        // Absolute targets build from "/", relative ones from the empty string.
        var current = target.StartsWith("/", StringComparison.Ordinal) ? "/" : string.Empty;
        foreach (var segment in target.Split(['/'], StringSplitOptions.RemoveEmptyEntries))
        {
            current = current == "/"
                ? "/" + segment
                : string.IsNullOrEmpty(current) ? segment : current + "/" + segment;
            if (!client.Exists(current))
            {
                client.CreateDirectory(current);
                createdAny = true;
            }
        }

        return createdAny;
    }

    private static string EnsureTrailingNewline(string script)
    {
        return script.EndsWith("\n", StringComparison.Ordinal) ? script : script + "\n";
    }

    /// <summary>
    /// Null or blank becomes ".". Backslashes become slashes, doubled slashes collapse and a
    /// trailing slash is dropped, but a lone "/" is kept. "\data\\x\" becomes "/data/x".
    /// </summary>
    private static string NormalizeEntryDirectory(string? entryDirectory)
    {
        var normalized = entryDirectory?.Trim();
        if (normalized is null || string.IsNullOrWhiteSpace(normalized))
        {
            return ".";
        }

        normalized = normalized.Replace('\\', '/');
        while (normalized.AsSpan().Contains("//".AsSpan(), StringComparison.Ordinal))
        {
            normalized = normalized.Replace("//", "/");
        }

        if (normalized.Length > 1)
        {
            normalized = normalized.TrimEnd('/');
        }

        return string.IsNullOrWhiteSpace(normalized) ? "." : normalized;
    }

    /// <summary>
    /// Slashes are trimmed from the child, so it is always joined beneath the folder. Folder "/"
    /// with child "programs" gives "/programs".
    /// </summary>
    private static string CombineRemotePath(string remoteFolder, string path)
    {
        var folder = NormalizeEntryDirectory(remoteFolder);
        var child = path.Trim().Replace('\\', '/').Trim('/');
        if (folder == ".")
        {
            return child;
        }

        if (folder == "/")
        {
            return "/" + child;
        }

        return folder + "/" + child;
    }

    /// <summary>
    /// "/a" yields "/", "a" yields ".", and both "/" and "." yield "/".
    /// </summary>
    private static string GetParentRemoteDirectory(string remoteFolder)
    {
        var normalized = NormalizeEntryDirectory(remoteFolder);
        if (normalized == "/" || normalized == ".")
        {
            return "/";
        }

        var separatorIndex = normalized.LastIndexOf('/');
        if (separatorIndex <= 0)
        {
            return normalized.StartsWith("/", StringComparison.Ordinal) ? "/" : ".";
        }

        return normalized.Substring(0, separatorIndex);
    }

    /// <summary>
    /// Compares UTF-16 code units, so surrogate pairs are also counted as non-ASCII.
    /// </summary>
    private static bool ContainsNonAscii(string value)
    {
        foreach (var character in value)
        {
            if (character > 127)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Carries the resolved absolute paths and the folder-creation flag back to UploadProgramFiles.
    /// </summary>
    private readonly struct UploadedProgramPaths
    {
        public UploadedProgramPaths(
            string urpRemotePath,
            string scriptRemotePath,
            string uploadFolder,
            bool createdUploadFolder)
        {
            UrpRemotePath = urpRemotePath;
            ScriptRemotePath = scriptRemotePath;
            UploadFolder = uploadFolder;
            CreatedUploadFolder = createdUploadFolder;
        }

        public string UrpRemotePath { get; }

        public string ScriptRemotePath { get; }

        public string UploadFolder { get; }

        public bool CreatedUploadFolder { get; }
    }
}
