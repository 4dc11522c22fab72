using Xunit;

namespace NorraZo.Tests;

/// <summary>
/// Tests that bind the robot controller's fixed ports run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class RobotControllerCollection
{
    /// <summary>
    /// Test classes pass this name to the Collection attribute to join this serial group.
    /// </summary>
    public const string Name = "Robot controller";
}
