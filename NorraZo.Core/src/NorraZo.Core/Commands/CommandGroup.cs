/*
 * Wraps a sequence of commands as one command that has its own Id and Name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraZo.Core.Commands;

public sealed class CommandGroup : Command
{
    private readonly IReadOnlyList<Command> commands;

    public CommandGroup(IEnumerable<Command> commands, string? name = null, Guid? id = null)
        : base(name, id)
    {
        if (commands is null) throw new ArgumentNullException(nameof(commands));
        // ToArray takes a snapshot, so later changes to the source sequence do not alter the
        // group. An empty sequence gives an empty group.
        this.commands = commands.ToArray();
    }

    public IReadOnlyList<Command> Commands => commands;
}
