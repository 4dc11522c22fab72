/*
 * Drives each command component through GhHost, much as a user would in Grasshopper. Inputs are
 * fed by GhHost.Set, which wires a new generic source parameter carrying the values, or by wiring
 * one component's output to another's input. The document is then solved, and the outputs and
 * runtime messages are read back. GhHost.Change rewrites one kept source and solves again, so each
 * test first builds a valid case and then edits single inputs to reach the remark, warning and
 * error branches. Geometry and speeds go in as millimetres, the default unit of GhHost's document,
 * and the asserts read them back in metres.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Core.Tools;
using NorraZo.Grasshopper.Components;
using Rhino.Geometry;
using Xunit;

namespace NorraZo.Tests.Grasshopper;

/// <summary>
/// GhHost's constructor writes the static RhinoDoc.ActiveDoc, and xUnit runs tests in the same
/// collection one at a time, so no two tests replace that document under each other.
/// </summary>
[Collection(GrasshopperCollection.Name)]
public class CommandComponentTests
{
    /// <summary>
    /// Kept as object[] so that passing it to the params object[] of GhHost.Set spreads six
    /// separate values into the source. The joint component refuses any other count.
    /// </summary>
    private static readonly object[] StartJoints = { 0.0, -1.2, 1.4, -1.7, -1.57, 0.3 };

    [Fact]
    public void DefineSpeedGivesMetresPerSecondAndRemarksATimeValue()
    {
        // Inputs 0 and 1 take 250 and 1500, which come out divided by 1000 as 0.25 and 1.5. The
        // joint speed falls back to Speed.DefaultJointSpeed and the time value stays null, because
        // inputs 2 to 4 are left unwired.
        var host = new GhHost();
        var speed = host.Add(new SpeedComponent());
        host.Set(speed, 0, 250.0);
        host.Set(speed, 1, 1500.0);
        host.Solve();

        var value = GhHost.Single<Speed>(speed, 0);
        Assert.Equal((0.25, 1.5, Speed.DefaultJointSpeed, (double?)null), (value.LinearSpeed, value.LinearAcceleration, value.JointSpeed, value.TimeValue));
        Assert.Empty(speed.RuntimeMessages(GH_RuntimeMessageLevel.Remark));

        // Input 4 is the time value: once it is set to 2.0 it appears on the Speed and adds
        // exactly one remark, where none was raised before.
        host.Set(speed, 4, 2.0);
        host.Solve();
        Assert.Equal(2.0, GhHost.Single<Speed>(speed, 0).TimeValue);
        Assert.Single(speed.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
    }

    [Fact]
    public void JointMotionGivesItsCommandAndDexterityAndRefusesAWrongJointCount()
    {
        var host = new GhHost();
        var speed = host.Add(new SpeedComponent());
        host.Set(speed, 0, 100.0);
        var joint = host.Add(new JointMotionComponent());
        // The returned source is kept so later Change calls can rewrite the joint values in place
        // instead of adding a second source.
        var joints = host.Set(joint, 0, StartJoints);
        // The Speed from 100 mm/s arrives as LinearSpeed 0.1, while the blend radius on input 4 is
        // passed through as 5.0 without scaling.
        host.Wire(speed, 0, joint, 2);
        host.Set(joint, 4, 5.0);
        host.Solve();

        var command = GhHost.Single<JointMotionCommand>(joint, 0);
        Assert.Equal(StartJoints.Cast<double>(), command.JointTarget);
        Assert.Equal((0.1, 5.0, false), (command.Speed.LinearSpeed, command.BlendRadius, command.IsRelative));
        // Dexterity on output 1 matches |sin(q3)·sin(q5)|, taken from the third and fifth joint
        // values: |sin 1.4 · sin −1.57| ≈ 0.985·1.0 ≈ 0.985, compared to 12 decimal places.
        Assert.Equal(Math.Abs(Math.Sin(1.4) * Math.Sin(-1.57)), GhHost.Single<double>(joint, 1), 12);
        Assert.Empty(GhHost.Warnings(joint));

        // With q3 = 0.1 the product falls to about 0.0998, which raises the low-dexterity text
        // only as a remark.
        host.Change(joints, 0.0, -1.2, 0.1, -1.7, -1.57, 0.3);
        Assert.Single(joint.RuntimeMessages(GH_RuntimeMessageLevel.Remark), "Low Dexterity: Joint Position may be close to singularity");
        // With q3 = 0 the product is exactly 0, and the same text is raised as a warning instead
        // of a remark.
        host.Change(joints, 0.0, -1.2, 0.0, -1.7, -1.57, 0.3);
        Assert.Single(GhHost.Warnings(joint), "Low Dexterity: Joint Position may be close to singularity");
        Assert.Equal(0.0, GhHost.Single<double>(joint, 1));

        // Three values give no command at all, only the count error.
        host.Change(joints, 0.0, -1.2, 1.4);
        Assert.Empty(GhHost.Output(joint, 0));
        Assert.Single(GhHost.Errors(joint), "Joint target must contain exactly 6 values.");
    }

    [Fact]
    public void CartesianMotionGivesACommandPerTargetAndPreviewsFramesAndBlendCircles()
    {
        var host = new GhHost();
        var cartesian = host.Add(new CartesianMotionComponent());
        // Two target planes give two commands. Input 1 makes them relative, and input 2 is the
        // reference plane, 100 mm above the origin.
        host.Set(cartesian, 0, GhHost.PlaneAt(400, 0, 300), GhHost.PlaneAt(400, 100, 300));
        host.Set(cartesian, 1, true);
        host.Set(cartesian, 2, GhHost.PlaneAt(0, 0, 100));
        var type = host.Set(cartesian, 3, 0);
        var speed = host.Add(new SpeedComponent());
        host.Set(speed, 0, 100.0);
        host.Wire(speed, 0, cartesian, 4);
        // The same ToolDefinition instance is expected back on every command.
        var tool = new ToolDefinition(Pose.Identity, "Pen");
        host.Set(cartesian, 5, tool);
        host.Set(cartesian, 6, 25.0);
        host.Solve();

        var commands = GhHost.Output(cartesian, 0).Cast<CartesianMotionCommand>().ToList();
        Assert.Equal(2, commands.Count);
        // Target positions are converted from millimetres to metres: (400, 100, 300) mm becomes
        // (0.4, 0.1, 0.3). The reference plane becomes (0, 0, 0.1).
        AssertPosition(0.4, 0.1, 0.3, commands[1].Target);
        AssertPosition(0, 0, 0.1, commands[0].RelativeReference!.Value);
        Assert.All(commands, command => Assert.Equal((true, MotionType.MoveJ, 25.0, 0.1, tool), (command.IsRelative, command.Type, command.BlendRadius, command.Speed.LinearSpeed, command.Tool)));

        // The preview is drawn before the clipping box is read.
        cartesian.DrawViewportWires(new PreviewArgs());
        var box = cartesian.ClippingBox;
        Assert.True(box.IsValid);
        // The box is in document millimetres. The targets (400, 0, 300) and (400, 100, 300), each
        // grown by the 25 blend radius, give max x 425, y from −25 to 125 and max z 325. The
        // reference origin (0, 0, 100) pulls min x down to 0 and sets min z to 100.
        Assert.Equal((0.0, -25.0, 100.0, 425.0, 125.0, 325.0), (box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z));

        // Type 1 switches every command to MoveL. Type 2 is outside the two allowed values, so no
        // command is output and the error is raised.
        host.Change(type, 1);
        Assert.All(GhHost.Output(cartesian, 0), command => Assert.Equal(MotionType.MoveL, ((CartesianMotionCommand)command).Type));
        host.Change(type, 2);
        Assert.Empty(GhHost.Output(cartesian, 0));
        Assert.Contains("Motion type must be 0 (MoveJ) or 1 (MoveL).", GhHost.Errors(cartesian));
    }

    [Fact]
    public void CircularMotionTakesViaTargetAndMode()
    {
        var host = new GhHost();
        var circular = host.Add(new CircularMotionComponent());
        // Input 0 is the via plane and input 1 the target. Both arrive in metres.
        host.Set(circular, 0, GhHost.PlaneAt(450, 50, 300));
        host.Set(circular, 1, GhHost.PlaneAt(500, 0, 300));
        // Mode 1 maps to Fixed and mode 0 to Unconstrained.
        var mode = host.Set(circular, 2, 1);
        host.Solve();

        var command = GhHost.Single<CircularMotionCommand>(circular, 0);
        AssertPosition(0.45, 0.05, 0.3, command.Via);
        AssertPosition(0.5, 0, 0.3, command.Target);
        Assert.Equal(CircularOrientationMode.Fixed, command.OrientationMode);
        host.Change(mode, 0);
        Assert.Equal(CircularOrientationMode.Unconstrained, GhHost.Single<CircularMotionCommand>(circular, 0).OrientationMode);
    }

    [Fact]
    public void RotateTargetTurnsInRadiansOrDegreesAndRemoteTcpRefusesRelativeMotion()
    {
        var host = new GhHost();
        var cartesian = host.Add(new CartesianMotionComponent());
        host.Set(cartesian, 0, GhHost.PlaneAt(400, 0, 300));
        // The relative flag is kept so the end of the test can turn it on and reach the Remote TCP
        // refusal.
        var relative = host.Set(cartesian, 1, false);
        var rotate = host.Add(new RotateTargetComponent());
        host.Wire(cartesian, 0, rotate, 0);
        // The angle input reads radians by default, so π/2 is a quarter turn.
        var angle = host.Set(rotate, 1, Math.PI / 2);
        var remote = host.Add(new RemoteTcpTargetComponent());
        host.Wire(rotate, 0, remote, 0);
        host.Set(remote, 1, GhHost.PlaneAt(0, 0, 500));
        host.Solve();

        var rotated = GhHost.Single<CartesianMotionCommand>(rotate, 0);
        AssertPosition(0.4, 0, 0.3, rotated.Target);
        // The target keeps its position. Its orientation now carries the X axis onto +Y, a quarter
        // turn about Z.
        Assert.Equal(0.0, rotated.Target.Orientation.Rotate(new Vector3(1, 0, 0)).X, 12);
        Assert.Equal(1.0, rotated.Target.Orientation.Rotate(new Vector3(1, 0, 0)).Y, 12);
        var oriented = GhHost.Single<CartesianMotionCommand>(remote, 0);
        // The Remote TCP command's target, composed with the rotated target, lands on the remote
        // plane origin (0, 0, 0.5) m.
        AssertPosition(0, 0, 0.5, oriented.Target * rotated.Target);

        ((Param_Number)rotate.Params.Input[1]).UseDegrees = true;
        // After UseDegrees is set on the number parameter, −90 is read as degrees and carries X
        // onto −Y.
        host.Change(angle, -90.0);
        Assert.Equal(-1.0, GhHost.Single<CartesianMotionCommand>(rotate, 0).Target.Orientation.Rotate(new Vector3(1, 0, 0)).Y, 12);

        // A relative command still passes through Rotate Target, but Remote TCP Target outputs
        // nothing and raises its single error.
        host.Change(relative, true);
        Assert.Single(GhHost.Output(rotate, 0));
        Assert.Empty(GhHost.Output(remote, 0));
        Assert.Single(GhHost.Errors(remote), "Remote TCP Target does not support relative Cartesian motions.");
    }

    [Fact]
    public void IoCommandsSetTheirOutputsAndRefuseOutOfRangeValues()
    {
        var host = new GhHost();
        var digital = host.Add(new SetDigitalOutComponent());
        var digitalIndex = host.Set(digital, 0, 3);
        host.Set(digital, 1, true);
        var configurable = host.Add(new SetConfigurableDigitalOutComponent());
        host.Set(configurable, 0, 5);
        host.Set(configurable, 1, true);
        var analog = host.Add(new SetAnalogOutComponent());
        var analogIndex = host.Set(analog, 0, 1);
        // "mA" is accepted as the current domain, and "Voltage", "V" and "Current" are accepted
        // below.
        var signal = host.Set(analog, 1, "mA");
        var value = host.Set(analog, 2, 8.0);
        host.Solve();

        var output = GhHost.Single<SetDigitalOutCommand>(digital, 0);
        Assert.Equal((3, true), (output.OutputIndex, output.Value));
        var configured = GhHost.Single<SetConfigurableDigitalOutCommand>(configurable, 0);
        Assert.Equal((5, true), (configured.OutputIndex, configured.Value));
        var current = GhHost.Single<SetAnalogOutCommand>(analog, 0);
        // 8 mA is normalised over the 4 to 20 current range: (8 − 4) / (20 − 4) = 0.25.
        Assert.Equal((1, AnalogOutputDomain.Current, 0.25), (current.OutputIndex, current.Domain, current.NormalizedValue));
        host.Change(signal, "Voltage");
        Assert.Equal(AnalogOutputDomain.Voltage, GhHost.Single<SetAnalogOutCommand>(analog, 0).Domain);

        // 12.5 lies above the 0 to 10 voltage range. StartsWith is used because the message
        // continues after the range.
        host.Change(signal, "V");
        host.Change(value, 12.5);
        Assert.Empty(GhHost.Output(analog, 0));
        Assert.StartsWith("Voltage output value must be between 0 and 10.", Assert.Single(GhHost.Errors(analog)));
        // 2.0 is inside the voltage range but below the 4 to 20 current range.
        host.Change(signal, "Current");
        host.Change(value, 2.0);
        Assert.StartsWith("Current output value must be between 4 and 20.", Assert.Single(GhHost.Errors(analog)));
        // An unknown signal type is reported on its own, even though the value of 2.0 would also
        // be out of range for current.
        host.Change(signal, "Pressure");
        Assert.Single(GhHost.Errors(analog), "Signal Type must be Voltage or Current.");
        // With the signal type still invalid, only the index error is reported.
        host.Change(analogIndex, 2);
        Assert.Single(GhHost.Errors(analog), "Output Index must be 0 (AO0) or 1 (AO1).");
        host.Change(digitalIndex, -1);
        Assert.Empty(GhHost.Output(digital, 0));
        Assert.Single(GhHost.Errors(digital), "Output index cannot be negative.");
    }

    [Fact]
    public void ScriptCommandsCarryTheirTextAndAnInvalidScriptIsKeptWithAWarning()
    {
        var host = new GhHost();
        var popup = host.Add(new PopupComponent());
        // Inputs 0 to 2 give message, title and warning. Input 3 is left unwired and comes out as
        // Error false, and input 4 sets Blocking.
        host.Set(popup, 0, "Check the part");
        host.Set(popup, 1, "Operator");
        host.Set(popup, 2, true);
        host.Set(popup, 4, true);
        var text = host.Add(new TextMessageComponent());
        host.Set(text, 0, "Cycle");
        host.Set(text, 1, "started");
        var script = host.Add(new ScriptCommandComponent());
        // CRLF separators are split away, so neither stored line keeps a carriage return.
        var source = host.Set(script, 0, "set_tool_voltage(24)\r\nsleep(0.5)");
        host.Set(script, 1, "Tool power");
        host.Solve();

        var shown = GhHost.Single<PopupCommand>(popup, 0);
        Assert.Equal(("Check the part", "Operator", true, false, true), (shown.Message, shown.Title, shown.Warning, shown.Error, shown.Blocking));
        var message = GhHost.Single<TextMessageCommand>(text, 0);
        Assert.Equal(("Cycle", "started"), (message.Message, message.SecondaryMessage));
        var raw = GhHost.Single<RawScriptCommand>(script, 0);
        Assert.Equal("Tool power", raw.Name);
        Assert.Equal(new[] { "set_tool_voltage(24)", "sleep(0.5)" }, raw.Lines);
        Assert.Empty(GhHost.Warnings(script));

        // A bare LF also splits lines and keeps the leading indentation. The invalid script is
        // still output, and all its problems are joined into one warning.
        host.Change(source, "if ready\n  textmsg(\"go\"");
        Assert.Equal(new[] { "if ready", "  textmsg(\"go\"" }, GhHost.Single<RawScriptCommand>(script, 0).Lines);
        Assert.Equal(
            "The supplied URScript may be invalid: Line 1: 'if' block header is missing its colon. Line 1: 'if' block has no matching 'end'. Line 2: '(' is never closed.",
            Assert.Single(GhHost.Warnings(script)));
    }

    [Fact]
    public void CommandGroupHoldsSeveralCommandsInOrder()
    {
        var host = new GhHost();
        var sleep = host.Add(new SleepComponent());
        host.Set(sleep, 0, 0.5);
        var text = host.Add(new TextMessageComponent());
        host.Set(text, 0, "done");
        var group = host.Add(new CommandGroupComponent());
        // The name is trimmed, so " Pick " comes out as "Pick".
        host.Set(group, 0, " Pick ");
        // Both commands go into the same input 1, and the group keeps them in wiring order: sleep
        // first, then the text message.
        host.Wire(sleep, 0, group, 1);
        host.Wire(text, 0, group, 1);
        host.Solve();

        var commands = GhHost.Single<CommandGroup>(group, 0);
        Assert.Equal("Pick", commands.Name);
        Assert.Collection(commands.Commands, first => Assert.Equal(0.5, Assert.IsType<SleepCommand>(first).DurationSeconds),
            second => Assert.Equal("done", Assert.IsType<TextMessageCommand>(second).Message));
    }

    /// <summary>
    /// Compares a pose position in metres to 9 decimal places, that is to about a nanometre.
    /// </summary>
    private static void AssertPosition(double x, double y, double z, Pose pose)
    {
        Assert.Equal(x, pose.Position.X, 9);
        Assert.Equal(y, pose.Position.Y, 9);
        Assert.Equal(z, pose.Position.Z, 9);
    }
}
