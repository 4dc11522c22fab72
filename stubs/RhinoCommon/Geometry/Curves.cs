// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
namespace Rhino.Geometry;

public struct Line
{
    public Line(Point3d from, Point3d to)
    {
        From = from;
        To = to;
    }

    public Point3d From { get; set; }
    public Point3d To { get; set; }
}

public struct Circle
{
    private readonly Plane plane;
    private readonly double radius;

    public Circle(Plane plane, double radius)
    {
        this.plane = plane;
        this.radius = radius;
    }

    public bool IsValid => plane.IsValid && RhinoMath.IsValidDouble(radius) && radius > 0.0;
}

public struct Arc
{
    public Arc(Plane plane, double radius, double angleRadians)
    {
        Plane = plane;
        Radius = radius;
        Angle = angleRadians;
    }

    public Plane Plane { get; set; }
    public double Radius { get; set; }
    public double Angle { get; set; }

    public bool IsValid => Plane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0.0
        && RhinoMath.IsValidDouble(Angle) && Angle > RhinoMath.ZeroTolerance && Angle <= 2.0 * Math.PI;

    internal Point3d PointAt(double angle) =>
        Plane.Origin + Plane.XAxis * (Radius * Math.Cos(angle)) + Plane.YAxis * (Radius * Math.Sin(angle));
}

public abstract class Curve : GeometryBase
{
}

public class ArcCurve : Curve
{
    public ArcCurve(Arc arc)
    {
        Arc = arc;
    }

    public Arc Arc { get; }

    public override bool IsValid => Arc.IsValid;

    /// <summary>
    /// Bounding boxes here come from 65 sampled arc points, so they can fall slightly inside the
    /// exact arc box that RhinoCommon computes.
    /// </summary>
    internal override IEnumerable<Point3d> BoxPoints() =>
        Enumerable.Range(0, 65).Select(index => Arc.PointAt(Arc.Angle * index / 64.0));
}

/// <summary>
/// IsValid stays true here even for a zero-length line, which RhinoCommon reports as invalid.
/// </summary>
public class LineCurve : Curve
{
    public LineCurve(Point3d from, Point3d to)
    {
        Line = new Line(from, to);
    }

    public Line Line { get; }

    internal override IEnumerable<Point3d> BoxPoints() => new[] { Line.From, Line.To };
}

public class PolylineCurve : Curve
{
    private readonly Point3d[] points;

    public PolylineCurve(IEnumerable<Point3d> points)
    {
        this.points = points.ToArray();
    }

    public int PointCount => points.Length;

    public Point3d Point(int index) => points[index];

    internal override IEnumerable<Point3d> BoxPoints() => points;
}
