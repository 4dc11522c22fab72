using System;
using System.Collections.Generic;
using NorraZo.Core.Geometry;
using NorraZo.Core.Programs;

namespace NorraZo.Execution.Baking;

/// <summary>
/// What baking a program gives: the baked program, the solved joint texts per
/// motion command and the forward-kinematics poses for playback.
/// </summary>
public sealed class RobotProgramBuildResult
{
    /// <summary>
    /// All three arguments are required and a null throws. Warnings and blocking diagnostics are
    /// not stored here; they are read from the baked program, so they always match it.
    /// </summary>
    public RobotProgramBuildResult(BakedRobotProgram bakedProgram, IReadOnlyList<string> ikJointValues, IReadOnlyList<Pose> fkPoses)
    {
        BakedProgram = bakedProgram ?? throw new ArgumentNullException(nameof(bakedProgram));
        IkJointValues = ikJointValues ?? throw new ArgumentNullException(nameof(ikJointValues));
        FkPoses = fkPoses ?? throw new ArgumentNullException(nameof(fkPoses));
    }

    public BakedRobotProgram BakedProgram { get; }
    public IReadOnlyList<string> IkJointValues { get; }
    public IReadOnlyList<Pose> FkPoses { get; }
    public IReadOnlyList<string> Warnings => BakedProgram.BakeWarnings;
    public IReadOnlyList<string> BlockingDiagnostics => BakedProgram.BlockingDiagnostics;
}
