/*
 * Holds a circular move that passes through a via pose and ends at a target pose, with an
 * orientation mode checked at construction. Speed, tool and blend settings are validated by the
 * base class before this constructor's own check runs.
 */
using System;
using NorraZo.Core.Geometry;
using NorraZo.Core.Tools;

namespace NorraZo.Core.Commands;

public sealed class CircularMotionCommand : MotionCommand
{
    public CircularMotionCommand(Pose via, Pose target, bool isRelative, Speed speed,
        CircularOrientationMode orientationMode = CircularOrientationMode.Unconstrained,
        ToolDefinition? tool = null, double? blendRadius = null,
        string? name = null, Guid? id = null)
        : base(isRelative, speed, tool, blendRadius, name, id)
    {
        // Enum.IsDefined rejects integers cast to CircularOrientationMode that match no named
        // member. The check runs after the base constructor, so a bad id or negative blend radius
        // is reported first.
        if (!Enum.IsDefined(typeof(CircularOrientationMode), orientationMode))
        {
            throw new ArgumentOutOfRangeException(nameof(orientationMode));
        }

        Via = via;
        Target = target;
        OrientationMode = orientationMode;
    }

    public Pose Via { get; }
    public Pose Target { get; }
    public CircularOrientationMode OrientationMode { get; }
}
