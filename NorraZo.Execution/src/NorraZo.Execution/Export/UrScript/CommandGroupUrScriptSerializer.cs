/*
 * Flattens a command group by handing each nested command, in order, back to the context's
 * serializer registry and yielding their lines. The group emits no lines or envelope of its own,
 * and an empty group yields nothing.
 */
using NorraZo.Core.Commands;
using System.Collections.Generic;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class CommandGroupUrScriptSerializer : IUrScriptCommandSerializer
    {
        public bool CanSerialize(Command command)
        {
            return command is CommandGroup;
        }

        public IEnumerable<string> Serialize(Command command, UrScriptSerializationContext context)
        {
            var group = command as CommandGroup;

            if (group == null)
                throw new System.ArgumentException("Command must be a command group.", nameof(command));

            foreach (var nested in group.Commands)
            {
                // Dispatching through the registry lets nested groups recurse to any depth, with
                // each level picking the serializer for its own command type.
                foreach (var line in context.SerializerRegistry.Serialize(nested, context))
                    yield return line;
            }
        }
    }
}
