/*
 * Samples a baked robot program for playback. Construction builds a resolver and motion sampler, a
 * timeline, and a URScript text preview, and times each step when a profiler is given. Each sample
 * clamps the requested position, then resolves it (or a timeline cursor) into a motion segment and
 * a local parameter, and interpolates the robot joints. It then attaches the simulated I/O state
 * and the URScript lines for the commands current at that point. The I/O state is rebuilt by
 * replaying steps up to the executed command index. The preview serializes commands once, up
 * front, so lookups at sample time are dictionary reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Core.Programs;
using NorraZo.Core.Tools;
using NorraZo.Execution.Baking;
using NorraZo.Execution.Export.UrScript;
using NorraZo.Execution.Remote;

namespace NorraZo.Execution.Simulation
{
    public sealed class ProgramSimulation
    {
        private readonly BakedRobotProgram program;
        private readonly RobotProgramResolver resolver;
        private readonly ProgramMotionSampler motionSampler;
        private readonly ProgramSimulationScriptPreview scriptPreview;

        public ProgramSimulation(BakedRobotProgram program)
            : this(program, null)
        {
        }

        public ProgramSimulation(BakedRobotProgram program, OperationProfiler? profiler)
        {
            this.program = program ?? throw new ArgumentNullException(nameof(program));
            // A using statement accepts null, so with no profiler these blocks run without timing.
            using (profiler?.Measure("simulation/setup resolver"))
            {
                resolver = new RobotProgramResolver(program.Robot, program.UnitScale);
                motionSampler = new ProgramMotionSampler(resolver);
            }

            using (profiler?.Measure("simulation/build timeline"))
                Timeline = new ProgramSimulationTimeline(program);

            using (profiler?.Measure("simulation/prepare URScript"))
                scriptPreview = new ProgramSimulationScriptPreview(program);
        }

        public ProgramSimulationTimeline Timeline { get; }

        public ProgramSimulationSample Sample(double normalizedPosition)
        {
            return SampleCore(normalizedPosition, null, null);
        }

        public ProgramSimulationSample Sample(double normalizedPosition, OperationProfiler? profiler)
        {
            return SampleCore(normalizedPosition, null, profiler);
        }

        /// <summary>
        /// Cursor sampling takes only the normalized position from the entry. The target is
        /// resolved from the entry itself, so script-only entries that share a position still get
        /// their own steps and I/O prefix.
        /// </summary>
        public ProgramSimulationSample SampleAtCursor(int cursorIndex)
        {
            return SampleCore(Timeline.GetEntry(cursorIndex).NormalizedPosition, cursorIndex, null);
        }

        public ProgramSimulationSample SampleAtCursor(int cursorIndex, OperationProfiler? profiler)
        {
            return SampleCore(Timeline.GetEntry(cursorIndex).NormalizedPosition, cursorIndex, profiler);
        }

        private ProgramSimulationSample SampleCore(double normalizedPosition, int? cursorIndex, OperationProfiler? profiler)
        {
            // NaN and infinity are rejected before clamping, because Math.Min and Math.Max would
            // pass NaN through. A finite value such as 1.7 is clamped to 1.
            if (double.IsNaN(normalizedPosition) || double.IsInfinity(normalizedPosition))
                throw new ArgumentOutOfRangeException(nameof(normalizedPosition), "Simulation position must be finite.");

            double clampedPosition = Math.Max(0, Math.Min(1, normalizedPosition));
            ProgramSimulationTarget target;
            using (profiler?.Measure("simulation/resolve target"))
                target = cursorIndex is null ? Timeline.ResolveAtPosition(clampedPosition) : Timeline.ResolveAtCursor(cursorIndex.Value);

            ProgramSimulationSample sample;
            using (profiler?.Measure("simulation/interpolate segment"))
                sample = motionSampler.Sample(target.Segment, clampedPosition, target.LocalParameter, profiler);

            using (profiler?.Measure("simulation/resolve IO state"))
                sample.IoState = ResolveIoState(target.ExecutedThroughCommandIndex);
            using (profiler?.Measure("simulation/resolve current URScript"))
                sample.CurrentUrScript = scriptPreview.GetLines(target.CurrentSteps);
            return sample;
        }

        // I/O indicators must describe the same point in the program, not simply the last motion position.
        // Non-motion commands are applied only after all preceding moves have executed, matching the
        // robot controller while preserving the explicit prefix used to serialize current URScript.
        private RobotIoState ResolveIoState(int executedThroughCommandIndex)
        {
            // Bits 0-7 of digitalOut hold the standard outputs and bits 8-15 the configurable
            // outputs. Bits 2 and 3 of analogMode hold the domain of analog outputs 0 and 1.
            ulong digitalOut = 0;
            uint analogMode = 0;
            double[] analogOut = new double[2];

            // Steps are replayed in order, and the loop stops at the first step past the index. An
            // index of -1 replays nothing, and int.MaxValue replays every step.
            foreach (BakedProgramStep step in program.Steps)
            {
                if (step.CommandIndex > executedThroughCommandIndex)
                    break;

                switch (step.Command)
                {
                    // Output indices outside 0-7 are ignored.
                    case SetDigitalOutCommand command when command.OutputIndex is >= 0 and < 8:
                        SetDigitalOutput(ref digitalOut, command.OutputIndex, command.Value);
                        break;
                    case SetConfigurableDigitalOutCommand command when command.OutputIndex is >= 0 and < 8:
                        SetDigitalOutput(ref digitalOut, command.OutputIndex + 8, command.Value);
                        break;
                    case SetAnalogOutCommand command:
                        // OutputIndex must be 0 or 1, since it indexes the two-element array
                        // directly. Later commands overwrite earlier values.
                        analogOut[command.OutputIndex] = command.Value;
                        SetAnalogOutputType(ref analogMode, command.OutputIndex, command.Domain);
                        break;
                }
            }

            // Only the digital outputs, the analog mode and the two analog values come from the
            // program; the other constructor arguments are passed as zero.
            return new RobotIoState(0, digitalOut, analogMode, 0, 0, analogOut[0], analogOut[1],
                                    0, 0, 0, 0, 0);
        }

        private static void SetDigitalOutput(ref ulong bits, int index, bool value)
        {
            // For example, configurable output 3 maps to index 11 and mask 0x800. True sets that
            // bit and false clears it.
            ulong mask = 1UL << index;
            bits = value ? bits | mask : bits & ~mask;
        }

        private static void SetAnalogOutputType(ref uint bits, int index, AnalogOutputDomain domain)
        {
            // Analog output 0 uses bit 2 and output 1 uses bit 3. Voltage sets the bit, and any
            // other domain clears it.
            uint mask = 1U << (index + 2);
            bits = domain == AnalogOutputDomain.Voltage ? bits | mask : bits & ~mask;
        }
    }

    /// <summary>
    /// Holds the URScript lines for each command, serialized once at construction. If a command
    /// fails, it remembers that failure and rethrows it for that command and every later one.
    /// </summary>
    internal sealed class ProgramSimulationScriptPreview
    {
        private readonly Dictionary<int, IReadOnlyList<string>> linesByCommand = new();
        private readonly ExceptionDispatchInfo? serializationFailure;
        private readonly int failureCommandIndex;

        public ProgramSimulationScriptPreview(BakedRobotProgram program)
        {
            UrScriptSerializerRegistry registry = UrScriptSerializerRegistry.CreateDefault();
            UrScriptSerializationContext bodyContext = new UrScriptSerializationContext(
                program.Robot, program.UnitScale, registry, null, 0).CreateChildContext(1);
            // The manifest input starts with one null entry, from a default one-element array,
            // followed by each motion command's tool in step order, duplicates included. It is set
            // on the context before any command is serialized.
            IEnumerable<ToolDefinition> definitions = new ToolDefinition[1]
                .Concat(program.Steps.OfType<BakedMotionStep>().Select(step => ((MotionCommand)step.Command).Tool));
            UrScriptCommandSerializationHelpers.SetToolManifest(bodyContext, UrScriptToolManifest.Create(definitions, bodyContext));

            foreach (BakedProgramStep step in program.Steps)
            {
                try
                {
                    // Add throws ArgumentException on a duplicate CommandIndex, and the filter
                    // below also catches that.
                    linesByCommand.Add(step.CommandIndex, Array.AsReadOnly(registry.Serialize(step.Command, bodyContext).ToArray()));
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException)
                {
                    // A text preview must not make an already-valid motion preview unusable. Playback/export validation
                    // remains responsible for rejecting unsupported robot commands on and after the failed command.
                    serializationFailure = ExceptionDispatchInfo.Capture(exception);
                    failureCommandIndex = step.CommandIndex;
                    // Serialization stops at the first failure, so no later command has stored
                    // lines.
                    return;
                }
            }
        }

        /// <summary>
        /// An empty list gives an empty array, and a single step returns its stored list directly.
        /// Several steps are concatenated in the order given.
        /// </summary>
        public IReadOnlyList<string> GetLines(IReadOnlyList<BakedProgramStep> currentSteps)
        {
            if (currentSteps.Count == 0)
                return Array.Empty<string>();
            if (currentSteps.Count == 1)
                return GetCommandLines(currentSteps[0].CommandIndex);

            var lines = new List<string>();
            foreach (BakedProgramStep step in currentSteps)
                lines.AddRange(GetCommandLines(step.CommandIndex));
            return lines.AsReadOnly();
        }

        private IReadOnlyList<string> GetCommandLines(int commandIndex)
        {
            // ExceptionDispatchInfo rethrows the original exception with its original stack trace,
            // on every request at or after the failed command. Earlier commands are still served.
            if (serializationFailure is not null && commandIndex >= failureCommandIndex)
                serializationFailure.Throw();
            // An index below the failure point that was never stored throws KeyNotFoundException.
            return linesByCommand[commandIndex];
        }
    }
}
