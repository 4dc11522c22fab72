/*
 * Describes a robot by model and name, an optional parameter set, zero-pose joint frames, position
 * limits and a base frame. The parameters are copied on the way in and again on every read of
 * DhParameters. WithBaseFrame builds a new definition that differs only in its base frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraZo.Core.Geometry;
using NorraZo.Core.Kinematics;

namespace NorraZo.Core.RobotModel
{
    public sealed class RobotKinematicDefinition
    {
        private readonly RobotJointFrame[] zeroPoseJointFrames;
        private readonly RobotDhParameters dhParameters;

        public RobotKinematicDefinition(
            string model,
            string name,
            RobotDhParameters dhParameters,
            IEnumerable<RobotJointFrame> zeroPoseJointFrames,
            JointPositionLimits jointPositionLimits = null,
            Pose? baseFrame = null
        )
        {
            if (string.IsNullOrWhiteSpace(model))
            {
                throw new ArgumentException("Robot model is required.", nameof(model));
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Robot name is required.", nameof(name));
            }

            Model = model;
            Name = name;
            // A null parameter set is allowed and stays null. Otherwise a new instance is built,
            // so the caller's arrays are not shared.
            this.dhParameters = dhParameters == null ? null : new RobotDhParameters(
                dhParameters.D,
                dhParameters.A,
                dhParameters.Alpha
            );
            this.zeroPoseJointFrames = (
                zeroPoseJointFrames
                ?? throw new ArgumentNullException(nameof(zeroPoseJointFrames))
            ).ToArray();
            // Missing limits fall back to JointPositionLimits.Default, and a missing base frame
            // falls back to Pose.Identity.
            JointPositionLimits = jointPositionLimits ?? JointPositionLimits.Default;
            BaseFrame = baseFrame ?? Pose.Identity;
        }

        public string Model { get; }

        public string Name { get; }

        /// <summary>
        /// Each read allocates a fresh copy, so cache the result when reading it repeatedly.
        /// </summary>
        public RobotDhParameters DhParameters => dhParameters == null ? null : new RobotDhParameters(
            dhParameters.D,
            dhParameters.A,
            dhParameters.Alpha
        );

        public IReadOnlyList<RobotJointFrame> ZeroPoseJointFrames => zeroPoseJointFrames;

        public JointPositionLimits JointPositionLimits { get; }

        public Pose BaseFrame { get; }

        public RobotKinematicDefinition WithBaseFrame(Pose baseFrame)
        {
            // The constructor runs again, so the joint frames and parameter arrays are copied once
            // more.
            return new RobotKinematicDefinition(
                Model, Name, DhParameters, zeroPoseJointFrames, JointPositionLimits, baseFrame
            );
        }
    }
}
