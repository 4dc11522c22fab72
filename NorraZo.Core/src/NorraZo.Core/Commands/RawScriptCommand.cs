/*
 * Holds a list of script lines under the "raw" script type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraZo.Core.Commands;

public sealed class RawScriptCommand : ScriptCommand
{
    private readonly IReadOnlyList<string> lines;

    public RawScriptCommand(IEnumerable<string> lines, string? name = null, Guid? id = null)
        : base(name, id)
    {
        if (lines is null) throw new ArgumentNullException(nameof(lines));
        // The lines are copied into an array when the command is built, so later changes to the
        // caller's sequence are not seen. An empty sequence gives an empty command.
        this.lines = lines.ToArray();
    }

    public IReadOnlyList<string> Lines => lines;
    public override string ScriptType => "raw";
}
