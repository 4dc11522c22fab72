/*
 * Keeps one TCP connection to a controller's RTDE port and turns its data stream into RobotState
 * values. Connect negotiates the protocol version, reads the controller version, registers a fixed
 * output recipe and starts the stream, in that order, and records each stage in
 * LastConnectionDiagnostics. ReadState returns only the newest data package and reconnects when
 * too many bytes are waiting unread. Each message has a three-byte header, a big-endian 16-bit
 * length that counts the header plus a one-letter type, and all numbers in the payload are
 * big-endian.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace NorraZo.Execution.Remote.RTDE
{
    // Reads the robot state from a UR controller's RTDE interface (protocol version 2, falling back to 1).
    public sealed class RtdeRobotStateClient : IDisposable
    {
        public const int DefaultPort = 30004;

        private const int DefaultTimeoutMilliseconds = 1000;
        /// <summary>
        /// Together with the minimum below, this sets how far reading may fall behind before a
        /// reconnect discards the queue.
        /// </summary>
        private const double BacklogSecondsBeforeReconnect = 2.0;
        private const int MinimumBacklogPackagesBeforeReconnect = 100;

        /// <summary>
        /// The order here is the order of the values on the wire. ParseState reads them in exactly
        /// this order, and OutputTypes must match index by index, so all three must change
        /// together.
        /// </summary>
        private static readonly string[] OutputNames =
        {
            "timestamp", "actual_q", "actual_qd", "actual_TCP_pose", "actual_TCP_speed", "tcp_offset",
            "elbow_position", "elbow_velocity", "actual_digital_input_bits", "actual_digital_output_bits",
            "analog_io_types", "standard_analog_input0", "standard_analog_input1", "standard_analog_output0",
            "standard_analog_output1", "tool_analog_input_types", "tool_analog_input0", "tool_analog_input1",
            "tool_output_voltage", "tool_output_current", "safety_status", "robot_mode", "runtime_state"
        };

        /// <summary>
        /// Each type is checked against the controller's reply and summed through GetTypeSize into
        /// dataPackageLength.
        /// </summary>
        private static readonly string[] OutputTypes =
        {
            "DOUBLE", "VECTOR6D", "VECTOR6D", "VECTOR6D", "VECTOR6D", "VECTOR6D",
            "VECTOR3D", "VECTOR3D", "UINT64", "UINT64",
            "UINT32", "DOUBLE", "DOUBLE", "DOUBLE",
            "DOUBLE", "UINT32", "DOUBLE", "DOUBLE",
            "INT32", "DOUBLE", "INT32", "INT32", "UINT32"
        };

        /// <summary>
        /// Guards the swap of client and stream between Connect, CloseConnection and a Dispose
        /// running on another thread.
        /// </summary>
        private readonly object syncRoot = new();
        private readonly string host;
        private readonly double frequencyHz;
        private readonly int port;
        private readonly int timeoutMilliseconds;
        /// <summary>
        /// Counted in packages: at least 100, or two seconds of data at the requested frequency.
        /// </summary>
        private readonly int maximumBacklogPackages;
        private TcpClient? client;
        private NetworkStream? stream;
        /// <summary>
        /// Volatile, because Dispose can set it while a read runs on another thread.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// Stays 0 under version 1. Under version 2 it comes from the setup reply, and only data
        /// packages that carry it are accepted.
        /// </summary>
        private int recipeId;
        /// <summary>
        /// Full package size in bytes, header included.
        /// </summary>
        private int dataPackageLength;
        /// <summary>
        /// Keeps "?" until a version reply of at least 16 bytes arrives.
        /// </summary>
        private string controllerVersion = "?";
        /// <summary>
        /// Text of the latest 'M' message, kept so that diagnostics can show it.
        /// </summary>
        private string lastControllerMessage = string.Empty;
        private long packagesRead;
        private int backlogReconnects;

        /// <summary>
        /// Validates its arguments, then connects synchronously, so construction blocks on the
        /// network and throws if connecting or any setup step fails.
        /// </summary>
        public RtdeRobotStateClient(
            string host,
            double frequencyHz,
            int rtdeCommandPort = DefaultPort,
            int timeoutMilliseconds = DefaultTimeoutMilliseconds)
        {
            if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("Robot IP address is required.", nameof(host));
            if (frequencyHz <= 0 || double.IsNaN(frequencyHz) || double.IsInfinity(frequencyHz)) throw new ArgumentOutOfRangeException(nameof(frequencyHz), "RTDE frequency must be greater than zero.");
            if (rtdeCommandPort <= 0 || rtdeCommandPort > 65535) throw new ArgumentOutOfRangeException(nameof(rtdeCommandPort), "TCP port must be between 1 and 65535.");
            if (timeoutMilliseconds <= 0) throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds), "Timeout must be greater than zero.");

            // Surrounding whitespace is trimmed before the host is used for connecting and in
            // messages.
            this.host = host.Trim();
            this.frequencyHz = frequencyHz;
            this.port = rtdeCommandPort;
            this.timeoutMilliseconds = timeoutMilliseconds;
            // At 125 Hz the threshold is ceil(125 * 2) = 250 packages; at 10 Hz ceil(20) = 20 is
            // raised to the minimum of 100.
            this.maximumBacklogPackages = Math.Max(
                MinimumBacklogPackagesBeforeReconnect,
                (int)Math.Ceiling(frequencyHz * BacklogSecondsBeforeReconnect));

            Reconnect();
        }

        /// <summary>
        /// Null until a version is accepted; it is reset at the start of each connect.
        /// </summary>
        public int? NegotiatedProtocolVersion { get; private set; }

        /// <summary>
        /// Packages read and discarded after the first in the last ReadState call.
        /// </summary>
        public int LastPackagesDrained { get; private set; }

        public bool LastReadReconnectedAfterBacklog { get; private set; }

        public string LastConnectionDiagnostics { get; private set; } = string.Empty;

        // Returns the newest queued data package, dropping older ones; reconnects first when the backlog is too large.
        public RobotState ReadState()
        {
            ThrowIfDisposed();
            // Both per-read indicators are reset so that they describe only this call.
            LastPackagesDrained = 0;
            LastReadReconnectedAfterBacklog = false;

            try
            {
                var current = client;
                if (current == null)
                {
                    // A null client means an earlier reconnect failed and cleared it, so the next
                    // read tries to connect again.
                    Reconnect();
                }
                else if (current.Available > maximumBacklogPackages * dataPackageLength)
                {
                    // More bytes are waiting than the threshold allows, for example more than 250
                    // * 396 bytes at 125 Hz under version 2. Reconnecting closes the socket and
                    // drops the queued stale data.
                    Reconnect();
                    backlogReconnects++;
                    LastReadReconnectedAfterBacklog = true;
                }

                // Blocks until a data package arrives or the read timeout passes.
                var payload = ReadDataPayload();
                // Keeps reading while at least one more package's worth of bytes is buffered. With
                // three packages waiting, the first read takes one, two more are drained, and the
                // third is returned with LastPackagesDrained at 2.
                while (client!.Available >= dataPackageLength)
                {
                    payload = ReadDataPayload();
                    LastPackagesDrained++;
                }

                UpdateDiagnostics("reading");
                return ParseState(payload);
            }
            catch (Exception) when (disposed)
            {
                // Failures caused by Dispose closing the socket mid-read surface as
                // ObjectDisposedException; any other exception propagates unchanged.
                throw new ObjectDisposedException(nameof(RtdeRobotStateClient), "The RTDE connection was closed while reading.");
            }
        }

        public void Dispose()
        {
            // The flag is set before closing, so reads that fail because of the close are reported
            // as disposal.
            disposed = true;
            CloseConnection();
        }

        private void Reconnect()
        {
            // Closes any old connection first, and closes again when connecting fails, so a failed
            // attempt leaves client null and the next ReadState retries.
            CloseConnection();
            try
            {
                Connect();
            }
            catch
            {
                CloseConnection();
                throw;
            }
        }

        private void Connect()
        {
            // NoDelay sends the small command packages immediately instead of batching them.
            var newClient = new TcpClient { NoDelay = true };
            lock (syncRoot)
            {
                // Checked under the lock, so a Dispose that already closed the connection cannot
                // be followed by a new client being installed.
                if (disposed)
                {
                    newClient.Close();
                    throw new ObjectDisposedException(nameof(RtdeRobotStateClient));
                }

                client = newClient;
                stream = null;
            }

            UpdateDiagnostics("connecting");
            // BeginConnect together with WaitOne bounds the connect time by the timeout;
            // EndConnect then throws if the attempt failed.
            var connectResult = newClient.BeginConnect(host, port, null, null);
            if (!connectResult.AsyncWaitHandle.WaitOne(timeoutMilliseconds))
            {
                throw new TimeoutException($"Connection to {host}:{port} timed out after {timeoutMilliseconds} ms. Check the IP address, robot power state, and whether RTDE is reachable.");
            }

            newClient.EndConnect(connectResult);
            newClient.ReceiveTimeout = timeoutMilliseconds;
            newClient.SendTimeout = timeoutMilliseconds;
            stream = newClient.GetStream();
            stream.ReadTimeout = timeoutMilliseconds;
            stream.WriteTimeout = timeoutMilliseconds;

            // The version is reset so that a reconnect renegotiates from scratch.
            NegotiatedProtocolVersion = null;
            UpdateDiagnostics("negotiating protocol version");
            // Version 2 is tried first, and version 1 only if the controller refuses 2.
            if (RequestProtocolVersion(2))
            {
                NegotiatedProtocolVersion = 2;
            }
            else if (RequestProtocolVersion(1))
            {
                NegotiatedProtocolVersion = 1;
            }
            else
            {
                throw new InvalidDataException("The controller accepted neither RTDE protocol version 2 nor 1.");
            }

            UpdateDiagnostics("reading controller version");
            var version = SendAndReceive('v', Array.Empty<byte>());
            // Four 32-bit numbers are joined with dots. A shorter reply leaves the previous text
            // in place.
            if (version.Length >= 16)
            {
                int offset = 0;
                var numbers = new uint[4];
                for (int index = 0; index < numbers.Length; index++)
                {
                    numbers[index] = ReadUInt32(version, ref offset);
                }

                controllerVersion = string.Join(".", numbers);
            }

            UpdateDiagnostics("setting up outputs");
            SetupOutputs();

            UpdateDiagnostics("starting data stream");
            // A first reply byte of 1 means the stream was started.
            var start = SendAndReceive('S', Array.Empty<byte>());
            if (start.Length < 1 || start[0] != 1)
            {
                throw new InvalidDataException("The controller refused to start the RTDE data stream.");
            }

            UpdateDiagnostics("connected");
        }

        private bool RequestProtocolVersion(int version)
        {
            // The version goes out as two big-endian bytes, so version 2 is sent as {0, 2}, and a
            // reply byte of 1 means it was accepted.
            var reply = SendAndReceive('V', new[] { (byte)(version >> 8), (byte)version });
            return reply.Length >= 1 && reply[0] == 1;
        }

        private void SetupOutputs()
        {
            var names = Encoding.ASCII.GetBytes(string.Join(",", OutputNames));
            byte[] request;
            // Under version 2 the request begins with the frequency as an 8-byte double; version 1
            // sends only the comma-separated names.
            if (NegotiatedProtocolVersion >= 2)
            {
                request = new byte[8 + names.Length];
                var frequencyBits = (ulong)BitConverter.DoubleToInt64Bits(frequencyHz);
                for (int index = 0; index < 8; index++)
                {
                    // Writes the double's bits most significant byte first: index 0 gets bits >>
                    // 56 and index 7 the lowest byte.
                    request[index] = (byte)(frequencyBits >> (8 * (7 - index)));
                }

                Buffer.BlockCopy(names, 0, request, 8, names.Length);
            }
            else
            {
                request = names;
            }

            var reply = SendAndReceive('O', request);
            // A version 2 reply starts with the recipe id byte; the comma-separated type names
            // follow.
            int typesOffset = NegotiatedProtocolVersion >= 2 ? 1 : 0;
            recipeId = NegotiatedProtocolVersion >= 2 && reply.Length >= 1 ? reply[0] : 0;
            var types = Encoding.ASCII.GetString(reply, typesOffset, Math.Max(0, reply.Length - typesOffset)).Split(',');

            // A name counts as missing when the reply has no type at its index or the type is
            // NOT_FOUND.
            var missing = OutputNames.Where((name, index) => index >= types.Length || types[index] == "NOT_FOUND").ToArray();
            if (missing.Length > 0)
            {
                throw new InvalidDataException("The controller does not provide the RTDE outputs: " + string.Join(", ", missing) + ".");
            }

            // Extra types beyond the expected count are ignored; any mismatch within the count
            // fails.
            if (!types.Take(OutputTypes.Length).SequenceEqual(OutputTypes))
            {
                throw new InvalidDataException("The controller answered unexpected RTDE output types: " + string.Join(",", types) + ".");
            }

            // A recipe id of 0 under version 2 is treated as a refusal.
            if (NegotiatedProtocolVersion >= 2 && recipeId == 0)
            {
                throw new InvalidDataException($"The controller refused the RTDE output recipe at {frequencyHz:0.##} Hz.");
            }

            // The outputs take 392 bytes, so a package is 3 + 1 + 392 = 396 bytes under version 2
            // and 395 under version 1.
            dataPackageLength = 3 + (NegotiatedProtocolVersion >= 2 ? 1 : 0) + OutputTypes.Sum(GetTypeSize);
        }

        private byte[] SendAndReceive(char type, byte[] payload)
        {
            // The length counts the header, so a 'V' request with a two-byte payload is five bytes
            // long, with length bytes 0 and 5.
            var package = new byte[3 + payload.Length];
            package[0] = (byte)(package.Length >> 8);
            package[1] = (byte)package.Length;
            package[2] = (byte)type;
            Buffer.BlockCopy(payload, 0, package, 3, payload.Length);
            stream!.Write(package, 0, package.Length);

            // Discards replies of other types, including stale data packages, until the matching
            // type arrives; the read timeout ends the wait when none comes.
            while (true)
            {
                var reply = ReadPackage(out var replyType);
                if (replyType == type)
                {
                    return reply;
                }
            }
        }

        private byte[] ReadDataPayload()
        {
            while (true)
            {
                var payload = ReadPackage(out var type);
                // Only 'U' packages carry data; any other type is skipped.
                if (type != 'U')
                {
                    continue;
                }

                // Under version 2, packages for another recipe id are skipped.
                if (NegotiatedProtocolVersion >= 2 && (payload.Length < 1 || payload[0] != recipeId))
                {
                    continue;
                }

                // A 'U' package of the wrong size means the recipe and the stream disagree, and
                // reading cannot continue.
                if (payload.Length + 3 != dataPackageLength)
                {
                    throw new InvalidDataException($"RTDE data package has {payload.Length + 3} bytes; the recipe needs {dataPackageLength}.");
                }

                packagesRead++;
                return payload;
            }
        }

        private byte[] ReadPackage(out char type)
        {
            var header = ReadExactly(3);
            // The two big-endian length bytes include the three header bytes, so any size below 3
            // is invalid.
            int size = (header[0] << 8) | header[1];
            if (size < 3)
            {
                throw new InvalidDataException($"RTDE package size {size} is smaller than its header.");
            }

            type = (char)header[2];
            var payload = ReadExactly(size - 3);
            // 'M' text is recorded even when the caller then skips the package.
            if (type == 'M')
            {
                lastControllerMessage = ReadTextMessage(payload);
            }

            return payload;
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            try
            {
                while (read < count)
                {
                    // Read may return fewer bytes than requested, so the loop continues until the
                    // count is filled.
                    int n = stream!.Read(buffer, read, count - read);
                    // Zero bytes read means the peer closed the connection.
                    if (n <= 0)
                    {
                        throw new IOException("RTDE connection was closed by the robot.");
                    }

                    read += n;
                }
            }
            catch (IOException ex) when (!disposed && ex.InnerException is SocketException socketException &&
                (socketException.SocketErrorCode == SocketError.TimedOut || socketException.SocketErrorCode == SocketError.WouldBlock))
            {
                // Socket timeouts become a TimeoutException with advice, unless the client is
                // being disposed. The IOException thrown above has no socket cause, so it passes
                // through unchanged.
                throw new TimeoutException($"No RTDE answer from {host}:{port} within {timeoutMilliseconds} ms. Check the robot mode and whether RTDE is reachable.", ex);
            }

            return buffer;
        }

        private string ReadTextMessage(byte[] payload)
        {
            if (NegotiatedProtocolVersion >= 2 && payload.Length >= 1)
            {
                // Under version 2 the first byte is taken as the text length, capped to the bytes
                // that follow it.
                return Encoding.ASCII.GetString(payload, 1, Math.Min(payload[0], payload.Length - 1));
            }

            // Otherwise the first byte is skipped and the rest is read; an empty payload gives an
            // empty string.
            return Encoding.ASCII.GetString(payload, Math.Min(1, payload.Length), Math.Max(0, payload.Length - 1));
        }

        private RobotState ParseState(byte[] payload)
        {
            // Under version 2 the recipe id byte is skipped.
            int offset = NegotiatedProtocolVersion >= 2 ? 1 : 0;
            double timestamp = ReadDouble(payload, ref offset);
            var actualJoints = ReadVector(payload, ref offset, 6);
            var actualJointSpeeds = ReadVector(payload, ref offset, 6);
            var actualTcpPose = ReadVector(payload, ref offset, 6);
            var actualTcpSpeed = ReadVector(payload, ref offset, 6);
            var tcpOffset = ReadVector(payload, ref offset, 6);
            var elbowPosition = ReadVector(payload, ref offset, 3);
            var elbowVelocity = ReadVector(payload, ref offset, 3);
            // The I/O fields follow the wire order of OutputNames. INT32 values are read as
            // unsigned and cast, which in the default unchecked context keeps their signed value.
            var ioState = new RobotIoState(
                digitalInputBits: ReadUInt64(payload, ref offset),
                digitalOutputBits: ReadUInt64(payload, ref offset),
                analogIoTypes: ReadUInt32(payload, ref offset),
                standardAnalogInput0: ReadDouble(payload, ref offset),
                standardAnalogInput1: ReadDouble(payload, ref offset),
                standardAnalogOutput0: ReadDouble(payload, ref offset),
                standardAnalogOutput1: ReadDouble(payload, ref offset),
                toolAnalogInputTypes: ReadUInt32(payload, ref offset),
                toolAnalogInput0: ReadDouble(payload, ref offset),
                toolAnalogInput1: ReadDouble(payload, ref offset),
                toolOutputVoltage: (int)ReadUInt32(payload, ref offset),
                toolOutputCurrent: ReadDouble(payload, ref offset));
            int safetyStatus = (int)ReadUInt32(payload, ref offset);
            int robotMode = (int)ReadUInt32(payload, ref offset);
            int runtimeState = (int)ReadUInt32(payload, ref offset);

            // Besides the controller's own timestamp, the local UTC time of parsing is attached.
            return new RobotState(
                timestamp,
                actualJoints,
                actualJointSpeeds,
                actualTcpPose,
                actualTcpSpeed,
                tcpOffset,
                elbowPosition,
                elbowVelocity,
                ioState,
                safetyStatus,
                robotMode,
                runtimeState,
                DateTime.UtcNow);
        }

        private void UpdateDiagnostics(string stage)
        {
            var version = NegotiatedProtocolVersion.HasValue ? "v" + NegotiatedProtocolVersion.Value : "v?";
            // Built from the current counters and stage, so after a read it reports that read's
            // drain count.
            var diagnostics = $"RTDE {version} {host}:{port} {stage}; controller {controllerVersion}; " +
                $"{OutputNames.Length} outputs at {frequencyHz:0.##} Hz, recipe {recipeId}; " +
                $"{packagesRead} package(s) read, {LastPackagesDrained} drained last read, {backlogReconnects} backlog reconnect(s)";
            LastConnectionDiagnostics = string.IsNullOrEmpty(lastControllerMessage)
                ? diagnostics
                : diagnostics + "; controller message: " + lastControllerMessage;
        }

        private void CloseConnection()
        {
            TcpClient? oldClient;
            // The fields are cleared under the lock and the socket is shut down outside it, so a
            // concurrent Connect sees a consistent state.
            lock (syncRoot)
            {
                oldClient = client;
                client = null;
                stream = null;
            }

            if (oldClient == null)
            {
                return;
            }

            try
            {
                // Shutdown is attempted only while connected and any error is ignored; Close
                // always runs afterwards.
                if (oldClient.Connected)
                {
                    oldClient.Client.Shutdown(SocketShutdown.Both);
                }
            }
            catch (Exception)
            {
                // Closing is best-effort.
            }

            oldClient.Close();
        }

        private void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException(nameof(RtdeRobotStateClient));
        }

        /// <summary>
        /// Byte sizes for the types listed in OutputTypes; a type not handled here throws.
        /// </summary>
        private static int GetTypeSize(string type)
        {
            switch (type)
            {
                case "VECTOR6D": return 48;
                case "VECTOR3D": return 24;
                case "DOUBLE":
                case "UINT64": return 8;
                case "UINT32":
                case "INT32": return 4;
                default: throw new InvalidDataException("Unknown RTDE type " + type + ".");
            }
        }

        private static double[] ReadVector(byte[] buffer, ref int offset, int count)
        {
            var values = new double[count];
            for (int index = 0; index < count; index++)
            {
                values[index] = ReadDouble(buffer, ref offset);
            }

            return values;
        }

        private static double ReadDouble(byte[] buffer, ref int offset)
        {
            // Reinterprets the eight big-endian bytes as an IEEE double.
            return BitConverter.Int64BitsToDouble((long)ReadUInt64(buffer, ref offset));
        }

        private static ulong ReadUInt64(byte[] buffer, ref int offset)
        {
            ulong value = 0;
            for (int index = 0; index < 8; index++)
            {
                // Each byte shifts the value up by eight bits, most significant byte first: bytes
                // 00 00 00 00 00 00 01 02 give 258.
                value = (value << 8) | buffer[offset++];
            }

            return value;
        }

        private static uint ReadUInt32(byte[] buffer, ref int offset)
        {
            uint value = 0;
            for (int index = 0; index < 4; index++)
            {
                // Same most-significant-first order over four bytes: 00 00 01 02 gives 258.
                value = (value << 8) | buffer[offset++];
            }

            return value;
        }
    }
}
