// A stand-in for a Universal Robots controller (not the real device): its RTDE port (30004).
// Packages are uint16 size (header included), uint8 type, payload; every number is big-endian.
// It answers V, v, O, S and P and, once started, streams 'U' data packages at the recipe's frequency.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NorraZo.Stubs
{
    public sealed partial class UrControllerStandIn
    {
        /// <summary>
        /// Only these output names get a type here; any other name, including ones a real
        /// controller supports such as target_q, comes back as NOT_FOUND and makes the recipe
        /// invalid.
        /// </summary>
        private static readonly Dictionary<string, string> RtdeOutputTypes = new(StringComparer.Ordinal)
        {
            ["timestamp"] = "DOUBLE",
            ["actual_q"] = "VECTOR6D",
            ["actual_qd"] = "VECTOR6D",
            ["actual_TCP_pose"] = "VECTOR6D",
            ["actual_TCP_speed"] = "VECTOR6D",
            ["tcp_offset"] = "VECTOR6D",
            ["elbow_position"] = "VECTOR3D",
            ["elbow_velocity"] = "VECTOR3D",
            ["actual_digital_input_bits"] = "UINT64",
            ["actual_digital_output_bits"] = "UINT64",
            ["analog_io_types"] = "UINT32",
            ["standard_analog_input0"] = "DOUBLE",
            ["standard_analog_input1"] = "DOUBLE",
            ["standard_analog_output0"] = "DOUBLE",
            ["standard_analog_output1"] = "DOUBLE",
            ["tool_analog_input_types"] = "UINT32",
            ["tool_analog_input0"] = "DOUBLE",
            ["tool_analog_input1"] = "DOUBLE",
            ["tool_output_voltage"] = "INT32",
            ["tool_output_current"] = "DOUBLE",
            ["safety_status"] = "INT32",
            ["robot_mode"] = "INT32",
            ["runtime_state"] = "UINT32",
        };

        private sealed class RtdeConnection
        {
            private readonly UrControllerStandIn owner;
            private readonly NetworkStream stream;
            private readonly object writeLock = new();
            private readonly object gate = new();
            private int protocolVersion = 1;
            private string[] outputs = Array.Empty<string>();
            private bool recipeValid;
            private double frequencyHz = 125d;
            private bool streaming;
            private Thread? streamer;

            public RtdeConnection(UrControllerStandIn owner, NetworkStream stream)
            {
                this.owner = owner;
                this.stream = stream;
            }

            public void Run()
            {
                try
                {
                    while (true)
                    {
                        var header = ReadExactly(3, allowEnd: true);
                        if (header == null)
                            return;

                        var size = (header[0] << 8) | header[1];
                        if (size < 3)
                            throw new InvalidDataException("RTDE package size below the header size.");

                        Handle((char)header[2], ReadExactly(size - 3, allowEnd: false)!);
                    }
                }
                finally
                {
                    StopStreaming();
                }
            }

            private void Handle(char type, byte[] payload)
            {
                switch (type)
                {
                    case 'V':
                        var requested = payload.Length >= 2 ? (payload[0] << 8) | payload[1] : 0;
                        var accepted = requested == 1 || requested == 2;
                        if (accepted)
                            protocolVersion = requested;
                        Send('V', new[] { (byte)(accepted ? 1 : 0) });
                        break;
                    case 'v':
                        var version = new MemoryStream();
                        foreach (var number in ControllerVersion(owner.Settings.PolyscopeVersion))
                            WriteNumber(version, number, 4);
                        Send('v', version.ToArray());
                        break;
                    case 'O':
                        SetupOutputs(payload);
                        break;
                    case 'S':
                        Send('S', new[] { (byte)(recipeValid ? 1 : 0) });
                        if (recipeValid)
                            StartStreaming();
                        break;
                    case 'P':
                        StopStreaming();
                        Send('P', new byte[] { 1 });
                        break;
                    // Packages a real controller acts on, such as input recipe setup 'I' and
                    // client data 'U', are only logged here and get no reply.
                    default:
                        owner.Log?.WriteLine("rtde: ignored package type '" + type + "'");
                        break;
                }
            }

            private void SetupOutputs(byte[] payload)
            {
                var offset = 0;
                frequencyHz = 125d;
                if (protocolVersion >= 2)
                {
                    frequencyHz = BitConverter.Int64BitsToDouble((long)ReadNumber(payload, 0, 8));
                    offset = 8;
                }

                outputs = Encoding.ASCII.GetString(payload, offset, payload.Length - offset)
                    .Split(',')
                    .Select(name => name.Trim())
                    .ToArray();
                var types = outputs
                    .Select(name => RtdeOutputTypes.TryGetValue(name, out var outputType) ? outputType : "NOT_FOUND")
                    .ToArray();
                // Up to 500 Hz is accepted whatever PolyscopeVersion says, while a real CB-Series
                // controller allows at most 125 Hz.
                recipeValid = !types.Contains("NOT_FOUND") && frequencyHz > 0d && frequencyHz <= 500d;
                owner.Log?.WriteLine("rtde: outputs at " + frequencyHz + " Hz: " + string.Join(",", outputs));

                var reply = new MemoryStream();
                if (protocolVersion >= 2)
                    reply.WriteByte((byte)(recipeValid ? 1 : 0));
                var typeBytes = Encoding.ASCII.GetBytes(string.Join(",", types));
                reply.Write(typeBytes, 0, typeBytes.Length);
                Send('O', reply.ToArray());
            }

            private void StartStreaming()
            {
                lock (gate)
                {
                    if (streaming)
                        return;
                    streaming = true;
                }

                streamer = new Thread(Stream) { IsBackground = true };
                streamer.Start();
            }

            private void StopStreaming()
            {
                lock (gate)
                {
                    streaming = false;
                    Monitor.PulseAll(gate);
                }

                if (streamer != null && streamer != Thread.CurrentThread)
                    streamer.Join(2000);
                streamer = null;
            }

            private void Stream()
            {
                var periodMilliseconds = 1000d / frequencyHz;
                var watch = Stopwatch.StartNew();
                var next = 0d;
                try
                {
                    while (true)
                    {
                        lock (gate)
                        {
                            var wait = next - watch.Elapsed.TotalMilliseconds;
                            if (wait > 0d)
                                Monitor.Wait(gate, TimeSpan.FromMilliseconds(wait));
                            if (!streaming)
                                return;
                        }

                        if (watch.Elapsed.TotalMilliseconds < next)
                            continue;

                        SendData();
                        next += periodMilliseconds;
                        if (watch.Elapsed.TotalMilliseconds - next > 1000d)
                            next = watch.Elapsed.TotalMilliseconds;
                    }
                }
                catch (Exception)
                {
                    // The connection closed or broke: the reader side ends the connection.
                }
            }

            private void SendData()
            {
                var settings = owner.Settings;
                var timestamp = owner.clock.Elapsed.TotalSeconds;
                var runtimeState = owner.RuntimeState;
                var data = new MemoryStream();
                if (protocolVersion >= 2)
                    data.WriteByte(1);

                foreach (var name in outputs)
                {
                    switch (name)
                    {
                        case "timestamp": WriteDouble(data, timestamp); break;
                        case "actual_q": WriteVector(data, settings.JointValues, 6); break;
                        case "actual_qd": WriteVector(data, settings.JointSpeeds, 6); break;
                        case "actual_TCP_pose": WriteVector(data, settings.TcpPose, 6); break;
                        case "actual_TCP_speed": WriteVector(data, settings.TcpSpeed, 6); break;
                        case "tcp_offset": WriteVector(data, settings.TcpOffset, 6); break;
                        case "elbow_position": WriteVector(data, settings.ElbowPosition, 3); break;
                        case "elbow_velocity": WriteVector(data, settings.ElbowVelocity, 3); break;
                        case "actual_digital_input_bits": WriteNumber(data, settings.DigitalInputBits, 8); break;
                        case "actual_digital_output_bits": WriteNumber(data, settings.DigitalOutputBits, 8); break;
                        case "analog_io_types": WriteNumber(data, settings.AnalogIoTypes, 4); break;
                        case "standard_analog_input0": WriteDouble(data, settings.StandardAnalogInput0); break;
                        case "standard_analog_input1": WriteDouble(data, settings.StandardAnalogInput1); break;
                        case "standard_analog_output0": WriteDouble(data, settings.StandardAnalogOutput0); break;
                        case "standard_analog_output1": WriteDouble(data, settings.StandardAnalogOutput1); break;
                        case "tool_analog_input_types": WriteNumber(data, settings.ToolAnalogInputTypes, 4); break;
                        case "tool_analog_input0": WriteDouble(data, settings.ToolAnalogInput0); break;
                        case "tool_analog_input1": WriteDouble(data, settings.ToolAnalogInput1); break;
                        case "tool_output_voltage": WriteNumber(data, (uint)settings.ToolOutputVoltage, 4); break;
                        case "tool_output_current": WriteDouble(data, settings.ToolOutputCurrent); break;
                        case "safety_status": WriteNumber(data, (uint)settings.SafetyStatus, 4); break;
                        case "robot_mode": WriteNumber(data, (uint)settings.RobotMode, 4); break;
                        case "runtime_state": WriteNumber(data, (uint)runtimeState, 4); break;
                    }
                }

                Send('U', data.ToArray());
            }

            private void Send(char type, byte[] payload)
            {
                var package = new byte[payload.Length + 3];
                package[0] = (byte)(package.Length >> 8);
                package[1] = (byte)package.Length;
                package[2] = (byte)type;
                Buffer.BlockCopy(payload, 0, package, 3, payload.Length);
                lock (writeLock)
                    stream.Write(package, 0, package.Length);
            }

            private byte[]? ReadExactly(int count, bool allowEnd)
            {
                var buffer = new byte[count];
                var read = 0;
                while (read < count)
                {
                    var n = stream.Read(buffer, read, count - read);
                    if (n <= 0)
                    {
                        if (allowEnd && read == 0)
                            return null;
                        throw new EndOfStreamException("RTDE client closed the connection inside a package.");
                    }

                    read += n;
                }

                return buffer;
            }

            private static uint[] ControllerVersion(string polyscopeVersion)
            {
                var numbers = new uint[4];
                var parts = polyscopeVersion.Split('.');
                for (var index = 0; index < numbers.Length && index < parts.Length; index++)
                    uint.TryParse(parts[index], out numbers[index]);
                return numbers;
            }

            private static void WriteVector(MemoryStream data, double[] values, int count)
            {
                for (var index = 0; index < count; index++)
                    WriteDouble(data, values != null && index < values.Length ? values[index] : 0d);
            }

            private static void WriteDouble(MemoryStream data, double value)
            {
                WriteNumber(data, (ulong)BitConverter.DoubleToInt64Bits(value), 8);
            }

            private static void WriteNumber(MemoryStream data, ulong value, int bytes)
            {
                for (var index = bytes - 1; index >= 0; index--)
                    data.WriteByte((byte)(value >> (8 * index)));
            }

            private static ulong ReadNumber(byte[] buffer, int offset, int bytes)
            {
                ulong value = 0;
                for (var index = 0; index < bytes; index++)
                    value = (value << 8) | buffer[offset + index];
                return value;
            }
        }
    }
}
