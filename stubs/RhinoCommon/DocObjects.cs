// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
using Rhino.Geometry;

namespace Rhino.DocObjects;

public class RhinoObject
{
    internal RhinoObject(GeometryBase geometry)
    {
        Geometry = geometry;
    }

    public GeometryBase Geometry { get; }
}

public class ObjectEnumeratorSettings
{
    public bool ActiveObjects { get; set; }
    public bool HiddenObjects { get; set; }
    public bool LockedObjects { get; set; }
    public bool NormalObjects { get; set; }
    public bool DeletedObjects { get; set; }
}

public enum TextHorizontalAlignment
{
    Center = 1
}

public enum TextVerticalAlignment
{
    Middle = 3
}
