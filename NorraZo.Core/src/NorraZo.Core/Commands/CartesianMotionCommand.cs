/*
 * Holds a Cartesian move towards a pose: the target, an optional relative reference and the motion
 * type, on top of the speed, tool and blend settings kept by the base class. Every property is
 * get-only, so changes are made by building a copy through WithTarget. WithRemoteTcpOrientTarget
 * uses that copy step to re-express the target against an external TCP pose.
 */
using System;
using NorraZo.Core.Geometry;
using NorraZo.Core.Tools;

namespace NorraZo.Core.Commands;

public sealed class CartesianMotionCommand : MotionCommand
{
    public CartesianMotionCommand(Pose target, bool isRelative, MotionType motionType,
        Speed speed, ToolDefinition? tool = null, double? blendRadius = null,
        Pose? relativeReference = null, string? name = null, Guid? id = null)
        : base(isRelative, speed, tool, blendRadius, name, id)
    {
        Target = target;
        RelativeReference = relativeReference;
        Type = motionType;
    }

    public Pose Target { get; }
    public Pose? RelativeReference { get; }
    public MotionType Type { get; }

    /// <summary>
    /// The copy keeps Name but passes no id, so the new command gets a freshly generated Id rather
    /// than this one's.
    /// </summary>
    public CartesianMotionCommand WithTarget(Pose target) => new(
        target, IsRelative, Type, Speed, Tool, BlendRadius, RelativeReference, Name);

    public CartesianMotionCommand WithRemoteTcpOrientTarget(Pose externalTcp)
    {
        // With no tool the identity pose takes the tool TCP's place, so the product reduces to
        // externalTcp * Target.Inverse().
        var toolTcp = Tool?.Tcp ?? Pose.Identity;
        return WithTarget(externalTcp * Target.Inverse() * toolTcp);
    }
}
