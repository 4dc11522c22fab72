namespace NorraZo.Core.Kinematics
{
    using System;

    public readonly struct JointPositionLimitViolation
    {
        public JointPositionLimitViolation(int jointIndex, double angleRadians, double minimumRadians, double maximumRadians)
        {
            this.JointIndex = jointIndex;
            this.AngleRadians = angleRadians;
            this.MinimumRadians = minimumRadians;
            this.MaximumRadians = maximumRadians;
        }

        public int JointIndex { get; }

        public double AngleRadians { get; }

        public double MinimumRadians { get; }

        public double MaximumRadians { get; }

        public double AngleDegrees => this.AngleRadians * (180.0 / Math.PI);

        public double MinimumDegrees => this.MinimumRadians * (180.0 / Math.PI);

        public double MaximumDegrees => this.MaximumRadians * (180.0 / Math.PI);

        public override string ToString()
        {
            return $"Joint {this.JointIndex + 1} resolves to {this.AngleDegrees:F2}°, outside its permitted range "
                + $"[{this.MinimumDegrees:F2}°, {this.MaximumDegrees:F2}°].";
        }
    }
}
