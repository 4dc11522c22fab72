/*
 * An immutable value that pairs a joint's name and type with a pose. The constructor rejects a
 * null, empty or whitespace name or type, but default(RobotJointFrame) bypasses it and leaves both
 * null.
 */
using System;
using NorraZo.Core.Geometry;

namespace NorraZo.Core.RobotModel
{
    public readonly struct RobotJointFrame
    {
        public RobotJointFrame(string name, string type, Pose pose)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Joint name is required.", nameof(name));
            }

            if (string.IsNullOrWhiteSpace(type))
            {
                throw new ArgumentException("Joint type is required.", nameof(type));
            }

            Name = name;
            Type = type;
            Pose = pose;
        }

        public string Name { get; }

        public string Type { get; }

        public Pose Pose { get; }
    }
}
