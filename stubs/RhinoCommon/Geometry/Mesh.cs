// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
using Rhino.Geometry.Collections;

namespace Rhino.Geometry;

public class Mesh : GeometryBase
{
    public MeshVertexList Vertices { get; } = new MeshVertexList();

    public MeshFaceList Faces { get; } = new MeshFaceList();

    /// <summary>
    /// Only vertex and face counts and face index ranges are checked here; RhinoCommon checks more.
    /// </summary>
    public override bool IsValid =>
        Vertices.Count > 0 && Faces.Count > 0 && Faces.Items.All(face => face.All(index => index >= 0 && index < Vertices.Count));

    /// <summary>
    /// Always an empty array here; RhinoCommon meshes the Brep.
    /// </summary>
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) => Array.Empty<Mesh>();

    public Mesh DuplicateMesh()
    {
        var duplicate = new Mesh();
        duplicate.Append(this);
        return duplicate;
    }

    public void Append(Mesh other)
    {
        var offset = Vertices.Count;
        Vertices.Items.AddRange(other.Vertices.Items);
        Faces.Items.AddRange(other.Faces.Items.Select(face => face.Select(index => index + offset).ToArray()));
    }

    public override bool Transform(Transform xform)
    {
        for (var index = 0; index < Vertices.Count; index++)
        {
            var vertex = Vertices.Items[index];
            vertex.Transform(xform);
            Vertices.Items[index] = vertex;
        }

        return true;
    }

    internal override IEnumerable<Point3d> BoxPoints() => Vertices.Items;
}
