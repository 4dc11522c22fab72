/*
 * Produces a complete URScript program from a baked robot program. ExportLines writes an optional
 * header comment, then a def block. The block holds an optional elapsed-time thread, a saved copy
 * of the current TCP offset, variables for each distinct tool, an optional start popup, the
 * serialized steps (optionally inside an endless while loop) and a restore of the saved TCP,
 * followed by a call to the function. Each step is serialized through the registry with a context
 * carrying the tool manifest and the shared tool state, so tool setup is written only when the
 * tool changes. Export joins the lines with the configured terminator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NorraZo.Core.Commands;
using NorraZo.Core.Programs;
using NorraZo.Core.Tools;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class UrScriptProgramExporter
    {
        /// <summary>
        /// Script variable holding the TCP offset read at program start; set_tcp writes it back at
        /// the end of the program or of each loop pass.
        /// </summary>
        private const string SavedTcpOffsetVariable = "seltetor_saved_tcp_offset";

        private readonly UrScriptSerializerRegistry serializerRegistry;
        private readonly UrScriptExportOptions options;
        private readonly ProgramExecutionOptions executionOptions;

        /// <summary>
        /// Every argument is optional. Execution options come from executionOptions first, then
        /// uploadOptions.Execution, then the defaults.
        /// </summary>
        public UrScriptProgramExporter(
            UrScriptSerializerRegistry? serializerRegistry = null,
            UrScriptExportOptions? options = null,
            RobotProgramUploadOptions? uploadOptions = null,
            ProgramExecutionOptions? executionOptions = null)
        {
            this.serializerRegistry = serializerRegistry ?? UrScriptSerializerRegistry.CreateDefault();
            this.options = options ?? UrScriptExportOptions.Default;
            this.executionOptions = executionOptions ?? uploadOptions?.Execution ?? ProgramExecutionOptions.Default;
        }

        public IReadOnlyList<string> ExportLines(BakedRobotProgram program)
        {
            if (program is null)
            {
                throw new ArgumentNullException(nameof(program));
            }

            // The root context is at indentation level 0; bodyContext is one level deeper, for the
            // function body.
            var context = new UrScriptSerializationContext(program.Robot, program.UnitScale, serializerRegistry, options);
            var lines = new List<string>();
            if (options.EmitHeaderComments)
            {
                lines.Add($"# Generated from {program.Name}");
            }

            var programFunctionName = ResolveProgramFunctionName(program);
            lines.Add($"def {programFunctionName}():");
            var bodyContext = context.CreateChildContext();

            // The timer thread is declared before any step, but it counts only after the flag is
            // set to True further down.
            if (executionOptions.AddProgramTimer)
            {
                EmitTimer(lines, bodyContext.Indent, options.IndentSize);
            }

            // The manifest must be stored on bodyContext before commandContext is created below,
            // because a child copies metadata only when it is created. Without it, commands would
            // fall back to a manifest holding just the null tool.
            var toolManifest = UrScriptToolManifest.Create(CollectTools(program), bodyContext);
            UrScriptCommandSerializationHelpers.SetToolManifest(bodyContext, toolManifest);

            EmitSavedTcpOffset(lines, bodyContext.Indent);

            // CollectTools always yields null first, so the manifest has at least one entry and
            // this block is always written.
            var toolVariableDeclarations = EmitToolVariableDeclarations(toolManifest, bodyContext.Indent);
            if (toolVariableDeclarations.Any())
            {
                lines.Add(bodyContext.Indent + "# --- TCP setup start ---");
                foreach (var line in toolVariableDeclarations)
                {
                    lines.Add(line);
                }

                lines.Add(bodyContext.Indent + "# --- TCP setup end ---");
            }

            if (executionOptions.AddStartConfirmation)
            {
                lines.Add(bodyContext.Indent + "popup(\"Confirm program start.\", title=\"Start Program\", warning=False, error=False, blocking=True)");
            }

            if (executionOptions.AddProgramTimer)
            {
                lines.Add(bodyContext.Indent + "seltetor_program_timer_is_counting = True");
            }

            // With RepeatProgram the steps go one level deeper, inside while True; the child
            // shares the same tool state and manifest.
            var commandContext = executionOptions.RepeatProgram
                ? bodyContext.CreateChildContext()
                : bodyContext;
            if (executionOptions.RepeatProgram)
            {
                lines.Add(bodyContext.Indent + "while True:");
            }

            EmitProgramSteps(lines, program, commandContext);

            // Inside the loop the TCP is restored at the end of every pass, so this line uses the
            // loop body's indent and comes before the loop's end.
            if (executionOptions.RepeatProgram)
            {
                lines.Add(commandContext.Indent + $"set_tcp({SavedTcpOffsetVariable})");
                lines.Add(bodyContext.Indent + "end");
            }

            // The loop never exits, so the timer stop and the final TCP restore are written only
            // when the program does not repeat.
            if (executionOptions.AddProgramTimer && !executionOptions.RepeatProgram)
            {
                lines.Add(bodyContext.Indent + "seltetor_program_timer_is_counting = False");
            }

            if (!executionOptions.RepeatProgram)
            {
                lines.Add(bodyContext.Indent + $"set_tcp({SavedTcpOffsetVariable})");
            }

            lines.Add("end");
            // The script first defines the function, then calls it once.
            lines.Add($"{programFunctionName}()");

            return lines;
        }

        /// <summary>
        /// Serializes steps in order and appends each command's lines at once, which keeps tool
        /// state updates in step order.
        /// </summary>
        private void EmitProgramSteps(
            ICollection<string> lines,
            BakedRobotProgram program,
            UrScriptSerializationContext commandContext)
        {
            var targetIndex = 0;

            foreach (var step in program.Steps)
            {
                foreach (var commandLine in serializerRegistry.Serialize(step.Command, commandContext))
                {
                    lines.Add(commandLine);
                }

                if (step is BakedMotionStep)
                {
                    targetIndex++;
                    // Only motion steps advance the counter, and a period of 0 or less turns
                    // progress messages off. For example, with a period of 5 and 12 motion steps,
                    // messages follow the 5th and 10th motion and read "5 / 12" and "10 / 12".
                    if (executionOptions.LogProgressEveryNTargets > 0
                        && targetIndex % executionOptions.LogProgressEveryNTargets == 0)
                    {
                        // The total is recounted over all steps each time a message is written.
                        lines.Add(commandContext.Indent + $"textmsg(\"SelteTor progress: {targetIndex} / {program.Steps.OfType<BakedMotionStep>().Count()} targets\")");
                    }
                }
            }
        }

        /// <summary>
        /// Declares global counters and a thread that adds get_steptime() to the elapsed seconds on
        /// every sync() while the counting flag is true, then starts the thread. Each nested block
        /// adds indentSize spaces, and negative sizes count as 0.
        /// </summary>
        private static void EmitTimer(ICollection<string> lines, string indentation, int indentSize)
        {
            var innerIndentation = indentation + new string(' ', Math.Max(0, indentSize));
            var loopIndentation = innerIndentation + new string(' ', Math.Max(0, indentSize));
            var countingIndentation = loopIndentation + new string(' ', Math.Max(0, indentSize));

            lines.Add(indentation + "global seltetor_program_elapsed_seconds = 0");
            lines.Add(indentation + "global seltetor_program_timer_is_counting = False");
            lines.Add(indentation + "thread seltetor_program_timer():");
            lines.Add(innerIndentation + "while (True):");
            lines.Add(loopIndentation + "if (seltetor_program_timer_is_counting):");
            lines.Add(countingIndentation + "seltetor_program_elapsed_seconds = seltetor_program_elapsed_seconds + get_steptime()");
            lines.Add(loopIndentation + "end");
            lines.Add(loopIndentation + "sync()");
            lines.Add(innerIndentation + "end");
            lines.Add(indentation + "end");
            lines.Add(indentation + "run seltetor_program_timer()");
        }

        private static void EmitSavedTcpOffset(ICollection<string> lines, string indentation)
        {
            lines.Add(indentation + $"{SavedTcpOffsetVariable} = get_tcp_offset()");
            lines.Add(indentation + $"textmsg(\"SelteTor saved TCP offset: \", {SavedTcpOffsetVariable})");
        }

        /// <summary>
        /// No terminator follows the final call line.
        /// </summary>
        public string Export(BakedRobotProgram program)
        {
            return string.Join(options.LineTerminator, ExportLines(program));
        }

        /// <summary>
        /// A blank program name falls back to options.ProgramName before sanitizing.
        /// </summary>
        private string ResolveProgramFunctionName(BakedRobotProgram program)
        {
            return SanitizeFunctionName(
                string.IsNullOrWhiteSpace(program.Name)
                    ? options.ProgramName
                    : program.Name);
        }

        /// <summary>
        /// Trims the name and replaces each character that is not a letter, digit or underscore
        /// with an underscore. If the result starts with a digit, it adds a leading underscore: " 3
        /// axis-demo " becomes "3_axis_demo", then "_3_axis_demo". Non-ASCII letters pass through
        /// unchanged.
        /// </summary>
        private static string SanitizeFunctionName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "program";
            }

            var builder = new StringBuilder(value.Length);
            var normalized = value.Trim();
            foreach (var character in normalized)
            {
                builder.Append(char.IsLetterOrDigit(character) || character == '_' ? character : '_');
            }

            if (builder.Length == 0)
            {
                return "program";
            }

            if (!char.IsLetter(builder[0]) && builder[0] != '_')
            {
                builder.Insert(0, '_');
            }

            return builder.ToString();
        }

        /// <summary>
        /// Yields null first, so the no-tool case always gets the first manifest entry. Then it
        /// yields the tool of each top-level motion command in step order, repeats included; the
        /// manifest removes duplicates.
        /// </summary>
        private static IEnumerable<ToolDefinition?> CollectTools(BakedRobotProgram program)
        {
            yield return null;

            foreach (var command in program.Steps.Select(step => step.Command))
            {
                if (command is MotionCommand motionCommand)
                {
                    yield return motionCommand.Tool;
                }
            }
        }

        private static IEnumerable<Command> EnumerateCommands(IEnumerable<Command> commands)
        {
            foreach (var command in commands)
            {
                yield return command;
                if (command is CommandGroup commandGroup)
                {
                    foreach (var nestedCommand in EnumerateCommands(commandGroup.Commands))
                    {
                        yield return nestedCommand;
                    }
                }
            }
        }

        /// <summary>
        /// Writes three assignments per manifest entry, in entry order: TCP pose, payload mass and
        /// center of gravity.
        /// </summary>
        private static IEnumerable<string> EmitToolVariableDeclarations(
            UrScriptToolManifest toolManifest,
            string indentation)
        {
            foreach (var toolEntry in toolManifest.Entries)
            {
                yield return indentation + $"{toolEntry.TcpVariableName} = {toolEntry.TcpPose}";
                yield return indentation + $"{toolEntry.PayloadVariableName} = {toolEntry.PayloadMass}";
                yield return indentation + $"{toolEntry.CogVariableName} = {toolEntry.CenterOfGravity}";
            }
        }
    }
}
