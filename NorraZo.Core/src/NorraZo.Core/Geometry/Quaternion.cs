using System;

namespace NorraZo.Core.Geometry
{
    public readonly struct Quaternion : IEquatable<Quaternion>
    {
        public static Quaternion Identity => new Quaternion(0.0, 0.0, 0.0, 1.0);

        public Quaternion(double x, double y, double z, double w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double W { get; }

        public Quaternion Inverse()
        {
            var lengthSquared = X * X + Y * Y + Z * Z + W * W;
            return new Quaternion(-X / lengthSquared, -Y / lengthSquared, -Z / lengthSquared, W / lengthSquared);
        }

        public Vector3 Rotate(Vector3 vector)
        {
            var axis = new Vector3(X, Y, Z);
            var t = 2.0 * Vector3.Cross(axis, vector);
            return vector + W * t + Vector3.Cross(axis, t);
        }

        public static Quaternion Slerp(Quaternion start, Quaternion end, double parameter)
        {
            var dot = start.X * end.X + start.Y * end.Y + start.Z * end.Z + start.W * end.W;
            if (dot < 0.0)
            {
                end = new Quaternion(-end.X, -end.Y, -end.Z, -end.W);
                dot = -dot;
            }

            double startWeight;
            double endWeight;
            if (dot > 0.9995)
            {
                startWeight = 1.0 - parameter;
                endWeight = parameter;
            }
            else
            {
                var angle = Math.Acos(Math.Min(1.0, dot));
                var sine = Math.Sin(angle);
                startWeight = Math.Sin((1.0 - parameter) * angle) / sine;
                endWeight = Math.Sin(parameter * angle) / sine;
            }

            var x = startWeight * start.X + endWeight * end.X;
            var y = startWeight * start.Y + endWeight * end.Y;
            var z = startWeight * start.Z + endWeight * end.Z;
            var w = startWeight * start.W + endWeight * end.W;
            var length = Math.Sqrt(x * x + y * y + z * z + w * w);
            return new Quaternion(x / length, y / length, z / length, w / length);
        }

        public static Quaternion operator *(Quaternion left, Quaternion right)
        {
            return new Quaternion(
                left.W * right.X + left.X * right.W + left.Y * right.Z - left.Z * right.Y,
                left.W * right.Y - left.X * right.Z + left.Y * right.W + left.Z * right.X,
                left.W * right.Z + left.X * right.Y - left.Y * right.X + left.Z * right.W,
                left.W * right.W - left.X * right.X - left.Y * right.Y - left.Z * right.Z);
        }

        public bool Equals(Quaternion other)
        {
            return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z) && W.Equals(other.W);
        }

        public override bool Equals(object obj)
        {
            return obj is Quaternion other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = X.GetHashCode();
                hash = (hash * 397) ^ Y.GetHashCode();
                hash = (hash * 397) ^ Z.GetHashCode();
                return (hash * 397) ^ W.GetHashCode();
            }
        }

        public static bool operator ==(Quaternion left, Quaternion right) => left.Equals(right);
        public static bool operator !=(Quaternion left, Quaternion right) => !left.Equals(right);
    }
}
