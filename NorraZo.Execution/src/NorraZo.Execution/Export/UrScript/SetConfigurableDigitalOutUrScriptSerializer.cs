/*
 * Turns a set-configurable-digital-output command into one URScript set_configurable_digital_out
 * call, then passes it through the shared command envelope, which adds any per-command prefix and
 * suffix lines and the context's indentation.
 */
using System;
using System.Collections.Generic;
using NorraZo.Core.Commands;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class SetConfigurableDigitalOutUrScriptSerializer : IUrScriptCommandSerializer
    {
        public bool CanSerialize(Command command)
        {
            return command is SetConfigurableDigitalOutCommand;
        }

        public IEnumerable<string> Serialize(Command command, UrScriptSerializationContext context)
        {
            if (command is not SetConfigurableDigitalOutCommand configurableDigitalOutCommand)
            {
                throw new ArgumentException("Command must be a set configurable digital output command.", nameof(command));
            }

            // The output index is written as-is and the boolean goes through the shared formatter,
            // so the call takes two positional arguments.
            var line = $"set_configurable_digital_out({configurableDigitalOutCommand.OutputIndex}, {UrScriptValueFormatter.FormatBoolean(configurableDigitalOutCommand.Value)})";
            return UrScriptCommandSerializationHelpers.ApplyCommandEnvelope(configurableDigitalOutCommand, line, context);
        }
    }
}
