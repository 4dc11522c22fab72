/*
 * Carries everything a serializer needs while writing one block of script: robot definition, unit
 * scale, registry, export options, indentation level, a string-keyed metadata bag and the tool
 * state. Child contexts are deeper by a chosen number of levels, share the parent's tool state and
 * start with a copy of its metadata.
 */
using System;
using System.Collections.Generic;
using NorraZo.Core.Geometry;
using NorraZo.Core.RobotModel;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class UrScriptSerializationContext
    {
        private readonly Dictionary<string, object> metadata = new(StringComparer.Ordinal);
        /// <summary>
        /// Shared by reference with every child context, so a reset or tool change inside a nested
        /// block applies to the whole program.
        /// </summary>
        internal UrScriptToolState ToolState { get; private set; } = new();

        public UrScriptSerializationContext(
            RobotKinematicDefinition robot,
            ProgramUnitScale unitScale,
            UrScriptSerializerRegistry? serializerRegistry = null,
            UrScriptExportOptions? options = null,
            int indentationLevel = 0)
        {
            Robot = robot ?? throw new ArgumentNullException(nameof(robot));
            UnitScale = unitScale;
            SerializerRegistry = serializerRegistry ?? UrScriptSerializerRegistry.CreateDefault();
            Options = options ?? UrScriptExportOptions.Default;
            // Negative levels are clamped to 0.
            IndentationLevel = Math.Max(0, indentationLevel);
        }

        public RobotKinematicDefinition Robot { get; }
        public ProgramUnitScale UnitScale { get; }
        public UrScriptSerializerRegistry SerializerRegistry { get; }
        public UrScriptExportOptions Options { get; }
        public int IndentationLevel { get; }

        public IDictionary<string, object> Metadata => metadata;

        /// <summary>
        /// IndentSize spaces per level; for example, size 2 at level 2 gives 4 spaces.
        /// </summary>
        public string Indent => new(' ', Options.IndentSize * IndentationLevel);

        public UrScriptSerializationContext CreateChildContext(int indentationDelta = 1)
        {
            var child = new UrScriptSerializationContext(
                Robot,
                UnitScale,
                SerializerRegistry,
                Options,
                IndentationLevel + indentationDelta)
            {
                ToolState = ToolState
            };

            // Metadata is copied entry by entry, so keys added to either context afterwards are
            // not seen by the other, though both hold the same stored objects.
            foreach (var pair in metadata)
            {
                child.Metadata[pair.Key] = pair.Value;
            }

            return child;
        }
    }
}
