/*
 * Describes a circular arc as a local frame plus a radius and a signed sweep angle. The frame's
 * origin is the centre, its x axis points at the first point and its z axis is the plane normal.
 * TryCreate fits the circle through three points, measures the second and third points' angles
 * about the normal, and picks the sweep that passes through the second point. PointAt turns a
 * parameter into an angle linearly and maps the matching point of the local circle through the
 * frame.
 */
using System;
using NorraZo.Core.Kinematics;

namespace NorraZo.Core.Geometry
{
    public readonly struct CircularArc : IEquatable<CircularArc>
    {
        /// <summary>
        /// Compared against squared lengths in the degeneracy checks and against plain lengths in
        /// the on-circle checks, as an absolute value in the points' own units.
        /// </summary>
        private const double GeometryTolerance = 1e-12;

        public CircularArc(Pose frame, double radius, double sweepAngleRadians)
        {
            if (double.IsNaN(radius) || double.IsInfinity(radius) || radius <= 0.0)
                throw new ArgumentOutOfRangeException(nameof(radius), "A finite positive radius is required.");
            if (double.IsNaN(sweepAngleRadians) || double.IsInfinity(sweepAngleRadians))
                throw new ArgumentOutOfRangeException(nameof(sweepAngleRadians), "A finite sweep angle is required.");

            Frame = frame;
            Radius = radius;
            SweepAngleRadians = sweepAngleRadians;
        }

        public Pose Frame { get; }

        public double Radius { get; }

        public double SweepAngleRadians { get; }

        public static bool TryCreate(
            Vector3 start,
            Vector3 via,
            Vector3 end,
            out CircularArc arc,
            out double viaParameter)
        {
            var a = via - start;
            var b = end - start;
            // The cross product is the plane normal. Its squared length is zero when the three
            // points are collinear, which would also make the centre formula divide by zero.
            var cross = Vector3.Cross(a, b);
            var denominator = cross.LengthSquared;
            if (a.LengthSquared <= GeometryTolerance ||
                b.LengthSquared <= GeometryTolerance ||
                (end - via).LengthSquared <= GeometryTolerance ||
                denominator <= GeometryTolerance)
            {
                arc = default;
                viaParameter = 0.0;
                return false;
            }

            // Circumcentre of the triangle. For start (1,0,0), via (0,1,0) and end (-1,0,0), a×b
            // is (0,0,2), the numerator is (-8,0,0) and the divisor 8, so the centre is the origin
            // and the radius is 1.
            var center = start + (a.LengthSquared *
                                  Vector3.Cross(b, cross) +
                                  b.LengthSquared *
                                  Vector3.Cross(cross, a)) /
                         (2.0 * denominator);
            var radial0 = start - center;
            var radialVia = via - center;
            var radialEnd = end - center;
            var radius = radial0.Length;
            // Rounding on near-collinear input can push the recomputed distances apart, so via and
            // end are rechecked to lie on the same circle as the start.
            if (radius <= GeometryTolerance ||
                Math.Abs(radialVia.Length - radius) > GeometryTolerance ||
                Math.Abs(radialEnd.Length - radius) > GeometryTolerance)
            {
                arc = default;
                viaParameter = 0.0;
                return false;
            }

            var zAxis = cross.Normalized();
            var xAxis = radial0 / radius;
            // Because x points at the start, angle zero is the start point, and y completes a
            // right-handed frame in which angles grow anticlockwise about the normal.
            var yAxis = Vector3.Cross(zAxis, xAxis).Normalized();
            var viaAngle = SignedAngle(radial0, radialVia, zAxis);
            var endAngle = SignedAngle(radial0, radialEnd, zAxis);
            // In the example above the via angle is π/2 and the end angle is π, so the sweep is π
            // and the via parameter is 0.5.
            var sweep = ResolveSweepThroughVia(viaAngle, endAngle);
            if (Math.Abs(sweep) <= GeometryTolerance)
            {
                arc = default;
                viaParameter = 0.0;
                return false;
            }

            var frame = new Pose(center, QuaternionFromAxes(xAxis, yAxis, zAxis));
            arc = new CircularArc(frame, radius, sweep);
            viaParameter = viaAngle / sweep;
            // Succeeds only when the via point lies strictly inside the sweep; on a false result
            // here, arc and viaParameter still hold the fitted values.
            return viaParameter > 0.0 && viaParameter < 1.0;
        }

        public Vector3 PointAt(double parameter)
        {
            if (double.IsNaN(parameter) || double.IsInfinity(parameter))
                throw new ArgumentOutOfRangeException(nameof(parameter), "A finite parameter is required.");

            // Angle grows linearly with the parameter, so 0 gives the start point and 1 the end,
            // while values outside [0, 1] continue along the same circle.
            var theta = SweepAngleRadians * parameter;
            var localPoint = new Vector3(
                Radius * Math.Cos(theta),
                Radius * Math.Sin(theta),
                0.0);
            return Frame.TransformPoint(localPoint);
        }

        /// <summary>
        /// Exact component comparison with no tolerance.
        /// </summary>
        public bool Equals(CircularArc other)
        {
            return Frame.Equals(other.Frame) &&
                   Radius.Equals(other.Radius) &&
                   SweepAngleRadians.Equals(other.SweepAngleRadians);
        }

        public override bool Equals(object obj)
        {
            return obj is CircularArc arc && Equals(arc);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Frame.GetHashCode();
                hashCode = (hashCode * 397) ^ Radius.GetHashCode();
                hashCode = (hashCode * 397) ^ SweepAngleRadians.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(CircularArc left, CircularArc right) => left.Equals(right);
        public static bool operator !=(CircularArc left, CircularArc right) => !left.Equals(right);

        /// <summary>
        /// Shifts the end angle by whole turns until it lies past the via angle in the via's
        /// direction, so the arc reaches the via point before it ends. For via π/2 and end -π/2 the
        /// result is 3π/2; for via -π/2 and end π/2 it is -3π/2.
        /// </summary>
        private static double ResolveSweepThroughVia(double viaAngle, double endAngle)
        {
            const double fullCircle = 2.0 * Math.PI;
            if (viaAngle > 0.0)
            {
                while (endAngle <= viaAngle)
                    endAngle += fullCircle;
                return endAngle;
            }

            while (endAngle >= viaAngle)
                endAngle -= fullCircle;
            return endAngle;
        }

        /// <summary>
        /// Angle from start to end about the given normal, in (-π, π]; atan2 keeps it accurate near
        /// 0 and π.
        /// </summary>
        private static double SignedAngle(Vector3 start, Vector3 end, Vector3 normal)
        {
            var cross = Vector3.Cross(start, end);
            return Math.Atan2(Vector3.Dot(normal, cross), Vector3.Dot(start, end));
        }

        private static Quaternion QuaternionFromAxes(Vector3 xAxis, Vector3 yAxis, Vector3 zAxis)
        {
            // The three axes become the matrix columns, so the resulting orientation rotates local
            // x, y and z onto them.
            return Pose.FromMatrix(new Matrix4x4D(
                xAxis.X, yAxis.X, zAxis.X, 0.0,
                xAxis.Y, yAxis.Y, zAxis.Y, 0.0,
                xAxis.Z, yAxis.Z, zAxis.Z, 0.0,
                0.0, 0.0, 0.0, 1.0)).Orientation;
        }
    }
}
