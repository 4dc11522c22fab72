/*
 * Turns a cartesian motion command into a single UR script movej or movel call, then passes it
 * through the shared motion envelope. The target pose is converted from document coordinates into
 * the robot base frame, or composed onto the current target TCP pose for relative moves.
 * Acceleration and velocity come from the speed settings for the motion type. A time override and
 * a blend radius are appended after them.
 */
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using System.Collections.Generic;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class CartesianMotionUrScriptSerializer : IUrScriptCommandSerializer
    {
        public bool CanSerialize(Command command)
        {
            return command is CartesianMotionCommand;
        }

        /// <summary>
        /// Serialize is an iterator, so the type check and the unsupported-type exception fire only
        /// when the caller enumerates the result, not when it calls Serialize.
        /// </summary>
        public IEnumerable<string> Serialize(Command command, UrScriptSerializationContext context)
        {
            var motion = command as CartesianMotionCommand;

            if (motion == null)
                throw new System.ArgumentException("Command must be a cartesian motion command.", nameof(command));

            var targetExpression = FormatTargetExpression(motion, context);

            string motionFunction;
            // Only Joint and Linear map to UR functions. Any other MotionType value throws
            // NotSupportedException during enumeration.
            switch (motion.Type)
            {
                case MotionType.Joint:
                    motionFunction = UrScriptCommandSerializationHelpers.ResolveMotionFunctionName(motion, "movej", context);
                    break;
                case MotionType.Linear:
                    motionFunction = UrScriptCommandSerializationHelpers.ResolveMotionFunctionName(motion, "movel", context);
                    break;
                default:
                    throw new System.NotSupportedException($"Unsupported cartesian motion type: {motion.Type}.");
            }

            // ForMotionType selects the acceleration/velocity pair that matches the chosen
            // function, so movej and movel get their own limits.
            var motionSettings = motion.Speed.ForMotionType(motion.Type);
            var blendRadius = UrScriptCommandSerializationHelpers.ResolveBlendRadius(motion, context);
            // The output has the shape name(target, a=…, v=…, r=…). Whatever FormatTimeOverride
            // returns sits after v, and the r argument appears only for a positive blend radius.
            var motionLine = $"{motionFunction}({targetExpression}, a={UrScriptValueFormatter.FormatNumber(motionSettings.Acceleration, context)}, v={UrScriptValueFormatter.FormatNumber(motionSettings.Velocity, context)}{UrScriptCommandSerializationHelpers.FormatTimeOverride(motion.Speed.TimeValue, context)}{FormatBlend(blendRadius, context)})";

            foreach (var line in UrScriptCommandSerializationHelpers.ApplyMotionEnvelope(motion, motionLine, context))
                yield return line;
        }

        private static string FormatTargetExpression(CartesianMotionCommand motion, UrScriptSerializationContext context)
        {
            // Document poses are expressed relative to the robot's base frame before they are
            // formatted, for both absolute and relative targets with a reference.
            var frame = new RobotCoordinateFrame(context.Robot.BaseFrame);

            if (!motion.IsRelative)
                return UrScriptValueFormatter.FormatMetersPose(frame.ToRobotCoordinates(motion.Target), context);

            // With no reference, the reference is the identity and Target is used unconverted as
            // an offset. With a reference, both reference and target go through the base-frame
            // conversion, so only their difference matters.
            var reference = motion.RelativeReference == null ? Pose.Identity : frame.ToRobotCoordinates(motion.RelativeReference.Value);
            var relativeTarget = motion.RelativeReference == null ? motion.Target : frame.ToRobotCoordinates(motion.Target);

            // The generated expression computes pose_inv(reference)·target, the target seen from
            // the reference, and applies that offset to the controller's current target TCP pose.
            // With the identity reference this reduces to pose_trans(get_target_tcp_pose(),
            // target).
            return
                $"pose_trans(get_target_tcp_pose(), pose_trans(pose_inv({UrScriptValueFormatter.FormatMetersPose(reference, context)}), {UrScriptValueFormatter.FormatMetersPose(relativeTarget, context)}))";
        }

        private static string FormatBlend(double? blendRadius, UrScriptSerializationContext context)
        {
            // A null, zero or negative radius yields no r argument at all, so the controller's own
            // default applies. A positive radius is converted from document length units to meters
            // before formatting.
            if (!blendRadius.HasValue || blendRadius.Value <= 0)
                return string.Empty;

            return ", r=" + UrScriptValueFormatter.FormatNumber(context.UnitScale.DocumentLengthToMeters(blendRadius.Value), context);
        }
    }
}
