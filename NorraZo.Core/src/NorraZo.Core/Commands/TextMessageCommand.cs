/*
 * Holds a primary text message and an optional secondary message.
 */
using System;

namespace NorraZo.Core.Commands;

public sealed class TextMessageCommand : ScriptCommand
{
    public TextMessageCommand(string message, string secondaryMessage = "",
        string? name = null, Guid? id = null)
        : base(name, id)
    {
        Message = message ?? throw new ArgumentNullException(nameof(message));
        // The secondary message defaults to an empty string; only null throws.
        SecondaryMessage = secondaryMessage ?? throw new ArgumentNullException(nameof(secondaryMessage));
    }

    public string Message { get; }
    public string SecondaryMessage { get; }
    public override string ScriptType => "textmsg";
}
