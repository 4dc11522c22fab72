/*
 * Export-wide settings for URScript generation: program name, indentation width, header comments,
 * whether set_tcp and set_payload may be written, number format and line terminator. It also holds
 * a table of per-command options keyed by command id.
 */
using System;
using System.Collections.Generic;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class UrScriptExportOptions
    {
        private readonly Dictionary<Guid, UrScriptCommandExportOptions> commandOptions = new();

        /// <summary>
        /// Each access returns a new instance, so changing one default does not affect another
        /// exporter or context.
        /// </summary>
        public static UrScriptExportOptions Default => new();

        public IReadOnlyDictionary<Guid, UrScriptCommandExportOptions> CommandOptions => commandOptions;

        public string ProgramName { get; set; } = "program";
        public int IndentSize { get; set; } = 2;
        public bool EmitHeaderComments { get; set; } = true;
        public bool EmitSetTcp { get; set; } = true;
        public bool EmitSetPayload { get; set; } = true;
        public string NumberFormat { get; set; } = "0.######";
        public string LineTerminator { get; set; } = Environment.NewLine;

        public void SetCommandOptions(Guid commandId, UrScriptCommandExportOptions options)
        {
            if (options is null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            // A second call with the same id replaces the earlier options.
            commandOptions[commandId] = options;
        }

        public bool TryGetCommandOptions(Guid commandId, out UrScriptCommandExportOptions? options)
        {
            return commandOptions.TryGetValue(commandId, out options!);
        }
    }
}
