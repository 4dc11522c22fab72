// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
namespace Grasshopper.Plugin;

public class GH_RhinoScriptInterface
{
}
