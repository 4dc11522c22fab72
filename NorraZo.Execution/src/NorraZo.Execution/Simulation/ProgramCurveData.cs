/*
 * Builds a drawable TCP path for a baked program's motion segments, either for the whole program
 * or for a window of segments around a marker index. Joint-space segments are sampled through
 * forward kinematics at a power-of-two count. The count comes from a second-derivative bound, so
 * the chord deviation stays within tolerance. Linear and circular segments contribute only their
 * two endpoints, and circular pieces also keep the exact arc. A second pass maps each segment
 * boundary (anchor) to a TCP point, reusing piece endpoints where they exist. Segments that cannot
 * meet the tolerance are recorded in the diagnostics and left out of the path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NorraZo.Core.Geometry;
using NorraZo.Core.Kinematics;
using NorraZo.Core.Programs;
using NorraZo.Execution.Baking;

namespace NorraZo.Execution.Simulation;

/// <summary>Exact TCP path pieces plus a conservative TCP deviation bound for sampled joint motion.</summary>
public sealed class ProgramCurveData
{
    /// <summary>
    /// AsReadOnly wraps the lists without copying them, so the instance exposes them only through
    /// read-only views.
    /// </summary>
    private ProgramCurveData(List<ProgramCurvePiece> pieces, List<ProgramCurvePosition> positions,
        Vector3? marker, List<string> diagnostics)
    {
        Pieces = pieces.AsReadOnly();
        Positions = positions.AsReadOnly();
        Marker = marker;
        Diagnostics = diagnostics.AsReadOnly();
    }

    /// <summary>Path pieces in segment order.</summary>
    public IReadOnlyList<ProgramCurvePiece> Pieces { get; }
    /// <summary>Anchor positions in order.</summary>
    public IReadOnlyList<ProgramCurvePosition> Positions { get; }
    /// <summary>Current anchor location when an index has been supplied.</summary>
    public Vector3? Marker { get; }
    /// <summary>Actionable reasons that a segment cannot be represented at this tolerance.</summary>
    public IReadOnlyList<string> Diagnostics { get; }
    /// <summary>True when every requested segment was either represented or unchanged.</summary>
    public bool IsComplete => Diagnostics.Count == 0;

    /// <summary>Build the path curve.</summary>
    /// <param name="tolerance">Positive TCP deviation tolerance in program units.</param>
    /// <exception cref="ArgumentNullException">Program is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Tolerance is invalid.</exception>
    public static ProgramCurveData Build(BakedRobotProgram program, double tolerance, int index = -1, int extent = 0, CancellationToken cancellationToken = default)
    {
        if (program is null) throw new ArgumentNullException(nameof(program));
        if (double.IsNaN(tolerance) || double.IsInfinity(tolerance) || tolerance <= 0) throw new ArgumentOutOfRangeException(nameof(tolerance), "Tolerance must be finite and positive.");

        var pieces = new List<ProgramCurvePiece>();
        var positions = new List<ProgramCurvePosition>();
        var diagnostics = new List<string>();
        int total = program.MotionSegments.Count;
        if (total == 0) return new ProgramCurveData(pieces, positions, null, diagnostics);

        // An index past the end is clamped to total, which is the anchor after the last segment;
        // for example, index 15 with 10 segments gives marker 10.
        int marker = index < 0 ? -1 : Math.Min(index, total);
        // The window covers segments [marker - extent, marker + extent), clamped to the program.
        // The long arithmetic keeps marker + extent from overflowing: marker 10, extent 3 and
        // total 10 give first 7 and end 10.
        int first = marker >= 0 && extent > 0 ? (int)Math.Max(0L, marker - (long)extent) : 0;
        int end = marker >= 0 && extent > 0 ? (int)Math.Min(total, marker + (long)extent) : total;
        double firstPosition = first == 0 ? program.MotionSegments[0].NormalizedStart : program.MotionSegments[first - 1].NormalizedEnd;
        double endPosition = end == 0 ? program.MotionSegments[0].NormalizedStart : program.MotionSegments[end - 1].NormalizedEnd;
        // If the window spans no normalized progress, the whole program is used instead, so first
        // becomes 0.
        if (endPosition - firstPosition <= 1e-12) { first = 0; end = total; }
        // The resolver is created lazily, only when a joint segment or a joint anchor needs
        // forward kinematics.
        RobotProgramResolver resolver = null;
        for (int segmentIndex = first; segmentIndex < end; ++segmentIndex)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ProgramMotionSegment segment = program.MotionSegments[segmentIndex];
            if (IsJoint(segment))
            {
                resolver ??= new RobotProgramResolver(program.Robot, program.UnitScale);
                JointBlendCurve blend = CreateBlend(segment);
                var speedBound = new double[6]; var accelerationBound = new double[6];
                // Without a blend curve, linear joint interpolation has a constant rate equal to
                // each joint's total change and zero acceleration, so the acceleration bounds stay
                // 0.
                if (blend is not null) blend.GetDerivativeBounds(speedBound, accelerationBound);
                else for (int i = 0; i < 6; ++i) speedBound[i] = Math.Abs(segment.EndJoints[i] - segment.StartJoints[i]);
                var kinematics = resolver.Solver.Kinematics;
                double bound = 0, speedSum = 0, accelerationSum = 0;
                Vector3 flangeToTcp = segment.ActiveTool?.FlangeToTcp.Position ?? Vector3.Zero;
                // These two lines rotate the tool offset by the last link's twist. z6 is the
                // component along the joint-6 axis, and eulerLength is the lever arm perpendicular
                // to it.
                double y6 = kinematics.CosAlpha[5] * flangeToTcp.Y - kinematics.SinAlpha[5] * flangeToTcp.Z;
                double z6 = kinematics.SinAlpha[5] * flangeToTcp.Y + kinematics.CosAlpha[5] * flangeToTcp.Z;
                double eulerLength = Math.Sqrt(flangeToTcp.X * flangeToTcp.X + y6 * y6);
                // Each link length or offset is weighted by (sum of upstream joint speeds)² plus
                // the sum of upstream accelerations. D[i] uses the sums before joint i is added
                // and A[i] uses them after. This gives a conservative bound on the TCP second
                // derivative with respect to u.
                for (int i = 0; i < 6; ++i)
                {
                    bound += Math.Abs(kinematics.D[i]) * (speedSum * speedSum + accelerationSum);
                    if (i == 5) bound += Math.Abs(z6) * (speedSum * speedSum + accelerationSum);
                    speedSum += speedBound[i]; accelerationSum += accelerationBound[i];
                    bound += Math.Abs(kinematics.A[i]) * (speedSum * speedSum + accelerationSum);
                }
                bound += eulerLength * (speedSum * speedSum + accelerationSum);
                // The bound is inflated slightly so that rounding cannot push a true deviation
                // past it.
                bound *= 1 + 1e-12;
                if (double.IsNaN(bound) || double.IsInfinity(bound)) throw new InvalidOperationException($"Segment {segmentIndex}: non-finite joint-path bound.");
                // A zero bound means the TCP does not move, so no piece is added; the anchors for
                // this segment are still produced below.
                if (bound == 0) continue;
                int n = 1;
                while (bound / n / n / 8.0 > tolerance && n < 65536) n *= 2;
                // When even 65536 steps are not enough, the segment is skipped and reported; the
                // loop continues with the next segment.
                if (bound / n / n / 8.0 > tolerance) { diagnostics.Add($"Segment {segmentIndex} (command {segment.CommandIndex}) omitted: the per-segment vertex limit prevents meeting tolerance. Increase Tolerance. Other segments are retained; the path has a gap."); continue; }
                var points = new Vector3[n + 1];
                for (int i = 0; i <= n; ++i)
                {
                    // Cancellation is checked every 256 samples, which keeps long sampling loops
                    // responsive.
                    if ((i & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
                    double u = (double)i / n;
                    double[] joints = blend?.Sample(u) ?? Lerp(segment, u);
                    points[i] = resolver.SolveForwardPose(joints, segment.ActiveTool).Position;
                }
                pieces.Add(new ProgramCurvePiece(segmentIndex, segment.CommandIndex, points, null, bound / n / n / 8.0));
            }
            else if (segment.Interpolation == ProgramMotionInterpolation.Linear)
            {
                // A zero-length linear move adds no piece.
                if (segment.StartPose.Position != segment.EndPose.Position) pieces.Add(new ProgramCurvePiece(segmentIndex, segment.CommandIndex, new[] { segment.StartPose.Position, segment.EndPose.Position }, null, 0));
            }
            else if (segment.Arc is CircularArc arc)
            {
                // Only the arc endpoints are stored as points; consumers get the exact shape from
                // Arc.
                if (arc.SweepAngleRadians != 0) pieces.Add(new ProgramCurvePiece(segmentIndex, segment.CommandIndex, new[] { arc.PointAt(0), arc.PointAt(1) }, arc, 0));
            }
            else throw new InvalidOperationException($"Segment {segmentIndex}: missing Cartesian arc geometry.");
        }

        var pieceBySegment = new Dictionary<int, ProgramCurvePiece>();
        // Each segment index appears at most once in pieces, so Add never sees a duplicate key.
        foreach (ProgramCurvePiece piece in pieces) pieceBySegment.Add(piece.SegmentIndex, piece);
        // The loop bound is inclusive: n segments in the window yield n + 1 anchors.
        for (int anchor = first; anchor <= end; ++anchor)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Anchor k is the end of segment k - 1, except anchor 0, which is the start of segment
            // 0.
            int representative = Math.Max(0, anchor - 1);
            ProgramMotionSegment segment = program.MotionSegments[representative];
            bool atStart = anchor == 0;
            Vector3 point;
            // Reusing the piece endpoints makes the anchors coincide exactly with the drawn
            // polylines.
            if (pieceBySegment.TryGetValue(representative, out ProgramCurvePiece representativePiece)) point = representativePiece.Points[atStart ? 0 : representativePiece.Points.Count - 1];
            else if (IsJoint(segment))
            {
                resolver ??= new RobotProgramResolver(program.Robot, program.UnitScale);
                point = resolver.SolveForwardPose(atStart ? segment.StartJoints : segment.EndJoints, segment.ActiveTool).Position;
            }
            else point = atStart ? segment.StartPose.Position : segment.EndPose.Position;
            positions.Add(new ProgramCurvePosition(anchor, point, segment.UsesJointSpaceMotion));
        }
        // Positions begin at anchor first, so the marker is offset by it. With marker 10 and first
        // 7, the marker is positions[3].
        Vector3? resolvedMarker = marker >= 0 ? positions[marker - first].Point : null;
        return new ProgramCurveData(pieces, positions, resolvedMarker, diagnostics);
    }

    /// <summary>
    /// A segment counts as joint motion if it is flagged joint-space or uses either joint
    /// interpolation kind.
    /// </summary>
    private static bool IsJoint(ProgramMotionSegment segment) => segment.UsesJointSpaceMotion || segment.Interpolation == ProgramMotionInterpolation.Joint || segment.Interpolation == ProgramMotionInterpolation.BlendJoint;

    /// <summary>
    /// Returns null unless the segment is a joint blend with waypoints and both entry and exit
    /// vectors; Build then falls back to Lerp.
    /// </summary>
    private static JointBlendCurve CreateBlend(ProgramMotionSegment segment)
    {
        return segment.Interpolation != ProgramMotionInterpolation.BlendJoint
            || segment.WaypointJoints is null || segment.EntryJointVector is null || segment.ExitJointVector is null ? null
            : new JointBlendCurve(segment.StartJoints, segment.EndJoints, segment.EntryJointVector, segment.ExitJointVector);
    }

    /// <summary>
    /// Interpolates each of the six joints linearly from start (u = 0) to end (u = 1).
    /// </summary>
    private static double[] Lerp(ProgramMotionSegment segment, double u)
    {
        double[] joints = new double[6];
        for (int i = 0; i < joints.Length; ++i) joints[i] = segment.StartJoints[i] + (segment.EndJoints[i] - segment.StartJoints[i]) * u;
        return joints;
    }
}

/// <summary>A path anchor mapped onto its adjacent motion segment.</summary>
public readonly struct ProgramCurvePosition
{
    internal ProgramCurvePosition(int index, Vector3 point, bool usesJointSpaceMotion)
    {
        Index = index;
        Point = point;
        UsesJointSpaceMotion = usesJointSpaceMotion;
    }

    /// <summary>Zero-based anchor index.</summary>
    public int Index { get; }
    /// <summary>Representative TCP location.</summary>
    public Vector3 Point { get; }
    /// <summary>True when the representative segment is joint-space motion.</summary>
    public bool UsesJointSpaceMotion { get; }
}

/// <summary>One path piece and its conservative TCP deviation bound.</summary>
public sealed class ProgramCurvePiece
{
    /// <summary>
    /// Array.AsReadOnly wraps the caller's array, so the points are not copied.
    /// </summary>
    internal ProgramCurvePiece(int segmentIndex, int commandIndex, Vector3[] points, CircularArc? arc, double errorBound)
    {
        SegmentIndex = segmentIndex;
        CommandIndex = commandIndex;
        Points = Array.AsReadOnly(points);
        Arc = arc;
        ErrorBound = errorBound;
    }

    /// <summary>Zero-based simulation segment index.</summary>
    public int SegmentIndex { get; }
    /// <summary>Zero-based source command index.</summary>
    public int CommandIndex { get; }
    /// <summary>Ordered zero-based XYZ polyline points.</summary>
    public IReadOnlyList<Vector3> Points { get; }
    /// <summary>Exact circular geometry for circle/arc pieces; null for straight/joint polylines.</summary>
    public CircularArc? Arc { get; }
    /// <summary>Conservative TCP deviation bound of the polyline, in program units.</summary>
    public double ErrorBound { get; }
}
