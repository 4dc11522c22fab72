/*
 * Turns a joint motion command into one UR movej call, wrapped by the shared motion envelope. The
 * joint target is either absolute or added to the robot's actual joint positions at run time.
 * Joint speed settings, an optional time override and an optional blend radius follow the target.
 */
using NorraZo.Core.Commands;
using System.Collections.Generic;

namespace NorraZo.Execution.Export.UrScript
{
    public sealed class JointMotionUrScriptSerializer : IUrScriptCommandSerializer
    {
        public bool CanSerialize(Command command)
        {
            return command is JointMotionCommand;
        }

        public IEnumerable<string> Serialize(Command command, UrScriptSerializationContext context)
        {
            var jointMotion = command as JointMotionCommand;

            // Because Serialize uses yield return, this exception surfaces only when the result is
            // enumerated.
            if (jointMotion == null)
                throw new System.ArgumentException("Command must be a joint motion command.", nameof(command));

            var functionName = UrScriptCommandSerializationHelpers.ResolveMotionFunctionName(jointMotion, "movej", context);
            var blendRadius = UrScriptCommandSerializationHelpers.ResolveBlendRadius(jointMotion, context);
            string targetExpression;

            // Relative joint targets are offsets added to get_actual_joint_positions(). This is
            // the measured joint state, whereas the cartesian serializers offset from
            // get_target_tcp_pose().
            if (jointMotion.IsRelative)
            {
                targetExpression = "get_actual_joint_positions() + " +
                    UrScriptValueFormatter.FormatJointArray(jointMotion.JointTarget, context);
            }
            else
            {
                targetExpression = UrScriptValueFormatter.FormatJointArray(jointMotion.JointTarget, context);
            }

            var motionLine = SerializeMove(functionName, targetExpression, jointMotion, blendRadius, context);

            foreach (var line in UrScriptCommandSerializationHelpers.ApplyMotionEnvelope(jointMotion, motionLine, context))
                yield return line;
        }

        private static string FormatBlend(double? blendRadius, UrScriptSerializationContext context)
        {
            // Null, zero or negative radii emit nothing. A positive radius is scaled from document
            // length units to meters.
            if (!blendRadius.HasValue || blendRadius.Value <= 0)
                return string.Empty;

            return ", r=" + UrScriptValueFormatter.FormatNumber(context.UnitScale.DocumentLengthToMeters(blendRadius.Value), context);
        }

        /// <summary>
        /// Builds the call text name(target, a=…, v=…&lt;time override&gt;&lt;blend&gt;).
        /// Speed.JointMotion is always used, because only joint-space moves reach this serializer.
        /// </summary>
        private static string SerializeMove(
            string functionName,
            string targetExpression,
            JointMotionCommand jointMotion,
            double? blendRadius,
            UrScriptSerializationContext context)
        {
            var motionSettings = jointMotion.Speed.JointMotion;

            return
                $"{functionName}({targetExpression}, a={UrScriptValueFormatter.FormatNumber(motionSettings.Acceleration, context)}, v={UrScriptValueFormatter.FormatNumber(motionSettings.Velocity, context)}{UrScriptCommandSerializationHelpers.FormatTimeOverride(jointMotion.Speed.TimeValue, context)}{FormatBlend(blendRadius, context)})";
        }
    }
}
