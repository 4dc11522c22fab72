/*
 * Turns numbers, booleans, strings, joint arrays, poses and vectors into URScript literal text.
 * Every number goes through FormatNumber, which applies the context's NumberFormat with the
 * invariant culture, so the output does not depend on the machine's locale.
 */
using System;
using System.Globalization;
using System.Linq;
using NorraZo.Core.Programs;

namespace NorraZo.Execution.Export.UrScript
{
    internal static class UrScriptValueFormatter
    {
        public static string FormatNumber(double value, UrScriptSerializationContext context)
        {
            return value.ToString(context.Options.NumberFormat, CultureInfo.InvariantCulture);
        }

        public static string FormatBoolean(bool value)
        {
            // The script syntax writes booleans capitalised.
            return value ? "True" : "False";
        }

        public static string FormatString(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // Backslash is escaped first, so the backslashes added for quotes and control
            // characters are not doubled again. Example: input a"b yields "a\"b" including the
            // outer quotes.
            return "\"" +
                value
                    .Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\r", "\\r")
                    .Replace("\n", "\\n")
                    .Replace("\t", "\\t") +
                "\"";
        }

        public static string FormatJointArray(
            double[] joints,
            UrScriptSerializationContext context)
        {
            if (joints == null)
            {
                throw new ArgumentNullException(nameof(joints));
            }

            // Produces a bracketed, comma-separated list; an empty array gives [].
            return "[" + string.Join(", ", joints.Select(joint => FormatNumber(joint, context))) + "]";
        }

        public static string FormatMetersPose(
            NorraZo.Core.Geometry.Pose metersPose,
            UrScriptSerializationContext context)
        {
            // Writes X, Y, Z position followed by the orientation as a rotation vector, inside
            // p[...]. No unit conversion is done here.
            var rotation = metersPose.ToRotationVector();
            return string.Format(
                CultureInfo.InvariantCulture,
                "p[{0}, {1}, {2}, {3}, {4}, {5}]",
                FormatNumber(metersPose.Position.X, context),
                FormatNumber(metersPose.Position.Y, context),
                FormatNumber(metersPose.Position.Z, context),
                FormatNumber(rotation.X, context),
                FormatNumber(rotation.Y, context),
                FormatNumber(rotation.Z, context));
        }

        public static string FormatToolDefinition(
            NorraZo.Core.Tools.ToolDefinition tool,
            UrScriptSerializationContext context)
        {
            // A null tool falls back to Pose.Identity.
            return FormatMetersPose(tool?.Tcp ?? NorraZo.Core.Geometry.Pose.Identity, context);
        }

        public static string FormatMetersVector(
            NorraZo.Core.Geometry.Vector3 vector,
            UrScriptSerializationContext context)
        {
            // Vectors use plain brackets without the p prefix, with components written as given.
            return string.Format(
                CultureInfo.InvariantCulture,
                "[{0}, {1}, {2}]",
                FormatNumber(vector.X, context),
                FormatNumber(vector.Y, context),
                FormatNumber(vector.Z, context));
        }
    }
}
