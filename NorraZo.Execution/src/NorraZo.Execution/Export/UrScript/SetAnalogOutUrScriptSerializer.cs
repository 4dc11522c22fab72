/*
 * Serializes a set-analog-output command into two UR calls: one selects the output's domain and
 * one writes the normalized value to the same index. The pair is then wrapped in the shared
 * command envelope.
 */
using NorraZo.Core.Commands;
using System.Collections.Generic;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class SetAnalogOutUrScriptSerializer : IUrScriptCommandSerializer
    {
        public bool CanSerialize(Command command)
        {
            return command is SetAnalogOutCommand;
        }

        public IEnumerable<string> Serialize(Command command, UrScriptSerializationContext context)
        {
            var setAnalogOut = command as SetAnalogOutCommand;

            if (setAnalogOut == null)
                throw new System.ArgumentException("Command must be a set analog output command.", nameof(command));

            // The domain line comes first, so the value is written after the output's domain has
            // been set. The domain is emitted as its numeric enum value.
            var lines = new[]
            {
                $"set_analog_outputdomain({setAnalogOut.OutputIndex}, {(int)setAnalogOut.Domain})",
                $"set_standard_analog_out({setAnalogOut.OutputIndex}, {UrScriptValueFormatter.FormatNumber(setAnalogOut.NormalizedValue, context)})"
            };

            // This returns eagerly rather than yielding, so a wrong command type throws at the
            // call.
            return UrScriptCommandSerializationHelpers.ApplyCommandEnvelope(setAnalogOut, lines, context);
        }
    }
}
