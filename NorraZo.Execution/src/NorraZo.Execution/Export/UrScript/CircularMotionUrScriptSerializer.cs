/*
 * Turns a circular motion command into one UR movec call through a via pose and a target pose,
 * wrapped by the shared motion envelope. Both poses share the command's relative flag. Speed
 * always comes from the linear motion settings, and the orientation mode is appended as its
 * integer value.
 */
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using System.Collections.Generic;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class CircularMotionUrScriptSerializer : IUrScriptCommandSerializer
    {
        public bool CanSerialize(Command command)
        {
            return command is CircularMotionCommand;
        }

        public IEnumerable<string> Serialize(Command command, UrScriptSerializationContext context)
        {
            var circularMotion = command as CircularMotionCommand;

            if (circularMotion == null)
                throw new System.ArgumentException("Command must be a circular motion command.", nameof(command));

            var function = UrScriptCommandSerializationHelpers.ResolveMotionFunctionName(circularMotion, "movec", context);
            // Via and target are formatted by the same rule, so a relative command makes both
            // points offsets from the current target TCP pose.
            var viaExpression = FormatTargetExpression(circularMotion.Via, circularMotion.IsRelative, context);
            var targetExpression = FormatTargetExpression(circularMotion.Target, circularMotion.IsRelative, context);
            var blendRadius = UrScriptCommandSerializationHelpers.ResolveBlendRadius(circularMotion, context);

            // Unlike the cartesian and joint serializers, no time override is emitted here. The
            // mode argument is the OrientationMode enum's numeric value, so reordering that enum
            // changes the generated script.
            var motionLine = $"{function}({viaExpression}, {targetExpression}, a={UrScriptValueFormatter.FormatNumber(circularMotion.Speed.LinearMotion.Acceleration, context)}, v={UrScriptValueFormatter.FormatNumber(circularMotion.Speed.LinearMotion.Velocity, context)}{FormatBlend(blendRadius, context)}, mode={(int)circularMotion.OrientationMode})";

            foreach (var line in UrScriptCommandSerializationHelpers.ApplyMotionEnvelope(circularMotion, motionLine, context))
                yield return line;
        }

        private static string FormatTargetExpression(Pose target, bool isRelative, UrScriptSerializationContext context)
        {
            // Relative poses skip the base-frame conversion and are used as raw offsets. Absolute
            // poses are converted into robot coordinates.
            var controllerTarget = isRelative ? target : new RobotCoordinateFrame(context.Robot.BaseFrame).ToRobotCoordinates(target);
            var expression = UrScriptValueFormatter.FormatMetersPose(controllerTarget, context);

            // A relative pose is applied on top of get_target_tcp_pose() by pose_trans. An
            // absolute pose is emitted as is.
            return isRelative
                ? "pose_trans(get_target_tcp_pose(), " + expression + ")"
                : expression;
        }

        private static string FormatBlend(double? blendRadius, UrScriptSerializationContext context)
        {
            // Null or non-positive radii omit the r argument. Positive values are converted to
            // meters first.
            if (!blendRadius.HasValue || blendRadius.Value <= 0)
                return string.Empty;

            return ", r=" + UrScriptValueFormatter.FormatNumber(context.UnitScale.DocumentLengthToMeters(blendRadius.Value), context);
        }
    }
}
