/*
 * Describes this assembly to Grasshopper: the name, description, icon and author fields shown for
 * the add-on, plus a fixed Id.
 */
using System.Drawing;
using Grasshopper.Kernel;

namespace NorraZo.Plugin;

public sealed class NorraZoInfo : GH_AssemblyInfo
{
    public override string Name => "SelteTorGH";

    public override string Version => "0.1.2-Beta.1";

    /// <summary>
    /// Each read renders a new bitmap from the embedded tab icon.
    /// </summary>
    public override Bitmap Icon => PlaceholderIconFactory.CreateGrasshopperAssemblyIcon();

    public override string Description => "Starter Grasshopper add-on for Rhino 8.";

    /// <summary>
    /// The Id is what identifies the assembly, so it must stay the same across builds.
    /// </summary>
    public override Guid Id => new Guid("5A74F3B2-C92A-49CC-9B54-A07E8A42D2F2");

    public override string AuthorName => "Sample Author";

    public override string AuthorContact => string.Empty;
}
