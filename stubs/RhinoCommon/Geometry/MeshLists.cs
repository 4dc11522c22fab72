// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
using Rhino.Geometry;

namespace Rhino.Geometry.Collections;

public class MeshVertexList
{
    internal MeshVertexList()
    {
    }

    public int Count => Items.Count;

    internal List<Point3d> Items { get; } = new List<Point3d>();
}

public class MeshFaceList
{
    internal MeshFaceList()
    {
    }

    public int Count => Items.Count;

    internal List<int[]> Items { get; } = new List<int[]>();
}
