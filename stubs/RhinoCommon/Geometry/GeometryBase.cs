// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
using Rhino.Runtime;

namespace Rhino.Geometry;

public abstract class GeometryBase : CommonObject
{
    public virtual bool Transform(Transform xform) => false;

    public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(BoxPoints());

    public BoundingBox GetBoundingBox(Transform xform) => new BoundingBox(BoxPoints().Select(point =>
    {
        point.Transform(xform);
        return point;
    }));

    internal abstract IEnumerable<Point3d> BoxPoints();
}

public class Brep : GeometryBase
{
    internal override IEnumerable<Point3d> BoxPoints() => Array.Empty<Point3d>();
}

public class MeshingParameters
{
    public static MeshingParameters Default => new MeshingParameters();
}
