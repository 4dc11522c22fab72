/*
 * Emits a raw script command's lines through the shared command envelope. Afterwards it
 * invalidates the context's tool state, because arbitrary script lines can change it behind the
 * serializer's back.
 */
using NorraZo.Core.Commands;
using System.Collections.Generic;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class RawScriptCommandSerializer : IUrScriptCommandSerializer
    {
        public bool CanSerialize(Command command)
        {
            return command is RawScriptCommand;
        }

        public IEnumerable<string> Serialize(Command command, UrScriptSerializationContext context)
        {
            var raw = command as RawScriptCommand;

            if (raw == null)
                throw new System.ArgumentException("Command must be a raw script command.", nameof(command));

            foreach (var line in UrScriptCommandSerializationHelpers.ApplyCommandEnvelope(raw, raw.Lines, context))
                yield return line;

            // This runs only after the consumer enumerates past the last yielded line. A caller
            // that stops early leaves the tool state untouched.
            context.ToolState.Invalidate();
        }
    }
}
