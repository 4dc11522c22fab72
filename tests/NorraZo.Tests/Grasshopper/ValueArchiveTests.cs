/*
 * Builds a small Grasshopper definition in a GhHost and checks how each kind of value it produces
 * survives saving. Robot, tool, speed, motion, command group and options components are wired
 * together and solved once. Each output is then stored as persistent data in its parameter,
 * written to a chunk, read into a fresh parameter and duplicated. Every copy is compared with the
 * original by a recursive walk over public properties. A second test checks that program and robot
 * values refuse to be written or read, and that duplicating them hands back the same object.
 */
using System.Collections;
using System.Reflection;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using NorraZo.Core.Commands;
using NorraZo.Core.Programs;
using NorraZo.Core.Tools;
using NorraZo.Execution.Export.UrScript;
using NorraZo.Execution.Remote;
using NorraZo.Grasshopper.Components;
using NorraZo.Grasshopper.Parameters;
using NorraZo.RhinoIntegration;
using Rhino.Geometry;
using Xunit;

namespace NorraZo.Tests.Grasshopper;

[Collection(GrasshopperCollection.Name)]
public class ValueArchiveTests
{
    [Fact]
    public void SavedValuesSurviveTheirParametersWriteReadAndDuplicate()
    {
        var host = new GhHost();
        var robot = host.Add(new LoadRobotComponent());
        host.Set(robot, 0, "ur5e");
        host.Solve();
        // The robot's mesh becomes the tool's visual, so it must have faces for the later mesh
        // checks to mean anything.
        var mesh = (Mesh)GhHost.Output(robot, 3)[1];
        Assert.NotEqual(0, mesh.Faces.Count);
        var tool = host.Add(new DefineToolComponent());
        host.Set(tool, 0, GhHost.PlaneAt(0, 0, 150));
        host.Set(tool, 1, "Gripper");
        host.Set(tool, 3, 1.2);
        host.Set(tool, 4, mesh);
        var speed = host.Add(new SpeedComponent());
        host.Set(speed, 4, 3.0);
        var cartesian = host.Add(new CartesianMotionComponent());
        host.Set(cartesian, 0, GhHost.PlaneAt(400, 0, 300));
        host.Set(cartesian, 1, true);
        host.Set(cartesian, 2, GhHost.PlaneAt(0, 0, 100));
        host.Wire(speed, 0, cartesian, 4);
        host.Wire(tool, 0, cartesian, 5);
        host.Set(cartesian, 6, 10.0);
        var circular = host.Add(new CircularMotionComponent());
        host.Set(circular, 0, GhHost.PlaneAt(450, 50, 300));
        host.Set(circular, 1, GhHost.PlaneAt(500, 0, 300));
        host.Set(circular, 2, 1);
        host.Wire(tool, 0, circular, 5);
        var joint = host.Add(new JointMotionComponent());
        host.Set(joint, 0, 0.0, -1.2, 1.4, -1.7, -1.57, 0.3);
        var inner = host.Add(new CommandGroupComponent());
        // Joint and Cartesian motions are grouped in an inner group, which is nested as a single
        // item in the outer group.
        host.Wire(joint, 0, inner, 1);
        host.Wire(cartesian, 0, inner, 1);
        var group = host.Add(new CommandGroupComponent());
        host.Set(group, 0, "All");
        host.Wire(inner, 0, group, 1);
        host.Wire(circular, 0, group, 1);
        // The seven commands set here join the inner group and the circular motion, so the outer
        // group holds 2 + 7 = 9 items.
        host.Set(group, 1,
            new PopupCommand("Check", "Operator", true, false, true), new TextMessageCommand("Cycle", "started"),
            new RawScriptCommand(new[] { "sleep(0.1)" }, "Raw"), new SleepCommand(0.5), new SetDigitalOutCommand(3, true),
            new SetConfigurableDigitalOutCommand(5, true), new SetAnalogOutCommand(1, AnalogOutputDomain.Current, 8.0));
        var options = host.Add(new ProgramOptionsComponent());
        host.Set(options, 2, 4);
        host.Set(options, 4, "Cell A", "Night shift");
        host.Solve();

        var toolValue = GhHost.Single<ToolDefinition>(tool, 0);
        var reloadedTool = AssertSurvives(new Param_Tool(), toolValue);
        // The tool's mesh is not compared by AssertSameValue, so its vertex and face counts are
        // checked here through the visual registry lookup for the reloaded tool.
        Assert.Equal(mesh.Vertices.Count, RhinoToolVisualRegistry.Get(reloadedTool)!.Mesh!.Vertices.Count);
        Assert.Equal(mesh.Faces.Count, RhinoToolVisualRegistry.Get(reloadedTool)!.Mesh!.Faces.Count);
        AssertSurvives(new Param_Speed(), GhHost.Single<Speed>(speed, 0));
        var motion = AssertSurvives(new Param_MotionCommand(), GhHost.Single<CartesianMotionCommand>(cartesian, 0));
        // The reloaded motion's tool must still resolve to a mesh in the registry.
        Assert.NotNull(RhinoToolVisualRegistry.Get(motion.Tool)!.Mesh);
        var all = AssertSurvives(new Param_Command(), GhHost.Single<CommandGroup>(group, 0));
        Assert.Equal(9, all.Commands.Count);
        AssertSurvives(new Param_ProgramUploadOptions(), GhHost.Single<RobotProgramUploadOptions>(options, 0));
        // The IO state comes from no component and is built directly.
        AssertSurvives(new Param_IoState(), new RobotIoState(0b101, 0x20001, 0b0110, 1.5, 2.5, 3.5, 4.5, 0b10, 0.1, 0.2, 24, 0.6));
    }

    [Fact]
    public void ProgramAndRobotValuesAreNotSaved()
    {
        var saved = new GH_LooseChunk("saved");
        // The saved chunk does contain a value chunk, yet reading from it must still fail and
        // leave the copy invalid.
        saved.CreateChunk("SelteTorValue");
        foreach (var goo in new IGH_Goo[] { new ProgramGoo(TestRobots.SimpleProgram()), new RobotGoo(Robot()) })
        {
            var chunk = new GH_LooseChunk("value");
            Assert.False(goo.Write(chunk));
            Assert.Empty(chunk.Chunks);
            // A fresh goo of the same runtime type, created through its parameterless constructor.
            var copy = (IGH_Goo)Activator.CreateInstance(goo.GetType())!;
            Assert.False(copy.Read(saved));
            Assert.False(copy.IsValid);
            // Duplicate yields a wrapper around the very same program or robot object, not a copy.
            Assert.Same(goo.ScriptVariable(), goo.Duplicate().ScriptVariable());
        }
    }

    private static RobotDefinition Robot()
    {
        var host = new GhHost();
        var robot = host.Add(new LoadRobotComponent());
        host.Set(robot, 0, "ur5e");
        host.Solve();
        return GhHost.Single<RobotDefinition>(robot, 0);
    }

    /// <summary>
    /// Stores the value as the parameter's only persistent item, writes the parameter to a chunk
    /// and reads that chunk into a new parameter of the same runtime type. Exactly one item must
    /// come back. Both the read value and a duplicate of it must equal the original. The read value
    /// is returned so callers can check parts the comparison skips.
    /// </summary>
    private static T AssertSurvives<TGoo, T>(SelteTorParam<TGoo> param, T value)
        where TGoo : class, IGH_Goo, new()
    {
        param.SetPersistentData(new object[] { value! });
        var chunk = new GH_LooseChunk("param");
        Assert.True(param.Write(chunk));
        var reloaded = (SelteTorParam<TGoo>)Activator.CreateInstance(param.GetType())!;
        Assert.True(reloaded.Read(chunk));
        var goo = Assert.Single(reloaded.PersistentData.AllData(true));
        var read = Assert.IsAssignableFrom<T>(goo.ScriptVariable());
        AssertSameValue(value!, read);
        var duplicate = (T)goo.Duplicate().ScriptVariable();
        AssertSameValue(value!, duplicate);
        return read;
    }

    private static void AssertSameValue(object expected, object actual)
    {
        // Leaves end the recursion: null, strings, value types and meshes. A null on only one side
        // fails Assert.Equal, while meshes are skipped and checked by counts in the caller.
        if (expected is null || actual is null || expected is string || expected.GetType().IsValueType || expected is Mesh)
        {
            if (expected is not Mesh)
                Assert.Equal(expected, actual);
            return;
        }

        Assert.Equal(expected.GetType(), actual.GetType());
        // Strings are already handled above, so only real collections get here. They must match in
        // count and item by item in order, and their own properties are not compared.
        if (expected is IEnumerable items)
        {
            var actualItems = ((IEnumerable)actual).Cast<object>().ToList();
            var expectedItems = items.Cast<object>().ToList();
            Assert.Equal(expectedItems.Count, actualItems.Count);
            for (var i = 0; i < expectedItems.Count; i++)
                AssertSameValue(expectedItems[i], actualItems[i]);
            return;
        }

        // Other objects are compared property by property, skipping indexers because they need
        // arguments.
        foreach (var property in expected.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(property => property.GetIndexParameters().Length == 0))
            AssertSameValue(property.GetValue(expected), property.GetValue(actual));
    }
}
