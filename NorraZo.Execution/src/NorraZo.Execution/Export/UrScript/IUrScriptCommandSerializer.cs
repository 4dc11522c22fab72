/*
 * Turns commands into string sequences; CanSerialize tells whether a command is handled.
 */
using NorraZo.Core.Commands;
using System.Collections.Generic;

namespace NorraZo.Execution.Export.UrScript
{
    public interface IUrScriptCommandSerializer
    {
        bool CanSerialize(Command command);

        IEnumerable<string> Serialize(Command command, UrScriptSerializationContext context);
    }
}
