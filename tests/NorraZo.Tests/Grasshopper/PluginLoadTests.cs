/*
 * Loads the plugin assembly much as Grasshopper does. Its assembly info and priority types are
 * found by reflection and created, then every concrete document object with a parameterless
 * constructor is built and checked for a component GUID and named parameters. Two further tests
 * cover the build commit output and Sleep's wired input and error path.
 */
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using NorraZo.Core.Commands;
using NorraZo.Grasshopper.Components;
using NorraZo.Plugin;
using Xunit;

namespace NorraZo.Tests.Grasshopper;

[Collection(GrasshopperCollection.Name)]
public class PluginLoadTests
{
    /// <summary>
    /// Every reflection lookup below reads this assembly, which holds NorraZoInfo.
    /// </summary>
    private static readonly Assembly Plugin = typeof(NorraZoInfo).Assembly;

    [Fact]
    public void PluginLoadsAsGrasshopperLoadsIt()
    {
        // Single fails unless the assembly has exactly one GH_AssemblyInfo type.
        var info = (GH_AssemblyInfo)Activator.CreateInstance(Plugin.GetTypes().Single(type => typeof(GH_AssemblyInfo).IsAssignableFrom(type)))!;
        Assert.Equal("SelteTorGH", info.Name);
        Assert.Equal(new Guid("5A74F3B2-C92A-49CC-9B54-A07E8A42D2F2"), info.Id);
        Assert.NotNull(info.Icon);

        var priority = (GH_AssemblyPriority)Activator.CreateInstance(Plugin.GetTypes().Single(type => typeof(GH_AssemblyPriority).IsAssignableFrom(type)))!;
        // The category icon is looked up only after PriorityLoad has run and returned Proceed.
        Assert.Equal(GH_LoadingInstruction.Proceed, priority.PriorityLoad());
        Assert.NotNull(Instances.ComponentServer.GetCategoryIcon("SelteTor"));

        // Only types without abstract members and with a parameterless constructor can be created
        // here, and the assembly must hold more than 30 of them.
        var objectTypes = Plugin.GetTypes().Where(type => !type.IsAbstract && typeof(IGH_DocumentObject).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null).ToList();
        Assert.True(objectTypes.Count > 30);
        foreach (var type in objectTypes)
        {
            var documentObject = (IGH_DocumentObject)Activator.CreateInstance(type)!;
            Assert.NotEqual(Guid.Empty, documentObject.ComponentGuid);
            if (documentObject is GH_Component component)
                Assert.All(component.Params.Input.Concat(component.Params.Output), param => Assert.False(string.IsNullOrEmpty(param.Name)));
        }
    }

    [Fact]
    public void BuildInfoOutputsTheCommitThatWasBuilt()
    {
        var host = new GhHost();
        var buildInfo = host.Add(new BuildInfoComponent());

        host.Solve();

        // The commit comes from assembly metadata and must be 40 lowercase hex characters. The
        // Build Info output only has to contain it.
        var commit = Plugin.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "NorraZo.BuildCommit").Value;
        Assert.Matches("^[0-9a-f]{40}$", commit);
        Assert.Contains(commit, GhHost.Single<string>(buildInfo, 0));
    }

    [Fact]
    public void SleepSolvesFromAWiredSourceAndReportsANegativeDuration()
    {
        var host = new GhHost();
        var sleep = host.Add(new SleepComponent());
        var duration = host.Set(sleep, 0, 1.5);

        host.Solve();

        Assert.Equal(1.5, GhHost.Single<SleepCommand>(sleep, 0).DurationSeconds);
        // A negative duration removes the command and raises at least one error.
        host.Change(duration, -1.0);
        Assert.Empty(GhHost.Output(sleep, 0));
        Assert.NotEmpty(GhHost.Errors(sleep));
    }
}
