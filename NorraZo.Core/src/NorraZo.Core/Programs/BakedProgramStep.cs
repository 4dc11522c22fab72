/*
 * Represents one command of a baked program as a step that keeps the command and its position in
 * the command list. Motion steps also carry the motion segments produced for that command, and
 * script steps expose the command again as its script type.
 */
using System;
using System.Collections.Generic;
using NorraZo.Core.Commands;

namespace NorraZo.Core.Programs
{
    public abstract class BakedProgramStep
    {
        protected BakedProgramStep(int commandIndex, Command command)
        {
            CommandIndex = commandIndex;
            // Each derived step's constructor accepts only its own kind of command, so the casts
            // in the subclasses and in the baked program's lookup always hold.
            Command = command ?? throw new ArgumentNullException(nameof(command));
        }

        public int CommandIndex { get; }
        public Command Command { get; }
        public string CommandName => Command.Name;
        public string CommandType => Command.GetType().Name;
    }

    public sealed class BakedMotionStep : BakedProgramStep
    {
        private readonly IReadOnlyList<ProgramMotionSegment> motionSegments;

        public BakedMotionStep(
            int commandIndex,
            MotionCommand command,
            IEnumerable<ProgramMotionSegment> motionSegments)
            : base(commandIndex, command)
        {
            // Copies the segments into an array, so later changes to the caller's sequence do not
            // reach the step.
            this.motionSegments = System.Linq.Enumerable.ToArray(
                motionSegments
                ?? throw new ArgumentNullException(nameof(motionSegments))
            );
        }

        public IReadOnlyList<ProgramMotionSegment> MotionSegments =>
            motionSegments;

        public override string ToString() =>
            CommandName + " (" + motionSegments.Count + " motion segments)";
    }

    public sealed class BakedScriptStep : BakedProgramStep
    {
        public BakedScriptStep(int commandIndex, ScriptCommand command)
            : base(commandIndex, command)
        {
        }

        public ScriptCommand ScriptCommand => (ScriptCommand)Command;
        public override string ToString() => CommandName + " (" + ScriptCommand.ScriptType + ")";
    }
}
