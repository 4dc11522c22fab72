// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public sealed class ObjectTable
{
    private readonly List<RhinoObject> objects = new List<RhinoObject>();

    internal ObjectTable()
    {
    }

    public IEnumerable<RhinoObject> FindByFilter(ObjectEnumeratorSettings filter) => objects.ToArray();

    internal void Add(GeometryBase geometry) => objects.Add(new RhinoObject(geometry));
}
