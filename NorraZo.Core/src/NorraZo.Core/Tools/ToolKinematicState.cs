using System;
using NorraZo.Core.Geometry;
using NorraZo.Core.Kinematics;

namespace NorraZo.Core.Tools
{
    /// <summary>
    /// Derived state of the currently-attached tool: its flange-to-TCP
    /// transform, its inverse, its CG offset, its payload, and the
    /// pre-packed 4x4 matrices of both transforms.
    /// </summary>
    public sealed class ToolKinematicState
    {
        public ToolKinematicState(Pose flangeToTcp, Vector3 centerOfGravity, double weightKg)
        {
            // The same check as ToolDefinition, because this public constructor can be called
            // without going through a tool definition.
            if (double.IsNaN(weightKg) || double.IsInfinity(weightKg) || weightKg < 0d)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(weightKg),
                    "Tool weight must be a finite value greater than or equal to zero."
                );
            }

            FlangeToTcp = flangeToTcp;
            // The inverse and both matrices are computed once here, so repeated kinematic use does
            // not rebuild them.
            TcpToFlange = flangeToTcp.Inverse();
            CenterOfGravity = centerOfGravity;
            WeightKg = weightKg;
            FlangeToTcpMatrix = flangeToTcp.ToMatrix();
            TcpToFlangeMatrix = TcpToFlange.ToMatrix();
        }

        /// <summary>
        /// The attached tool's flange-to-TCP transform.
        /// </summary>
        public Pose FlangeToTcp { get; }

        /// <summary>Inverse of <see cref="FlangeToTcp"/>.</summary>
        public Pose TcpToFlange { get; }

        /// <summary>
        /// Centre of gravity offset taken from the tool definition.
        /// </summary>
        public Vector3 CenterOfGravity { get; }

        /// <summary>Tool payload in kilograms.</summary>
        public double WeightKg { get; }

        /// <summary>Pre-packed <see cref="FlangeToTcp"/>.</summary>
        internal Matrix4x4D FlangeToTcpMatrix { get; }

        /// <summary>Pre-packed <see cref="TcpToFlange"/>.</summary>
        internal Matrix4x4D TcpToFlangeMatrix { get; }

        /// <summary>
        /// Builds the derived state for an optional tool. Returns
        /// <c>null</c> when <paramref name="tool"/> is <c>null</c>.
        /// </summary>
        public static ToolKinematicState FromTool(ToolDefinition tool)
        {
            // A null result stands for having no attached tool.
            return tool == null
                ? null
                : new ToolKinematicState(tool.Tcp, tool.CenterOfGravity, tool.WeightKg);
        }
    }
}
