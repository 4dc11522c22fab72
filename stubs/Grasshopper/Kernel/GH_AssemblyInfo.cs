// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using System.Drawing;

namespace Grasshopper.Kernel;

public abstract class GH_AssemblyInfo
{
    public virtual string Name => string.Empty;
    public virtual string Version => string.Empty;
    public virtual Bitmap? Icon => null;
    public virtual string Description => string.Empty;
    public virtual Guid Id => Guid.Empty;
    public virtual string AuthorName => string.Empty;
    public virtual string AuthorContact => string.Empty;
}

public abstract class GH_AssemblyPriority
{
    public abstract GH_LoadingInstruction PriorityLoad();
}
