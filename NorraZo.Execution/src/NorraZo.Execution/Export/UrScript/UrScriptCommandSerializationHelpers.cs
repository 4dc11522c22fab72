/*
 * Shared steps that the command serializers use to wrap their lines: per-command prefix and suffix
 * lines, indentation, tool setup before motions, and option-driven overrides for blend radius and
 * motion function name. Tool setup reads a tool manifest stored in the context's metadata. It also
 * uses the context's shared tool state, which tracks which TCP and payload are already set, so
 * set_tcp and set_payload are written only when needed. The emitters are lazy iterators, so tool
 * state changes happen in the order the caller enumerates the returned lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraZo.Core.Commands;
using NorraZo.Core.Tools;

namespace NorraZo.Execution.Export.UrScript
{
    internal static class UrScriptCommandSerializationHelpers
    {
        /// <summary>
        /// Metadata key shared by SetToolManifest and GetToolManifest.
        /// </summary>
        private const string ToolManifestMetadataKey = "ur.toolManifest";

        /// <summary>
        /// Writes set_tcp and set_payload lines for a motion's tool. It asks the shared tool state
        /// which of the two must be written since the last emission.
        /// </summary>
        private static IEnumerable<string> EmitToolSetup(
            ToolDefinition tool,
            UrScriptSerializationContext context)
        {
            // A tool with no manifest entry yields no setup lines and leaves the tool state
            // untouched.
            if (!GetToolManifest(context).TryGetEntry(tool, context, out var toolEntry))
            {
                yield break;
            }

            // The option flags gate emission: when a flag is off, nothing is written for that
            // value and the state never marks it as known.
            var (emitTcp, emitPayload) = context.ToolState.ApplyTool(
                toolEntry,
                context.Options.EmitSetTcp,
                context.Options.EmitSetPayload);

            if (emitTcp)
            {
                yield return $"set_tcp({toolEntry.TcpVariableName})";
            }

            if (emitPayload)
            {
                yield return $"set_payload({toolEntry.PayloadVariableName}, {toolEntry.CogVariableName})";
            }
        }

        /// <summary>
        /// Places tool setup lines just before the motion line inside one envelope, so prefix lines
        /// come first and suffix lines last.
        /// </summary>
        public static IEnumerable<string> ApplyMotionEnvelope(
            MotionCommand command,
            string line,
            UrScriptSerializationContext context)
        {
            return ApplyCommandEnvelope(command, EmitMotionBody(command, line, context), context);
        }

        private static IEnumerable<string> EmitMotionBody(
            MotionCommand command,
            string line,
            UrScriptSerializationContext context)
        {
            foreach (var emittedLine in EmitToolSetup(command.Tool, context))
            {
                yield return emittedLine;
            }

            yield return line;
        }

        /// <summary>
        /// Single-line overload used by the non-motion serializers.
        /// </summary>
        public static IEnumerable<string> ApplyCommandEnvelope(
            Command command,
            string line,
            UrScriptSerializationContext context)
        {
            return ApplyCommandEnvelope(command, new[] { line }, context);
        }

        /// <summary>
        /// Output order is prefix lines, body lines, then suffix lines, each with the context's
        /// indent added. Because this is an iterator, the null check and option lookups run only
        /// when the result is enumerated.
        /// </summary>
        public static IEnumerable<string> ApplyCommandEnvelope(
            Command command,
            IEnumerable<string> lines,
            UrScriptSerializationContext context)
        {
            if (lines is null)
            {
                throw new ArgumentNullException(nameof(lines));
            }

            if (context.Options.TryGetCommandOptions(command.Id, out var commandOptions))
            {
                foreach (var prefixLine in commandOptions.PrefixLines)
                {
                    yield return context.Indent + prefixLine;
                }

                // Prefix lines may change the TCP or payload, so the tool state is reset. The body
                // is enumerated after this point, so a motion body then writes set_tcp and
                // set_payload again.
                if (commandOptions.PrefixLines.Count > 0)
                {
                    context.ToolState.Invalidate();
                }
            }

            foreach (var line in lines)
            {
                yield return context.Indent + line;
            }

            if (context.Options.TryGetCommandOptions(command.Id, out commandOptions))
            {
                foreach (var suffixLine in commandOptions.SuffixLines)
                {
                    yield return context.Indent + suffixLine;
                }

                // Suffix lines likewise reset the tool state, so the next motion re-emits its tool
                // setup.
                if (commandOptions.SuffixLines.Count > 0)
                {
                    context.ToolState.Invalidate();
                }
            }
        }

        /// <summary>
        /// Only SuppressBlend set to true removes the blend. A null or false value, or no
        /// per-command options at all, returns the command's BlendRadius.
        /// </summary>
        public static double? ResolveBlendRadius(MotionCommand command, UrScriptSerializationContext context)
        {
            if (context.Options.TryGetCommandOptions(command.Id, out var commandOptions) &&
                commandOptions.SuppressBlend == true)
            {
                return null;
            }

            return command.BlendRadius;
        }

        /// <summary>
        /// An override that is null, empty or whitespace is ignored, and the caller's default name
        /// is returned.
        /// </summary>
        public static string ResolveMotionFunctionName(
            MotionCommand command,
            string defaultName,
            UrScriptSerializationContext context)
        {
            if (context.Options.TryGetCommandOptions(command.Id, out var commandOptions) &&
                !string.IsNullOrWhiteSpace(commandOptions.OverrideMotionFunction))
            {
                return commandOptions.OverrideMotionFunction!;
            }

            return defaultName;
        }

        /// <summary>
        /// Returns an empty string for null. Otherwise it returns ", t=" plus the formatted number,
        /// ready to append inside a motion call's argument list.
        /// </summary>
        public static string FormatTimeOverride(
            double? timeValue,
            UrScriptSerializationContext context)
        {
            return timeValue is null ? string.Empty : ", t=" + UrScriptValueFormatter.FormatNumber(timeValue.Value, context);
        }

        /// <summary>
        /// Builds the key used to dedupe and find tools in the manifest: null gives "tool:null",
        /// otherwise "tool|definition|weight|cog" from the formatted values. Tools that format
        /// identically share one key and therefore one set of script variables.
        /// </summary>
        public static string BuildToolSignature(
            ToolDefinition? tool,
            UrScriptSerializationContext context)
        {
            if (tool is null)
            {
                return "tool:null";
            }

            return string.Join(
                "|",
                "tool",
                UrScriptValueFormatter.FormatToolDefinition(tool, context),
                UrScriptValueFormatter.FormatNumber(tool.WeightKg, context),
                UrScriptValueFormatter.FormatMetersVector(tool.CenterOfGravity, context));
        }

        public static void SetToolManifest(
            UrScriptSerializationContext context,
            UrScriptToolManifest manifest)
        {
            if (context is null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (manifest is null)
            {
                throw new ArgumentNullException(nameof(manifest));
            }

            context.Metadata[ToolManifestMetadataKey] = manifest;
        }

        /// <summary>
        /// Returns the manifest stored by SetToolManifest. If none is present, it builds one for
        /// the null tool only and stores it, so later calls on this context reuse it.
        /// </summary>
        public static UrScriptToolManifest GetToolManifest(UrScriptSerializationContext context)
        {
            if (context.Metadata.TryGetValue(ToolManifestMetadataKey, out var manifestObject) &&
                manifestObject is UrScriptToolManifest manifest)
            {
                return manifest;
            }

            // The array holds a single null element, so this fallback manifest has exactly one
            // entry, for the no-tool case.
            var fallbackManifest = UrScriptToolManifest.Create(new ToolDefinition?[1], context);
            context.Metadata[ToolManifestMetadataKey] = fallbackManifest;
            return fallbackManifest;
        }
    }
}
