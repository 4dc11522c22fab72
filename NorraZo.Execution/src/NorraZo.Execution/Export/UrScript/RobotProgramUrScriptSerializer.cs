/*
 * Serializes a whole robot program by sending each top-level command, in order, through the
 * context's serializer registry and yielding the resulting lines. The program itself adds no
 * lines.
 */
using NorraZo.Core.Commands;
using NorraZo.Core.Programs;
using System.Collections.Generic;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class RobotProgramUrScriptSerializer : IUrScriptCommandSerializer
    {
        public bool CanSerialize(Command command)
        {
            return command is RobotProgram;
        }

        public IEnumerable<string> Serialize(Command command, UrScriptSerializationContext context)
        {
            var program = command as RobotProgram;

            if (program == null)
                throw new System.ArgumentException("Command must be a robot program.", nameof(command));

            foreach (var nested in program.Commands)
            {
                // Nested groups and other composite commands are resolved by the registry, so this
                // loop handles only the top level.
                foreach (var line in context.SerializerRegistry.Serialize(nested, context))
                    yield return line;
            }
        }
    }
}
