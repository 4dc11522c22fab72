/*
 * Runs before components load and registers the plugin category's tab icon, then lets loading
 * proceed.
 */
using static Grasshopper.Instances;
using Grasshopper.Kernel;

namespace NorraZo.Plugin;

public sealed class NorraZoPriority : GH_AssemblyPriority
{
    public override GH_LoadingInstruction PriorityLoad()
    {
        // The category name here must match the one components use, or the icon will not appear on
        // their tab.
        ComponentServer.AddCategoryIcon("SelteTor", PlaceholderIconFactory.CreateGrasshopperCategoryIcon());

        return GH_LoadingInstruction.Proceed;
    }
}
