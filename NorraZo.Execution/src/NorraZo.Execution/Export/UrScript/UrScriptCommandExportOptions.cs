/*
 * Holds extra settings for a single command, looked up by command id during export: lines to
 * insert before and after it, an optional blend suppression flag and an optional replacement
 * motion function name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class UrScriptCommandExportOptions
    {
        public UrScriptCommandExportOptions(
            IEnumerable<string>? prefixLines = null,
            IEnumerable<string>? suffixLines = null,
            bool? suppressBlend = null,
            string? overrideMotionFunction = null)
        {
            // Null sequences become empty, and both are copied into arrays, so later changes to
            // the caller's collections do not alter the emitted lines.
            PrefixLines = (prefixLines ?? Array.Empty<string>()).ToArray();
            SuffixLines = (suffixLines ?? Array.Empty<string>()).ToArray();
            SuppressBlend = suppressBlend;
            OverrideMotionFunction = overrideMotionFunction;
        }

        public IReadOnlyList<string> PrefixLines { get; }
        public IReadOnlyList<string> SuffixLines { get; }
        public bool? SuppressBlend { get; }
        public string? OverrideMotionFunction { get; }
    }
}
