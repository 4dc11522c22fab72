/*
 * Rigid transform made of a position and a quaternion orientation, applied to a point as rotate
 * then translate. Poses compose by multiplication, invert, interpolate, and convert to and from
 * rotation vectors and 4×4 homogeneous matrices that keep the position in the last column.
 * Equality and hashing compare exact components.
 */
using System;
using NorraZo.Core.Kinematics;

namespace NorraZo.Core.Geometry
{
    public readonly struct Pose : IEquatable<Pose>
    {
        public static Pose Identity => new Pose(Vector3.Zero, Quaternion.Identity);

        public Pose(Vector3 position, Quaternion orientation)
        {
            Position = position;
            Orientation = orientation;
        }

        public Vector3 Position { get; }
        public Quaternion Orientation { get; }

        public Pose Inverse()
        {
            var inverseOrientation = Orientation.Inverse();
            // A point maps to R(p) + t, so the inverse rotates by R⁻¹ and translates by R⁻¹(-t).
            return new Pose(inverseOrientation.Rotate(-Position), inverseOrientation);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            return Position + Orientation.Rotate(point);
        }

        public static Pose operator *(Pose left, Pose right)
        {
            // The right pose is applied first and the left pose second, as with matrix products.
            return new Pose(left.TransformPoint(right.Position), left.Orientation * right.Orientation);
        }

        public static Pose Interpolate(Pose start, Pose end, double parameter)
        {
            return new Pose(
                Vector3.Lerp(start.Position, end.Position, parameter),
                Quaternion.Slerp(start.Orientation, end.Orientation, parameter));
        }

        public Vector3 ToRotationVector()
        {
            var x = Orientation.X;
            var y = Orientation.Y;
            var z = Orientation.Z;
            var w = Orientation.W;
            // q and -q are the same rotation, and forcing w ≥ 0 keeps the angle in [0, π].
            if (w < 0.0)
            {
                x = -x;
                y = -y;
                z = -z;
                w = -w;
            }

            var vectorLength = Math.Sqrt(x * x + y * y + z * z);
            // Near identity the axis is undefined, and dividing by the tiny vector length would
            // blow up, so zero is returned.
            if (vectorLength < 1e-12)
                return Vector3.Zero;

            // For a unit quaternion the vector length is sin(θ/2) and w is cos(θ/2). A quarter
            // turn about z, (0, 0, 0.7071, 0.7071), gives θ = π/2 and the vector (0, 0, 1.5708).
            var angle = 2.0 * Math.Atan2(vectorLength, w);
            var scale = angle / vectorLength;
            return new Vector3(x * scale, y * scale, z * scale);
        }

        public static Pose FromRotationVector(Vector3 position, Vector3 rotationVector)
        {
            var angle = rotationVector.Length;
            if (angle < 1e-12)
                return new Pose(position, Quaternion.Identity);

            // The vector's length is the angle and its direction is the axis. The factor
            // sin(θ/2)/θ both normalises the axis and scales it, so the quaternion comes out unit
            // length.
            var factor = Math.Sin(angle / 2.0) / angle;
            return new Pose(position, new Quaternion(
                rotationVector.X * factor,
                rotationVector.Y * factor,
                rotationVector.Z * factor,
                Math.Cos(angle / 2.0)));
        }

        /// <summary>
        /// The upper 3×3 is the rotation matrix of the quaternion, which assumes unit length, and
        /// the position sits in the last column (M03, M13, M23), where FromMatrix reads it back.
        /// </summary>
        public Matrix4x4D ToMatrix()
        {
            return new Matrix4x4D(
                1.0 - 2.0 * (Orientation.Y * Orientation.Y + Orientation.Z * Orientation.Z),
                2.0 * (Orientation.X * Orientation.Y - Orientation.Z * Orientation.W),
                2.0 * (Orientation.X * Orientation.Z + Orientation.Y * Orientation.W),
                Position.X,
                2.0 * (Orientation.X * Orientation.Y + Orientation.Z * Orientation.W),
                1.0 - 2.0 * (Orientation.X * Orientation.X + Orientation.Z * Orientation.Z),
                2.0 * (Orientation.Y * Orientation.Z - Orientation.X * Orientation.W),
                Position.Y,
                2.0 * (Orientation.X * Orientation.Z - Orientation.Y * Orientation.W),
                2.0 * (Orientation.Y * Orientation.Z + Orientation.X * Orientation.W),
                1.0 - 2.0 * (Orientation.X * Orientation.X + Orientation.Y * Orientation.Y),
                Position.Z,
                0.0,
                0.0,
                0.0,
                1.0);
        }

        public static Pose FromMatrix(Matrix4x4D matrix)
        {
            matrix.ThrowIfNotFinite(nameof(matrix));

            return new Pose(
                new Vector3(matrix.M03, matrix.M13, matrix.M23),
                FromRotationMatrix(matrix));
        }

        public bool Equals(Pose other)
        {
            // q and -q compare unequal here even though they are the same rotation.
            return Position.Equals(other.Position) && Orientation.Equals(other.Orientation);
        }

        public override bool Equals(object obj)
        {
            return obj is Pose other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (Position.GetHashCode() * 397) ^ Orientation.GetHashCode();
            }
        }

        public static bool operator ==(Pose left, Pose right) => left.Equals(right);
        public static bool operator !=(Pose left, Pose right) => !left.Equals(right);

        /// <summary>
        /// Chooses the branch with the largest of the trace, M00, M11 and M22, so the square-root
        /// argument stays large and the divisions stay well conditioned; each scale is four times
        /// the component set to 0.25·scale. Identity takes the first branch with scale 4 and gives
        /// w = 1. A half turn about x has trace -1 and takes the second branch with scale 4, giving
        /// x = 1. The result is not renormalised, so the upper 3×3 is expected to be a rotation.
        /// </summary>
        private static Quaternion FromRotationMatrix(Matrix4x4D matrix)
        {
            var trace = matrix.M00 + matrix.M11 + matrix.M22;
            double x;
            double y;
            double z;
            double w;

            if (trace > 0.0)
            {
                var scale = Math.Sqrt(trace + 1.0) * 2.0;
                w = 0.25 * scale;
                x = (matrix.M21 - matrix.M12) / scale;
                y = (matrix.M02 - matrix.M20) / scale;
                z = (matrix.M10 - matrix.M01) / scale;
            }
            else if (matrix.M00 > matrix.M11 && matrix.M00 > matrix.M22)
            {
                var scale = Math.Sqrt(1.0 + matrix.M00 - matrix.M11 - matrix.M22) * 2.0;
                w = (matrix.M21 - matrix.M12) / scale;
                x = 0.25 * scale;
                y = (matrix.M01 + matrix.M10) / scale;
                z = (matrix.M02 + matrix.M20) / scale;
            }
            else if (matrix.M11 > matrix.M22)
            {
                var scale = Math.Sqrt(1.0 + matrix.M11 - matrix.M00 - matrix.M22) * 2.0;
                w = (matrix.M02 - matrix.M20) / scale;
                x = (matrix.M01 + matrix.M10) / scale;
                y = 0.25 * scale;
                z = (matrix.M12 + matrix.M21) / scale;
            }
            else
            {
                var scale = Math.Sqrt(1.0 + matrix.M22 - matrix.M00 - matrix.M11) * 2.0;
                w = (matrix.M10 - matrix.M01) / scale;
                x = (matrix.M02 + matrix.M20) / scale;
                y = (matrix.M12 + matrix.M21) / scale;
                z = 0.25 * scale;
            }

            return new Quaternion(x, y, z, w);
        }
    }
}
