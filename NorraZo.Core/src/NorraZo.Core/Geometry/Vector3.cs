using System;

namespace NorraZo.Core.Geometry
{
    public readonly struct Vector3 : IEquatable<Vector3>
    {
        public static Vector3 Zero => new Vector3(0.0, 0.0, 0.0);

        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double LengthSquared => X * X + Y * Y + Z * Z;

        public double Length => Math.Sqrt(LengthSquared);

        public Vector3 Normalized()
        {
            var length = Length;
            if (length < 1e-12)
                throw new InvalidOperationException("A zero-length vector cannot be normalized.");

            return this / length;
        }

        public static Vector3 Cross(Vector3 left, Vector3 right)
        {
            return new Vector3(
                left.Y * right.Z - left.Z * right.Y,
                left.Z * right.X - left.X * right.Z,
                left.X * right.Y - left.Y * right.X);
        }

        public static double Dot(Vector3 left, Vector3 right)
        {
            return left.X * right.X + left.Y * right.Y + left.Z * right.Z;
        }

        public static Vector3 Lerp(Vector3 start, Vector3 end, double parameter)
        {
            return start + (end - start) * parameter;
        }

        public static Vector3 operator +(Vector3 left, Vector3 right) => new Vector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        public static Vector3 operator -(Vector3 left, Vector3 right) => new Vector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
        public static Vector3 operator -(Vector3 value) => new Vector3(-value.X, -value.Y, -value.Z);
        public static Vector3 operator *(Vector3 value, double scale) => new Vector3(value.X * scale, value.Y * scale, value.Z * scale);
        public static Vector3 operator *(double scale, Vector3 value) => value * scale;
        public static Vector3 operator /(Vector3 value, double divisor) => new Vector3(value.X / divisor, value.Y / divisor, value.Z / divisor);

        public bool Equals(Vector3 other)
        {
            return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        }

        public override bool Equals(object obj)
        {
            return obj is Vector3 other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = X.GetHashCode();
                hash = (hash * 397) ^ Y.GetHashCode();
                return (hash * 397) ^ Z.GetHashCode();
            }
        }

        public static bool operator ==(Vector3 left, Vector3 right) => left.Equals(right);
        public static bool operator !=(Vector3 left, Vector3 right) => !left.Equals(right);
    }
}
