/*
 * Records robot state readings on the rising edge of a request flag and keeps them in an ordered
 * list exposed as a live read-only view. It can also save and load that list in a versioned binary
 * layout. Update is called repeatedly with the current flag and captures only when the flag goes
 * from false to true, either appending or replacing. A clear request empties the list but still
 * tracks the flag. Read parses what Write produced and hands the result to Restore, which marks
 * the request as already seen so a flag that is still held does not capture at once.
 */
using System.IO;
using System.Text;

namespace NorraZo.Execution.Remote;

/// <summary>
/// Accumulates snapshot-triggered readings until the explicit snapshot request boundary is cleared.
/// </summary>
public sealed class RobotStateSnapshotHistory
{
    /// <summary>
    /// Written first by Write; Read rejects any other value before touching the rest of the stream.
    /// </summary>
    private const int FormatVersion = 1;

    /// <summary>
    /// The only store of readings; cleared, appended to or replaced wholesale by Update and
    /// Restore.
    /// </summary>
    private readonly List<RobotState> states = new();
    /// <summary>
    /// Wraps the same list, so callers holding States see later updates without a new copy.
    /// </summary>
    private readonly IReadOnlyList<RobotState> readOnlyStates;
    /// <summary>
    /// Flag value from the previous Update or Restore call, used for edge detection.
    /// </summary>
    private bool wasSnapshotRequested;

    /// <summary>
    /// Initializes an empty snapshot history.
    /// </summary>
    public RobotStateSnapshotHistory()
    {
        readOnlyStates = states.AsReadOnly();
    }

    /// <summary>
    /// Gets the accumulated snapshot readings in order.
    /// </summary>
    public IReadOnlyList<RobotState> States => readOnlyStates;

    /// <summary>
    /// Updates the history using edge detection for the requested input state.
    /// </summary>
    /// <param name="snapshotRequested">Current snapshot request state.</param>
    /// <param name="append">True to append, false to replace the accumulated history.</param>
    /// <param name="clear">True to clear the accumulated history and snapshot edge state.</param>
    /// <param name="readState">Reads one complete robot state when a snapshot is accepted. A null value is treated as no new reading.</param>
    /// <returns>True when a new snapshot state is captured.</returns>
    public bool Update(bool snapshotRequested, bool append, bool clear, Func<RobotState?> readState)
    {
        // Only a false-to-true transition captures. For the flag sequence false, true, true,
        // false, true, captures are attempted on the 2nd and 5th calls only.
        var shouldCapture = snapshotRequested && !wasSnapshotRequested;
        // Stored before the clear check, so a clear call also consumes the edge. A request held
        // through a clear does not capture on the next call.
        wasSnapshotRequested = snapshotRequested;

        // Clear takes priority over capture, and readState is not invoked.
        if (clear)
        {
            states.Clear();
            return false;
        }

        if (!shouldCapture)
        {
            return false;
        }

        // The edge is already consumed, so a null reading is not retried until the flag drops and
        // rises again.
        var state = readState();
        if (state is null)
        {
            return false;
        }

        // Replace mode clears only after a non-null reading arrives, so a failed read leaves the
        // old history intact.
        if (!append)
        {
            states.Clear();
        }

        states.Add(state);
        return true;
    }

    /// <summary>
    /// Restores accumulated state without consuming the external snapshot request input.
    /// </summary>
    /// <param name="savedStates">States to restore in order.</param>
    public void Restore(IEnumerable<RobotState> savedStates)
    {
        states.Clear();
        states.AddRange(savedStates);
        // Treats the request as already high, so a caller whose flag is true right after a restore
        // gets no immediate capture.
        wasSnapshotRequested = true;
    }

    /// <summary>
    /// Writes accumulated snapshot readings using the internal versioned format.
    /// </summary>
    /// <param name="stream">Destination stream.</param>
    public void Write(Stream stream)
    {
        // leaveOpen keeps the caller's stream usable after the writer is disposed; disposal
        // flushes the buffered bytes.
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(FormatVersion);
        // Record count precedes the records; Read loops exactly that many times.
        writer.Write(states.Count);

        foreach (var state in states)
        {
            WriteState(writer, state);
        }
    }

    /// <summary>
    /// Reads snapshot readings from the internal versioned format and restores them.
    /// </summary>
    /// <param name="stream">Source stream.</param>
    /// <exception cref="InvalidDataException">The data is not a supported snapshot history.</exception>
    public void Read(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        var version = reader.ReadInt32();
        if (version != FormatVersion)
        {
            throw new InvalidDataException("Unsupported snapshot history version.");
        }

        var count = reader.ReadInt32();
        if (count < 0)
        {
            throw new InvalidDataException("Invalid snapshot count.");
        }

        // Records go into a temporary list first, so an exception partway through leaves the
        // current history untouched.
        var loaded = new List<RobotState>();
        for (var index = 0; index < count; index++)
        {
            loaded.Add(ReadState(reader));
        }

        Restore(loaded);
    }

    private static void WriteState(BinaryWriter writer, RobotState state)
    {
        writer.Write(state.ControllerTimeSeconds);
        // ToBinary keeps the DateTime kind, and FromBinary in ReadState restores it.
        writer.Write(state.ReceivedAt.ToBinary());
        // Vectors are written back to back with no lengths. ReadState expects 6, 6, 6, 6, 6, 3 and
        // 3 values in this order, so the arrays must have those lengths to read back correctly.
        foreach (var vector in new[]
        {
            state.ActualJoints,
            state.ActualJointSpeeds,
            state.ActualTcpPose,
            state.ActualTcpSpeed,
            state.TcpOffset,
            state.ElbowPosition,
            state.ElbowVelocity
        })
        {
            foreach (var value in vector)
            {
                writer.Write(value);
            }
        }

        writer.Write(state.SafetyStatus);
        writer.Write(state.RobotMode);
        writer.Write(state.ProgramState);
        var io = state.IoState;
        // Standard bits go at positions 0 to 7, configurable bits at 8 to 15, and tool bits from
        // 16. For example, standard[1] and tool[0] set give 2 + 65536 = 65538.
        writer.Write(DigitalBits(io.StandardDigitalInputs, io.ConfigurableDigitalInputs, io.ToolDigitalInputs));
        writer.Write(DigitalBits(io.StandardDigitalOutputs, io.ConfigurableDigitalOutputs, io.ToolDigitalOutputs));
        // Input types take the low two bits and output types the next two. Input 0 and output 1 as
        // Voltage gives 1 | (2 << 2) = 9.
        writer.Write(AnalogBits(io.StandardAnalogInputTypes) | (AnalogBits(io.StandardAnalogOutputTypes) << 2));
        foreach (var value in io.StandardAnalogInputs)
        {
            writer.Write(value);
        }

        foreach (var value in io.StandardAnalogOutputs)
        {
            writer.Write(value);
        }

        writer.Write(AnalogBits(io.ToolAnalogInputTypes));
        foreach (var value in io.ToolAnalogInputs)
        {
            writer.Write(value);
        }

        // ReadState reads these two back as an Int32 then a Double, matching the written types.
        writer.Write(io.ToolOutputVoltage);
        writer.Write(io.ToolOutputCurrent);
    }

    private static RobotState ReadState(BinaryReader reader)
    {
        var controllerTimeSeconds = reader.ReadDouble();
        // Field reads must follow WriteState's order exactly, since the layout has no tags.
        var receivedAt = DateTime.FromBinary(reader.ReadInt64());
        var joints = ReadVector(reader, 6);
        var jointSpeeds = ReadVector(reader, 6);
        var tcpPose = ReadVector(reader, 6);
        var tcpSpeed = ReadVector(reader, 6);
        var tcpOffset = ReadVector(reader, 6);
        var elbowPosition = ReadVector(reader, 3);
        var elbowVelocity = ReadVector(reader, 3);
        var safetyStatus = reader.ReadInt32();
        var robotMode = reader.ReadInt32();
        var programState = reader.ReadInt32();
        var digitalInputs = reader.ReadUInt64();
        var digitalOutputs = reader.ReadUInt64();
        var analogTypeBits = reader.ReadUInt32();
        var standardAnalogInputs = ReadVector(reader, 2);
        var standardAnalogOutputs = ReadVector(reader, 2);
        var toolAnalogTypeBits = reader.ReadUInt32();
        var toolAnalogInputs = ReadVector(reader, 2);
        // The last two arguments are read inline; C# evaluates arguments left to right, so they
        // come after the tool analog inputs as written.
        var ioState = new RobotIoState(
            digitalInputs,
            digitalOutputs,
            analogTypeBits,
            standardAnalogInputs[0],
            standardAnalogInputs[1],
            standardAnalogOutputs[0],
            standardAnalogOutputs[1],
            toolAnalogTypeBits,
            toolAnalogInputs[0],
            toolAnalogInputs[1],
            reader.ReadInt32(),
            reader.ReadDouble());
        return new RobotState(
            controllerTimeSeconds,
            joints,
            jointSpeeds,
            tcpPose,
            tcpSpeed,
            tcpOffset,
            elbowPosition,
            elbowVelocity,
            ioState,
            safetyStatus,
            robotMode,
            programState,
            receivedAt);
    }

    /// <summary>
    /// Reads a fixed count of doubles; a stream that ends early throws EndOfStreamException.
    /// </summary>
    private static double[] ReadVector(BinaryReader reader, int length)
    {
        var values = new double[length];
        for (var index = 0; index < length; index++)
        {
            values[index] = reader.ReadDouble();
        }

        return values;
    }

    private static ulong DigitalBits(
        IReadOnlyList<bool> standard,
        IReadOnlyList<bool> configurable,
        IReadOnlyList<bool> tool)
    {
        // Each true entry sets one bit at its index plus a group offset of 0, 8 or 16.
        ulong bits = 0;
        for (var index = 0; index < standard.Count; index++)
        {
            if (standard[index])
            {
                bits |= 1UL << index;
            }
        }

        for (var index = 0; index < configurable.Count; index++)
        {
            if (configurable[index])
            {
                bits |= 1UL << (8 + index);
            }
        }

        for (var index = 0; index < tool.Count; index++)
        {
            if (tool[index])
            {
                bits |= 1UL << (16 + index);
            }
        }

        return bits;
    }

    private static uint AnalogBits(IReadOnlyList<RobotIoAnalogSignalType> types)
    {
        // A bit set at index i means type i is Voltage; any other type leaves it clear.
        uint bits = 0;
        for (var index = 0; index < types.Count; index++)
        {
            if (types[index] == RobotIoAnalogSignalType.Voltage)
            {
                bits |= 1U << index;
            }
        }

        return bits;
    }
}
