namespace NorraZo.Core.Kinematics
{
    using System;

    public readonly struct JointAngles : IEquatable<JointAngles>
    {
        public JointAngles(double j0, double j1, double j2, double j3, double j4, double j5)
        {
            this.J0 = j0;
            this.J1 = j1;
            this.J2 = j2;
            this.J3 = j3;
            this.J4 = j4;
            this.J5 = j5;
            this.ThrowIfNotFinite();
        }

        public double J0 { get; }

        public double J1 { get; }

        public double J2 { get; }

        public double J3 { get; }

        public double J4 { get; }

        public double J5 { get; }

        public double this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return this.J0;
                    case 1: return this.J1;
                    case 2: return this.J2;
                    case 3: return this.J3;
                    case 4: return this.J4;
                    case 5: return this.J5;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public static JointAngles Lerp(JointAngles start, JointAngles end, double parameter)
        {
            return new JointAngles(
                start.J0 + ((end.J0 - start.J0) * parameter),
                start.J1 + ((end.J1 - start.J1) * parameter),
                start.J2 + ((end.J2 - start.J2) * parameter),
                start.J3 + ((end.J3 - start.J3) * parameter),
                start.J4 + ((end.J4 - start.J4) * parameter),
                start.J5 + ((end.J5 - start.J5) * parameter));
        }

        public bool Equals(JointAngles other)
        {
            return this.J0.Equals(other.J0)
                && this.J1.Equals(other.J1)
                && this.J2.Equals(other.J2)
                && this.J3.Equals(other.J3)
                && this.J4.Equals(other.J4)
                && this.J5.Equals(other.J5);
        }

        public override bool Equals(object obj)
        {
            return obj is JointAngles value && this.Equals(value);
        }

        public override int GetHashCode()
        {
            int hash = this.J0.GetHashCode();
            hash = (hash * 397) ^ this.J1.GetHashCode();
            hash = (hash * 397) ^ this.J2.GetHashCode();
            hash = (hash * 397) ^ this.J3.GetHashCode();
            hash = (hash * 397) ^ this.J4.GetHashCode();
            hash = (hash * 397) ^ this.J5.GetHashCode();
            return hash;
        }

        private void ThrowIfNotFinite()
        {
            for (int index = 0; index < 6; index++)
            {
                if (double.IsNaN(this[index]) || double.IsInfinity(this[index]))
                {
                    throw new ArgumentOutOfRangeException(nameof(J0), "Joint angles must be finite.");
                }
            }
        }
    }
}
