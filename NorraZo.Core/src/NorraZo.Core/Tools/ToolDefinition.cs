/*
 * Validates and stores a tool's description. The weight must be finite and non-negative, a blank
 * name is stored as null, and any other name is trimmed.
 */
using System;
using NorraZo.Core.Geometry;

namespace NorraZo.Core.Tools
{
    /// <summary>
    /// Describes a rigid tool attached to the robot flange: its flange-to-TCP
    /// transform, its centre of gravity and its payload weight.
    /// </summary>
    public sealed class ToolDefinition
    {
        /// <param name="tcp">
        ///   Flange-to-TCP transform.
        /// </param>
        public ToolDefinition(
            Pose tcp,
            string name = null,
            Vector3 centerOfGravity = default,
            double weightKg = 0d
        )
        {
            if (
                double.IsNaN(weightKg)
                || double.IsInfinity(weightKg)
                || weightKg < 0d
            )
            {
                throw new ArgumentOutOfRangeException(
                    nameof(weightKg),
                    "Weight must be a finite value greater than or equal to zero."
                );
            }

            Tcp = tcp;
            // Trimming stores "  Gripper " as "Gripper". Whitespace-only names become null, not
            // empty.
            Name = string.IsNullOrWhiteSpace(name)
                ? null
                : name.Trim();
            CenterOfGravity = centerOfGravity;
            WeightKg = weightKg;
        }

        public Pose Tcp { get; }
        public string Name { get; }
        public Vector3 CenterOfGravity { get; }
        public double WeightKg { get; }

        public override string ToString()
        {
            string label = string.IsNullOrWhiteSpace(Name)
                ? "Tool"
                : "Tool \"" + Name + "\"";
            // The weight shows up to three decimals in the current culture. So name Gripper with
            // 1.23456 kg gives Tool "Gripper" (1.235 kg), and no name gives Tool (1.235 kg).
            return string.Format("{0} ({1:0.###} kg)", label, WeightKg);
        }
    }
}
