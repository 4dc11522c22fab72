/*
 * Serializes a popup command into a single UR popup call with message, title and the warning,
 * error and blocking flags, then wraps it in the shared command envelope.
 */
using NorraZo.Core.Commands;
using System.Collections.Generic;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class PopupUrScriptSerializer : IUrScriptCommandSerializer
    {
        public bool CanSerialize(Command command)
        {
            return command is PopupCommand;
        }

        public IEnumerable<string> Serialize(Command command, UrScriptSerializationContext context)
        {
            var popup = command as PopupCommand;

            if (popup == null)
                throw new System.ArgumentException("Command must be a popup command.", nameof(command));

            // Message and title are passed through FormatString, and the three flags through
            // FormatBoolean, to form the named popup arguments.
            var line =
                $"popup({UrScriptValueFormatter.FormatString(popup.Message)}, title={UrScriptValueFormatter.FormatString(popup.Title)}, warning={UrScriptValueFormatter.FormatBoolean(popup.Warning)}, error={UrScriptValueFormatter.FormatBoolean(popup.Error)}, blocking={UrScriptValueFormatter.FormatBoolean(popup.Blocking)})";

            // This method is not an iterator, so a wrong command type throws immediately at the
            // call rather than on enumeration.
            return UrScriptCommandSerializationHelpers.ApplyCommandEnvelope(popup, line, context);
        }
    }
}
