// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
namespace Rhino.Geometry;

public struct BoundingBox
{
    private Point3d min;
    private Point3d max;

    public BoundingBox(Point3d min, Point3d max)
    {
        this.min = min;
        this.max = max;
    }

    public BoundingBox(IEnumerable<Point3d> points)
    {
        this = Empty;
        foreach (var point in points)
        {
            Union(point);
        }
    }

    public static BoundingBox Empty => new BoundingBox(new Point3d(1.0, 0.0, 0.0), new Point3d(-1.0, 0.0, 0.0));

    public Point3d Min => min;

    public Point3d Max => max;

    public bool IsValid => min.IsValid && max.IsValid && min.X <= max.X && min.Y <= max.Y && min.Z <= max.Z;

    public void Union(BoundingBox other)
    {
        if (!other.IsValid)
        {
            return;
        }

        if (!IsValid)
        {
            this = other;
            return;
        }

        min = new Point3d(Math.Min(min.X, other.min.X), Math.Min(min.Y, other.min.Y), Math.Min(min.Z, other.min.Z));
        max = new Point3d(Math.Max(max.X, other.max.X), Math.Max(max.Y, other.max.Y), Math.Max(max.Z, other.max.Z));
    }

    public void Union(Point3d point) => Union(new BoundingBox(point, point));
}
