/*
 * Unit tests for the core rules: pose algebra, three-point circular arcs, UR5e forward and inverse
 * kinematics, the sampled joint path builder, analog output range checks and the UrScript syntax
 * validator. Each test builds small fixed inputs and compares the results with values that can be
 * worked by hand. AssertClose compares vectors by the length of their difference, and TestRobots
 * supplies the UR5e kinematics. The tests share no state, so they can run in any order.
 */
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Core.Kinematics;
using NorraZo.Core.Programs;
using Xunit;

namespace NorraZo.Tests.Core;

public class CoreRulesTests
{
    /// <summary>
    /// Passes when the distance between the two vectors is below the tolerance (1e-9 by default);
    /// on failure the message prints the components of both vectors.
    /// </summary>
    private static void AssertClose(Vector3 expected, Vector3 actual, double tolerance = 1e-9)
    {
        Assert.True((expected - actual).Length < tolerance, $"Expected {expected.X},{expected.Y},{expected.Z} got {actual.X},{actual.Y},{actual.Z}");
    }

    [Fact]
    public void PoseAlgebraComposesInvertsAndRoundTrips()
    {
        // a sits at (0.1, 0.2, 0.3) with a quarter turn about Z; b sits at (1, 0, 0) with a small
        // mixed rotation.
        var a = Pose.FromRotationVector(new Vector3(0.1, 0.2, 0.3), new Vector3(0.0, 0.0, Math.PI / 2));
        var b = Pose.FromRotationVector(new Vector3(1.0, 0.0, 0.0), new Vector3(0.3, -0.2, 0.1));

        // The expected value is a's position plus b's position turned by a's quarter turn about Z:
        // (1, 0, 0) becomes (0, 1, 0), and adding (0.1, 0.2, 0.3) gives (0.1, 1.2, 0.3).
        AssertClose(new Vector3(0.1, 1.2, 0.3), (a * b).Position);
        // A pose times its inverse must have both zero translation and a zero rotation vector.
        var identity = a * a.Inverse();
        AssertClose(Vector3.Zero, identity.Position);
        AssertClose(Vector3.Zero, identity.ToRotationVector());
        // b's rotation angle is about 0.374 rad, which is below π, where a rotation vector is
        // unique; so the round trip must return exactly the vector b was built from.
        AssertClose(new Vector3(0.3, -0.2, 0.1), b.ToRotationVector());

        // The matrix form must agree with the pose form in three ways: a pose survives a round
        // trip through a matrix, a matrix product acts on (1, 2, 3) as the pose product does, and
        // InvertHomogeneous matches Inverse in position.
        var fromMatrix = Pose.FromMatrix((a * b).ToMatrix());
        AssertClose((a * b).Position, fromMatrix.Position);
        AssertClose((a * b).ToRotationVector(), fromMatrix.ToRotationVector());
        var product = a.ToMatrix() * b.ToMatrix();
        AssertClose((a * b).TransformPoint(new Vector3(1, 2, 3)), Pose.FromMatrix(product).TransformPoint(new Vector3(1, 2, 3)));
        AssertClose(a.Inverse().Position, Pose.FromMatrix(a.ToMatrix().InvertHomogeneous()).Position);
    }

    [Fact]
    public void CircularArcPassesThroughThreePointsAndRefusesCollinearOnes()
    {
        // The three points lie on the unit circle about the origin, so the arc has radius 1 and
        // sweeps half a turn. The middle point lies halfway along the arc, which the test expects
        // as 0.5.
        Assert.True(CircularArc.TryCreate(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(-1, 0, 0), out var arc, out var via));
        Assert.Equal(1.0, arc.Radius, 9);
        // The absolute value is taken because the test does not fix the sign, and so the
        // direction, of the sweep.
        Assert.Equal(Math.PI, Math.Abs(arc.SweepAngleRadians), 9);
        Assert.Equal(0.5, via, 9);
        AssertClose(Vector3.Zero, arc.Frame.Position);

        // Collinear points define no circle, so TryCreate must return false rather than an arc.
        Assert.False(CircularArc.TryCreate(new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(2, 0, 0), out _, out _));
    }

    [Fact]
    public void Ur5eForwardThenInverseGivesBackTheJoints()
    {
        var solver = new UrKinematicsSolver(TestRobots.Ur5eKinematics());
        // Each seed joint is within 0.1 of the joint used for the forward pose, so the closest
        // inverse solution should be the original set, compared to six decimals.
        var joints = new[] { 0.3, -1.2, 1.4, -1.1, -1.5, 0.4 };

        var flange = solver.Forward(joints);
        var result = solver.FindClosestInverseSolution(flange, new[] { 0.25, -1.1, 1.3, -1.0, -1.4, 0.3 });

        Assert.Equal(UrIkFailureReason.None, result.FailureReason);
        for (var index = 0; index < 6; index++)
            Assert.Equal(joints[index], result.Solution[index], 6);

        // With all joints at zero, the flange position is checked against fixed values to within
        // 1e-4.
        var zero = Pose.FromMatrix(solver.Forward(new double[6]));
        AssertClose(new Vector3(-0.8172, -0.2329, 0.0628), zero.Position, 1e-4);
    }

    [Fact]
    public void SampledJointPathBuilderKeepsOrderedSamplesAndInterpolates()
    {
        var builder = new SampledJointPath.Builder();
        // Appends that fail (a repeated time, a time of 1.5, or five joint values) must throw and
        // add nothing. The later valid append still works, and the built path holds only two
        // samples.
        builder.Append(0.0, new double[6]);
        Assert.Throws<ArgumentException>(() => builder.Append(0.0, new double[6]));
        Assert.Throws<ArgumentOutOfRangeException>(() => builder.Append(1.5, new double[6]));
        Assert.Throws<ArgumentException>(() => builder.Append(0.5, new double[5]));
        builder.Append(1.0, new[] { 1.0, 2.0, 3.0, 4.0, 5.0, 6.0 });

        var path = builder.Build();
        Assert.Equal(2, path.SampleCount);
        // Sampling at 0.5 interpolates linearly between the zero sample and (1, …, 6), which gives
        // half of each value.
        Assert.Equal(new[] { 0.5, 1.0, 1.5, 2.0, 2.5, 3.0 }, path.Sample(0.5));
        // A builder can be built only once; a second Build throws.
        Assert.Throws<InvalidOperationException>(() => builder.Build());
    }

    [Fact]
    public void SetAnalogOutCommandChecksItsRangePerDomain()
    {
        // Voltage 5.0 is accepted and 11.0 is rejected. Current 2.0 is rejected on output 1. The
        // last case pairs output index 2 with 10.0, so either the index or the value may be what
        // is rejected.
        Assert.Equal(5.0, new SetAnalogOutCommand(0, AnalogOutputDomain.Voltage, 5.0).Value);
        Assert.Throws<ArgumentOutOfRangeException>(() => new SetAnalogOutCommand(0, AnalogOutputDomain.Voltage, 11.0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new SetAnalogOutCommand(1, AnalogOutputDomain.Current, 2.0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new SetAnalogOutCommand(2, AnalogOutputDomain.Current, 10.0));
    }

    [Fact]
    public void ScriptValidatorAcceptsGoodScriptAndNamesTheLinesOfABrokenOne()
    {
        // The good script checks two edge cases: a name that starts with "if" (if_count) must not
        // open a block, and a '#' inside a string literal must not start a comment.
        var good = UrScriptSyntaxValidator.Validate(new[]
        {
            "def prog():", "  if_count = 1", "  if get_digital_in(0):", "    popup(\"a # b\")", "  end", "end"
        });
        Assert.True(good.IsValid);

        var broken = UrScriptSyntaxValidator.Validate(new[]
        {
            "def prog()", "  textmsg(\"open)", "  x = [1, 2", "  while True:", "end", "end", "end"
        });
        Assert.False(broken.IsValid);
        // The diagnostics are joined into one text so that each Contains call can match a whole
        // message.
        var text = string.Join("\n", broken.Diagnostics.Select(diagnostic => diagnostic.ToString()));
        Assert.Contains("Line 1: 'def' block header is missing its colon.", text);
        Assert.Contains("Line 2:", text);
        Assert.Contains("Line 3: '[' is never closed.", text);
        Assert.Contains("Line 7: 'end' has no open block.", text);
    }
}
