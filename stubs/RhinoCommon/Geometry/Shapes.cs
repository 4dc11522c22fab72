// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
namespace Rhino.Geometry;

public struct Box
{
}

public struct Rectangle3d
{
}

public struct Interval
{
}
