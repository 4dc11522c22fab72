namespace NorraZo.Core.Kinematics
{
    using System;

    public static class UrDexterityCalculator
    {
        public static double Calculate(double[] joints, UrKinematics kinematics)
        {
            if (joints == null)
            {
                throw new ArgumentNullException(nameof(joints));
            }

            if (kinematics == null)
            {
                throw new ArgumentNullException(nameof(kinematics));
            }

            if (joints.Length != 6)
            {
                throw new ArgumentException("joints must contain exactly 6 values.", nameof(joints));
            }

            double shoulder = joints[1];
            double elbow = joints[2];
            double wrist1 = joints[3];
            double wrist2 = joints[4];

            return (Math.Sin(elbow) * Math.Sin(wrist2) * kinematics.A2 * kinematics.A3) *
                (Math.Cos(shoulder) * kinematics.A2 + Math.Cos(shoulder + elbow) * kinematics.A3 +
                    Math.Sin(shoulder + elbow + wrist1) * kinematics.D5);
        }

        public static double CalculateDhLess(double[] joints)
        {
            if (joints == null)
            {
                throw new ArgumentNullException(nameof(joints));
            }

            if (joints.Length != 6)
            {
                throw new ArgumentException("joints must contain exactly 6 values.", nameof(joints));
            }

            return Math.Abs(Math.Sin(joints[2]) * Math.Sin(joints[4]));
        }

        public static double CalculateNormalized(double[] joints, UrKinematics kinematics)
        {
            double denominator = Math.Abs(kinematics.A2 * kinematics.A3) *
                (Math.Abs(kinematics.A2) + Math.Abs(kinematics.A3) + Math.Abs(kinematics.D5));
            if (denominator <= 1e-12)
            {
                return 0.0;
            }

            return Math.Min(1.0, Math.Abs(Calculate(joints, kinematics)) / denominator);
        }
    }
}
