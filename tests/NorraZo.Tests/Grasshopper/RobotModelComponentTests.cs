/*
 * Checks the robot-model Grasshopper components by running them in a GhHost document: the robot
 * selection list, loading a UR model with its meshes and frames, defining a tool, the joint slider
 * setup and the pose preview. Each test adds components, sets or wires inputs, solves and reads
 * outputs. It then changes one input through the value returned by Set and checks the outputs
 * again. Place gives self-replacing components attributes and a pivot before adding them.
 * AssertPoint compares the three coordinates of a point within a tolerance.
 */
using System.Drawing;
using System.Reflection;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using NorraZo.Core.Geometry;
using NorraZo.Core.Kinematics;
using NorraZo.Core.Tools;
using NorraZo.Grasshopper.Components;
using NorraZo.RhinoIntegration;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace NorraZo.Tests.Grasshopper;

[Collection(GrasshopperCollection.Name)]
public class RobotModelComponentTests
{
    [Fact]
    public void RobotListReplacesItselfWithTheRobotModelValueList()
    {
        var host = new GhHost();
        Place(host, new RobotSelectionComponent());

        // The document then holds exactly one object, a value list, so the selection component has
        // replaced itself with it.
        var valueList = Assert.IsType<GH_ValueList>(Assert.Single(host.Document.Objects));
        Assert.Equal("Robot Model", valueList.Name);
        // Only the first 14 items are compared, so the list may hold more entries after these.
        Assert.Equal(
            new[] { "UR3", "UR3e", "UR5", "UR5e", "UR7e", "UR8long", "UR10", "UR10e", "UR12e", "UR15", "UR16e", "UR18", "UR20", "UR30" },
            valueList.ListItems.Take(14).Select(item => item.Name));

        // The list's current selection is fed to the loader, whose output 1 is the lower-case
        // model id, here "ur3".
        var select = host.Add(new LoadRobotComponent());
        select.Params.Input[0].AddSource(valueList);
        host.Solve();
        Assert.Equal("ur3", GhHost.Single<string>(select, 1));
    }

    [Fact]
    public void SelectRobotPlacesUr5eOnItsBasePlaneInMillimetres()
    {
        var host = new GhHost();
        var select = SelectRobot(host, "ur5e");
        // Set returns the source that feeds the input, and Change later uses it to move the base
        // plane.
        var basePlane = host.Set(select, 1, Plane.WorldXY);
        host.Solve();

        Assert.Empty(GhHost.Errors(select));
        Assert.Empty(GhHost.Warnings(select));
        var robot = GhHost.Single<RobotDefinition>(select, 0);
        Assert.Equal("ur5e", GhHost.Single<string>(select, 1));
        Assert.True(File.Exists(GhHost.Single<string>(select, 2)));
        // Visual meshes are read from .dae files and collision meshes from .stl files, with no
        // other extensions mixed in.
        Assert.Equal(new[] { ".dae" }, robot.VisualLinkMeshes.Select(mesh => Path.GetExtension(mesh.SourcePath)).Distinct());
        Assert.Equal(new[] { ".stl" }, robot.CollisionLinkMeshes.Select(mesh => Path.GetExtension(mesh.SourcePath)).Distinct());
        Assert.Equal(7, GhHost.Output(select, 3).Count);
        Assert.Equal(7, GhHost.Output(select, 4).Count);
        // This is the last plane of output 5 in millimetres, checked to 0.05.
        AssertPoint(new Point3d(-817.2, -232.9, 62.8), ((Plane)GhHost.Output(select, 5).Last()).Origin, 0.05);

        host.Change(basePlane, GhHost.PlaneAt(100, 0, 0));
        // Moving the base plane 100 along X shifts the last frame by exactly 100: -817.2 becomes
        // -717.2, with Y and Z unchanged.
        AssertPoint(new Point3d(-717.2, -232.9, 62.8), ((Plane)GhHost.Output(select, 5).Last()).Origin, 0.05);
        foreach (var output in new[] { 3, 4 })
        {
            // The first mesh of each output is a 50 mm cube centred on the new base origin (100,
            // 0, 0), so it spans 75..125 in X and -25..25 in Y and Z.
            var baseBox = ((Mesh)GhHost.Output(select, output)[0]).GetBoundingBox(true);
            AssertPoint(new Point3d(75, -25, -25), baseBox.Min, 1e-3);
            AssertPoint(new Point3d(125, 25, 25), baseBox.Max, 1e-3);
        }
    }

    [Fact]
    public void SelectRobotNamesTheSupportedModelsAndWarnsAboutAMeshThatFailsToLoad()
    {
        var host = new GhHost();
        var select = host.Add(new LoadRobotComponent());
        var model = host.Set(select, 0, "ur99");
        // ur8long, ur15 and ur18 appear in the selection list but not among the loadable models,
        // so like an unknown name they give no robot and one error.
        foreach (var name in new[] { "ur99", "ur8long", "ur15", "ur18" })
        {
            host.Change(model, name);
            Assert.Empty(GhHost.Output(select, 0));
            Assert.Equal(
                $"Robot model '{name}' was not found. Supported models: ur10, ur10e, ur12e, ur16e, ur20, ur3, ur30, ur3e, ur5, ur5e, ur7e",
                Assert.Single(GhHost.Errors(select)));
        }

        // With the document in centimetres, the expected frame coordinates further down are in
        // centimetres.
        RhinoDoc.ActiveDoc!.ModelUnitSystem = UnitSystem.Centimeters;
        var visualMesh = Path.Combine(Path.GetTempPath(), "NorraZo", "robot_models", "UniversalRobots", "ur16e", "placeholder.dae");
        var bytes = File.ReadAllBytes(visualMesh);
        // One cached visual mesh is removed so that loading ur16e meets a file that fails to load.
        File.Delete(visualMesh);
        try
        {
            host.Change(model, "ur16e");
        }
        finally
        {
            // The bytes are written back in finally, so the file is restored even if Change
            // throws.
            File.WriteAllBytes(visualMesh, bytes);
        }

        Assert.Empty(GhHost.Errors(select));
        // Loading still succeeds with eight warnings, and the first one names the missing file.
        Assert.Equal(8, GhHost.Warnings(select).Count);
        Assert.Contains("placeholder.dae", GhHost.Warnings(select)[0]);
        Assert.Equal("ur16e", GhHost.Single<string>(select, 1));
        // Output 4 comes back empty while output 3 keeps all seven meshes.
        Assert.Empty(GhHost.Output(select, 4));
        Assert.Equal(7, GhHost.Output(select, 3).Count);
        AssertPoint(new Point3d(-83.84, -29.07, 6.085), ((Plane)GhHost.Output(select, 5).Last()).Origin, 0.01);
    }

    [Fact]
    public void DefineToolTakesItsTcpFromAPlaneOrATransformAndPreviewsIt()
    {
        var host = new GhHost();
        // Solved solves before returning, so this mesh comes from a freshly loaded ur5e.
        var mesh = (Mesh)GhHost.Output(Solved(host, SelectRobot(host, "ur5e")), 3)[0];
        var define = host.Add(new DefineToolComponent());
        var tcp = host.Set(define, 0, GhHost.PlaneAt(0, 0, 100));
        host.Set(define, 1, "Gripper");
        host.Set(define, 2, new Point3d(0, 0, 50));
        host.Set(define, 3, 1.5);
        host.Set(define, 4, mesh);
        host.Solve();

        var tool = GhHost.Single<ToolDefinition>(define, 0);
        Assert.Equal("Gripper", tool.Name);
        Assert.Equal(1.5, tool.WeightKg);
        // ToolDefinition keeps metres: the 50 mm centre of gravity becomes 0.05 and the 100 mm TCP
        // becomes 0.1.
        Assert.Equal(0.05, tool.CenterOfGravity.Z, 9);
        Assert.Equal(0.1, tool.Tcp.Position.Z, 9);
        Assert.Equal(100, GhHost.Single<Plane>(define, 1).OriginZ, 9);
        // M23 is the Z translation of the transform output.
        Assert.Equal(100, GhHost.Single<Transform>(define, 2).M23, 9);
        var args = new PreviewArgs();
        // Both draw calls run before ClippingBox is read, and the box spans from the cube corner
        // at -25 up to Z 120.
        define.DrawViewportWires(args);
        define.DrawViewportMeshes(args);
        AssertPoint(new Point3d(-25, -25, -25), define.ClippingBox.Min, 1e-3);
        AssertPoint(new Point3d(25, 25, 120), define.ClippingBox.Max, 1e-3);

        // The TCP is now given as a transform, a π/2 turn about Z followed by a translation of
        // (10, 20, 30) mm.
        var turned = Transform.Translation(10, 20, 30) * Transform.RotationZYX(Math.PI / 2, 0, 0);
        host.Change(tcp, turned);
        tool = GhHost.Single<ToolDefinition>(define, 0);
        // The translation in millimetres is stored in metres: 10, 20 and 30 become 0.01, 0.02 and
        // 0.03.
        Assert.Equal(new[] { 0.01, 0.02, 0.03 }, new[] { tool.Tcp.Position.X, tool.Tcp.Position.Y, tool.Tcp.Position.Z }, new Tolerance(1e-9));
        var plane = GhHost.Single<Plane>(define, 1);
        AssertPoint(new Point3d(10, 20, 30), plane.Origin, 1e-9);
        // The π/2 turn about Z carries the X axis onto (0, 1, 0).
        AssertPoint(new Point3d(0, 1, 0), new Point3d(plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z), 1e-9);
        Assert.Equal(turned, GhHost.Single<Transform>(define, 2));
    }

    [Fact]
    public void DefineJointsReplacesItselfWithSlidersWiredThroughMergeAndRadians()
    {
        var host = new GhHost();
        // Placing this component replaces it with nine objects: six sliders, Merge, Radians and a
        // group that lists the other eight.
        Place(host, new JointInputSetupComponent());

        var sliders = host.Document.Objects.OfType<GH_NumberSlider>().ToList();
        var merge = host.Document.Objects.OfType<GH_Component>().Single(component => component.Name == "Merge");
        var radians = host.Document.Objects.OfType<GH_Component>().Single(component => component.Name == "Radians");
        var group = host.Document.Objects.OfType<GH_Group>().Single();
        Assert.Equal(9, host.Document.Objects.Count);
        Assert.Equal(new[] { "Base___", "Shoulder", "Elbow__", "Wrist 1_", "Wrist 2_", "Wrist 3_" }, sliders.Select(slider => slider.Name));
        Assert.Equal(sliders.Select(slider => slider.InstanceGuid).Concat(new[] { merge.InstanceGuid, radians.InstanceGuid }), group.ObjectIDs);
        Assert.Equal(6, merge.Params.Input.Count);
        // Radians has exactly one source, the Merge output.
        Assert.Same(merge.Params.Output[0], Assert.Single(radians.Params.Input[0].Sources));

        for (var index = 0; index < 6; index++)
        {
            sliders[index].Slider.Value = 30 * (index + 1);
            // ExpireSolution(false) only marks each slider, so the single Solve below recomputes
            // all six together.
            sliders[index].ExpireSolution(false);
        }

        host.Solve();
        // Slider i is set to 30·i degrees and comes out as i·π/6 radians; for example the third
        // slider, at 90, gives π/2.
        Assert.Equal(Enumerable.Range(1, 6).Select(index => index * Math.PI / 6), GhHost.Output(radians, 0).Cast<double>(), new Tolerance(1e-12));
    }

    [Fact]
    public void RobotPosePreviewPlacesTheTcpByForwardKinematicsAndKeepsItsJointAngleToggle()
    {
        var host = new GhHost();
        var select = SelectRobot(host, "ur5e");
        var define = host.Add(new DefineToolComponent());
        // The tool's TCP sits at (10, 0, 100) with its X axis along world Y.
        host.Set(define, 0, new Plane(new Point3d(10, 0, 100), new Vector3d(0, 1, 0), new Vector3d(-1, 0, 0)));
        var preview = host.Add(new RobotPosePreviewComponent());
        host.Wire(select, 0, preview, 0);
        var joints = new[] { 0.3, -1.2, 1.4, -1.7, -1.57, 0.5 };
        host.Set(preview, 1, joints.Cast<object>().ToArray());
        host.Wire(define, 0, preview, 2);
        host.Solve();

        Assert.Empty(GhHost.Errors(preview));
        // The expected TCP is the flange pose from forward kinematics composed with the tool's
        // TCP, in metres.
        var expected = (Pose.FromMatrix(new UrKinematicsSolver(TestRobots.Ur5eKinematics()).Forward(joints)) * GhHost.Single<ToolDefinition>(define, 0).Tcp).ToMatrix();
        var tcp = GhHost.Single<Plane>(preview, 0);
        // Metres are scaled by 1000 to millimetres; columns 0 and 2 of the rotation are the
        // plane's X and Z axes.
        AssertPoint(new Point3d(expected.M03 * 1000, expected.M13 * 1000, expected.M23 * 1000), tcp.Origin, 1e-6);
        AssertPoint(new Point3d(expected.M00, expected.M10, expected.M20), new Point3d(tcp.XAxis.X, tcp.XAxis.Y, tcp.XAxis.Z), 1e-9);
        AssertPoint(new Point3d(expected.M02, expected.M12, expected.M22), new Point3d(tcp.ZAxis.X, tcp.ZAxis.Y, tcp.ZAxis.Z), 1e-9);
        var flange = GhHost.Single<Plane>(preview, 1).Origin;
        AssertPoint(flange, ((Plane)GhHost.Output(preview, 2).Last()).Origin, 1e-6);
        var wrist3Box = ((Mesh)GhHost.Output(preview, 4).Last()).GetBoundingBox(true);
        // The flange origin matches the last plane of output 2 and the bounding-box centre of the
        // last mesh of output 4.
        AssertPoint(flange, new Point3d((wrist3Box.Min.X + wrist3Box.Max.X) / 2, (wrist3Box.Min.Y + wrist3Box.Max.Y) / 2, (wrist3Box.Min.Z + wrist3Box.Max.Z) / 2), 1e-3);
        Assert.Equal(7, GhHost.Output(preview, 4).Count);

        var withoutLabels = preview.ClippingBox;
        Assert.False((bool)ShowJointAngles(preview).Checked);
        ShowJointAngles(preview).PerformClick();
        // Turning on joint-angle labels enlarges the clipping box.
        Assert.NotEqual(withoutLabels.Max, preview.ClippingBox.Max);
        var chunk = new GH_LooseChunk("c");
        preview.Write(chunk);
        var copy = new RobotPosePreviewComponent();
        // The toggle survives Write and Read into a new component.
        copy.Read(chunk);
        Assert.True((bool)ShowJointAngles(copy).Checked);
    }

    /// <summary>
    /// Gives the component attributes and a canvas pivot before adding it, then waits 50 ms and
    /// solves; the self-replacing components in this file are inspected only after this returns.
    /// </summary>
    private static void Place(GhHost host, GH_Component component)
    {
        component.CreateAttributes();
        component.Attributes.Pivot = new PointF(100, 100);
        host.Add(component);
        Thread.Sleep(50);
        host.Solve();
    }

    private static LoadRobotComponent SelectRobot(GhHost host, string model)
    {
        var select = host.Add(new LoadRobotComponent());
        host.Set(select, 0, model);
        return select;
    }

    private static GH_Component Solved(GhHost host, GH_Component component)
    {
        host.Solve();
        return component;
    }

    /// <summary>
    /// Invokes the protected AppendAdditionalComponentMenuItems on a menu created from that
    /// method's parameter type, then returns the item whose text is "Show Joint Angles". Typing it
    /// as dynamic lets the test read Checked and call PerformClick.
    /// </summary>
    private static dynamic ShowJointAngles(GH_Component component)
    {
        var append = typeof(GH_Component).GetMethod("AppendAdditionalComponentMenuItems", BindingFlags.Instance | BindingFlags.NonPublic)!;
        dynamic menu = Activator.CreateInstance(append.GetParameters()[0].ParameterType)!;
        append.Invoke(component, new object[] { menu });
        IEnumerable<dynamic> items = Enumerable.Cast<dynamic>(menu.Items);
        return items.Single(item => item.Text == "Show Joint Angles");
    }

    private static void AssertPoint(Point3d expected, Point3d actual, double tolerance) =>
        Assert.Equal(new[] { expected.X, expected.Y, expected.Z }, new[] { actual.X, actual.Y, actual.Z }, new Tolerance(tolerance));

    /// <summary>
    /// Treats two doubles as equal when they differ by at most the tolerance.
    /// </summary>
    private sealed class Tolerance : IEqualityComparer<double>
    {
        private readonly double tolerance;

        public Tolerance(double tolerance) => this.tolerance = tolerance;

        public bool Equals(double x, double y) => Math.Abs(x - y) <= tolerance;

        /// <summary>
        /// A constant hash keeps near-equal values from landing in different buckets, which would
        /// hide a match.
        /// </summary>
        public int GetHashCode(double value) => 0;
    }
}
