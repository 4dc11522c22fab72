/*
 * Captures a serialized program's lines once, joins them into the script text and classifies the
 * line count into upload guidance using two thresholds.
 */
using System.Collections.Generic;
using System.Linq;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class RobotProgramScriptArtifact
    {
        /// <summary>
        /// Above this runtime line count a file upload is worth considering.
        /// </summary>
        public const int ConsiderFileUploadLineCount = 500;

        /// <summary>
        /// Above this runtime line count a file upload is preferred.
        /// </summary>
        public const int PreferFileUploadLineCount = 2000;

        public const string LargeProgramGuidanceMessage =
            "Large robot program detected, consider using FTP upload if you experience issues.";

        public RobotProgramScriptArtifact(IEnumerable<string> lines)
        {
            if (lines == null)
                throw new System.ArgumentNullException(nameof(lines));

            // The sequence is materialized up front, so it is enumerated exactly once and Lines,
            // Script and Guidance all see the same content.
            Lines = lines.ToArray();
            // Lines are joined with LF only, and no trailing newline is added.
            Script = string.Join("\n", Lines);
            Guidance = GetGuidance(Lines.Count);
        }

        public IReadOnlyList<string> Lines { get; }

        public string Script { get; }

        public RobotProgramExportGuidance Guidance { get; }

        /// <summary>
        /// Thresholds are exclusive. 500 lines gives None, 501 and 2000 give ConsiderFileUpload,
        /// and 2001 gives PreferFileUpload.
        /// </summary>
        private static RobotProgramExportGuidance GetGuidance(int lineCount)
        {
            if (lineCount > PreferFileUploadLineCount)
                return RobotProgramExportGuidance.PreferFileUpload;

            return lineCount > ConsiderFileUploadLineCount
                ? RobotProgramExportGuidance.ConsiderFileUpload
                : RobotProgramExportGuidance.None;
        }
    }
}
