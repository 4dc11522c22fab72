// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using Grasshopper.GUI;
using Grasshopper.Kernel;

namespace Grasshopper;

public static class Instances
{
    public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();

    public static GH_CursorServer CursorServer { get; } = new GH_CursorServer();
}
