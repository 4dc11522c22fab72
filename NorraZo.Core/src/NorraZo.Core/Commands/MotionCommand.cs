/*
 * Base for all motion commands, keeping the relative flag, speed, optional tool and optional blend
 * radius.
 */
using System;
using NorraZo.Core.Tools;

namespace NorraZo.Core.Commands;

public abstract class MotionCommand : Command
{
    protected MotionCommand(bool isRelative, Speed speed, ToolDefinition? tool = null,
        double? blendRadius = null, string? name = null, Guid? id = null)
        : base(name, id)
    {
        // A null radius means no blend value is given; zero is accepted, and only negative values
        // throw.
        if (blendRadius.HasValue && blendRadius.Value < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(blendRadius), "Blend radius cannot be negative.");
        }

        // A null speed falls back to the shared Speed.Default instance.
        Speed = speed ?? Speed.Default;
        IsRelative = isRelative;
        Tool = tool;
        BlendRadius = blendRadius;
    }

    public bool IsRelative { get; }
    public Speed Speed { get; }
    public ToolDefinition? Tool { get; }
    public double? BlendRadius { get; }
}
