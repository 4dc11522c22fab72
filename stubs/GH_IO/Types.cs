// Stand-in for the Grasshopper SDK (GH_IO): only the members NorraZo calls; not the real SDK.
namespace GH_IO.Types;

public struct GH_Point3D
{
    public double x;
    public double y;
    public double z;
}

public struct GH_Plane
{
    public GH_Point3D Origin;
    public GH_Point3D XAxis;
    public GH_Point3D YAxis;
}
