/*
 * Holds a move to an explicit target of joint values, one per axis.
 */
using System;
using NorraZo.Core.Tools;

namespace NorraZo.Core.Commands;

public sealed class JointMotionCommand : MotionCommand
{
    public JointMotionCommand(double[] jointTarget, bool isRelative, Speed speed,
        ToolDefinition? tool = null, double? blendRadius = null,
        string? name = null, Guid? id = null)
        : base(isRelative, speed, tool, blendRadius, name, id)
    {
        if (jointTarget is null)
        {
            throw new ArgumentNullException(nameof(jointTarget));
        }

        // Any length other than six is rejected, so JointTarget always holds exactly six values.
        if (jointTarget.Length != 6)
        {
            throw new ArgumentException("Joint motion requires exactly 6 axis values.", nameof(jointTarget));
        }

        // The clone separates the stored values from the caller's array, so later writes to that
        // array do not change this command.
        JointTarget = (double[])jointTarget.Clone();
    }

    public double[] JointTarget { get; }
}
