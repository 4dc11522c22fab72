/*
 * Checks the components that view a baked program against one six-step program from BuildProgram.
 * Program Simulation, IO State, Program Curve, Program Graph and Capture Data are solved and their
 * outputs checked. Several are also laid out and rendered to a bitmap, clicked through their
 * canvas attributes, or read through private fields and menus by reflection. Write and Read round
 * trips through a GH_LooseChunk check that each component's state survives a save.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using NorraZo.Execution.Remote;
using NorraZo.Grasshopper.Components;
using NorraZo.Grasshopper.Preview;
using Rhino.Geometry;
using Xunit;

namespace NorraZo.Tests.Grasshopper;

/// <summary>
/// Runs serially with the other Grasshopper tests because GhHost replaces the static active Rhino
/// document.
/// </summary>
[Collection(GrasshopperCollection.Name)]
public class ProgramViewComponentTests
{
    private static readonly object[] StartJoints = { 0.0, -1.2, 1.4, -1.7, -1.57, 0.3 };
    /// <summary>
    /// The base sits at (1000, 500, 0) mm with its X axis along world Y, a quarter turn about Z, so
    /// world and robot coordinates differ.
    /// </summary>
    private static readonly Plane RobotBase = new(new Point3d(1000, 500, 0), new Vector3d(0, 1, 0), new Vector3d(-1, 0, 0));

    /// <summary>Select Robot (turned base) → Joint Motion, MoveL, MoveJ, Set Digital IO 2, Set Analog IO 1 (5 V), Circular Motion → Create Program.</summary>
    private static CreateProgramComponent BuildProgram(GhHost host, out Point3d via)
    {
        // A first solve with only the joint motion gives the start FK plane in world millimetres.
        // Every later target is built from that plane, so it lies in reach on the turned base.
        var robot = host.Add(new LoadRobotComponent());
        host.Set(robot, 0, "ur5e");
        host.Set(robot, 1, RobotBase);
        var joint = host.Add(new JointMotionComponent());
        host.Set(joint, 0, StartJoints);
        var create = host.Add(new CreateProgramComponent());
        host.Wire(joint, 0, create, 0);
        host.Wire(robot, 0, create, 1);
        host.Solve();
        var start = (Plane)GhHost.Output(create, 4)[0];
        // Offsets the start origin in world X and Y and keeps its axes.
        Plane At(double x, double y) => new(start.Origin + new Vector3d(x, y, 0), start.XAxis, start.YAxis);

        var moveL = host.Add(new CartesianMotionComponent());
        host.Set(moveL, 0, At(50, 0));
        var moveJ = host.Add(new CartesianMotionComponent());
        host.Set(moveJ, 0, At(50, 80));
        // Only the second motion sets type 0 (MoveJ). The first leaves input 3 unwired.
        host.Set(moveJ, 3, 0);
        var digital = host.Add(new SetDigitalOutComponent());
        host.Set(digital, 0, 2);
        host.Set(digital, 1, true);
        var analog = host.Add(new SetAnalogOutComponent());
        host.Set(analog, 0, 1);
        host.Set(analog, 1, "V");
        host.Set(analog, 2, 5.0);
        var arc = host.Add(new CircularMotionComponent());
        host.Set(arc, 0, At(100, 130));
        host.Set(arc, 1, At(150, 80));
        // Wiring order sets step order after the joint start: MoveL, MoveJ, digital, analog, arc.
        foreach (var command in new GH_Component[] { moveL, moveJ, digital, analog, arc })
            host.Wire(command, 0, create, 0);
        host.Solve();
        Assert.Empty(GhHost.Errors(create));
        Assert.Equal(6, GhHost.Single<int>(create, 2));
        // The via point is returned so the curve test can check that the arc passes through it.
        via = At(100, 130).Origin;
        return create;
    }

    /// <summary>
    /// Reads the FK origins of the four motions, in program order.
    /// </summary>
    private static Point3d[] FkOrigins(CreateProgramComponent create) => GhHost.Output(create, 4).Select(plane => ((Plane)plane).Origin).ToArray();

    /// <summary>
    /// Accepts a Plane or a Point3d and checks the sum of the axis differences against the
    /// tolerance.
    /// </summary>
    private static void Near(Point3d expected, object actual, double tolerance = 1e-6)
    {
        var point = actual is Plane plane ? plane.Origin : (Point3d)actual;
        Assert.True(Math.Abs(expected.X - point.X) + Math.Abs(expected.Y - point.Y) + Math.Abs(expected.Z - point.Z) < tolerance, $"{point.X},{point.Y},{point.Z}");
    }

    /// <summary>
    /// Draws wires and then objects into the bitmap. The returned canvas is reused to send mouse
    /// events.
    /// </summary>
    private static GH_Canvas Render(IGH_DocumentObject component, Bitmap bitmap)
    {
        var canvas = new GH_Canvas { Graphics = Graphics.FromImage(bitmap) };
        component.Attributes.RenderToCanvas(canvas, GH_CanvasChannel.Wires);
        component.Attributes.RenderToCanvas(canvas, GH_CanvasChannel.Objects);
        return canvas;
    }

    /// <summary>
    /// Reads a private instance field of the attributes by its name.
    /// </summary>
    private static T Field<T>(object attributes, string name) =>
        (T)attributes.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(attributes)!;

    [Fact]
    public void ProgramSimulationSamplesThePoseAndItsStepButtonsMoveTheCursor()
    {
        var host = new GhHost();
        var create = BuildProgram(host, out _);
        var fk = FkOrigins(create);
        var simulation = host.Add(new ProgramSimulationComponent());
        host.Wire(create, 0, simulation, 0);
        // Position 1.0 is the end of the program, so every step has run.
        var position = host.Set(simulation, 1, 1.0);
        host.Solve();

        Assert.Empty(GhHost.Errors(simulation));
        Assert.Equal(6, GhHost.Output(simulation, 0).Count);
        var tcp = GhHost.Single<Plane>(simulation, 1).Origin;
        // At the end the TCP sits on the arc's end, the last FK origin.
        Near(fk[3], tcp);
        var wrist = ((Mesh)GhHost.Output(simulation, 2)[6]).GetBoundingBox(false);
        Assert.True(wrist.Min.X < tcp.X && tcp.X < wrist.Max.X && wrist.Min.Y < tcp.Y && tcp.Y < wrist.Max.Y && wrist.Min.Z < tcp.Z && tcp.Z < wrist.Max.Z);
        // The first item of output 3 sits at the robot base origin.
        Near(RobotBase.Origin, GhHost.Output(simulation, 3)[0]);
        Assert.Equal(7, GhHost.Output(simulation, 4).Count);
        // At the end, outputs 5 and 6 read 3 and 5, and the current command is the circular
        // motion.
        Assert.Equal(3, GhHost.Single<int>(simulation, 5));
        Assert.Equal(5, GhHost.Single<int>(simulation, 6));
        Assert.Equal("CircularMotionCommand", GhHost.Single<string>(simulation, 7));
        Assert.NotEmpty(GhHost.Single<string>(simulation, 8));
        Assert.Equal(1.0, GhHost.Single<double>(simulation, 9));
        Assert.InRange(GhHost.Single<double>(simulation, 10), 0.01, 1.0);
        Assert.StartsWith("Program Simulation Profile", GhHost.Single<string>(simulation, 11));
        // Both IO commands have run, so digital output 2 is on and AO1 holds 5 V.
        var io = GhHost.Single<RobotIoState>(simulation, 12);
        Assert.True(io.StandardDigitalOutputs[2]);
        Assert.Equal(new[] { 0.0, 5.0 }, io.StandardAnalogOutputs);
        Assert.Contains(GhHost.Output(simulation, 13), line => ((string)line).Contains("movec("));

        // At 0.5 the IO commands have not yet run, so output 2 is off again and the script holds
        // the single movej line.
        host.Change(position, 0.5);
        Assert.Equal("T 0.5", simulation.Message);
        Assert.Equal(2, GhHost.Single<int>(simulation, 6));
        Assert.InRange(GhHost.Single<double>(simulation, 9), 0.01, 0.99);
        Assert.False(GhHost.Single<RobotIoState>(simulation, 12).StandardDigitalOutputs[2]);
        Assert.Contains("movej(", Assert.Single(GhHost.Output(simulation, 13)) as string);

        // Attributes are created and laid out first, because the bounds used for the button
        // positions come from the layout.
        simulation.CreateAttributes();
        simulation.Attributes.Pivot = new PointF(10, 10);
        simulation.Attributes.PerformLayout();
        using var bitmap = new Bitmap(200, 400);
        var canvas = Render(simulation, bitmap);
        var bounds = simulation.Attributes.Bounds;
        // Eight buttons share the width left after a 3 px margin on each side and seven 2 px gaps.
        var width = (bounds.Width - 6 - 7 * 2) / 8;
        // Buttons: first, -100, -10, previous, next, +10, +100, last; each press is followed by the step it lands on.
        foreach (var (button, step) in new[] { (0, 1), (6, 7), (1, 1), (5, 7), (2, 1), (4, 2), (7, 7), (3, 6) })
        {
            // Clicks each button's centre, 28 px into the 56 px strip above the bottom edge. The
            // cursor is clamped to steps 1 to 7: first gives 1, +100 gives 7, −100 gives 1, +10
            // gives 7, −10 gives 1, next gives 2, last gives 7 and previous gives 6.
            var location = new PointF(bounds.X + 3 + button * (width + 2) + width / 2, bounds.Bottom - 56 + 28);
            Assert.Equal(GH_ObjectResponse.Handled, simulation.Attributes.RespondToMouseDown(canvas, new GH_CanvasMouseEvent(location, MouseButtons.Left)));
            simulation.Attributes.RespondToMouseUp(canvas, new GH_CanvasMouseEvent(location, MouseButtons.Left));
            Assert.Equal($"Step {step}/7", simulation.Message);
        }

        // Step 6 is Set Analog IO: the pose stays at the MoveJ target, the IO state and script are the analog command's.
        Assert.Equal(2, GhHost.Single<int>(simulation, 6));
        Near(fk[2], GhHost.Single<Plane>(simulation, 1));
        Assert.Equal(5.0, GhHost.Single<RobotIoState>(simulation, 12).StandardAnalogOutputs[1]);
        Assert.Contains(GhHost.Output(simulation, 13), line => ((string)line).Contains("set_standard_analog_out(1"));
        // A point just inside the top-left corner hits no button, so the click is ignored.
        Assert.Equal(GH_ObjectResponse.Ignore, simulation.Attributes.RespondToMouseDown(canvas, new GH_CanvasMouseEvent(new PointF(bounds.X + 1, bounds.Y + 1), MouseButtons.Left)));

        // The copy reads the saved chunk and is wired to the same program and position source,
        // which still holds 0.5. It comes back at Step 6/7, and its zero-based cursor index is 5.
        var chunk = new GH_LooseChunk("simulation");
        Assert.True(simulation.Write(chunk));
        var copy = new ProgramSimulationComponent();
        Assert.True(copy.Read(chunk));
        host.Add(copy);
        host.Wire(create, 0, copy, 0);
        copy.Params.Input[1].AddSource(position);
        host.Solve();
        Assert.Equal("Step 6/7", copy.Message);
        Assert.Equal(5, copy.StepCursorIndex);
    }

    [Fact]
    public void IoStateSplitsTheSimulatedStateAndDrawsItsPanel()
    {
        var host = new GhHost();
        var create = BuildProgram(host, out _);
        var simulation = host.Add(new ProgramSimulationComponent());
        host.Wire(create, 0, simulation, 0);
        // Position 1.0 means both IO commands are included in the state.
        host.Set(simulation, 1, 1.0);
        var ioState = host.Add(new IoStateComponent());
        // Output 12 is the simulated RobotIoState, fed into IO State.
        host.Wire(simulation, 12, ioState, 0);
        host.Solve();

        Assert.Equal(
            new[] { "SDI", "CDI", "SDO", "CDO", "SAI", "SAIT", "SAO", "SAOT", "TDI", "TDO", "TAI", "TAIT" },
            ioState.Params.Output.Select(output => output.NickName));
        var outputs = Enumerable.Range(0, 12).Select(i => GhHost.Output(ioState, i)).ToArray();
        // The four digital groups have eight values each, and the analog and tool groups have two
        // each.
        Assert.Equal(new[] { 8, 8, 8, 8, 2, 2, 2, 2, 2, 2, 2, 2 }, outputs.Select(list => list.Count));
        // Of the standard digital outputs only index 2 is on, set by the digital command.
        Assert.Equal(new object[] { false, false, true, false, false, false, false, false }, outputs[2]);
        Assert.All(outputs[0].Concat(outputs[1]).Concat(outputs[3]).Concat(outputs[8]).Concat(outputs[9]), value => Assert.False((bool)value));
        Assert.Equal(new object[] { 0.0, 5.0 }, outputs[6]);
        // AO1 reports Voltage after the "V" command, while AO0 reads Current (mA).
        Assert.Equal(new object[] { "Current (mA)", "Voltage (V)" }, outputs[7]);
        Assert.Equal(new object[] { "Current (mA)", "Current (mA)" }, outputs[5]);

        ioState.CreateAttributes();
        ioState.Attributes.Pivot = new PointF(50, 0);
        ioState.Attributes.PerformLayout();
        using var bitmap = new Bitmap(400, 500);
        Render(ioState, bitmap);
        var bounds = ioState.Attributes.Bounds;
        // The panel is 220 × 150, centred under the component and 4 px below its bottom edge.
        Assert.Equal(new RectangleF(bounds.X + (bounds.Width - 220) / 2, bounds.Bottom + 4, 220, 150), Field<RectangleF>(ioState.Attributes, "panelBounds"));
        Assert.NotNull(ioState.LastIoState);
    }

    [Fact]
    public void ProgramCurveDrawsThePathOnTheRobotBaseInDocumentUnits()
    {
        var host = new GhHost();
        var create = BuildProgram(host, out var via);
        var fk = FkOrigins(create);
        var curve = host.Add(new ProgramCurveComponent());
        host.Wire(create, 0, curve, 0);
        // Index −1 selects no point, so output 1 stays empty below while all curves are still
        // drawn.
        var index = host.Set(curve, 1, -1);
        host.Solve();

        Assert.Empty(GhHost.Errors(curve));
        var curves = GhHost.Output(curve, 0);
        // The joint start draws nothing, leaving three curves: a line for MoveL, a polyline for
        // MoveJ, and an arc.
        Assert.Equal(3, curves.Count);
        var line = Assert.IsType<LineCurve>(curves[0]).Line;
        Near(fk[0], line.From);
        Near(fk[1], line.To);
        var joint = Assert.IsType<PolylineCurve>(curves[1]);
        Near(fk[1], joint.Point(0));
        Near(fk[2], joint.Point(joint.PointCount - 1));
        var arc = Assert.IsType<ArcCurve>(curves[2]).Arc;
        // Evaluates the arc at an angle from its plane's X axis. The start, the middle angle and
        // the end must meet the MoveJ end, the via point and the last FK origin.
        Point3d ArcAt(double angle) => arc.Plane.Origin + arc.Plane.XAxis * (arc.Radius * Math.Cos(angle)) + arc.Plane.YAxis * (arc.Radius * Math.Sin(angle));
        Near(fk[2], ArcAt(0));
        Near(via, ArcAt(arc.Angle / 2));
        Near(fk[3], ArcAt(arc.Angle));
        Assert.Empty(GhHost.Output(curve, 1));
        // These match the zero-based places of MoveL, MoveJ and the arc among the six steps.
        Assert.Equal(new object[] { 1, 2, 5 }, GhHost.Output(curve, 2));
        var points = GhHost.Output(curve, 3);
        Assert.Equal(5, points.Count);
        Near(fk[3], points[4]);

        // Set adds the first source for input 2, so a solve follows it.
        host.Change(index, 2);
        host.Set(curve, 2, 1);
        host.Solve();
        Assert.Equal(new object[] { 1, 2 }, GhHost.Output(curve, 2));
        Near(fk[1], GhHost.Single<Point3d>(curve, 1));
        Assert.Equal(3, GhHost.Output(curve, 3).Count);

        // Large starts unchecked. Clicking it records a "Preview Size" undo, and the choice
        // survives Write and Read.
        var large = PreviewSizeItems(curve).Single(item => item.Text == "Large");
        Assert.False(large.Checked);
        large.PerformClick();
        Assert.Contains("Preview Size", host.Document.UndoServer.UndoNames);
        var chunk = new GH_LooseChunk("curve");
        Assert.True(curve.Write(chunk));
        var copy = new ProgramCurveComponent();
        Assert.True(copy.Read(chunk));
        Assert.True(PreviewSizeItems(copy).Single(item => item.Text == "Large").Checked);
    }

    /// <summary>
    /// Invokes the protected menu hook by reflection on a fresh menu and returns the items of the
    /// "Preview Size" submenu.
    /// </summary>
    private static IEnumerable<ToolStripMenuItem> PreviewSizeItems(ProgramCurveComponent component)
    {
        var menu = new ToolStripDropDownMenu();
        typeof(ProgramCurveComponent).GetMethod("AppendAdditionalComponentMenuItems", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(component, new object[] { menu });
        return menu.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Preview Size").DropDownItems.OfType<ToolStripMenuItem>();
    }

    [Fact]
    public void ProgramGraphLaysOutAndRendersThePlotsAndReadsAnOldFile()
    {
        var host = new GhHost();
        var create = BuildProgram(host, out _);
        var graph = host.Add(new ProgramGraphComponent());
        // Attributes are created before solving so that layout and rendering have them below.
        graph.CreateAttributes();
        host.Wire(create, 0, graph, 0);
        host.Set(graph, 1, 2);
        host.Set(graph, 2, 1);
        host.Solve();

        Assert.Empty(GhHost.Errors(graph));
        Assert.Empty(GhHost.Warnings(graph));
        var attributes = graph.Attributes;
        attributes.Pivot = new PointF(20, 30);
        attributes.PerformLayout();
        // At pivot (20, 30) the component takes its default 220 × 360 size.
        Assert.Equal(new RectangleF(20, 30, 220, 360), attributes.Bounds);
        using var bitmap = new Bitmap(300, 450);
        Render(graph, bitmap);
        var plots = Field<Array>(attributes, "graphs").Cast<object>();
        // The private graphs hold three plots, with 3, 6 and 1 series.
        Assert.Equal(new[] { 3, 6, 1 }, plots.Select(plot => ((System.Collections.ICollection)plot.GetType().GetProperty("Series")!.GetValue(plot)!).Count));
        var view = Field<ProgramGraphView>(attributes, "view");
        Assert.Equal((5, 1, 3, 2), (view.PointCount, view.FirstIndex, view.LastIndex, view.MarkerIndex));
        var rows = Field<RectangleF[]>(attributes, "graphBounds");
        Assert.All(rows, row => Assert.True(attributes.Bounds.Contains(row)));
        // Each of the first three input grips sits at the vertical middle of its graph row.
        for (var i = 0; i < 3; i++)
            Assert.Equal(rows[i].Top + rows[i].Height / 2, graph.Params.Input[i].Attributes.Pivot.Y);

        // A 60 × 40 size is grown to the 140 × 300 minimum, while a 400 × 500 size is kept.
        attributes.Bounds = new RectangleF(0, 0, 60, 40);
        attributes.PerformLayout();
        Assert.Equal(new SizeF(140, 300), attributes.Bounds.Size);
        attributes.Bounds = new RectangleF(0, 0, 400, 500);
        attributes.PerformLayout();
        Assert.Equal(new SizeF(400, 500), attributes.Bounds.Size);

        // A chunk holding only the name, a source count and two source GUIDs is read as an older
        // file. Input 0 gets two proxy sources, and input 1 gets a persistent −1.
        var old = new GH_LooseChunk("Component");
        old.SetString("Name", "Program Graph");
        old.SetInt32("SourceCount", 2);
        old.SetGuid("Source", 0, Guid.NewGuid());
        old.SetGuid("Source", 1, Guid.NewGuid());
        var migrated = new ProgramGraphComponent();
        Assert.True(migrated.Read(old));
        Assert.Equal(2, migrated.Params.Input[0].Sources.OfType<GH_ProxyParameter>().Count());
        Assert.Equal(-1, ((Param_Integer)migrated.Params.Input[1]).PersistentData.AllData(true).Single().Value);
    }

    [Fact]
    public void CaptureDataCopiesTheTreeOnARisingButtonAndKeepsTheLastCapture()
    {
        var host = new GhHost();
        var capture = host.Add(new CaptureDataComponent());
        capture.CreateAttributes();
        capture.Attributes.Pivot = new PointF(100, 200);
        // Three planes on paths {0} and {3}, with two items on {3}, so the copy must keep a branch
        // with more than one item.
        var tree = new GH_Structure<IGH_Goo>();
        tree.Append(new GH_Plane(GhHost.PlaneAt(1, 2, 3)), new GH_Path(0));
        tree.Append(new GH_Plane(GhHost.PlaneAt(4, 5, 6)), new GH_Path(3));
        tree.Append(new GH_Plane(GhHost.PlaneAt(7, 8, 9)), new GH_Path(3));
        var data = host.Add(new Param_GenericObject());
        data.SetPersistentData(tree);
        capture.Params.Input[0].AddSource(data);
        // The button starts false. No capture has happened, so the count on output 1 is 0.
        var button = host.Set(capture, 1, false);
        host.Solve();
        Assert.Equal(0, GhHost.Single<int>(capture, 1));

        // The false to true change captures: a Param_Plane is added last to the document, 95 px
        // right of the component's pivot, and recorded under "Capture Data" for undo.
        host.Change(button, true);
        var first = Assert.IsType<Param_Plane>(host.Document.Objects.Last());
        Assert.StartsWith("Generic Data_data_001_", first.Name);
        Assert.Equal(first.Name, GhHost.Single<string>(capture, 2));
        Assert.Equal(1, GhHost.Single<int>(capture, 1));
        Assert.Equal(new PointF(195, 200), first.Attributes.Pivot);
        Assert.Contains("Capture Data", host.Document.UndoServer.UndoNames);
        Assert.Equal(tree.Paths, first.PersistentData.Paths);
        Assert.Equal(new[] { 1.0, 4.0, 7.0 }, first.PersistentData.AllData(true).Select(goo => goo.Value.Origin.X));
        // None of the captured items is found in the source tree: the capture holds new item
        // objects, not the source's.
        Assert.DoesNotContain(first.PersistentData.AllData(true), goo => tree.AllData(true).Contains(goo));
        Assert.Equal(tree.Paths, capture.Params.Output[0].VolatileData.Paths);

        // Staying true does not capture again. Only a new rising edge does.
        host.Change(button, true);
        Assert.Equal(1, GhHost.Single<int>(capture, 1));
        // Going false and then true captures a second parameter, 24 px below the first, and the
        // count rises to 2.
        host.Change(button, false);
        host.Change(button, true);
        var second = Assert.IsType<Param_Plane>(host.Document.Objects.Last());
        Assert.NotSame(first, second);
        Assert.Equal(new PointF(195, 224), second.Attributes.Pivot);
        Assert.Equal(2, GhHost.Single<int>(capture, 1));

        // The copy restores the count, the last captured name and the output tree from the chunk,
        // with no warnings.
        var chunk = new GH_LooseChunk("capture");
        Assert.True(capture.Write(chunk));
        var copy = host.Add(new CaptureDataComponent());
        Assert.True(copy.Read(chunk));
        copy.Params.Input[0].AddSource(data);
        copy.Params.Input[1].AddSource(button);
        host.Solve();
        Assert.Equal(2, GhHost.Single<int>(copy, 1));
        Assert.Equal(second.Name, GhHost.Single<string>(copy, 2));
        Assert.Equal(tree.Paths, copy.Params.Output[0].VolatileData.Paths);
        Assert.Empty(GhHost.Warnings(copy));

        // A program cannot be saved: Write says so and keeps saying it on the component.
        var robot = host.Add(new LoadRobotComponent());
        host.Set(robot, 0, "ur5e");
        var joint = host.Add(new JointMotionComponent());
        host.Set(joint, 0, StartJoints);
        var create = host.Add(new CreateProgramComponent());
        host.Wire(joint, 0, create, 0);
        host.Wire(robot, 0, create, 1);
        var programCapture = host.Add(new CaptureDataComponent());
        host.Wire(create, 0, programCapture, 0);
        var programButton = host.Set(programCapture, 1, false);
        host.Solve();
        host.Change(programButton, true);
        // A program output is captured into a generic parameter instead of a Param_Plane.
        Assert.IsType<Param_GenericObject>(host.Document.Objects.Last());
        // Write returns false and leaves a warning, which stays after the component is expired and
        // solved again.
        Assert.False(programCapture.Write(new GH_LooseChunk("program")));
        Assert.Contains("could not be saved", Assert.Single(GhHost.Warnings(programCapture)));
        programCapture.ExpireSolution(true);
        Assert.Contains("could not be saved", Assert.Single(GhHost.Warnings(programCapture)));
    }
}
