/*
 * Turns a set-digital-output command into a single URScript set_digital_out line, then wraps it
 * with per-command prefix and suffix lines and indentation through the shared envelope helper.
 */
using System;
using System.Collections.Generic;
using NorraZo.Core.Commands;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class SetDigitalOutUrScriptSerializer : IUrScriptCommandSerializer
    {
        public bool CanSerialize(Command command)
        {
            return command is SetDigitalOutCommand;
        }

        public IEnumerable<string> Serialize(Command command, UrScriptSerializationContext context)
        {
            // Any other command type is rejected with ArgumentException; the registry calls this
            // only after CanSerialize matched, so the check matters for direct callers.
            if (command is not SetDigitalOutCommand digitalOutCommand)
            {
                throw new ArgumentException("Command must be a set digital output command.", nameof(command));
            }

            var line = $"set_digital_out({digitalOutCommand.OutputIndex}, {UrScriptValueFormatter.FormatBoolean(digitalOutCommand.Value)})";
            return UrScriptCommandSerializationHelpers.ApplyCommandEnvelope(digitalOutCommand, line, context);
        }
    }
}
