/*
 * Holds validated, immutable program execution switches: timer, start confirmation, progress
 * logging interval and repetition. Default uses every constructor default.
 */
using System;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class ProgramExecutionOptions
    {
        public ProgramExecutionOptions(
            bool addProgramTimer = false,
            bool addStartConfirmation = false,
            int logProgressEveryNTargets = 0,
            bool repeatProgram = false)
        {
            // Only negative intervals are rejected. Zero is accepted, and so is any positive
            // count.
            if (logProgressEveryNTargets < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(logProgressEveryNTargets),
                    "Log progress interval must be zero or greater.");
            }

            AddProgramTimer = addProgramTimer;
            AddStartConfirmation = addStartConfirmation;
            LogProgressEveryNTargets = logProgressEveryNTargets;
            RepeatProgram = repeatProgram;
        }

        public bool AddProgramTimer { get; }

        public bool AddStartConfirmation { get; }

        public int LogProgressEveryNTargets { get; }

        public bool RepeatProgram { get; }

        /// <summary>
        /// A shared instance is safe to reuse because all properties are get-only.
        /// </summary>
        public static ProgramExecutionOptions Default { get; } =
            new ProgramExecutionOptions();
    }
}
