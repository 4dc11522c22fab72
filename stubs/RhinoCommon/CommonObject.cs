// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
namespace Rhino.Runtime;

public abstract class CommonObject
{
    public virtual bool IsValid => true;
}
