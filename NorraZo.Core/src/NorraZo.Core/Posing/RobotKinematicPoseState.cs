/*
 * Holds an immutable snapshot of a robot pose as two matched lists of seven transforms, the base
 * followed by six joints. It copies both lists, so the caller can change them afterwards without
 * effect. Flange and TCP transforms and poses are derived on each access from the last forward
 * transform, with an optional tool offset.
 */
namespace NorraZo.Core.Posing
{
    using NorraZo.Core.Geometry;
    using NorraZo.Core.Kinematics;
    using NorraZo.Core.Tools;
    using System;
    using System.Collections.Generic;

    public sealed class RobotKinematicPoseState
    {
        public RobotKinematicPoseState(IReadOnlyList<Matrix4x4D> forwardTransforms, IReadOnlyList<Matrix4x4D> poseTransforms)
        {
            if (forwardTransforms == null)
            {
                throw new ArgumentNullException(nameof(forwardTransforms));
            }

            if (poseTransforms == null)
            {
                throw new ArgumentNullException(nameof(poseTransforms));
            }

            // Both lists must have exactly seven entries; index 6 is then the flange transform
            // that FlangeTransform reads.
            if (forwardTransforms.Count != 7 || poseTransforms.Count != forwardTransforms.Count)
            {
                throw new ArgumentException("A pose must contain the base and six joint transforms.");
            }

            this.ForwardTransforms = Array.AsReadOnly(Copy(forwardTransforms));
            this.PoseTransforms = Array.AsReadOnly(Copy(poseTransforms));
        }

        public IReadOnlyList<Matrix4x4D> ForwardTransforms { get; }

        public IReadOnlyList<Matrix4x4D> PoseTransforms { get; }

        public Matrix4x4D FlangeTransform
        {
            get { return this.ForwardTransforms[6]; }
        }

        public Pose FlangePose
        {
            // Converted anew on every access; nothing is cached.
            get { return Pose.FromMatrix(this.FlangeTransform); }
        }

        public Matrix4x4D GetTcpTransform(ToolKinematicState tool)
        {
            // Without a tool the TCP is the flange itself. Otherwise the flange-to-TCP offset is
            // multiplied on the right, so it applies in the flange's own frame.
            return tool == null
                ? this.FlangeTransform
                : this.FlangeTransform * tool.FlangeToTcpMatrix;
        }

        public Pose GetTcpPose(ToolKinematicState tool)
        {
            return Pose.FromMatrix(this.GetTcpTransform(tool));
        }

        /// <summary>
        /// Copies the elements into a new array, so the wrapped list no longer depends on the
        /// caller's collection.
        /// </summary>
        private static Matrix4x4D[] Copy(IReadOnlyList<Matrix4x4D> values)
        {
            Matrix4x4D[] copy = new Matrix4x4D[values.Count];
            for (int index = 0; index < copy.Length; index++)
            {
                copy[index] = values[index];
            }

            return copy;
        }
    }
}
