/*
 * End-to-end tests of the program pipeline on a UR5e. CreateProgram builds a short program,
 * RobotProgramBaker bakes it, and the baked program is then exported to UrScript, simulated over
 * normalized time and turned into curve and graph data. Every Cartesian target is derived by
 * offsetting the forward pose at StartJoints, so the motion stays near a known reachable pose. Two
 * further tests cover a target out of reach and a program whose only motion is its initial joint
 * target. StartJoints and Tool are static, read-only fields shared by all tests.
 */
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Core.Programs;
using NorraZo.Core.Tools;
using NorraZo.Execution.Baking;
using NorraZo.Execution.Export.UrScript;
using NorraZo.Execution.Remote;
using NorraZo.Execution.Simulation;
using Xunit;

namespace NorraZo.Tests.Execution;

public class ProgramPipelineTests
{
    private static readonly double[] StartJoints = { 0.0, -1.2, 1.4, -1.7, -1.57, 0.3 };
    private static readonly ToolDefinition Tool = new(new Pose(new Vector3(0, 0, 0.1), Quaternion.Identity), "Gripper", new Vector3(0, 0, 0.05), 1.5);

    /// <summary>
    /// Moves the position by a world-frame offset and keeps the orientation unchanged.
    /// </summary>
    private static Pose Offset(Pose pose, double x, double y, double z) => new(pose.Position + new Vector3(x, y, z), pose.Orientation);

    private static (RobotProgram Program, Pose[] Targets) CreateProgram()
    {
        var robot = TestRobots.Ur5e();
        // The start pose is the forward pose of StartJoints with the tool attached, so the first
        // Cartesian target is reachable by construction.
        var start = new RobotProgramResolver(robot, ProgramUnitScale.Meters).SolveForwardPose(StartJoints, ToolKinematicState.FromTool(Tool));
        var linear = Offset(start, 0.1, 0, 0);
        var joint = Offset(linear, 0, 0.1, 0);
        // The arc points are via = joint + (0.05, 0.05, 0) and end = joint + (0.1, 0, 0). Together
        // with joint, they lie on a circle of radius 0.05 about joint + (0.05, 0, 0), which makes
        // a half turn.
        var via = Offset(joint, 0.05, 0.05, 0);
        var end = Offset(joint, 0.1, 0, 0);
        var commands = new Command[]
        {
            new JointMotionCommand(StartJoints, false, Speed.Default, Tool, name: "Start"),
            new CartesianMotionCommand(linear, false, MotionType.MoveL, Speed.Default, Tool, 0.02, name: "Linear"),
            new CartesianMotionCommand(joint, false, MotionType.MoveJ, Speed.Default, Tool, 0.02, name: "Joint"),
            new CircularMotionCommand(via, end, false, new Speed(0.2, 2.2, 1.0, 1.4, timeValue: 2.0), tool: Tool, name: "Arc"),
            new CommandGroup(new Command[]
            {
                new SetAnalogOutCommand(0, AnalogOutputDomain.Voltage, 5.0),
                new SleepCommand(0.5),
            }),
            new PopupCommand("Done"),
        };
        // Only start, linear, joint and end are returned as targets. The via point is not a motion
        // target, which matches the four inverse-kinematics results the test expects.
        return (new RobotProgram(robot, commands, ProgramUnitScale.Meters, true, "Pipeline"), new[] { start, linear, joint, end });
    }

    [Fact]
    public void ProgramBakesExportsSimulatesAndCharts()
    {
        var (program, targets) = CreateProgram();

        // Blending is simulated here, so the baked segments are expected to include a BlendJoint
        // segment.
        var result = RobotProgramBaker.Build(program, simulateBlends: true);

        Assert.Empty(result.BlockingDiagnostics);
        Assert.Equal(4, result.IkJointValues.Count);
        // Each target position must appear, within 1e-6, among the forward poses the baker
        // reports.
        foreach (var target in targets)
            Assert.Contains(result.FkPoses, pose => (pose.Position - target.Position).Length < 1e-6);
        var baked = result.BakedProgram;
        Assert.Contains(baked.MotionSegments, segment => segment.Interpolation == ProgramMotionInterpolation.BlendJoint);

        var script = string.Join("\n", new UrScriptProgramExporter().ExportLines(baked));
        Assert.Contains("movel(", script);
        Assert.Contains("movej(", script);
        // The Arc command's speed sets a time value of 2.0, but its movec line must carry no "t="
        // argument.
        Assert.DoesNotContain(", t=", script.Split('\n').Single(line => line.Contains("movec(")));
        Assert.Contains("set_tcp(", script);
        // The grouped voltage output must appear in the script with output domain 1.
        Assert.Contains("set_analog_outputdomain(0, 1)", script);
        Assert.Contains("sleep(0.5", script);
        Assert.Contains("popup(\"Done\"", script);
        var end = targets[3].Position;
        // The end target must appear as the start of a pose literal, with each coordinate written
        // with up to six decimals in invariant culture.
        Assert.Contains(FormattableString.Invariant($"p[{end.X:0.######}, {end.Y:0.######}, {end.Z:0.######}, "), script);

        var simulation = new ProgramSimulation(baked);
        // Normalized time 0 must give the first segment's start joints and time 1 the last
        // segment's end joints; the midpoint must differ from both.
        var first = simulation.Sample(0.0);
        var middle = simulation.Sample(0.5);
        var last = simulation.Sample(1.0);
        var finalJoints = baked.MotionSegments[baked.MotionSegments.Count - 1].EndJoints;
        for (var index = 0; index < 6; index++)
        {
            Assert.Equal(baked.MotionSegments[0].StartJoints[index], first.Joints[index], 9);
            Assert.Equal(finalJoints[index], last.Joints[index], 9);
        }
        Assert.True((last.ToolPose.Position - targets[3].Position).Length < 1e-6);
        Assert.NotEqual(first.Joints, middle.Joints);
        Assert.NotEqual(last.Joints, middle.Joints);
        // At every segment boundary except the last, the tool position sampled 1e-7 before and
        // 1e-7 after the boundary must differ by less than 1 mm, so no segment or blend may jump.
        foreach (var segment in baked.MotionSegments.Take(baked.MotionSegments.Count - 1))
        {
            var before = simulation.Sample(segment.NormalizedEnd - 1e-7).ToolPose.Position;
            var after = simulation.Sample(segment.NormalizedEnd + 1e-7).ToolPose.Position;
            Assert.True((after - before).Length < 1e-3, $"TCP jumps {(after - before).Length} m after segment {segment.SegmentIndex} of command {segment.CommandIndex}");
        }
        // At the end of the program, the I/O state reflects the grouped command: analog output 0
        // is of voltage type and holds 5.0.
        Assert.Equal(RobotIoAnalogSignalType.Voltage, last.IoState.StandardAnalogOutputTypes[0]);
        Assert.Equal(5.0, last.IoState.StandardAnalogOutputs[0]);

        var curve = ProgramCurveData.Build(baked, 0.001);
        // The curve data has one piece per motion segment, and at least one piece must be an arc,
        // which comes from the circular move.
        Assert.Equal(baked.MotionSegments.Count, curve.Pieces.Count);
        Assert.Contains(curve.Pieces, piece => piece.Arc.HasValue);
        var graph = ProgramGraphData.Sample(baked);
        // The graph data has one TCP sample per segment boundary, which is one more than the
        // number of segments, and one interval flag per segment.
        Assert.Equal(baked.MotionSegments.Count + 1, graph.TcpX.Count);
        Assert.Equal(baked.MotionSegments.Count, graph.IntervalUsesJointSpaceMotion.Count);
    }

    [Fact]
    public void UnreachableTargetGivesBlockingDiagnosticNamingTheCommand()
    {
        // A target 3 m along X is treated as out of reach, so its inverse kinematics must fail.
        var far = new Pose(new Vector3(3.0, 0, 0.2), Quaternion.Identity);
        var program = new RobotProgram(TestRobots.Ur5e(), new Command[]
        {
            new JointMotionCommand(StartJoints, false, Speed.Default, name: "Start"),
            new CartesianMotionCommand(far, false, MotionType.MoveJ, Speed.Default, name: "Too far"),
        }, ProgramUnitScale.Meters, true);

        var result = RobotProgramBaker.Build(program);

        // The baked program must be marked as not valid for execution, and a blocking diagnostic
        // must quote the failing command's name in double quotes.
        Assert.False(result.BakedProgram.IsValidForExecution);
        Assert.Contains(result.BlockingDiagnostics, diagnostic => diagnostic.Contains("\"Too far\""));
    }

    [Fact]
    public void ProgramOfOnlyAnInitialJointTargetSimulatesStandingAtIt()
    {
        // The only motion here is the initial joint target, followed by a digital output.
        var program = new RobotProgram(TestRobots.Ur5e(), new Command[]
        {
            new JointMotionCommand(StartJoints, false, Speed.Default, name: "Start"),
            new SetDigitalOutCommand(1, true),
        }, ProgramUnitScale.Meters, true);

        var sample = new ProgramSimulation(RobotProgramBaker.Build(program).BakedProgram).Sample(0.5);

        // Even with no real motion, a sample at 0.5 must stand at StartJoints and report the
        // segment of the "Start" command.
        Assert.Equal(StartJoints, sample.Joints);
        Assert.Equal("Start", sample.Segment.CommandName);
    }
}
