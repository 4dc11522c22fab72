/*
 * Immutable settings for building URP documents: optional comment lines, installation name and
 * path, and two version strings, each with a default, plus a shared Default instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraZo.Execution.Remote.Sftp
{
    public sealed class UrpDocumentOptions
    {
        public static UrpDocumentOptions Default { get; } = new UrpDocumentOptions();

        public UrpDocumentOptions(
            IEnumerable<string> comments = null,
            string installationName = "default",
            string installationRelativePath = "default",
            string createdInVersion = "5.11.11",
            string lastSavedInVersion = "5.11.11")
        {
            // Copied into a new array, so later changes to the passed sequence do not show; null
            // gives an empty list.
            Comments = (comments ?? Array.Empty<string>()).ToArray();
            InstallationName = RequireValue(installationName, nameof(installationName));
            InstallationRelativePath = RequireValue(installationRelativePath, nameof(installationRelativePath));
            CreatedInVersion = RequireValue(createdInVersion, nameof(createdInVersion));
            LastSavedInVersion = RequireValue(lastSavedInVersion, nameof(lastSavedInVersion));
        }

        public IReadOnlyList<string> Comments { get; }
        public string InstallationName { get; }
        public string InstallationRelativePath { get; }
        public string CreatedInVersion { get; }
        public string LastSavedInVersion { get; }

        /// <summary>
        /// Rejects null, empty or whitespace-only text with ArgumentException and returns the value
        /// trimmed, so " default " becomes "default".
        /// </summary>
        private static string RequireValue(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("A value is required.", parameterName);
            }

            return value.Trim();
        }
    }
}
