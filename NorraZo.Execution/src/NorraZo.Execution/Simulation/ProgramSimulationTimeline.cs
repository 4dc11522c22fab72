/*
 * Builds the playback timeline over a baked program. Entries run in order: a "Start" entry, then
 * one entry per motion segment placed at that segment's normalized end, and one entry per script
 * step. A script step is pinned to the end of the preceding segment, or to the start of the first
 * segment. Script steps before a motion are grouped with that motion as its current steps, and
 * steps after the last motion are shown at position 1. Position queries binary-search the
 * program's motion segments and compute the progress inside the one found; cursor queries return
 * the data stored on the entry. The constructor must set finalMotionSegment before CreateEntries
 * runs, because CreateEntries uses it when there are no segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Core.Programs;
using NorraZo.Core.Tools;
using NorraZo.Execution.Baking;

namespace NorraZo.Execution.Simulation
{
    // Builds a stable playback surface over the baked motions and non-motion commands.
    // Every motion segment is represented separately so editor highlighting can cue each
    // `movej`, `movel`, and `movec` in sequence instead of collapsing a movement sequence.
    public sealed class ProgramSimulationTimeline
    {
        private readonly IReadOnlyList<ProgramSimulationTimelineEntry> entries;
        /// <summary>
        /// Script steps whose command index is greater than the final motion segment's command
        /// index.
        /// </summary>
        private readonly IReadOnlyList<BakedProgramStep> terminalScriptSteps;
        private readonly ProgramMotionSegment finalMotionSegment;
        /// <summary>
        /// Maps a motion's command index to the script steps pending before it, followed by the
        /// motion step itself.
        /// </summary>
        private readonly Dictionary<int, IReadOnlyList<BakedProgramStep>> currentStepsByCommand = new();

        public ProgramSimulationTimeline(BakedRobotProgram program)
        {
            Program = program ?? throw new ArgumentNullException(nameof(program));
            // With no baked segments, a stationary segment is built instead; this throws
            // ArgumentException unless the program meets CreateStationarySegment's conditions.
            finalMotionSegment = program.MotionSegments.Count == 0
                ? CreateStationarySegment(program)
                : program.MotionSegments[program.MotionSegments.Count - 1];
            terminalScriptSteps = program.Steps.OfType<BakedScriptStep>()
                .Where(step => step.CommandIndex > finalMotionSegment.CommandIndex).ToArray();
            entries = CreateEntries(program);
        }

        public BakedRobotProgram Program { get; }
        public IReadOnlyList<ProgramSimulationTimelineEntry> Entries => entries;
        public int Count => entries.Count;

        public ProgramSimulationTimelineEntry GetEntry(int index)
        {
            // The "Start" entry always exists, so index 0 is always valid.
            if (index < 0 || index >= entries.Count)
                throw new ArgumentOutOfRangeException(nameof(index));
            return entries[index];
        }

        // Script-only commands such as set_tool_voltage share the position of their enclosing motion.
        // The highest matching cursor is therefore the semantic executed prefix: it includes boundary
        // commands that have already run while retaining the following motion's normalized start point.
        public int FindEntryAtOrBefore(double normalizedPosition)
        {
            // Finds the last entry whose position is at most the clamped value plus 1e-12; this
            // assumes entry positions never decrease. The midpoint rounds up so that "low =
            // midpoint" always makes progress. For positions [0, 0.4, 0.4, 1] and a query of 0.4:
            // mid 2 gives low 2, then mid 3 (1 > 0.4) gives high 2, so the result is 2. A query
            // below every position returns 0.
            double clamped = Clamp(normalizedPosition);
            int low = 0;
            int high = entries.Count - 1;
            while (low < high)
            {
                int midpoint = low + ((high - low + 1) / 2);
                if (entries[midpoint].NormalizedPosition > clamped + 1e-12)
                    high = midpoint - 1;
                else
                    low = midpoint;
            }
            return low;
        }

        internal ProgramSimulationTarget ResolveAtPosition(double normalizedPosition)
        {
            double clamped = Clamp(normalizedPosition);
            ProgramMotionSegment segment = FindSegment(clamped);
            double localParameter = GetLocalParameter(segment, clamped);
            // At the very end with terminal script steps, the final segment is shown as complete
            // with those steps current, and every command counts as executed.
            if (clamped >= 1 && terminalScriptSteps.Count > 0)
                return new ProgramSimulationTarget(finalMotionSegment, 1, terminalScriptSteps,
                    int.MaxValue);
            // Before the end, the executed prefix is every command before this segment's motion,
            // which includes the script steps grouped with it. At position 1, every command
            // counts.
            return new ProgramSimulationTarget(segment, localParameter, GetCurrentStepsForMotion(segment.CommandIndex),
                clamped >= 1 ? int.MaxValue : segment.CommandIndex - 1);
        }

        internal ProgramSimulationTarget ResolveAtCursor(int cursorIndex)
        {
            ProgramSimulationTimelineEntry entry = GetEntry(cursorIndex);
            return new ProgramSimulationTarget(entry.PoseSegment, entry.LocalParameter, entry.CurrentSteps,
                entry.ExecutedThroughCommandIndex);
        }

        private IReadOnlyList<ProgramSimulationTimelineEntry> CreateEntries(BakedRobotProgram program)
        {
            // The capacity covers the Start entry plus at most one entry per segment and per step.
            var result = new List<ProgramSimulationTimelineEntry>(program.MotionSegments.Count + program.Steps.Count + 1);
            var pendingScriptSteps = new List<BakedProgramStep>();
            ProgramMotionSegment first = program.MotionSegments.Count == 0 ? finalMotionSegment : program.MotionSegments[0];
            ProgramMotionSegment? previousMotion = null;
            // The Start entry sits at the first segment's start with parameter 0 and no steps. Its
            // -1 means no command has executed yet.
            result.Add(new ProgramSimulationTimelineEntry(0, first.NormalizedStart, first, 0, Array.Empty<BakedProgramStep>(),
                -1, "Start"));

            foreach (BakedProgramStep step in program.Steps)
            {
                if (step is BakedMotionStep motionStep)
                {
                    // The motion's current steps are the pending script steps followed by the
                    // motion step. The pending list is then cleared so those steps attach to only
                    // one motion.
                    var currentSteps = new BakedProgramStep[pendingScriptSteps.Count + 1];
                    pendingScriptSteps.CopyTo(currentSteps);
                    currentSteps[pendingScriptSteps.Count] = step;
                    pendingScriptSteps.Clear();
                    currentStepsByCommand[step.CommandIndex] = currentSteps;
                    foreach (ProgramMotionSegment segment in motionStep.MotionSegments)
                    {
                        // Each split segment of the motion shares the same current steps and is
                        // placed at its own end with parameter 1. The motion's own command index
                        // is left out of the executed prefix.
                        result.Add(new ProgramSimulationTimelineEntry(result.Count, segment.NormalizedEnd, segment,
                            1, currentSteps, step.CommandIndex - 1, step.CommandName));
                        previousMotion = segment;
                    }
                }
                else if (step is BakedScriptStep)
                {
                    pendingScriptSteps.Add(step);
                    // Before any motion, the step is pinned to the start of the first segment with
                    // parameter 0; after a motion, to the end of the last segment reached with
                    // parameter 1. The step also stays pending for the next motion.
                    ProgramMotionSegment activeSegment = previousMotion ?? first;
                    double localParameter = previousMotion is null ? 0 : 1;
                    result.Add(new ProgramSimulationTimelineEntry(result.Count,
                        localParameter is 0 ? activeSegment.NormalizedStart : activeSegment.NormalizedEnd, activeSegment,
                        localParameter, new[] { step }, step.CommandIndex, step.CommandName));
                }
            }
            return result;
        }

        private static ProgramMotionSegment CreateStationarySegment(BakedRobotProgram program)
        {
            BakedMotionStep[] motionSteps = program.Steps.OfType<BakedMotionStep>().ToArray();
            // A stationary segment needs a program valid for execution with exactly one motion
            // step, and that step must be a JointMotionCommand.
            if (!program.IsValidForExecution || motionSteps.Length != 1 ||
                motionSteps[0].Command is not JointMotionCommand jointCommand)
            {
                throw new ArgumentException("Robot program does not contain baked motion segments or a valid initial joint target.",
                    nameof(program));
            }

            BakedMotionStep motionStep = motionSteps[0];
            ToolKinematicState toolState = ToolKinematicState.FromTool(jointCommand.Tool);
            var resolver = new RobotProgramResolver(program.Robot, program.UnitScale);
            // Forward kinematics gives the pose for the joint target. Start and end joints and
            // poses are identical, so every sample of this segment gives the same state.
            Pose pose = resolver.SolveForwardPose(jointCommand.JointTarget, toolState);
            return new ProgramMotionSegment(motionStep.CommandIndex, 0, motionStep.CommandName, motionStep.CommandType,
                ProgramMotionInterpolation.Joint, jointCommand.JointTarget, jointCommand.JointTarget,
                pose, pose, toolState, true, null, null, null, null, 0.0, 0.0, null, null, null, 0.0, 1.0);
        }

        private ProgramMotionSegment FindSegment(double normalizedPosition)
        {
            // Without baked segments, every position maps to the stationary segment.
            if (Program.MotionSegments.Count == 0)
                return finalMotionSegment;

            // Finds the first segment whose NormalizedEnd is greater than the position, or the
            // last segment when none is. For ends [0.3, 0.7, 1.0] and position 0.3: mid 1 gives
            // high 1, then mid 0 (0.3 is not below 0.3) gives low 1. So a shared boundary belongs
            // to the following segment, and position 1 maps to the last segment.
            int low = 0;
            int high = Program.MotionSegments.Count - 1;
            while (low < high)
            {
                int midpoint = low + ((high - low) / 2);
                if (normalizedPosition < Program.MotionSegments[midpoint].NormalizedEnd)
                    high = midpoint;
                else
                    low = midpoint + 1;
            }
            return Program.MotionSegments[low];
        }

        // A single URScript motion may be split for z-velocity control. Script-only commands conceptually
        // belong to the motion that follows them, so all execution segments of that motion share the same
        // command set for preview and IO-state resolution.
        private IReadOnlyList<BakedProgramStep> GetCurrentStepsForMotion(int commandIndex)
        {
            // A segment whose command has no recorded steps gets an empty list.
            if (!currentStepsByCommand.TryGetValue(commandIndex, out IReadOnlyList<BakedProgramStep>? steps))
                return Array.Empty<BakedProgramStep>();
            return steps;
        }

        private static double GetLocalParameter(ProgramMotionSegment segment, double normalizedPosition)
        {
            double span = segment.NormalizedEnd - segment.NormalizedStart;
            // For example, start 0.2, end 0.6 and position 0.5 give (0.5 - 0.2) / 0.4 = 0.75. A
            // zero-length span gives 0.
            return span <= 1e-12 ? 0 : Clamp((normalizedPosition - segment.NormalizedStart) / span);
        }

        private static double Clamp(double value) => Math.Max(0, Math.Min(1, value));
    }

    /// <summary>
    /// A public cue point on the timeline. It carries its position, its steps and its label, plus
    /// the internal segment and local parameter used to sample it. A null label is stored as an
    /// empty string.
    /// </summary>
    public sealed class ProgramSimulationTimelineEntry
    {
        internal ProgramSimulationTimelineEntry(int index, double normalizedPosition,
            ProgramMotionSegment poseSegment, double localParameter, IReadOnlyList<BakedProgramStep> currentSteps,
            int executedThroughCommandIndex, string label)
        {
            Index = index;
            NormalizedPosition = normalizedPosition;
            PoseSegment = poseSegment ?? throw new ArgumentNullException(nameof(poseSegment));
            LocalParameter = localParameter;
            CurrentSteps = currentSteps ?? throw new ArgumentNullException(nameof(currentSteps));
            ExecutedThroughCommandIndex = executedThroughCommandIndex;
            Label = label ?? string.Empty;
        }

        public int Index { get; }
        public double NormalizedPosition { get; }
        public double LocalParameter { get; }
        public IReadOnlyList<BakedProgramStep> CurrentSteps { get; }
        public string Label { get; }

        internal ProgramMotionSegment PoseSegment { get; }
        // Highest program command included in the represented executed prefix. -1 means nothing has run yet.
        internal int ExecutedThroughCommandIndex { get; }
    }

    // Internal resolved sample location. Public timeline consumers cue at program granularity, while the
    // simulation sampler still needs the concrete execution segment and local progress within it.
    internal sealed class ProgramSimulationTarget
    {
        /// <summary>
        /// Null segments and null step lists are rejected. The executed index follows the same -1 /
        /// int.MaxValue convention as ResolveIoState.
        /// </summary>
        public ProgramSimulationTarget(ProgramMotionSegment segment, double localParameter,
            IReadOnlyList<BakedProgramStep> currentSteps, int executedThroughCommandIndex)
        {
            Segment = segment ?? throw new ArgumentNullException(nameof(segment));
            LocalParameter = localParameter;
            CurrentSteps = currentSteps ?? throw new ArgumentNullException(nameof(currentSteps));
            ExecutedThroughCommandIndex = executedThroughCommandIndex;
        }

        public ProgramMotionSegment Segment { get; }
        public double LocalParameter { get; }
        public IReadOnlyList<BakedProgramStep> CurrentSteps { get; }
        public int ExecutedThroughCommandIndex { get; }
    }
}
