/*
 * Starts a private sshd for SFTP upload tests and removes it again on Dispose. The constructor
 * picks a port, writes a host key and config into a temporary folder, sets the root password and
 * starts sshd. It then waits until the port accepts connections.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace NorraZo.Tests;

/// <summary>
/// Debian's sshd on 127.0.0.1 at a free port, serving SFTP from a temporary login folder with a programs folder.
/// SftpRobotFileClient always logs in as root, so root's password is set to <see cref="Password"/>.
/// </summary>
internal sealed class SshServer : IDisposable
{
    public const string Password = "nz-test-pw";

    private readonly string folder = Path.Combine(Path.GetTempPath(), "norrazo-sshd-" + Guid.NewGuid().ToString("N"));

    public SshServer()
    {
        // Port 0 lets the system choose a free port. The listener is stopped at once so sshd can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        Directory.CreateDirectory(ProgramsFolder);
        // sshd will not start without its privilege-separation directory.
        Directory.CreateDirectory("/run/sshd");
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {folder}/host_key");
        // SFTP sessions start in the folder's home directory, which holds the programs folder.
        File.WriteAllText(Path.Combine(folder, "sshd_config"),
            $"ListenAddress 127.0.0.1\nPort {Port}\nHostKey {folder}/host_key\nPidFile {folder}/sshd.pid\n" +
            $"PermitRootLogin yes\nPasswordAuthentication yes\nKbdInteractiveAuthentication no\nUsePAM no\n" +
            $"Subsystem sftp internal-sftp -d {folder}/home\n");
        Run("sh", $"-c \"echo 'root:{Password}' | chpasswd\"");
        Run("/usr/sbin/sshd", $"-f {folder}/sshd_config -E {folder}/sshd.log");

        // Retries every 100 ms. Once 10 s have passed the filter no longer matches, so the
        // SocketException propagates out of the constructor.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", Port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
        }
    }

    public int Port { get; }

    public string ProgramsFolder => Path.Combine(folder, "home", "programs");

    /// <summary>
    /// Stops sshd through the PID it wrote, then deletes the whole temporary folder.
    /// </summary>
    public void Dispose()
    {
        var pidFile = Path.Combine(folder, "sshd.pid");
        if (File.Exists(pidFile))
            Run("kill", File.ReadAllText(pidFile).Trim());
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Runs a command to completion and throws with its error output if it exits with a non-zero
    /// code.
    /// </summary>
    private static void Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true });
        process!.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{file} {arguments} failed: {process.StandardError.ReadToEnd()}");
    }
}
