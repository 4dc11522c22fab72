/*
 * Decodes a robot's packed I/O words into read-only lists, one entry per signal. The constructor
 * slices the digital input and output words into standard, configurable and tool groups. It also
 * turns the analog type bits into Current or Voltage flags. Analog values and the tool output
 * readings are stored as given.
 */
using System.Collections.Generic;

namespace NorraZo.Execution.Remote
{
    public sealed class RobotIoState
    {
        public RobotIoState(
            ulong digitalInputBits,
            ulong digitalOutputBits,
            uint analogIoTypes,
            double standardAnalogInput0,
            double standardAnalogInput1,
            double standardAnalogOutput0,
            double standardAnalogOutput1,
            uint toolAnalogInputTypes,
            double toolAnalogInput0,
            double toolAnalogInput1,
            int toolOutputVoltage,
            double toolOutputCurrent)
        {
            // Digital layout: bits 0-7 are standard signals, bits 8-15 configurable and bits 16-17
            // tool signals, and higher bits are ignored. For example, inputs 0x10001 set
            // StandardDigitalInputs[0] and ToolDigitalInputs[0].
            StandardDigitalInputs = ReadDigitalSignals(digitalInputBits, 0, 8);
            ConfigurableDigitalInputs = ReadDigitalSignals(digitalInputBits, 8, 8);
            ToolDigitalInputs = ReadDigitalSignals(digitalInputBits, 16, 2);
            StandardDigitalOutputs = ReadDigitalSignals(digitalOutputBits, 0, 8);
            ConfigurableDigitalOutputs = ReadDigitalSignals(digitalOutputBits, 8, 8);
            ToolDigitalOutputs = ReadDigitalSignals(digitalOutputBits, 16, 2);
            StandardAnalogInputs = new[] { standardAnalogInput0, standardAnalogInput1 };
            // In analogIoTypes, bits 0-1 describe the two standard inputs and bits 2-3 the two
            // outputs. With the value 6 (binary 0110) the inputs become Current, Voltage and the
            // outputs Voltage, Current.
            StandardAnalogInputTypes = ReadAnalogSignalTypes(analogIoTypes, 0, 2);
            StandardAnalogOutputs = new[] { standardAnalogOutput0, standardAnalogOutput1 };
            StandardAnalogOutputTypes = ReadAnalogSignalTypes(analogIoTypes, 2, 2);
            ToolAnalogInputs = new[] { toolAnalogInput0, toolAnalogInput1 };
            // Tool analog types come from their own word, using bits 0-1.
            ToolAnalogInputTypes = ReadAnalogSignalTypes(toolAnalogInputTypes, 0, 2);
            ToolOutputVoltage = toolOutputVoltage;
            ToolOutputCurrent = toolOutputCurrent;
        }

        public IReadOnlyList<bool> StandardDigitalInputs { get; private set; }
        public IReadOnlyList<bool> ConfigurableDigitalInputs { get; private set; }
        public IReadOnlyList<bool> ToolDigitalInputs { get; private set; }
        public IReadOnlyList<bool> StandardDigitalOutputs { get; private set; }
        public IReadOnlyList<bool> ConfigurableDigitalOutputs { get; private set; }
        public IReadOnlyList<bool> ToolDigitalOutputs { get; private set; }
        public IReadOnlyList<double> StandardAnalogInputs { get; private set; }
        public IReadOnlyList<RobotIoAnalogSignalType> StandardAnalogInputTypes { get; private set; }
        public IReadOnlyList<double> StandardAnalogOutputs { get; private set; }
        public IReadOnlyList<RobotIoAnalogSignalType> StandardAnalogOutputTypes { get; private set; }
        public IReadOnlyList<double> ToolAnalogInputs { get; private set; }
        public IReadOnlyList<RobotIoAnalogSignalType> ToolAnalogInputTypes { get; private set; }
        public int ToolOutputVoltage { get; private set; }
        public double ToolOutputCurrent { get; private set; }

        /// <summary>
        /// Returns count flags, where element i is bit firstBit + i of bits, counting from the
        /// least significant bit. Each call allocates a new array.
        /// </summary>
        private static bool[] ReadDigitalSignals(ulong bits, int firstBit, int count)
        {
            var result = new bool[count];
            for (int index = 0; index < result.Length; index++)
                result[index] = ((bits >> (firstBit + index)) & 1UL) != 0UL;
            return result;
        }

        /// <summary>
        /// Maps bit firstBit + i to element i: a clear bit means Current and a set bit means
        /// Voltage.
        /// </summary>
        private static RobotIoAnalogSignalType[] ReadAnalogSignalTypes(uint bits, int firstBit, int count)
        {
            var result = new RobotIoAnalogSignalType[count];
            for (int index = 0; index < result.Length; index++)
                result[index] = ((bits >> (firstBit + index)) & 1U) == 0U
                    ? RobotIoAnalogSignalType.Current
                    : RobotIoAnalogSignalType.Voltage;
            return result;
        }
    }
}
