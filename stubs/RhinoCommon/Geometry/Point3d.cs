// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
namespace Rhino.Geometry;

public struct Point3d
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Point3d Origin => new Point3d(0.0, 0.0, 0.0);

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

    public static Point3d operator +(Point3d point, Vector3d vector) =>
        new Point3d(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);

    public void Transform(Transform xform)
    {
        var w = xform.M30 * X + xform.M31 * Y + xform.M32 * Z + xform.M33;
        w = w != 0.0 ? 1.0 / w : 1.0;
        var x = w * (xform.M00 * X + xform.M01 * Y + xform.M02 * Z + xform.M03);
        var y = w * (xform.M10 * X + xform.M11 * Y + xform.M12 * Z + xform.M13);
        var z = w * (xform.M20 * X + xform.M21 * Y + xform.M22 * Z + xform.M23);
        X = x;
        Y = y;
        Z = z;
    }
}
