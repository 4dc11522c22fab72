/*
 * Holds the result of baking a robot program: the robot, the unit scale, a flat list of motion
 * segments, the ordered steps, warnings and blocking diagnostics. Every input sequence is copied
 * into an array at construction. A dictionary from command index to motion command is built from
 * the motion steps, so callers can find a command by index without scanning. Readiness for
 * execution depends only on the blocking diagnostics, and warnings never affect it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Core.RobotModel;

namespace NorraZo.Core.Programs
{
    public sealed class BakedRobotProgram
    {
        private readonly IReadOnlyList<ProgramMotionSegment> motionSegments;
        private readonly IReadOnlyList<BakedProgramStep> steps;
        private readonly IReadOnlyDictionary<int, MotionCommand> motionCommandsByIndex;
        private readonly IReadOnlyList<string> bakeWarnings;
        private readonly IReadOnlyList<string> blockingDiagnostics;

        public BakedRobotProgram(
            RobotKinematicDefinition robot,
            ProgramUnitScale unitScale,
            IEnumerable<ProgramMotionSegment> motionSegments,
            IEnumerable<string> bakeWarnings = null,
            string name = null,
            IEnumerable<BakedProgramStep> steps = null,
            IEnumerable<string> blockingDiagnostics = null)
        {
            Robot = robot ?? throw new ArgumentNullException(nameof(robot));
            UnitScale = unitScale;
            // The default name comes from the robot model, so a model named Arm gives "Arm Baked
            // Program". It is used when the name is null, empty or whitespace.
            string defaultName = Robot.Model + " Baked Program";
            string requestedName = string.IsNullOrWhiteSpace(name)
                ? defaultName
                : name;
            this.motionSegments = (
                motionSegments
                ?? throw new ArgumentNullException(nameof(motionSegments))
            ).ToArray();
            this.steps = (steps ?? Array.Empty<BakedProgramStep>()).ToArray();
            Dictionary<int, MotionCommand> lookup =
                new Dictionary<int, MotionCommand>();
            // Only motion steps are indexed, so script steps have no entry. If two motion steps
            // share a command index, the later one wins because the indexer overwrites.
            foreach (BakedMotionStep step in this.steps.OfType<BakedMotionStep>())
                lookup[step.CommandIndex] =
                    (MotionCommand)step.Command;
            motionCommandsByIndex = lookup;
            this.bakeWarnings = (bakeWarnings
                ?? Array.Empty<string>()).ToArray();
            this.blockingDiagnostics = (blockingDiagnostics
                ?? Array.Empty<string>()).ToArray();
            Name = requestedName;
        }

        public RobotKinematicDefinition Robot { get; }
        public ProgramUnitScale UnitScale { get; }
        public string Name { get; }
        public IReadOnlyList<ProgramMotionSegment> MotionSegments =>
            motionSegments;
        public IReadOnlyList<BakedProgramStep> Steps => steps;

        /// <summary>
        /// Returns false for the indices of script steps and for indices absent from the baked
        /// steps. The motion segment list is not consulted.
        /// </summary>
        public bool TryGetMotionCommand(
            int commandIndex,
            out MotionCommand command) =>
            motionCommandsByIndex.TryGetValue(commandIndex, out command);
        public IReadOnlyList<string> BakeWarnings => bakeWarnings;
        public IReadOnlyList<string> BlockingDiagnostics =>
            blockingDiagnostics;
        public bool IsValidForExecution => blockingDiagnostics.Count == 0;

        public override string ToString() =>
            Name + " (" + steps.Count + " steps, "
            + motionSegments.Count + " motion segments)";
    }
}
