/*
 * Picks the serializer for each command and returns its lines. Serializers are tried in
 * registration order, and the first whose CanSerialize returns true handles the command, so order
 * decides the winner when several accept a type. Serialize throws NotSupportedException when
 * nothing matches, while TrySerialize reports this by returning false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraZo.Core.Commands;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class UrScriptSerializerRegistry
    {
        private readonly IReadOnlyList<IUrScriptCommandSerializer> serializers;

        public UrScriptSerializerRegistry(IEnumerable<IUrScriptCommandSerializer> serializers)
        {
            if (serializers is null)
            {
                throw new ArgumentNullException(nameof(serializers));
            }

            // Copied into an array, so later changes to the source sequence do not change the
            // registry.
            this.serializers = serializers.ToArray();
        }

        public IReadOnlyList<IUrScriptCommandSerializer> Serializers => serializers;

        public IEnumerable<string> Serialize(Command command, UrScriptSerializationContext context)
        {
            if (TrySerialize(command, context, out var lines))
            {
                return lines;
            }

            throw new NotSupportedException($"No URScript serializer is registered for command type {command.GetType().FullName}.");
        }

        public bool TrySerialize(Command command, UrScriptSerializationContext context, out IEnumerable<string> lines)
        {
            if (command is null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            if (context is null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // The returned lines may be produced lazily, so a serializer's work can happen only
            // when the caller enumerates them.
            for (var i = 0; i < serializers.Count; i++)
            {
                var serializer = serializers[i];
                if (!serializer.CanSerialize(command))
                {
                    continue;
                }

                lines = serializer.Serialize(command, context);
                return true;
            }

            // On no match, lines is an empty array rather than null.
            lines = Array.Empty<string>();
            return false;
        }

        /// <summary>
        /// Builds a registry of the twelve built-in serializers in the order listed. A new
        /// serializer that accepts an already covered type must come before the existing one to
        /// take effect.
        /// </summary>
        public static UrScriptSerializerRegistry CreateDefault()
        {
            return new UrScriptSerializerRegistry(
                new IUrScriptCommandSerializer[]
                {
                    new RawScriptCommandSerializer(),
                    new SetDigitalOutUrScriptSerializer(),
                    new SetConfigurableDigitalOutUrScriptSerializer(),
                    new SetAnalogOutUrScriptSerializer(),
                    new SleepUrScriptSerializer(),
                    new TextMessageUrScriptSerializer(),
                    new PopupUrScriptSerializer(),
                    new CommandGroupUrScriptSerializer(),
                    new RobotProgramUrScriptSerializer(),
                    new JointMotionUrScriptSerializer(),
                    new CartesianMotionUrScriptSerializer(),
                    new CircularMotionUrScriptSerializer()
                });
        }
    }
}
