/*
 * Base for non-motion commands, each naming its script type.
 */
using System;

namespace NorraZo.Core.Commands;

public abstract class ScriptCommand : Command
{
    protected ScriptCommand(string? name = null, Guid? id = null)
        : base(name, id)
    {
    }

    public abstract string ScriptType { get; }
}
