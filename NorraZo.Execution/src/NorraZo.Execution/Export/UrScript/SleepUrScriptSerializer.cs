/*
 * Writes a sleep command as one URScript sleep call, with the duration formatted using the
 * context's number settings, then applies the shared command envelope for indentation and
 * per-command extra lines.
 */
using System;
using System.Collections.Generic;
using NorraZo.Core.Commands;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class SleepUrScriptSerializer : IUrScriptCommandSerializer
    {
        public bool CanSerialize(Command command)
        {
            return command is SleepCommand;
        }

        public IEnumerable<string> Serialize(Command command, UrScriptSerializationContext context)
        {
            if (command is not SleepCommand sleepCommand)
            {
                throw new ArgumentException("Command must be a sleep command.", nameof(command));
            }

            // DurationSeconds is passed through unchanged, with no unit scaling here.
            var line = $"sleep({UrScriptValueFormatter.FormatNumber(sleepCommand.DurationSeconds, context)})";
            return UrScriptCommandSerializationHelpers.ApplyCommandEnvelope(sleepCommand, line, context);
        }
    }
}
