/*
 * Gives script variable names to each distinct tool a program uses and tracks, during export,
 * which tool's TCP and payload are currently set. Create dedupes tools by their formatted
 * signature and numbers entries from 1, and TryGetEntry finds an entry by the same signature.
 * UrScriptToolState compares each entry with the last one applied and reports whether set_tcp and
 * set_payload must be written. Invalidate clears that record.
 */
using System;
using System.Collections.Generic;
using NorraZo.Core.Tools;

namespace NorraZo.Execution.Export.UrScript
{
    internal sealed class UrScriptToolManifest
    {
        private readonly Dictionary<string, UrScriptToolManifestEntry> entriesByKey;

        public UrScriptToolManifest(
            IReadOnlyList<UrScriptToolManifestEntry> entries,
            Dictionary<string, UrScriptToolManifestEntry> entriesByKey)
        {
            Entries = entries ?? throw new ArgumentNullException(nameof(entries));
            this.entriesByKey = entriesByKey ?? throw new ArgumentNullException(nameof(entriesByKey));
        }

        public IReadOnlyList<UrScriptToolManifestEntry> Entries { get; }

        public bool TryGetEntry(
            ToolDefinition? tool,
            UrScriptSerializationContext context,
            out UrScriptToolManifestEntry? entry)
        {
            // Uses the same signature as Create, so a tool that formats like a collected one finds
            // that entry.
            var key = UrScriptCommandSerializationHelpers.BuildToolSignature(tool, context);
            return entriesByKey.TryGetValue(key, out entry);
        }

        public static UrScriptToolManifest Create(
            IEnumerable<ToolDefinition?> tools,
            UrScriptSerializationContext context)
        {
            if (tools is null)
            {
                throw new ArgumentNullException(nameof(tools));
            }

            if (context is null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            var entries = new List<UrScriptToolManifestEntry>();
            var entriesByKey = new Dictionary<string, UrScriptToolManifestEntry>(StringComparer.Ordinal);
            // Numbering starts at 1 and advances only for new entries: tools null, A, A, B give
            // tool_tcp_1, tool_tcp_2 and tool_tcp_3 for null, A and B.
            var index = 1;

            foreach (var tool in tools)
            {
                var key = UrScriptCommandSerializationHelpers.BuildToolSignature(tool, context);
                // The first occurrence wins; later tools with the same signature reuse its
                // variable names.
                if (entriesByKey.ContainsKey(key))
                {
                    continue;
                }

                // A null tool gets weight 0 and a default center of gravity; these formatted
                // strings are later written into the variable declarations.
                var entry = new UrScriptToolManifestEntry(
                    UrScriptValueFormatter.FormatToolDefinition(tool!, context),
                    UrScriptValueFormatter.FormatNumber(tool?.WeightKg ?? 0d, context),
                    UrScriptValueFormatter.FormatMetersVector(tool?.CenterOfGravity ?? default, context),
                    $"tool_tcp_{index}",
                    $"tool_payload_{index}",
                    $"tool_cog_{index}");
                entries.Add(entry);
                entriesByKey.Add(key, entry);
                index++;
            }

            return new UrScriptToolManifest(entries, entriesByKey);
        }
    }

    /// <summary>
    /// Formatted pose, mass and center of gravity, plus the names of the script variables that hold
    /// them.
    /// </summary>
    internal sealed class UrScriptToolManifestEntry
    {
        public UrScriptToolManifestEntry(
            string tcpPose,
            string payloadMass,
            string centerOfGravity,
            string tcpVariableName,
            string payloadVariableName,
            string cogVariableName)
        {
            TcpPose = tcpPose;
            PayloadMass = payloadMass;
            CenterOfGravity = centerOfGravity;
            TcpVariableName = tcpVariableName;
            PayloadVariableName = payloadVariableName;
            CogVariableName = cogVariableName;
        }

        public string TcpPose { get; }
        public string PayloadMass { get; }
        public string CenterOfGravity { get; }
        public string TcpVariableName { get; }
        public string PayloadVariableName { get; }
        public string CogVariableName { get; }
    }

    /// <summary>
    /// Remembers the last entry applied and whether its TCP and payload are actually set in the
    /// script written so far.
    /// </summary>
    internal sealed class UrScriptToolState
    {
        private UrScriptToolManifestEntry? currentTool;
        private bool tcpKnown;
        private bool payloadKnown;

        public (bool emitTcp, bool emitPayload) ApplyTool(
            UrScriptToolManifestEntry tool,
            bool emitSetTcp,
            bool emitSetPayload)
        {
            // Changes are judged on the formatted strings, so a tool counts as unchanged when its
            // formatted values match.
            var tcpChanged = currentTool is null ||
                             !string.Equals(currentTool.TcpPose, tool.TcpPose, StringComparison.Ordinal);
            var payloadChanged = currentTool is null ||
                                 !string.Equals(currentTool.PayloadMass, tool.PayloadMass, StringComparison.Ordinal) ||
                                 !string.Equals(currentTool.CenterOfGravity, tool.CenterOfGravity, StringComparison.Ordinal);

            // A value is emitted when allowed and either not known to be set or different. For
            // example, applying tool A twice writes both lines the first time and none the second;
            // a tool with the same TCP but a different mass writes only set_payload.
            var emitTcp = emitSetTcp && (!tcpKnown || tcpChanged);
            var emitPayload = emitSetPayload && (!payloadKnown || payloadChanged);

            // A value stays known if it was just written, or was already known and unchanged; the
            // entry is recorded even when nothing was written.
            tcpKnown = emitTcp || (tcpKnown && !tcpChanged);
            payloadKnown = emitPayload || (payloadKnown && !payloadChanged);
            currentTool = tool;
            return (emitTcp, emitPayload);
        }

        /// <summary>
        /// Called after user prefix or suffix lines, so the next tool setup writes both lines
        /// again.
        /// </summary>
        public void Invalidate()
        {
            currentTool = null;
            tcpKnown = false;
            payloadKnown = false;
        }
    }
}
