/*
 * Root of all commands, giving each one a non-empty Id and a Name.
 */
using System;

namespace NorraZo.Core.Commands;

public abstract class Command
{
    protected Command(string? name = null, Guid? id = null)
    {
        Id = id ?? Guid.NewGuid();
        // A null id is replaced by a new Guid, so only an explicitly passed Guid.Empty reaches
        // this throw.
        if (Id == Guid.Empty)
        {
            throw new ArgumentException("Command identity cannot be empty.", nameof(id));
        }

        // The default name is the runtime type's name, for example "SleepCommand" for a
        // SleepCommand.
        Name = name ?? GetType().Name;
    }

    public Guid Id { get; }
    public string Name { get; }
}
