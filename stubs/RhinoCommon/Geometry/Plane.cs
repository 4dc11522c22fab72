// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
namespace Rhino.Geometry;

public struct Plane
{
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
        var xAxis = xDirection;
        xAxis.Unitize();
        var zAxis = Vector3d.CrossProduct(xAxis, yDirection);
        zAxis.Unitize();
        Origin = origin;
        XAxis = xAxis;
        YAxis = Vector3d.CrossProduct(zAxis, xAxis);
        ZAxis = zAxis;
    }

    public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

    public static Plane Unset
    {
        get
        {
            var unset = new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
            return new Plane
            {
                Origin = new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue),
                XAxis = unset,
                YAxis = unset,
                ZAxis = unset
            };
        }
    }

    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }

    public double OriginX => Origin.X;
    public double OriginY => Origin.Y;
    public double OriginZ => Origin.Z;

    public bool IsValid
    {
        get
        {
            if (!Origin.IsValid)
            {
                return false;
            }

            const double tolerance = RhinoMath.SqrtEpsilon;
            Vector3d[] axes = { XAxis, YAxis, ZAxis };
            if (axes.Any(axis => !new Point3d(axis.X, axis.Y, axis.Z).IsValid || Math.Abs(axis.Length - 1.0) > tolerance))
            {
                return false;
            }

            return Math.Abs(XAxis * YAxis) <= tolerance
                && Math.Abs(YAxis * ZAxis) <= tolerance
                && Math.Abs(ZAxis * XAxis) <= tolerance
                && Vector3d.CrossProduct(XAxis, YAxis) * ZAxis > 0.0;
        }
    }

    public bool Transform(Transform xform)
    {
        var origin = Origin;
        origin.Transform(xform);
        var xPoint = Origin + XAxis;
        xPoint.Transform(xform);
        var yPoint = Origin + YAxis;
        yPoint.Transform(xform);
        this = new Plane(
            origin,
            new Vector3d(xPoint.X - origin.X, xPoint.Y - origin.Y, xPoint.Z - origin.Z),
            new Vector3d(yPoint.X - origin.X, yPoint.Y - origin.Y, yPoint.Z - origin.Z));
        return IsValid;
    }
}
