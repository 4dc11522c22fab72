/*
 * Bundles execution options and URP document options for a program upload. The convenience
 * properties read straight through to those two objects. The first constructor builds both from
 * flat arguments, and the second takes prebuilt instances and rejects null for either.
 */
using NorraZo.Execution.Remote.Sftp;
using System;
using System.Collections.Generic;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class RobotProgramUploadOptions
    {
        public RobotProgramUploadOptions(
            bool addProgramTimer = false,
            bool addStartConfirmation = false,
            int logProgressEveryNTargets = 0,
            bool repeatProgram = false,
            IEnumerable<string> comments = null)
        {
            // Validation of the progress interval is delegated to ProgramExecutionOptions, so a
            // negative value throws from here too.
            Execution = new ProgramExecutionOptions(
                addProgramTimer,
                addStartConfirmation,
                logProgressEveryNTargets,
                repeatProgram);

            // The flat constructor fixes the four remaining URP settings to literal values; only
            // the comments come from the caller.
            Urp = new UrpDocumentOptions(comments, "default", "default", "5.11.11", "5.11.11");
        }

        public RobotProgramUploadOptions(ProgramExecutionOptions execution, UrpDocumentOptions urp)
        {
            Execution = execution ?? throw new ArgumentNullException(nameof(execution));
            Urp = urp ?? throw new ArgumentNullException(nameof(urp));
        }

        public ProgramExecutionOptions Execution { get; }

        public UrpDocumentOptions Urp { get; }

        /// <summary>
        /// These pass-throughs keep the flat option names available while the data lives in
        /// Execution and Urp.
        /// </summary>
        public bool AddProgramTimer => Execution.AddProgramTimer;

        public bool AddStartConfirmation => Execution.AddStartConfirmation;

        public int LogProgressEveryNTargets => Execution.LogProgressEveryNTargets;

        public bool RepeatProgram => Execution.RepeatProgram;

        public IReadOnlyList<string> Comments => Urp.Comments;

        public static RobotProgramUploadOptions Default { get; } =
            new RobotProgramUploadOptions();
    }
}
