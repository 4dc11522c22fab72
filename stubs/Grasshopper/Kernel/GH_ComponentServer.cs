// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using System.Drawing;
using Grasshopper.Kernel.Components;

namespace Grasshopper.Kernel;

public class GH_ComponentServer
{
    private readonly Dictionary<string, Bitmap> categoryIcons = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

    internal GH_ComponentServer()
    {
    }

    public void AddCategoryIcon(string category, Bitmap icon) => categoryIcons[category] = icon;

    public Bitmap? GetCategoryIcon(string name) => categoryIcons.TryGetValue(name, out var icon) ? icon : null;

    public IGH_DocumentObject? EmitObject(Guid id) =>
        id == MergeComponent.Id ? new MergeComponent() : id == RadiansComponent.Id ? new RadiansComponent() : null;
}
