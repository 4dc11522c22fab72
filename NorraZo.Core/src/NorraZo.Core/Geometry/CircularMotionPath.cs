/*
 * Builds a circular tool path from start, via and target poses. Positions follow a CircularArc
 * fitted through the three positions, and orientation follows the chosen CircularOrientationMode.
 * Instances come only from TryCreate, which returns false for an undefined mode or a failed arc
 * fit. PointAt clamps its parameter to [0, 1] and evaluates position and orientation at that same
 * value.
 */
using System;
using NorraZo.Core.Commands;

namespace NorraZo.Core.Geometry
{
    public sealed class CircularMotionPath
    {
        private CircularMotionPath(
            Pose startPose,
            Pose viaPose,
            Pose targetPose,
            CircularOrientationMode orientationMode,
            CircularArc arc,
            double viaParameter)
        {
            StartPose = startPose;
            ViaPose = viaPose;
            TargetPose = targetPose;
            OrientationMode = orientationMode;
            Arc = arc;
            ViaParameter = viaParameter;
        }

        public Pose StartPose { get; }

        public Pose ViaPose { get; }

        public Pose TargetPose { get; }

        public CircularOrientationMode OrientationMode { get; }

        public CircularArc Arc { get; }

        public double ViaParameter { get; }

        public Pose PointAt(double parameter)
        {
            if (double.IsNaN(parameter) || double.IsInfinity(parameter))
                throw new ArgumentOutOfRangeException(nameof(parameter));

            // NaN is rejected first because Math.Max and Math.Min would carry it through instead
            // of clamping it.
            var clamped = Math.Max(0.0, Math.Min(1.0, parameter));
            return new Pose(Arc.PointAt(clamped), OrientationAt(clamped));
        }

        public static bool TryCreate(
            Pose startPose,
            Pose viaPose,
            Pose targetPose,
            CircularOrientationMode orientationMode,
            out CircularMotionPath path)
        {
            // Enum.IsDefined rejects integer values cast to the enum that name no member.
            if (!Enum.IsDefined(typeof(CircularOrientationMode), orientationMode) ||
                !CircularArc.TryCreate(
                    startPose.Position,
                    viaPose.Position,
                    targetPose.Position,
                    out var arc,
                    out var viaParameter))
            {
                path = null;
                return false;
            }

            path = new CircularMotionPath(
                startPose,
                viaPose,
                targetPose,
                orientationMode,
                arc,
                viaParameter);
            return true;
        }

        private Quaternion OrientationAt(double parameter)
        {
            if (OrientationMode == CircularOrientationMode.LinearRotationVector)
                return Quaternion.Slerp(StartPose.Orientation, TargetPose.Orientation, parameter);

            // Otherwise the start orientation turns about the arc normal by the angle the position
            // has swept, and left multiplication applies that turn in the world frame. With a
            // sweep of π at parameter 0.5 the turn is π/2.
            var arcAxis = Arc.Frame.Orientation.Rotate(new Vector3(0.0, 0.0, 1.0));
            var increment = Pose.FromRotationVector(Vector3.Zero, arcAxis * (Arc.SweepAngleRadians * parameter));
            return increment.Orientation * StartPose.Orientation;
        }
    }
}
