/*
 * Holds a popup with a message and a title, plus warning, error and blocking flags.
 */
using System;

namespace NorraZo.Core.Commands;

public sealed class PopupCommand : ScriptCommand
{
    public PopupCommand(string message, string title = "Popup",
        bool warning = false, bool error = false, bool blocking = false,
        string? name = null, Guid? id = null)
        : base(name, id)
    {
        // Null message or title throws, but empty strings are accepted.
        Message = message ?? throw new ArgumentNullException(nameof(message));
        Title = title ?? throw new ArgumentNullException(nameof(title));
        // Warning and Error are stored independently, so both may be true together.
        Warning = warning;
        Error = error;
        Blocking = blocking;
    }

    public string Message { get; }
    public string Title { get; }
    public bool Warning { get; }
    public bool Error { get; }
    public bool Blocking { get; }
    public override string ScriptType => "popup";
}
