namespace NorraZo.Core.Commands;

public sealed class UrScriptSyntaxDiagnostic
{
    public UrScriptSyntaxDiagnostic(int lineNumber, string message)
    {
        LineNumber = lineNumber;
        Message = message;
    }

    public int LineNumber { get; }
    public string Message { get; }

    public override string ToString() => $"Line {LineNumber}: {Message}";
}
