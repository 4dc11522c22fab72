/*
 * Builds a three-line text of worktree, branch and commit, read from AssemblyMetadataAttribute
 * entries on this assembly.
 */
using System.Reflection;

namespace NorraZo.Plugin;

internal static class BuildMetadata
{
    private const string UnknownValue = "unknown";

    internal static string Text => string.Join(
        Environment.NewLine,
        $"Worktree: {GetValue("BuildWorktree")}",
        $"Branch: {GetValue("BuildBranch")}",
        $"Commit: {GetValue("BuildCommit")}");

    private static string GetValue(string name)
    {
        // The keys carry a "NorraZo." prefix and are compared ordinally, so case must match
        // exactly.
        string key = $"NorraZo.{name}";
        AssemblyMetadataAttribute? attribute = Assembly.GetExecutingAssembly()
            .GetCustomAttributes(typeof(AssemblyMetadataAttribute))
            .OfType<AssemblyMetadataAttribute>()
            .FirstOrDefault(candidate => string.Equals(candidate.Key, key, StringComparison.Ordinal));

        // A missing attribute or a blank value both show as "unknown", so Text always has three
        // lines.
        return !string.IsNullOrWhiteSpace(attribute?.Value)
            ? attribute.Value
            : UnknownValue;
    }
}
