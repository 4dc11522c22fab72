using System.Collections;
using System.Net.NetworkInformation;
using System.Reflection;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using NorraZo.Execution.Remote;
using NorraZo.Grasshopper.Components;
using NorraZo.Stubs;
using Rhino.Geometry;
using Xunit;

namespace NorraZo.Tests.Grasshopper;

[Collection(RobotControllerCollection.Name)]
public class RobotSendFeedbackComponentTests
{
    /// <summary>
    /// These are the controller's joint values, which monitor, snapshot and recording outputs are
    /// compared against.
    /// </summary>
    private static readonly double[] Joints = TestRobots.ControllerJoints;


    /// <summary>Select Robot (ur5e) → Joint Motion → Cartesian Motion (50 mm relative MoveL) → Create Program, plus any extra commands.</summary>
    private static CreateProgramComponent CreateProgram(GhHost host, GH_Component? extraCommands = null)
    {
        var robot = host.Add(new LoadRobotComponent());
        host.Set(robot, 0, "ur5e");
        var joint = host.Add(new JointMotionComponent());
        host.Set(joint, 0, 0.0, -1.2, 1.4, -1.7, -1.57, 0.3);
        var cartesian = host.Add(new CartesianMotionComponent());
        host.Set(cartesian, 0, GhHost.PlaneAt(50, 0, 0));
        host.Set(cartesian, 1, true);
        var create = host.Add(new CreateProgramComponent());
        host.Wire(joint, 0, create, 0);
        // Both motions are wired into input 0 of Create Program, and any extra commands follow
        // them.
        host.Wire(cartesian, 0, create, 0);
        if (extraCommands != null)
            host.Wire(extraCommands, 0, create, 0);
        host.Wire(robot, 0, create, 1);
        return create;
    }

    private static void ClickMenu(GH_Component component, string text)
    {
        // Built and clicked through reflection, so that this file needs no Windows Forms reference.
        var append = typeof(GH_Component).GetMethod("AppendAdditionalComponentMenuItems", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // The menu is created from the parameter type of the protected method, then the item is
        // found by its Text and PerformClick is called on it.
        var menu = Activator.CreateInstance(append.GetParameters()[0].ParameterType)!;
        append.Invoke(component, new[] { menu });
        var items = ((IEnumerable)menu.GetType().GetProperty("Items")!.GetValue(menu)!).Cast<object>();
        var item = items.Single(candidate => (string?)candidate.GetType().GetProperty("Text")!.GetValue(candidate) == text);
        item.GetType().GetMethod("PerformClick")!.Invoke(item, null);
    }

    /// <summary>
    /// Round-trips the component through a GH_LooseChunk into a new instance. This carries menu
    /// settings such as Port Input and the stored snapshot data.
    /// </summary>
    private static T Copy<T>(T component) where T : GH_Component, new()
    {
        var chunk = new GH_LooseChunk("c");
        component.Write(chunk);
        var copy = new T();
        copy.Read(chunk);
        return copy;
    }

    /// <summary>Solves again as the scheduled solutions come due, while the condition holds (at most the given time).</summary>
    private static void RunScheduled(GhHost host, int milliseconds, Func<bool>? whileTrue = null)
    {
        // The deadline bounds the loop; each pass sleeps 60 ms and then solves. With no condition,
        // the loop runs until the deadline.
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < until && (whileTrue?.Invoke() ?? true))
        {
            Thread.Sleep(60);
            host.Solve();
        }
    }

    private static int OpenRtdeConnections() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
        .Count(connection => connection.RemoteEndPoint.Port == UrControllerStandIn.RtdePort && connection.State == TcpState.Established);

    private static void AssertNear(Point3d point, double x, double y, double z) => AssertNear(new Vector3d(point.X, point.Y, point.Z), x, y, z);

    /// <summary>
    /// Components are rounded to four decimals and then compared exactly.
    /// </summary>
    private static void AssertNear(Vector3d vector, double x, double y, double z) =>
        Assert.Equal(new[] { x, y, z }, new[] { vector.X, vector.Y, vector.Z }.Select(value => Math.Round(value, 4)));

    /// <summary>
    /// Output 1 carries the component's status text.
    /// </summary>
    private static string Status(GH_Component component) => GhHost.Single<string>(component, 1);

    [Fact]
    public void DirectUploadSendsTheProgramOnceOnTheRisingEdgeOfUpload()
    {
        using var controller = TestRobots.StartController();
        var host = new GhHost();
        var program = CreateProgram(host);
        var upload = host.Add(new DirectUploadComponent());
        var ip = host.Set(upload, 0, "127.0.0.1");
        host.Wire(program, 0, upload, 1);
        var button = host.Set(upload, 2, false);
        host.Solve();
        // Upload is false, so nothing is sent and output 0 stays false.
        Assert.False(GhHost.Single<bool>(upload, 0));

        host.Change(button, true);

        // The status is passed as the assertion message, so a failure shows why the upload did not
        // happen.
        Assert.True(GhHost.Single<bool>(upload, 0), Status(upload));
        Assert.True(controller.WaitForScripts(1, 5000));
        Assert.Contains("movel(", controller.ReceivedScripts[0]);
        Assert.Equal("Uploaded URScript to 127.0.0.1:30002.", Status(upload));
        // Changing the IP while Upload stays true re-solves without a new rising edge, so only a
        // remark is added.
        host.Change(ip, "127.0.0.1");
        Assert.Contains("Upload already triggered. Set Upload to false, then true to upload again.", upload.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
        // No second script reaches the controller within 500 ms.
        Assert.False(controller.WaitForScripts(2, 500));
        host.Change(button, false);
        // Releasing the button leaves output 0 true from the earlier upload.
        Assert.True(GhHost.Single<bool>(upload, 0));
    }

    [Fact]
    public void DirectUploadHintsAtFileUploadForALargeProgramAndReportsAnUnreachableRobot()
    {
        using var controller = TestRobots.StartController();
        var host = new GhHost();
        var sleeps = host.Add(new SleepComponent());
        // 2100 sleep commands make the program large enough to trigger the size warning, and the
        // upload still goes through.
        host.Set(sleeps, 0, Enumerable.Repeat((object)0.01, 2100).ToArray());
        var program = CreateProgram(host, sleeps);
        var upload = host.Add(new DirectUploadComponent());
        var ip = host.Set(upload, 0, "127.0.0.1");
        host.Wire(program, 0, upload, 1);
        var button = host.Set(upload, 2, false);
        host.Solve();

        host.Change(button, true);
        Assert.Contains("Large robot program detected, consider using FTP upload if you experience issues.", GhHost.Warnings(upload));
        Assert.True(controller.WaitForScripts(1, 5000));

        // The button is released first so that the next true is a fresh rising edge, this time
        // against an address with no controller.
        host.Change(button, false);
        host.Change(ip, "127.0.0.9");
        host.Change(button, true);
        Assert.False(GhHost.Single<bool>(upload, 0));
        Assert.Contains(Status(upload), GhHost.Errors(upload));
        // The failure status is also raised as an error and names the unreachable address.
        Assert.Contains("127.0.0.9", Status(upload));
    }

    [Fact]
    public void FileUploadPutsTheProgramOnTheRobotLoadsItAndShowsThePopup()
    {
        using var ssh = new SshServer();
        using var controller = TestRobots.StartController(ssh.ProgramsFolder);
        var host = new GhHost();
        var program = CreateProgram(host);
        var menuSet = new FileUploadComponent();
        // The Port Input menu is used on a component not yet placed. Copy then checks that the
        // added seventh input, an integer Port, survives serialisation.
        ClickMenu(menuSet, "Port Input");
        var upload = host.Add(Copy(menuSet));
        Assert.Equal("Port", upload.Params.Input[6].Name);
        Assert.IsType<Param_Integer>(upload.Params.Input[6]);
        host.Set(upload, 0, "127.0.0.1");
        host.Wire(program, 0, upload, 1);
        // Inputs are password (2), folder (3), input 5 set true, port (6) and the Upload button
        // (4).
        host.Set(upload, 2, SshServer.Password);
        var folder = host.Set(upload, 3, "cell");
        host.Set(upload, 5, true);
        host.Set(upload, 6, ssh.Port);
        var button = host.Set(upload, 4, false);
        host.Solve();

        host.Change(button, true);

        Assert.True(GhHost.Single<bool>(upload, 0), Status(upload));
        var urpPath = GhHost.Single<string>(upload, 2);
        var scriptPath = GhHost.Single<string>(upload, 3);
        // Both the .urp and the script land in the programs folder's "cell" subfolder.
        Assert.Equal(Path.Combine(ssh.ProgramsFolder, "cell"), Path.GetDirectoryName(urpPath));
        Assert.Equal(Path.Combine(ssh.ProgramsFolder, "cell"), Path.GetDirectoryName(scriptPath));
        Assert.Contains("movel(", File.ReadAllText(scriptPath));
        // The .urp file refers to the script by file name.
        Assert.Contains(Path.GetFileName(scriptPath), File.ReadAllText(urpPath));
        // The controller loaded the uploaded .urp, and the dashboard got a popup naming it
        // relative to the programs folder.
        Assert.Equal(urpPath, controller.LoadedProgram);
        Assert.Contains("popup New Robot program uploaded: cell/" + Path.GetFileName(urpPath), controller.DashboardCommands);
        Assert.StartsWith($"Program artifacts exported. Uploaded URScript files to 127.0.0.1:{ssh.Port}.", Status(upload));
        Assert.EndsWith("Dashboard popup shown.", Status(upload));
        Assert.DoesNotContain("Stage was not requested", Status(upload));
        Assert.Empty(GhHost.Warnings(upload));

        controller.Settings.RobotModel = "UR10";
        host.Change(button, false);
        // An empty folder places the files directly in the programs folder.
        host.Change(folder, "");
        host.Change(button, true);
        Assert.Equal(ssh.ProgramsFolder, Path.GetDirectoryName(GhHost.Single<string>(upload, 2)));
        Assert.Equal(GhHost.Single<string>(upload, 2), controller.LoadedProgram);
        // The model mismatch is added to the popup text, naming both the program's model and the
        // connected one.
        Assert.Contains(controller.DashboardCommands, command => command.StartsWith("popup ") && command.EndsWith(" WARNING: Program is for ur5e; connected robot is ur10e (e-Series)."));
    }

    [Fact]
    public void FileUploadReportsAWrongPassword()
    {
        using var ssh = new SshServer();
        using var controller = TestRobots.StartController(ssh.ProgramsFolder);
        var host = new GhHost();
        var program = CreateProgram(host);
        var upload = new FileUploadComponent();
        ClickMenu(upload, "Port Input");
        host.Add(upload);
        host.Set(upload, 0, "127.0.0.1");
        host.Wire(program, 0, upload, 1);
        host.Set(upload, 2, "wrong");
        host.Set(upload, 6, ssh.Port);
        var button = host.Set(upload, 4, false);
        host.Solve();

        host.Change(button, true);

        Assert.False(GhHost.Single<bool>(upload, 0));
        // A wrong password leaves upload false with an authentication message, which is also
        // raised as an error.
        Assert.Equal($"Program artifacts exported. Could not authenticate to 127.0.0.1:{ssh.Port} as root. Check the robot password. The robot can contain a partial program upload.", Status(upload));
        Assert.Contains(Status(upload), GhHost.Errors(upload));
        // No file sits directly in the programs folder; GetFiles does not look into subfolders.
        Assert.Empty(Directory.GetFiles(ssh.ProgramsFolder));
    }

    [Fact]
    public void RobotStateMonitorReadsTheRobotContinuouslyWhileActive()
    {
        using var controller = TestRobots.StartController();
        var host = new GhHost();
        var monitor = host.Add(new RobotStateComponent());
        host.Set(monitor, 0, "127.0.0.1");
        var activate = host.Set(monitor, 1, false);
        host.Set(monitor, 2, 20.0);
        host.Set(monitor, 3, GhHost.PlaneAt(100, 200, 0));
        host.Solve();
        Assert.False(GhHost.Single<bool>(monitor, 0));

        host.Change(activate, true);

        Assert.True(GhHost.Single<bool>(monitor, 0), string.Join("|", GhHost.Errors(monitor)));
        Assert.Equal("ur5e", GhHost.Single<string>(monitor, 1));
        var timestamp = GhHost.Output(monitor, 2);
        // Output 2 holds a number followed by a string that parses as a date.
        Assert.IsType<double>(timestamp[0]);
        Assert.True(DateTime.TryParse((string)timestamp[1], out _));
        Assert.Equal(Joints, GhHost.Output(monitor, 3).Cast<double>());
        Assert.Equal(controller.Settings.JointSpeeds, GhHost.Output(monitor, 4).Cast<double>());
        var tcp = GhHost.Single<Plane>(monitor, 5);
        AssertNear(tcp.Origin, 200, -200, 300);
        AssertNear(tcp.XAxis, -1, 0, 0);
        AssertNear(tcp.ZAxis, 0, 0, -1);
        Assert.Equal(controller.Settings.TcpSpeed, GhHost.Output(monitor, 6).Cast<double>().Select(value => Math.Round(value, 9)));
        AssertNear(GhHost.Single<Plane>(monitor, 7).Origin, 200, -200, 400);
        AssertNear(GhHost.Single<Plane>(monitor, 8).Origin, 0, 0, 100);
        AssertNear(GhHost.Single<Point3d>(monitor, 9), 100, 100, 500);
        AssertNear(GhHost.Single<Vector3d>(monitor, 10), 10, 20, 30);
        Assert.Equal(new object[] { "Safety Status: 1: NORMAL", "Robot Mode: 7: RUNNING", "Program State: 1: STOPPED" }, GhHost.Output(monitor, 11));
        Assert.True(GhHost.Single<RobotIoState>(monitor, 12).StandardDigitalInputs[2]);
        // One RTDE connection is open while the monitor is active.
        Assert.Equal(1, OpenRtdeConnections());

        controller.Settings.JointValues = new[] { 0.5, -1.0, 1.0, -1.0, -1.0, 0.5 };
        // With no input change, the monitor keeps scheduling reads, so within 3 s the new joint
        // values appear and the timestamp grows.
        RunScheduled(host, 3000, () => (double)GhHost.Output(monitor, 3)[0] != 0.5);
        Assert.Equal(controller.Settings.JointValues, GhHost.Output(monitor, 3).Cast<double>());
        Assert.True((double)GhHost.Output(monitor, 2)[0] > (double)timestamp[0]);

        // Show Debug Output puts Debug at output 1 and moves the robot model to output 2; a second
        // click restores the original layout.
        ClickMenu(monitor, "Show Debug Output");
        Assert.Equal("Debug", monitor.Params.Output[1].Name);
        Assert.StartsWith("Status: Read latest RTDE", (string)GhHost.Output(monitor, 1)[0]);
        Assert.Equal("ur5e", GhHost.Single<string>(monitor, 2));
        ClickMenu(monitor, "Show Debug Output");
        Assert.Equal("Robot Model", monitor.Params.Output[1].Name);

        host.Change(activate, false);
        Assert.False(GhHost.Single<bool>(monitor, 0));
        // Deactivating closes the connection, reactivating opens one, and removing the component
        // closes it.
        Assert.Equal(0, OpenRtdeConnections());
        host.Change(activate, true);
        Assert.Equal(1, OpenRtdeConnections());
        host.Document.RemoveObject(monitor, false);
        Assert.Equal(0, OpenRtdeConnections());
    }

    [Fact]
    public void RobotStateMonitorReportsARobotThatDoesNotAnswer()
    {
        var host = new GhHost();
        var monitor = host.Add(new RobotStateComponent());
        host.Set(monitor, 0, "127.0.0.9");
        host.Set(monitor, 1, true);
        host.Solve();

        Assert.False(GhHost.Single<bool>(monitor, 0));
        Assert.Contains(GhHost.Errors(monitor), error => error.Contains("127.0.0.9"));
        // The failure is shown both as an error naming the address and in the component message.
        Assert.Equal("RTDE error", monitor.Message);
        host.Document.RemoveObject(monitor, false);
    }

    [Fact]
    public void IoStateSplitsTheMonitoredRobotIo()
    {
        using var controller = TestRobots.StartController();
        var host = new GhHost();
        var monitor = host.Add(new RobotStateComponent());
        host.Set(monitor, 0, "127.0.0.1");
        host.Set(monitor, 1, true);
        var io = host.Add(new IoStateComponent());
        // The IO splitter reads monitor output 12, the RobotIoState.
        host.Wire(monitor, 12, io, 0);

        host.Solve();

        Assert.Equal(new object[] { true, false, true, false, false, false, false, false }, GhHost.Output(io, 0));
        Assert.Equal(new object[] { false, true, false, false, false, false, false, false }, GhHost.Output(io, 2));
        Assert.Equal(new object[] { 4.5, 0.0 }, GhHost.Output(io, 4));
        Assert.Equal(new object[] { "Current (mA)", "Voltage (V)" }, GhHost.Output(io, 5));
        Assert.Equal(new object[] { "Voltage (V)", "Current (mA)" }, GhHost.Output(io, 7));
        Assert.Equal(2, GhHost.Output(io, 8).Count);
        host.Document.RemoveObject(monitor, false);
    }

    [Fact]
    public void RobotStateSnapshotKeepsOneBranchPerSnapshot()
    {
        using var controller = TestRobots.StartController();
        var host = new GhHost();
        var snapshot = host.Add(new RobotStateSnapshotComponent());
        host.Set(snapshot, 0, "127.0.0.1");
        var button = host.Set(snapshot, 1, false);
        var append = host.Set(snapshot, 3, true);
        var clear = host.Set(snapshot, 4, false);
        host.Solve();
        // A press followed by a release, giving one rising edge.
        void Click()
        {
            host.Change(button, true);
            host.Change(button, false);
        }

        int Count() => GhHost.Single<int>(snapshot, 10);

        Click();
        Assert.Equal(1, Count());
        controller.Settings.JointValues = new[] { 0.5, -1.0, 1.0, -1.0, -1.0, 0.5 };
        // The button was released by Click, so this press alone is a new rising edge and, with
        // Append true, adds a second snapshot.
        host.Change(button, true);
        Assert.Equal(2, Count());
        // Outputs 2 through 9 each hold one branch per snapshot.
        Assert.All(Enumerable.Range(2, 8), output => Assert.Equal(2, snapshot.Params.Output[output].VolatileData.PathCount));
        // Output 3 joins the two snapshots' joint values in order.
        Assert.Equal(Joints.Concat(controller.Settings.JointValues), GhHost.Output(snapshot, 3).Cast<double>());
        Assert.Equal("ur5e", GhHost.Single<string>(snapshot, 1));

        var restored = Copy(snapshot);
        var otherHost = new GhHost();
        otherHost.Add(restored);
        // The copy is solved in a host with no inputs, so its count, model and joints come from
        // the serialised snapshots.
        otherHost.Solve();
        Assert.Equal(2, GhHost.Single<int>(restored, 10));
        Assert.Equal("ur5e", GhHost.Single<string>(restored, 1));
        Assert.Equal(GhHost.Output(snapshot, 3), GhHost.Output(restored, 3));

        host.Change(button, false);
        host.Change(append, false);
        Click();
        // With Append false, a new snapshot replaces the stored ones.
        Assert.Equal(1, Count());
        Assert.Equal(controller.Settings.JointValues, GhHost.Output(snapshot, 3).Cast<double>());
        // Clear empties the snapshots and their branches.
        host.Change(clear, true);
        Assert.Equal(0, Count());
        Assert.Equal(0, snapshot.Params.Output[3].VolatileData.PathCount);
    }

    [Fact]
    public void PositionRecordingRecordsJointsOrTcpPlanesWhileRecordIsTrue()
    {
        using var controller = TestRobots.StartController();
        var host = new GhHost();
        var recording = host.Add(new RtdeRecordingComponent());
        var lists = host.Document.Objects.OfType<GH_ValueList>().ToArray();
        // Adding the recording component also adds two value lists, wired to inputs 1 and 6.
        Assert.Equal(new[] { "Position Mode", "Write Mode" }, lists.Select(list => list.Name));
        Assert.Same(lists[0], Assert.Single(recording.Params.Input[1].Sources));
        Assert.Same(lists[1], Assert.Single(recording.Params.Input[6].Sources));
        host.Set(recording, 0, "127.0.0.1");
        host.Set(recording, 2, 20.0);
        var record = host.Set(recording, 3, false);
        var maximumTime = host.Set(recording, 4, 0.0);
        host.Solve();
        void Select(GH_ValueList list, int item)
        {
            // SelectItem picks the entry, and ExpireSolution(true) asks for a new solution so the
            // component sees the new mode.
            list.SelectItem(item);
            list.ExpireSolution(true);
        }

        // Item 1 of Position Mode records joints.
        Select(lists[0], 1);
        host.Change(record, true);
        Assert.True(GhHost.Single<bool>(recording, 0));
        Assert.StartsWith("Recording joints at 20 Hz.", Status(recording));
        int Count() => GhHost.Single<int>(recording, 2);
        // Scheduled solutions are run until at least 12 samples exist, or 5 s pass.
        RunScheduled(host, 5000, () => Count() < 12);
        host.Change(record, false);
        var count = Count();
        var times = GhHost.Output(recording, 3).Cast<double>().ToArray();
        // The measured rate is (samples − 1) over the time span; for example, 12 samples over 0.55
        // s give 20 Hz, inside 17–23.
        Assert.InRange((count - 1) / (times[count - 1] - times[0]), 17.0, 23.0);
        Assert.Equal($"Recording stopped. {count} sample(s).", Status(recording));
        Assert.Equal(count, recording.Params.Output[4].VolatileData.PathCount);
        // Each sample is its own branch of output 4, and in joint mode the plane output 5 stays
        // empty.
        Assert.Equal(Joints, recording.Params.Output[4].VolatileData.get_Branch(0).Cast<global::Grasshopper.Kernel.Types.GH_Number>().Select(number => number.Value));
        Assert.Empty(GhHost.Output(recording, 5));

        // Item 1 of Write Mode keeps the earlier samples: the first count times are unchanged
        // after the new recording.
        Select(lists[1], 1);
        host.Change(record, true);
        RunScheduled(host, 5000, () => Count() < count + 3);
        host.Change(record, false);
        Assert.True(Count() >= count + 3);
        Assert.Equal(times, GhHost.Output(recording, 3).Cast<double>().Take(count));

        // Item 0 of both lists records TCP planes and starts a fresh recording.
        Select(lists[0], 0);
        Select(lists[1], 0);
        host.Change(maximumTime, 2.0);
        host.Change(record, true);
        // The recording is expected to stop by itself at the 2 s maximum while Record stays true,
        // so the loop waits for output 0 to turn false.
        RunScheduled(host, 6000, () => GhHost.Single<bool>(recording, 0));
        Assert.False(GhHost.Single<bool>(recording, 0));
        Assert.Contains("Maximum Record Time of 2 second(s) reached. Recording stopped, but Record is still true.", GhHost.Warnings(recording));
        count = Count();
        Assert.True(count > 0);
        Assert.Equal(count, GhHost.Output(recording, 5).Count);
        // In plane mode output 4 holds no data, and every sample is a plane in output 5.
        Assert.Equal(0, recording.Params.Output[4].VolatileData.DataCount);
        AssertNear(((Plane)GhHost.Output(recording, 5)[0]).Origin, 100, -400, 300);
        host.Document.RemoveObject(recording, false);
        // Removing the component closes its RTDE connection.
        Assert.Equal(0, OpenRtdeConnections());
    }
}
