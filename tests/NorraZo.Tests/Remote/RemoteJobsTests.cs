using NorraZo.Execution.Remote;
using NorraZo.Execution.Remote.RTDE;
using Xunit;

namespace NorraZo.Tests.Remote;

[Collection(RobotControllerCollection.Name)]
public class RemoteJobsTests
{
    [Fact]
    public void DirectUploadSendsTheExportedScriptToTheSecondaryInterface()
    {
        using var controller = TestRobots.StartController();

        // Delivers SimpleProgram straight to the controller over TCP. Its "Hello" text message is
        // what the last assertion looks for.
        var result = new RobotProgramDeliveryOperation().Deliver(RobotProgramDeliveryRequest.ForSecondaryTcp(TestRobots.SimpleProgram(), "127.0.0.1"));

        Assert.True(result.Succeeded, result.Message);
        // Waits up to 5000 ms for one script to arrive before its contents are inspected.
        Assert.True(controller.WaitForScripts(1, 5000));
        Assert.Contains("movel(", controller.ReceivedScripts[0]);
        Assert.Contains("textmsg(\"Hello\")", controller.ReceivedScripts[0]);
    }

    [Fact]
    public void FileUploadPutsBothFilesOnTheRobotAndLoadsTheProgram()
    {
        using var ssh = new SshServer();
        using var controller = TestRobots.StartController(ssh.ProgramsFolder);
        var operation = new RobotProgramDeliveryOperation();
        // Requests differ only in password. Each one uploads over SFTP to the server's port, with
        // an empty string as the fifth argument, and asks for the program to be loaded.
        RobotProgramDeliveryRequest Request(string password) => RobotProgramDeliveryRequest.ForSftp(
            TestRobots.SimpleProgram("Cell Demo"), "127.0.0.1", password, ssh.Port, string.Empty,
            deliveryExecutionOptions: new RobotProgramDeliveryExecutionOptions(loadProgram: true));

        var result = operation.Deliver(Request(SshServer.Password));

        Assert.True(result.Succeeded, result.Message);
        // The returned remote paths are mapped by file name onto the server's local programs
        // folder, which the controller was also given.
        var scriptPath = Path.Combine(ssh.ProgramsFolder, Path.GetFileName(result.ScriptRemotePath));
        var urpPath = Path.Combine(ssh.ProgramsFolder, Path.GetFileName(result.UrpRemotePath));
        Assert.Contains("movel(", File.ReadAllText(scriptPath));
        // The .urp file must refer to the uploaded script by its file name.
        Assert.Contains(Path.GetFileName(scriptPath), File.ReadAllText(urpPath));
        Assert.Contains("load " + result.UrpRemotePath, controller.DashboardCommands);

        // With remote control off the transfer still succeeds, but the message must say the
        // program was not loaded.
        controller.Settings.RemoteControl = false;
        var notLoaded = operation.Deliver(Request(SshServer.Password));
        Assert.True(notLoaded.TransferSucceeded);
        Assert.Contains("uploaded but not loaded", notLoaded.Message);

        var wrongPassword = operation.Deliver(Request("wrong"));
        Assert.False(wrongPassword.TransferSucceeded);
        Assert.Contains("Could not authenticate", wrongPassword.Message);

        // Only the message is checked here, and it must mention non-ASCII for a program whose text
        // message is "Grüße".
        var nonAscii = operation.Deliver(RobotProgramDeliveryRequest.ForSftp(TestRobots.SimpleProgram(message: "Grüße"), "127.0.0.9", SshServer.Password, ssh.Port, string.Empty));
        Assert.Contains("non-ASCII", nonAscii.Message);
    }

    [Fact]
    public void DeliveryRefusesAProgramWithBlockingDiagnostics()
    {
        var program = TestRobots.SimpleProgram();
        // Rebuilds the same baked program with one blocking diagnostic, "Unreachable", which
        // delivery must refuse and quote.
        var invalid = new NorraZo.Core.Programs.BakedRobotProgram(program.Robot, program.UnitScale, program.MotionSegments, null, program.Name, program.Steps, new[] { "Unreachable" });

        var result = new RobotProgramDeliveryOperation().Deliver(RobotProgramDeliveryRequest.ForSecondaryTcp(invalid, "127.0.0.1"));

        Assert.False(result.Succeeded);
        Assert.Contains("blocking bake diagnostics: Unreachable", result.Message);
    }

    [Fact]
    public void RobotStateIsReadThroughDashboardAndRtdeAndSnapshotsKeepIt()
    {
        using var controller = TestRobots.StartController();
        using var operation = new RobotStateReadOperation();

        var result = operation.Read(new RobotStateReadRequest("127.0.0.1", 10, RobotStateReadMode.Latest));

        Assert.True(result.Succeeded, result.Status);
        Assert.Equal("ur5e", result.RobotIdentity!.Model);
        Assert.Equal(controller.Settings.JointValues, result.State!.ActualJoints);
        // The controller is started with input bits 0b101, so bits 0 and 2 read as true and the
        // other six as false.
        Assert.Equal(new[] { true, false, true, false, false, false, false, false }, result.State.IoState.StandardDigitalInputs);
        // Output bits 0b10 set only bit 1.
        Assert.True(result.State.IoState.StandardDigitalOutputs[1]);

        var history = new RobotStateSnapshotHistory();
        // The same state is not taken twice in a row. After an update whose first flag is false,
        // the same state is taken again, so the history ends with two states.
        Assert.True(history.Update(true, true, false, () => operation.Read(new RobotStateReadRequest("127.0.0.1", 10, RobotStateReadMode.Snapshot)).State));
        Assert.False(history.Update(true, true, false, () => result.State));
        history.Update(false, true, false, () => null);
        Assert.True(history.Update(true, true, false, () => result.State));
        Assert.Equal(2, history.States.Count);

        using var stream = new MemoryStream();
        history.Write(stream);
        // The stream is rewound so Read starts at the first byte Write produced.
        stream.Position = 0;
        var restored = new RobotStateSnapshotHistory();
        restored.Read(stream);
        Assert.Equal(2, restored.States.Count);
        Assert.Equal(controller.Settings.JointValues, restored.States[1].ActualJoints);

        // With the third flag true the history is emptied.
        history.Update(false, true, true, () => null);
        Assert.Empty(history.States);
    }

    [Fact]
    public void RobotStateReadReportsTheDashboardWhenNothingListens()
    {
        using var operation = new RobotStateReadOperation();

        var result = operation.Read(new RobotStateReadRequest("127.0.0.9", 10, RobotStateReadMode.Snapshot));

        Assert.False(result.Succeeded);
        Assert.Equal(RobotStateReadFailureKind.Dashboard, result.Failure!.Kind);
    }

    [Fact]
    public void RecordingSamplesAtTheRequestedRateUntilStopped()
    {
        using var controller = TestRobots.StartController();
        using var session = new RobotStateRecordingSession();
        // Each update asks for joint positions at 20 and either keeps or stops recording.
        RobotStateRecordingUpdate Update(bool record) => session.Update(new RobotStateRecordingRequest(
            "127.0.0.1", RobotStateRecordingPositionMode.Joint, RobotStateRecordingWriteMode.Overwrite, 20, record, 0));

        Assert.True(Update(true).IsRecording);
        Thread.Sleep(2000);
        var stopped = Update(false);

        Assert.False(stopped.IsRecording);
        var times = stopped.Samples.Select(sample => sample.State.ControllerTimeSeconds).ToArray();
        Assert.True(times.Length > 10, $"{times.Length} samples");
        // The rate is the number of intervals over the time they span. For example, 41 samples
        // spread over 2.0 s give 40 / 2.0 = 20, which must lie between 17 and 23.
        Assert.InRange((times.Length - 1) / (times[times.Length - 1] - times[0]), 17.0, 23.0);
        Assert.Equal(controller.Settings.JointValues, stopped.Samples[0].State.ActualJoints);
        Thread.Sleep(300);
        // Once stopped, 300 ms later the session must hold no new samples.
        Assert.Equal(stopped.Samples.Length, Update(false).Samples.Length);

        using var recorder = new RtdeRobotStateRecorder("127.0.0.1", 20);
        recorder.Start();
        // Forty stop-and-start cycles, each of which must report recording again within 20 ms.
        for (var restart = 0; restart < 40; restart++)
        {
            Thread.Sleep(20);
            recorder.Stop();
            recorder.Start();
            Thread.Sleep(20);
            Assert.True(recorder.IsRecording, recorder.Status);
        }

        using var unreachable = new RobotStateRecordingSession();
        RobotStateRecordingUpdate UpdateUnreachable(bool record) => unreachable.Update(new RobotStateRecordingRequest(
            "127.0.0.9", RobotStateRecordingPositionMode.Joint, RobotStateRecordingWriteMode.Overwrite, 20, record, 0));
        // The first update starts recording against an address with no listener. After 500 ms the
        // next update must report the error, and stopping must leave it not recording.
        UpdateUnreachable(true);
        Thread.Sleep(500);
        Assert.Equal("RTDE error", UpdateUnreachable(true).DisplayMessage);
        Assert.False(UpdateUnreachable(false).IsRecording);
    }
}
