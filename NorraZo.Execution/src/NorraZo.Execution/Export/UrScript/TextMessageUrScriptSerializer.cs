/*
 * Builds a URScript textmsg call from a text message command, and runs the result through the
 * shared command envelope. The secondary message is added as a second argument only when it is
 * present.
 */
using System;
using System.Collections.Generic;
using NorraZo.Core.Commands;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class TextMessageUrScriptSerializer : IUrScriptCommandSerializer
    {
        public bool CanSerialize(Command command)
        {
            return command is TextMessageCommand;
        }

        public IEnumerable<string> Serialize(Command command, UrScriptSerializationContext context)
        {
            if (command is not TextMessageCommand textMessageCommand)
            {
                throw new ArgumentException("Command must be a text message command.", nameof(command));
            }

            var text = UrScriptValueFormatter.FormatString(textMessageCommand.Message);
            // Null and empty secondary messages are both skipped, so a command with only Message
            // yields textmsg(m) and one with both yields textmsg(m, s), each part formatted by
            // FormatString.
            if (!string.IsNullOrEmpty(textMessageCommand.SecondaryMessage))
            {
                text += ", " + UrScriptValueFormatter.FormatString(textMessageCommand.SecondaryMessage!);
            }

            var line = $"textmsg({text})";
            return UrScriptCommandSerializationHelpers.ApplyCommandEnvelope(textMessageCommand, line, context);
        }
    }
}
