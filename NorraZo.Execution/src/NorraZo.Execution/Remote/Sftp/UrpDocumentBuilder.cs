using System.Xml.Linq;

namespace NorraZo.Execution.Remote.Sftp;

/// <summary>
/// Builds hand-editable UR program XML that references one generated URScript file.
/// </summary>
public sealed class UrpDocumentBuilder
{
    /// <summary>
    /// Builds the UR program XML for a generated script already present on the robot.
    /// </summary>
    /// <param name="programName">ASCII program name without punctuation or spaces.</param>
    /// <param name="scriptRemotePath">Robot path referenced by the Script node.</param>
    /// <param name="options">Validated program metadata and pedigree values.</param>
    /// <returns>UR program XML text.</returns>
    public string Build(string programName, string scriptRemotePath, UrpDocumentOptions? options = null)
    {
        if (string.IsNullOrWhiteSpace(programName))
        {
            throw new ArgumentException("Program name is required.", nameof(programName));
        }

        if (string.IsNullOrWhiteSpace(scriptRemotePath))
        {
            throw new ArgumentException("Script remote path is required.", nameof(scriptRemotePath));
        }

        // A null options value falls back to UrpDocumentOptions.Default.
        var document = options ?? UrpDocumentOptions.Default;
        // Comment nodes are placed before the Script node inside MainProgram, so they appear first
        // in the program tree.
        var urProgram = new XElement("URProgram",
            new XAttribute("name", programName),
            new XAttribute("installation", document.InstallationName),
            new XAttribute("installationRelativePath", document.InstallationRelativePath),
            new XAttribute("createdIn", document.CreatedInVersion),
            new XAttribute("lastSavedIn", document.LastSavedInVersion),
            new XElement("children", new XElement("MainProgram",
                new XAttribute("runOnlyOnce", "true"),
                new XAttribute("InitVariablesNode", "false"),
                new XElement("children",
                    CreateCommentNodes(document.Comments),
                    new XElement("Script",
                        new XAttribute("type", "File"),
                        new XElement("file", scriptRemotePath))))));

        var xmlDocument = new XDocument(urProgram);
        // SaveOptions.None produces indented text. XDocument.ToString omits the XML declaration.
        return xmlDocument.ToString(SaveOptions.None);
    }

    private static IEnumerable<XElement> CreateCommentNodes(IEnumerable<string> comments)
    {
        // Blank comments are dropped and the rest are trimmed. XAttribute escapes any XML-special
        // characters in the text.
        return comments
            .Where(comment => !string.IsNullOrWhiteSpace(comment))
            .Select(comment => new XElement("Comment", new XAttribute("comment", comment.Trim())));
    }
}
