/*
 * Collects the diagnostics from a syntax check and reports whether the check found none.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraZo.Core.Commands;

public sealed class UrScriptSyntaxValidationResult
{
    public UrScriptSyntaxValidationResult(IEnumerable<UrScriptSyntaxDiagnostic> diagnostics)
    {
        if (diagnostics is null) throw new ArgumentNullException(nameof(diagnostics));
        Diagnostics = diagnostics.ToArray();
    }

    public IReadOnlyList<UrScriptSyntaxDiagnostic> Diagnostics { get; }
    /// <summary>
    /// An empty diagnostics list counts as valid.
    /// </summary>
    public bool IsValid => Diagnostics.Count == 0;
}
