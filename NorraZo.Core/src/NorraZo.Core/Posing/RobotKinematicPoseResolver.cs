/*
 * Builds a forward-kinematics solver for one robot from the robot's own DH parameters, or from the
 * model library when it has none, and turns six joint values into per-link transforms. At
 * construction it evaluates every link at all-zero joints and keeps the inverse of each result.
 * Resolve multiplies each current link transform by that stored inverse, which gives each link's
 * motion relative to its zero pose. ResolveForwardTransforms and Resolve check the joint array
 * first and hand their results to RobotKinematicPoseState, which expects seven transforms.
 */
namespace NorraZo.Core.Posing
{
    using NorraZo.Core.Kinematics;
    using NorraZo.Core.RobotModel;
    using System;
    using System.Collections.Generic;

    public sealed class RobotKinematicPoseResolver
    {
        private readonly UrKinematicsSolver solver;
        /// <summary>
        /// One entry for each transform that ForwardAll returns at zero joints. Resolve indexes
        /// this array in step with each new ForwardAll result, so both must have the same count.
        /// </summary>
        private readonly Matrix4x4D[] inverseZeroPoseTransforms;

        /// <summary>
        /// Used both for the all-zero reference vector and for the length check in ValidateJoints.
        /// </summary>
        public const int SampledJointCount = 6;

        public RobotKinematicPoseResolver(RobotKinematicDefinition robot)
        {
            if (robot == null)
            {
                throw new ArgumentNullException(nameof(robot));
            }

            RobotDhParameters dhParameters = robot.DhParameters;
            // Explicit DH parameters take precedence; the model library is consulted only when
            // they are null.
            UrKinematics kinematics = dhParameters != null
                ? new UrKinematics(dhParameters.D, dhParameters.A, dhParameters.Alpha)
                : UrKinematicsModelLibrary.GetRobotKinematics(robot.Model);
            this.solver = new UrKinematicsSolver(kinematics);

            // new double[6] is all zeros, the reference pose that every pose transform is measured
            // from.
            IReadOnlyList<Matrix4x4D> zeroTransforms = this.solver.ForwardAll(new double[SampledJointCount]);
            Matrix4x4D[] inverseZeroTransforms = new Matrix4x4D[zeroTransforms.Count];
            for (int index = 0; index < zeroTransforms.Count; index++)
            {
                inverseZeroTransforms[index] = zeroTransforms[index].InvertHomogeneous();
            }

            this.inverseZeroPoseTransforms = inverseZeroTransforms;
        }

        public UrKinematicsSolver Solver
        {
            get { return this.solver; }
        }

        /// <summary>
        /// Passes the joints straight to Forward, without the null and length check that
        /// ResolveForwardTransforms applies.
        /// </summary>
        public Matrix4x4D ResolveFlangeTransform(double[] joints)
        {
            return this.solver.Forward(joints);
        }

        public IReadOnlyList<Matrix4x4D> ResolveForwardTransforms(double[] joints)
        {
            ValidateJoints(joints);
            return this.solver.ForwardAll(joints);
        }

        public RobotKinematicPoseState Resolve(double[] joints)
        {
            IReadOnlyList<Matrix4x4D> forwardTransforms = this.ResolveForwardTransforms(joints);
            Matrix4x4D[] poseTransforms = new Matrix4x4D[forwardTransforms.Count];
            for (int index = 0; index < poseTransforms.Length; index++)
            {
                // Current times inverse-zero maps a point, placed in base coordinates at the
                // link's zero-pose location, to where the link carries it now. At zero joints
                // every product is the identity.
                poseTransforms[index] = forwardTransforms[index] * this.inverseZeroPoseTransforms[index];
            }

            return new RobotKinematicPoseState(forwardTransforms, poseTransforms);
        }

        private static void ValidateJoints(double[] joints)
        {
            if (joints == null)
            {
                throw new ArgumentNullException(nameof(joints));
            }

            if (joints.Length != SampledJointCount)
            {
                throw new ArgumentException("Joint values must contain exactly 6 values.", nameof(joints));
            }
        }
    }
}
