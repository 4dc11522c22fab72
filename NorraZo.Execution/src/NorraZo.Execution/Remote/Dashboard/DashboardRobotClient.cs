/*
 * Talks to a robot's Dashboard Server over one lazily opened TCP connection. Each command is an
 * ASCII line, and the reply is a single line read byte by byte. Every public operation first calls
 * EnsureConnected, which reconnects if the socket is gone and discards the server's greeting line.
 * Responses are then checked either as booleans or against an expected prefix, and unexpected text
 * becomes InvalidDataException. Dispose sends quit, then closes the socket and clears its state.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace NorraZo.Execution.Remote.Dashboard
{
    /// <summary>
    /// Minimal Dashboard Server client for universal UR programs.
    /// The client intentionally uses line-delimited commands and collects the response until LF.
    /// </summary>
    public sealed class DashboardRobotClient : IDisposable
    {
        public const int DefaultPort = 29999;
        /// <summary>
        /// The same value bounds the connect wait and each socket read and write.
        /// </summary>
        private const int DefaultTimeoutMilliseconds = 1000;

        private readonly string ipAddress;
        private readonly int port;
        private readonly int timeoutMilliseconds;
        /// <summary>
        /// Null until the first command and reset to null by Dispose. The client can therefore be
        /// disposed and then used again, and it will reconnect.
        /// </summary>
        private TcpClient client;
        private NetworkStream stream;

        public DashboardRobotClient(string ipAddress, int port = DefaultPort, int timeoutMilliseconds = DefaultTimeoutMilliseconds)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
                throw new ArgumentException("Robot IP address is required.", nameof(ipAddress));

            if (port <= 0 || port > 65535)
                throw new ArgumentOutOfRangeException(nameof(port), "TCP port must be between 1 and 65535.");

            if (timeoutMilliseconds <= 0)
                throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds), "Timeout must be greater than zero.");

            // The address is trimmed once here so every later connect and error message uses the
            // cleaned value.
            this.ipAddress = ipAddress.Trim();
            this.port = port;
            this.timeoutMilliseconds = timeoutMilliseconds;
        }

        /// <summary>
        /// Reads the robot model and PolyScope version through Dashboard Server, then derives the robot series.
        /// The client remains connected for subsequent authentication-free control commands.
        /// </summary>
        public DashboardRobotIdentification GetRobotIdentification()
        {
            EnsureConnected();

            // The two queries are sent in sequence on one connection, and each must return a
            // non-blank line before the next is sent.
            var robotModel = SendCommand("get robot model");
            if (string.IsNullOrWhiteSpace(robotModel))
                throw new InvalidDataException("Dashboard Server returned an empty robot model response.");

            var polyscopeVersion = SendCommand("PolyscopeVersion");
            if (string.IsNullOrWhiteSpace(polyscopeVersion))
                throw new InvalidDataException("Dashboard Server returned an empty PolyScope version response.");

            // The series is derived from the untrimmed response. ParseMajorVersion scans for
            // digits, so surrounding whitespace does not affect it.
            return new DashboardRobotIdentification(
                robotModel.Trim(),
                polyscopeVersion.Trim(),
                GetRobotSeries(polyscopeVersion));
        }

        /// <summary>
        /// This runs the full identification, so it costs two round trips and throws if the version
        /// cannot be classified.
        /// </summary>
        public string GetRobotModel()
        {
            return GetRobotIdentification().RobotModel;
        }

        public bool IsInRemoteControl()
        {
            EnsureConnected();
            return ReadBooleanResponse("is in remote control", "remote-control state");
        }

        public bool IsProgramRunning()
        {
            EnsureConnected();
            // Some responses are plain true/false and others are labelled. The label prefix lets
            // both "true" and "Program running: true" parse.
            return ReadBooleanResponse(
                "running",
                "program-running state",
                "Program running:");
        }

        public void PauseProgram()
        {
            EnsureConnected();
            RequireResponsePrefix("pause", "Pausing program", "pause program");
        }

        public void StopProgram()
        {
            EnsureConnected();
            RequireResponsePrefix("stop", "Stopped", "stop program");
        }

        public void LoadProgram(string remoteProgramPath)
        {
            // The path is validated before connecting, so a bad path throws without opening a
            // socket.
            var normalizedPath = NormalizeRemoteProgramPath(remoteProgramPath);
            EnsureConnected();
            RequireResponsePrefix(
                "load " + normalizedPath,
                "Loading program:",
                "load program");
        }

        public void PlayProgram()
        {
            EnsureConnected();
            RequireResponsePrefix("play", "Starting program", "play program");
        }

        public void ShowPopup(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                throw new ArgumentException("Popup message is required.", nameof(message));

            // Commands are newline-delimited, so an embedded line break would split the message
            // into extra commands.
            if (message.IndexOf('\r') >= 0 || message.IndexOf('\n') >= 0)
                throw new ArgumentException("Popup message cannot contain line breaks.", nameof(message));

            EnsureConnected();

            var response = SendCommand("popup " + message.Trim());
            // Only a reply starting with "showing popup" (case-insensitive) counts as success.
            if (!response.StartsWith("showing popup", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Dashboard Server could not show the popup: " + response);
        }

        public void Dispose()
        {
            // A quit is sent only when a stream exists, and any failure is swallowed so Dispose
            // never throws from the write.
            if (stream != null)
            {
                try { WriteCommand("quit"); }
                catch { /* Closing is best-effort. */ }
            }

            stream?.Dispose();
            client?.Close();
            // Fields are cleared so repeated Dispose calls are harmless and the next
            // EnsureConnected opens a new connection.
            stream = null;
            client = null;
        }

        private void EnsureConnected()
        {
            // Connected reflects the last socket operation, so a connection dropped by the peer
            // may only be detected when a later read fails.
            if (client?.Connected == true && stream != null)
                return;

            // Any half-open state is torn down first. If a stream still exists, this also attempts
            // a quit on the old connection.
            Dispose();
            client = new TcpClient();

            var connectResult = client.BeginConnect(ipAddress, port, null, null);
            // BeginConnect with a timed wait bounds the connect time, which a plain blocking
            // Connect would not.
            if (!connectResult.AsyncWaitHandle.WaitOne(timeoutMilliseconds))
            {
                client.Close();
                client = null;
                throw new TimeoutException($"Connection to {ipAddress}:{port} timed out after {timeoutMilliseconds} ms. Check the IP address, robot power state, and whether Dashboard Server is reachable.");
            }

            // EndConnect rethrows connection failures such as a refused port as SocketException.
            client.EndConnect(connectResult);
            client.ReceiveTimeout = timeoutMilliseconds;
            client.SendTimeout = timeoutMilliseconds;
            stream = client.GetStream();
            stream.ReadTimeout = timeoutMilliseconds;
            stream.WriteTimeout = timeoutMilliseconds;

            // Dashboard Server sends a greeting line on connect. Reading and discarding it keeps
            // later command replies aligned with their commands.
            ReadLine();
        }

        private void WriteCommand(string command)
        {
            if (stream == null)
                throw new InvalidOperationException("Dashboard Server stream is not connected.");

            // Encoding.ASCII replaces any non-ASCII character with '?', so such characters in a
            // popup message or path are not sent as written.
            var bytes = Encoding.ASCII.GetBytes(command + "\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private string SendCommand(string command)
        {
            WriteCommand(command);
            return ReadLine();
        }

        private bool ReadBooleanResponse(string command, string operation, string labelledResponsePrefix = null)
        {
            var response = SendCommand(command);
            // bool.TryParse accepts "True" or "false" in any case, with surrounding whitespace, so
            // unlabelled replies need no trimming.
            if (bool.TryParse(response, out var parsed))
                return parsed;

            // Example: "Program running: false" with the label "Program running:" leaves " false".
            // Trimmed, that parses to false.
            if (labelledResponsePrefix != null &&
                response.StartsWith(labelledResponsePrefix, StringComparison.OrdinalIgnoreCase) &&
                bool.TryParse(response.Substring(labelledResponsePrefix.Length).Trim(), out parsed))
            {
                return parsed;
            }

            throw new InvalidDataException("Dashboard Server returned an invalid " + operation + " response: " + response);
        }

        private void RequireResponsePrefix(string command, string expectedPrefix, string operation)
        {
            var response = SendCommand(command);
            // The match is case-insensitive. Anything after the expected prefix, such as a program
            // name, is ignored.
            if (response.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase))
                return;

            throw new InvalidDataException("Dashboard Server could not " + operation + ": " + response);
        }

        private static string NormalizeRemoteProgramPath(string remoteProgramPath)
        {
            if (string.IsNullOrWhiteSpace(remoteProgramPath))
                throw new ArgumentException("Remote program path is required.", nameof(remoteProgramPath));

            if (remoteProgramPath.IndexOf('\r') >= 0 || remoteProgramPath.IndexOf('\n') >= 0)
                throw new ArgumentException("Remote program path cannot contain line breaks.", nameof(remoteProgramPath));

            // Only trimmed, single-line paths reach the load command.
            return remoteProgramPath.Trim();
        }

        private string ReadLine()
        {
            if (stream == null)
                throw new InvalidOperationException("Dashboard Server stream is not connected.");

            var bytes = new StringBuilder();
            while (true)
            {
                // The stream is read one byte at a time up to LF. When ReadTimeout elapses the
                // read throws IOException instead of waiting forever.
                int value = stream.ReadByte();
                // A return of -1 means the peer closed the connection in the middle of a reply.
                if (value < 0)
                    throw new IOException("Dashboard Server connection was closed by the robot.");

                // LF ends the reply, and a trailing CR is removed so both LF and CRLF replies
                // compare equally.
                if (value == '\n')
                    return bytes.ToString().TrimEnd('\r');

                // Each byte is widened directly to a char, which matches ASCII replies.
                bytes.Append((char)value);
            }
        }

        private static DashboardRobotSeries GetRobotSeries(string polyscopeVersion)
        {
            var majorVersion = ParseMajorVersion(polyscopeVersion);
            // Example: a major version of 5 or higher maps to ESeries, and 1 to 3 maps to
            // CBSeries. Major 4, 0 or an unparsable value throws.
            if (majorVersion >= 5)
                return DashboardRobotSeries.ESeries;

            if (majorVersion >= 1 && majorVersion <= 3)
                return DashboardRobotSeries.CBSeries;

            throw new InvalidDataException($"Unable to determine robot series from Dashboard Server PolyScope version response '{polyscopeVersion}'.");
        }

        private static int ParseMajorVersion(string polyscopeVersion)
        {
            // This finds the first run of digits that is immediately followed by '.'. For the
            // input "UR10 3.15", "10" is followed by a space and rejected, then "0" is rejected,
            // and "3" before '.' yields 3.
            for (int index = 0; index < polyscopeVersion.Length; index++)
            {
                if (!char.IsDigit(polyscopeVersion[index]))
                    continue;

                int end = index + 1;
                while (end < polyscopeVersion.Length && char.IsDigit(polyscopeVersion[end]))
                    end++;

                if (end < polyscopeVersion.Length &&
                    polyscopeVersion[end] == '.' &&
                    int.TryParse(polyscopeVersion.Substring(index, end - index), out var majorVersion))
                {
                    return majorVersion;
                }
            }

            throw new InvalidDataException($"Unable to parse Dashboard Server PolyScope version response '{polyscopeVersion}'.");
        }
    }
}
