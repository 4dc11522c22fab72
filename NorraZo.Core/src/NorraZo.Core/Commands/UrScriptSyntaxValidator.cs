using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraZo.Core.Commands;

public static class UrScriptSyntaxValidator
{
    private static readonly string[] BlockKeywords = { "def", "thread", "if", "while", "for" };
    private static readonly string[] HeaderKeywords = { "def", "thread", "if", "elif", "else", "while", "for" };
    private const string Openers = "([{";
    private const string Closers = ")]}";

    public static UrScriptSyntaxValidationResult Validate(string[] lines)
    {
        if (lines is null) throw new ArgumentNullException(nameof(lines));

        var diagnostics = new List<UrScriptSyntaxDiagnostic>();
        var brackets = new Stack<(char Bracket, int Line)>();
        var blocks = new Stack<(string Keyword, int Line)>();

        for (var index = 0; index < lines.Length; index++)
        {
            var lineNumber = index + 1;
            var code = StripComment(lines[index] ?? string.Empty, lineNumber, diagnostics, brackets).Trim();
            if (code.Length == 0)
            {
                continue;
            }

            var keyword = new string(code.TakeWhile(character => char.IsLetterOrDigit(character) || character == '_').ToArray());
            if (HeaderKeywords.Contains(keyword) && !code.EndsWith(":", StringComparison.Ordinal))
            {
                diagnostics.Add(new UrScriptSyntaxDiagnostic(lineNumber, $"'{keyword}' block header is missing its colon."));
            }

            if (BlockKeywords.Contains(keyword))
            {
                blocks.Push((keyword, lineNumber));
            }
            else if (code == "end")
            {
                if (blocks.Count == 0)
                {
                    diagnostics.Add(new UrScriptSyntaxDiagnostic(lineNumber, "'end' has no open block."));
                }
                else
                {
                    blocks.Pop();
                }
            }
        }

        foreach (var (bracket, line) in brackets)
        {
            diagnostics.Add(new UrScriptSyntaxDiagnostic(line, $"'{bracket}' is never closed."));
        }

        foreach (var (keyword, line) in blocks)
        {
            diagnostics.Add(new UrScriptSyntaxDiagnostic(line, $"'{keyword}' block has no matching 'end'."));
        }

        return new UrScriptSyntaxValidationResult(diagnostics.OrderBy(diagnostic => diagnostic.LineNumber));
    }

    private static string StripComment(string line, int lineNumber, List<UrScriptSyntaxDiagnostic> diagnostics,
        Stack<(char Bracket, int Line)> brackets)
    {
        char? quote = null;
        for (var position = 0; position < line.Length; position++)
        {
            var character = line[position];
            if (quote.HasValue)
            {
                if (character == quote.Value)
                {
                    quote = null;
                }
            }
            else if (character is '"' or '\'')
            {
                quote = character;
            }
            else if (character == '#')
            {
                return line.Substring(0, position);
            }
            else if (Openers.IndexOf(character) >= 0)
            {
                brackets.Push((character, lineNumber));
            }
            else if (Closers.IndexOf(character) >= 0)
            {
                var expected = Openers[Closers.IndexOf(character)];
                if (brackets.Count == 0 || brackets.Peek().Bracket != expected)
                {
                    diagnostics.Add(new UrScriptSyntaxDiagnostic(lineNumber, $"'{character}' has no matching '{expected}'."));
                }
                else
                {
                    brackets.Pop();
                }
            }
        }

        if (quote.HasValue)
        {
            diagnostics.Add(new UrScriptSyntaxDiagnostic(lineNumber, $"String opened with {quote.Value} is not closed."));
        }

        return line;
    }
}
