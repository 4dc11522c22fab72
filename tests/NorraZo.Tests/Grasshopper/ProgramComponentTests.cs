/*
 * Builds a program from a joint start, two Cartesian moves and a popup, bakes it for the loaded
 * robot, and checks the program, step, IK, FK and diagnostic outputs together with the URScript
 * that Create Code writes from it. Moving a target out of reach then makes the bake invalid, and
 * Create Code refuses it. A second test covers Program Options and its range check.
 */
using NorraZo.Core.Commands;
using NorraZo.Core.Kinematics;
using NorraZo.Core.Programs;
using NorraZo.Execution.Export.UrScript;
using NorraZo.Grasshopper.Components;
using NorraZo.RhinoIntegration;
using Rhino.Geometry;
using Xunit;

namespace NorraZo.Tests.Grasshopper;

[Collection(GrasshopperCollection.Name)]
public class ProgramComponentTests
{
    /// <summary>
    /// A double[] is not an object[], so it must go through Cast&lt;object&gt; before GhHost.Set.
    /// Otherwise it would arrive as a single item.
    /// </summary>
    private static readonly double[] StartJoints = { 0.0, -1.2, 1.4, -1.7, -1.57, 0.3 };

    [Fact]
    public void CreateProgramBakesTheCommandsAndCreateCodeWritesTheirUrScript()
    {
        var host = new GhHost();
        var robot = host.Add(new LoadRobotComponent());
        host.Set(robot, 0, "ur5e");
        var start = host.Add(new JointMotionComponent());
        host.Set(start, 0, StartJoints.Cast<object>().ToArray());
        var move = host.Add(new CartesianMotionComponent());
        // Forward kinematics of the start joints gives the TCP matrix in metres, which Target
        // scales to document millimetres.
        var tcp = new UrKinematicsSolver(TestRobots.Ur5eKinematics()).Forward(StartJoints);
        // The first target is 50 mm along X from the start TCP, the second 50 mm along X and 50 mm
        // along Y. Both keep the start orientation.
        var targets = host.Set(move, 0, Target(tcp, 50, 0), Target(tcp, 50, 50));
        // A blend radius of 20 mm shows up in the script as r=0.02 and yields a BlendArc segment.
        host.Set(move, 6, 20.0);
        var popup = host.Add(new PopupComponent());
        host.Set(popup, 0, "Done");
        var create = host.Add(new CreateProgramComponent());
        host.Wire(move, 0, create, 0);
        host.Wire(popup, 0, create, 0);
        host.Wire(robot, 0, create, 1);
        // The program name is trimmed to "Cell", which is also the name of the script's def.
        host.Set(create, 2, " Cell ");
        // The start joint motion on input 3 comes first among the baked steps, ahead of the
        // commands on input 0.
        host.Wire(start, 0, create, 3);
        host.Set(create, 4, true);
        var code = host.Add(new CreateCodeComponent());
        host.Wire(create, 0, code, 0);
        host.Solve();

        var program = GhHost.Single<BakedRobotProgram>(create, 0);
        Assert.True(program.IsValidForExecution);
        Assert.Equal("Cell", program.Name);
        Assert.Contains(program.MotionSegments, segment => segment.Interpolation == ProgramMotionInterpolation.BlendArc);
        Assert.Same(GhHost.Single<RobotDefinition>(robot, 0), GhHost.Single<RobotDefinition>(create, 1));
        // The count of 4 matches the four steps listed on output 6.
        Assert.Equal(4, GhHost.Single<int>(create, 2));
        // There are three IK lines, one per motion, since the popup adds none. The first line
        // repeats the start joints.
        var ik = GhHost.Output(create, 3).Cast<string>().ToList();
        Assert.Equal(3, ik.Count);
        Assert.Equal("0, -1.2, 1.4, -1.7, -1.57, 0.3", ik[0]);
        var fk = GhHost.Output(create, 4).Cast<Plane>().ToList();
        Assert.Equal(3, fk.Count);
        // FK origins are in millimetres. Index 0 is the start TCP, index 1 is +50 in X, and index
        // 2 is +50 in both X and Y, which traces the two targets.
        for (var i = 0; i < 3; i++)
        {
            Assert.Equal(tcp.M03 * 1000 + (i > 0 ? 50 : 0), fk[i].OriginX, 6);
            Assert.Equal(tcp.M13 * 1000 + (i > 1 ? 50 : 0), fk[i].OriginY, 6);
            Assert.Equal(tcp.M23 * 1000, fk[i].OriginZ, 6);
        }

        Assert.StartsWith("Create Program Profile", GhHost.Single<string>(create, 5));
        Assert.Equal(
            new[] { "JointMotionCommand", "CartesianMotionCommand", "CartesianMotionCommand", "PopupCommand" },
            GhHost.Output(create, 6).Cast<BakedProgramStep>().Select(step => step.CommandType));
        Assert.Empty(GhHost.Output(create, 7));
        Assert.Empty(GhHost.Errors(create));

        var lines = GhHost.Output(code, 0).Cast<string>().ToList();
        Assert.Contains("def Cell():", lines);
        Assert.Contains("  movej([0, -1.2, 1.4, -1.7, -1.57, 0.3], a=1.396263, v=1.047198)", lines);
        Assert.Equal(2, lines.Count(line => line.TrimStart().StartsWith("movel(p[", StringComparison.Ordinal)));
        Assert.Contains(lines, line => line.Contains(", r=0.02)"));
        Assert.Contains("  popup(\"Done\", title=\"Popup\", warning=False, error=False, blocking=False)", lines);

        // One plane 5 m out replaces both targets. The bake still outputs a program, but it is
        // marked invalid and its one diagnostic is also raised as an error.
        host.Change(targets, GhHost.PlaneAt(5000, 0, 300));
        var unreachable = GhHost.Single<BakedRobotProgram>(create, 0);
        Assert.False(unreachable.IsValidForExecution);
        var error = Assert.Single(GhHost.Output(create, 7).Cast<string>());
        Assert.Contains(error, GhHost.Errors(create));
        Assert.Empty(GhHost.Output(code, 0));
        // Create Code outputs no script and prefixes the bake diagnostic in its own error.
        Assert.Single(GhHost.Errors(code), "Program has blocking bake diagnostics: " + error);
    }

    [Fact]
    public void ProgramOptionsGiveTheUploadOptions()
    {
        var host = new GhHost();
        var options = host.Add(new ProgramOptionsComponent());
        host.Set(options, 0, true);
        host.Set(options, 1, true);
        var log = host.Set(options, 2, 5);
        host.Set(options, 3, true);
        // Input 4 takes several strings, which become the program comments in order.
        host.Set(options, 4, "Cell A", "Night shift");
        host.Solve();

        var value = GhHost.Single<RobotProgramUploadOptions>(options, 0);
        Assert.Equal((true, true, 5, true), (value.Execution.AddProgramTimer, value.Execution.AddStartConfirmation, value.Execution.LogProgressEveryNTargets, value.Execution.RepeatProgram));
        Assert.Equal(new[] { "Cell A", "Night shift" }, value.Urp.Comments);

        // A negative log interval removes the options output and raises the error.
        host.Change(log, -1);
        Assert.Empty(GhHost.Output(options, 0));
        Assert.StartsWith("Log progress interval must be zero or greater.", Assert.Single(GhHost.Errors(options)));
    }

    /// <summary>
    /// Builds a millimetre plane from the matrix: the translation column times 1000 plus the
    /// offsets, with the first two rotation columns as the X and Y axes.
    /// </summary>
    private static Plane Target(Matrix4x4D tcp, double offsetX, double offsetY) => new(
        new Point3d(tcp.M03 * 1000 + offsetX, tcp.M13 * 1000 + offsetY, tcp.M23 * 1000),
        new Vector3d(tcp.M00, tcp.M10, tcp.M20),
        new Vector3d(tcp.M01, tcp.M11, tcp.M21));
}
