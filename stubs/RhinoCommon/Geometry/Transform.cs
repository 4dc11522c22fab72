// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
namespace Rhino.Geometry;

public struct Transform
{
    public double M00 { get; set; }
    public double M01 { get; set; }
    public double M02 { get; set; }
    public double M03 { get; set; }
    public double M10 { get; set; }
    public double M11 { get; set; }
    public double M12 { get; set; }
    public double M13 { get; set; }
    public double M20 { get; set; }
    public double M21 { get; set; }
    public double M22 { get; set; }
    public double M23 { get; set; }
    public double M30 { get; set; }
    public double M31 { get; set; }
    public double M32 { get; set; }
    public double M33 { get; set; }

    public static Transform Identity => new Transform { M00 = 1.0, M11 = 1.0, M22 = 1.0, M33 = 1.0 };

    public static Transform Unset => FromArray(Enumerable.Repeat(RhinoMath.UnsetValue, 16).ToArray());

    public bool IsValid => ToArray().All(RhinoMath.IsValidDouble);

    public static Transform Translation(double dx, double dy, double dz)
    {
        var xform = Identity;
        xform.M03 = dx;
        xform.M13 = dy;
        xform.M23 = dz;
        return xform;
    }

    public static Transform Scale(Point3d anchor, double scaleFactor)
    {
        var xform = Identity;
        xform.M00 = scaleFactor;
        xform.M11 = scaleFactor;
        xform.M22 = scaleFactor;
        xform.M03 = anchor.X * (1.0 - scaleFactor);
        xform.M13 = anchor.Y * (1.0 - scaleFactor);
        xform.M23 = anchor.Z * (1.0 - scaleFactor);
        return xform;
    }

    public static Transform RotationZYX(double yaw, double pitch, double roll) =>
        Rotation(2, yaw) * Rotation(1, pitch) * Rotation(0, roll);

    public static Transform PlaneToPlane(Plane plane0, Plane plane1)
    {
        var inverse0 = Identity;
        Vector3d[] axes0 = { plane0.XAxis, plane0.YAxis, plane0.ZAxis };
        var origin0 = new Vector3d(plane0.Origin.X, plane0.Origin.Y, plane0.Origin.Z);
        inverse0.M00 = axes0[0].X; inverse0.M01 = axes0[0].Y; inverse0.M02 = axes0[0].Z; inverse0.M03 = -(axes0[0] * origin0);
        inverse0.M10 = axes0[1].X; inverse0.M11 = axes0[1].Y; inverse0.M12 = axes0[1].Z; inverse0.M13 = -(axes0[1] * origin0);
        inverse0.M20 = axes0[2].X; inverse0.M21 = axes0[2].Y; inverse0.M22 = axes0[2].Z; inverse0.M23 = -(axes0[2] * origin0);

        var frame1 = Identity;
        frame1.M00 = plane1.XAxis.X; frame1.M01 = plane1.YAxis.X; frame1.M02 = plane1.ZAxis.X; frame1.M03 = plane1.Origin.X;
        frame1.M10 = plane1.XAxis.Y; frame1.M11 = plane1.YAxis.Y; frame1.M12 = plane1.ZAxis.Y; frame1.M13 = plane1.Origin.Y;
        frame1.M20 = plane1.XAxis.Z; frame1.M21 = plane1.YAxis.Z; frame1.M22 = plane1.ZAxis.Z; frame1.M23 = plane1.Origin.Z;
        return frame1 * inverse0;
    }

    public static Transform operator *(Transform a, Transform b)
    {
        var left = a.ToArray();
        var right = b.ToArray();
        var product = new double[16];
        for (var row = 0; row < 4; row++)
        {
            for (var column = 0; column < 4; column++)
            {
                for (var k = 0; k < 4; k++)
                {
                    product[row * 4 + column] += left[row * 4 + k] * right[k * 4 + column];
                }
            }
        }

        return FromArray(product);
    }

    private static Transform Rotation(int axis, double angle)
    {
        var xform = Identity;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        switch (axis)
        {
            case 0:
                xform.M11 = cos; xform.M12 = -sin; xform.M21 = sin; xform.M22 = cos;
                break;
            case 1:
                xform.M00 = cos; xform.M02 = sin; xform.M20 = -sin; xform.M22 = cos;
                break;
            default:
                xform.M00 = cos; xform.M01 = -sin; xform.M10 = sin; xform.M11 = cos;
                break;
        }

        return xform;
    }

    private double[] ToArray() => new[] { M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33 };

    private static Transform FromArray(double[] m) => new Transform
    {
        M00 = m[0], M01 = m[1], M02 = m[2], M03 = m[3],
        M10 = m[4], M11 = m[5], M12 = m[6], M13 = m[7],
        M20 = m[8], M21 = m[9], M22 = m[10], M23 = m[11],
        M30 = m[12], M31 = m[13], M32 = m[14], M33 = m[15]
    };
}
