/*
 * Sends a URScript program as one ASCII text message to a host and port and reports the outcome as
 * a SecondaryTcpUploadResult instead of throwing. SendProgram rejects empty or non-ASCII scripts
 * before connecting. Send then connects with a bounded wait, writes the script once and closes
 * without reading a reply.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace NorraZo.Execution.Remote.SecondaryTcp
{
    /// <summary>
    /// Sends generated URScript to a UR controller's secondary TCP interface.
    /// </summary>
    public sealed class SecondaryTcpRobotClient : ISecondaryTcpRobotClient
    {
        public const int DefaultPort = 30002;

        private const int DefaultTimeoutMilliseconds = 3000;

        private readonly string ipAddress;
        private readonly int port;
        private readonly int timeoutMilliseconds;

        public SecondaryTcpRobotClient(string ipAddress, int port = DefaultPort, int timeoutMilliseconds = DefaultTimeoutMilliseconds)
        {
            if (string.IsNullOrWhiteSpace(ipAddress)) throw new ArgumentException("Robot IP address is required.", nameof(ipAddress));
            if (port <= 0 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port), "TCP port must be between 1 and 65535.");
            if (timeoutMilliseconds <= 0) throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds), "Timeout must be greater than zero.");

            this.ipAddress = ipAddress.Trim();
            this.port = port;
            this.timeoutMilliseconds = timeoutMilliseconds;
        }

        /// <summary>
        /// Every exception from Send becomes a failure result, so callers only need to check
        /// Succeeded.
        /// </summary>
        public SecondaryTcpUploadResult SendProgram(string script)
        {
            if (string.IsNullOrWhiteSpace(script))
            {
                return SecondaryTcpUploadResult.Failure("Generated URScript is empty.");
            }

            // Needed because Encoding.ASCII in Send would silently replace each non-ASCII
            // character with '?' instead of failing.
            if (ContainsNonAscii(script))
            {
                return SecondaryTcpUploadResult.Failure("Generated URScript contains non-ASCII characters. Rename the program or remove non-ASCII script text before uploading.");
            }

            try
            {
                Send(script);
                return SecondaryTcpUploadResult.Success($"Uploaded URScript to {ipAddress}:{port}.");
            }
            catch (TimeoutException ex)
            {
                return SecondaryTcpUploadResult.Failure(ex.Message);
            }
            catch (SocketException ex)
            {
                return SecondaryTcpUploadResult.Failure($"Could not connect to {ipAddress}:{port}. Check the robot IP address, network connection, and whether the secondary interface is reachable. Socket error: {ex.Message}");
            }
            catch (Exception ex)
            {
                return SecondaryTcpUploadResult.Failure("Upload failed: " + ex.Message);
            }
        }

        private void Send(string script)
        {
            using var client = new TcpClient();
            // The asynchronous connect is waited on for at most timeoutMilliseconds; on timeout
            // the client is closed and a TimeoutException carries the message to SendProgram.
            var connectResult = client.BeginConnect(ipAddress, port, null, null);

            if (!connectResult.AsyncWaitHandle.WaitOne(timeoutMilliseconds))
            {
                client.Close();
                throw new TimeoutException($"Connection to {ipAddress}:{port} timed out after {timeoutMilliseconds} ms. Check the IP address, robot power state, and network route.");
            }

            // EndConnect rethrows a failed connect, such as a refused connection, as a
            // SocketException, which SendProgram reports with the socket error text.
            client.EndConnect(connectResult);
            client.SendTimeout = timeoutMilliseconds;
            client.ReceiveTimeout = timeoutMilliseconds;

            using var stream = client.GetStream();
            stream.WriteTimeout = timeoutMilliseconds;

            // A newline is appended only when missing, so a script already ending in "\n" is sent
            // unchanged.
            var normalized = script.EndsWith("\n", StringComparison.Ordinal)
                ? script
                : script + "\n";

            var bytes = Encoding.ASCII.GetBytes(normalized);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private static bool ContainsNonAscii(string value)
        {
            foreach (var ch in value)
            {
                // Any UTF-16 code unit above 127 counts, including each half of a surrogate pair.
                if (ch > 127)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
