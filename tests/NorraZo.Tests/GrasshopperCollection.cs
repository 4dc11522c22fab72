using Xunit;

namespace NorraZo.Tests;

/// <summary>
/// Tests of the Grasshopper layer share the host's static state (the active Rhino document), so they run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class GrasshopperCollection
{
    /// <summary>
    /// Test classes pass this name to the Collection attribute to join this serial group.
    /// </summary>
    public const string Name = "Grasshopper";
}
