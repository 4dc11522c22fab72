/*
 * Wraps each program command during baking, together with its command index, as either a motion
 * step or a script step.
 */
using System.Collections.Generic;
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Core.Tools;

namespace NorraZo.Execution.Baking;

/// <summary>
/// One command of a program while it is being baked.
/// </summary>
internal abstract class PlannedStep
{
    protected PlannedStep(int commandIndex)
    {
        CommandIndex = commandIndex;
    }

    /// <summary>
    /// Position of the wrapped command in the program's command sequence.
    /// </summary>
    public int CommandIndex { get; }
}

internal sealed class PlannedMotionStep : PlannedStep
{
    public PlannedMotionStep(int commandIndex, MotionCommand motionCommand, ToolKinematicState? activeTool)
        : base(commandIndex)
    {
        MotionCommand = motionCommand;
        ActiveTool = activeTool;
    }

    public MotionCommand MotionCommand { get; }
    /// <summary>
    /// May be null when the step has no tool.
    /// </summary>
    public ToolKinematicState? ActiveTool { get; }
    /// <summary>
    /// Starts empty; subsegments are added after construction.
    /// </summary>
    public List<PlannedSubsegment> Subsegments { get; } = new();
    /// <summary>
    /// This pose and the two blend poses below are null until they are assigned after construction.
    /// </summary>
    public Pose? AuthoredFkPose { get; set; }
    public Pose? BlendEntryFkPose { get; set; }
    public Pose? BlendExitFkPose { get; set; }
}

internal sealed class PlannedScriptStep : PlannedStep
{
    public PlannedScriptStep(int commandIndex, ScriptCommand command)
        : base(commandIndex)
    {
        Command = command;
    }

    public ScriptCommand Command { get; }
}
