/*
 * Turns a baked robot program into Grasshopper outputs for curves, a marker, command indices and
 * points, and draws its own viewport preview of the same geometry. BeforeSolveInstance empties the
 * cached preview lists. SolveInstance then asks ProgramCurveData.Build for path pieces, an
 * optional marker and indexed positions in robot-base metres. It maps these through the robot base
 * frame and the metres-to-document scale, and fills both the outputs and the preview lists,
 * choosing colours and widths by comparing each item with Index. DrawViewportWires reads only
 * those cached lists and the preview size, which the context menu changes and Write/Read persist.
 */
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using NorraZo.Core.Geometry;
using NorraZo.Core.Programs;
using NorraZo.Execution;
using NorraZo.Execution.Simulation;
using NorraZo.Grasshopper.Parameters;
using NorraZo.Grasshopper.Preview;
using NorraZo.Plugin;
using NorraZo.RhinoIntegration;
using Rhino.Geometry;
using RhinoPoint3d = Rhino.Geometry.Point3d;

namespace NorraZo.Grasshopper.Components;

public sealed class ProgramCurveComponent : GH_Component
{
    /// <summary>
    /// Points reached by joint-space motion use the first colour and all other points use the
    /// second. The third colour is kept for the Index marker, which is drawn above everything else.
    /// </summary>
    private static readonly Color JointPointColour = Color.FromArgb(95, 40, 150);
    private static readonly Color CartesianPointColour = Color.FromArgb(180, 85, 15);
    private static readonly Color CurrentPointColour = Color.FromArgb(220, 40, 45);
    /// <summary>
    /// Persisted by Write/Read. It scales every drawn curve thickness and point radius through
    /// ScalePreviewSize.
    /// </summary>
    private PreviewSize _previewSize = PreviewSize.Medium;
    /// <summary>
    /// Filled in the same order as the Curves output. Width 1 marks a faded segment, 3 a vivid one,
    /// and 2 is used when no Index is set.
    /// </summary>
    private readonly List<(Curve Curve, Color Color, int Width)> _previewCurves = [];
    private readonly List<(RhinoPoint3d Point, int Radius)> _previewMarkers = [];
    private readonly List<(RhinoPoint3d Point, Color Color, bool Faded)> _previewPoints = [];
    /// <summary>
    /// Grown by every marker, point and curve added in SolveInstance and returned as ClippingBox,
    /// so the viewport's clipping range covers the custom preview.
    /// </summary>
    private BoundingBox _previewBounds = BoundingBox.Empty;

    public ProgramCurveComponent()
        : base("Program Curve", "ProgramCurve",
            "Returns the active TCP path of a baked robot program.",
            "SelteTor", "   Preview")
    {
    }

    public override Guid ComponentGuid =>
        new("CC279FAC-B0F5-4283-9909-26AA8AA0E6DC");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(
            new Param_Program(), "Program", "P", "Baked robot program to display.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Index", "I", "Zero-based current position. Earlier segments are vivid and thick; upcoming segments are faded and thin. 0 is the start; each subsequent position is a motion segment endpoint. -1 hides the marker and shows uniform motion colors.", GH_ParamAccess.item, -1);
        pManager.AddIntegerParameter("Extent", "E", "Number of positions to show before and after Index. 0 shows the full program.", GH_ParamAccess.item, 0);
        pManager.AddNumberParameter(
            "Tolerance", "T",
            "Positive curve approximation tolerance in document units. Omit to use 1 mm, converted to document units.",
            GH_ParamAccess.item);
        // Input 3 is Tolerance. Making it optional lets the component solve without it, and
        // SolveInstance then keeps its 1 mm fallback.
        pManager[3].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddCurveParameter("Curves", "C",
            "Ordered TCP path pieces, one per nonstationary baked segment, in document coordinates.",
            GH_ParamAccess.list);
        pManager.AddPointParameter("Marker", "M",
            "TCP position at Index. Empty when Index is negative.",
            GH_ParamAccess.item);
        pManager.AddIntegerParameter("Command Index", "I",
            "Source command index for each curve.", GH_ParamAccess.list);
        pManager.AddPointParameter("Points", "P",
            "Indexed program positions in the displayed window: the initial position followed by motion segment endpoints. Excludes intermediate curve approximation vertices.", GH_ParamAccess.list);
        // The curve, marker and point outputs are hidden because DrawViewportWires draws them with
        // its own colours and widths. Command Index carries only integers.
        pManager.HideParameter(0);
        pManager.HideParameter(1);
        pManager.HideParameter(3);
    }

    protected override void BeforeSolveInstance()
    {
        base.BeforeSolveInstance();
        // Clearing here rather than in SolveInstance means items added by several SolveInstance
        // runs within one solution accumulate instead of overwriting each other.
        _previewCurves.Clear();
        _previewMarkers.Clear();
        _previewPoints.Clear();
        _previewBounds = BoundingBox.Empty;
        Message = null;
        // Re-hides the geometry outputs on every solution so the same geometry is not drawn twice.
        HideCurveOutputPreview();
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        BakedRobotProgram? program = null;
        var index = -1;
        var extent = 0;
        // With no program, the outputs stay empty and the preview stays cleared.
        if (!da.GetData(0, ref program) || program is null)
        {
            return;
        }

        da.GetData(1, ref index);
        da.GetData(2, ref extent);
        try
        {
            // The default tolerance is 1 mm in document units, and GetData overwrites it only when
            // a value is supplied. The result is converted back to metres for Build. For example,
            // 0.5 in a millimetre document becomes 0.0005 m.
            var context = GrasshopperUnitContext.Capture();
            var tolerance = context.MetersLengthToDocument(0.001);
            da.GetData(3, ref tolerance);
            var data = ProgramCurveData.Build(
                program, context.DocumentLengthToMeters(tolerance), index, extent);
            var curves = new List<Curve>(data.Pieces.Count);

            // Maps a base-frame point into Rhino world space and scales metres to document units.
            // Both polyline vertices and the marker go through it.
            RhinoPoint3d World(Vector3 point)
            {
                var worldPoint = program.Robot.BaseFrame.TransformPoint(point);
                return new(worldPoint.X * context.MetersToDocumentScale,
                    worldPoint.Y * context.MetersToDocumentScale,
                    worldPoint.Z * context.MetersToDocumentScale);
            }

            foreach (var piece in data.Pieces)
            {
                if (piece.Arc is { } localArc)
                {
                    // The arc's local frame is composed with the robot base frame before it
                    // becomes a scaled Rhino plane.
                    var arcPlane = RhinoGeometryConversions.PlaneFromPose(
                        program.Robot.BaseFrame * localArc.Frame, context.MetersToDocumentScale);
                    // Rhino's Arc sweeps from the X axis toward the Y axis by a positive angle.
                    // Negating Y mirrors the plane, so the absolute sweep traces the clockwise
                    // path. For example, a sweep of -π/2 becomes a π/2 arc on the flipped plane.
                    if (localArc.SweepAngleRadians < 0)
                    {
                        arcPlane = new Plane(arcPlane.Origin, arcPlane.XAxis, -arcPlane.YAxis);
                    }

                    var arc = new Arc(
                        arcPlane, context.MetersLengthToDocument(localArc.Radius),
                        Math.Abs(localArc.SweepAngleRadians));
                    if (!arc.IsValid)
                    {
                        // The throw lands in the catch below, which reports a warning. Because no
                        // output has been set yet, every output stays empty.
                        throw new InvalidOperationException($"Segment {piece.SegmentIndex}: invalid arc geometry.");
                    }

                    curves.Add(new ArcCurve(arc));
                    continue;
                }

                var vertices = piece.Points.Select(World).ToArray();
                // Exactly two vertices give a LineCurve; any other count gives a PolylineCurve.
                curves.Add(vertices.Length == 2
                    ? new LineCurve(vertices[0], vertices[1])
                    : new PolylineCurve(vertices));
            }

            da.SetDataList(0, curves);
            if (data.Marker is { } marker)
            {
                var point = World(marker);
                da.SetData(1, point);
                // The marker is also added to the bounds so it is never clipped.
                _previewMarkers.Add((point, Math.Min(index, program.MotionSegments.Count)));
                _previewBounds.Union(point);
            }
            da.SetDataList(2, data.Pieces.Select(piece => piece.CommandIndex));
            // Index is clamped to the segment count, so an index past the end highlights the final
            // endpoint. For example, Index 10 with 3 segments gives 3. A negative Index gives -1,
            // which turns fading off.
            var highlighted = index < 0 ? -1 : Math.Min(index, program.MotionSegments.Count);
            var points = new List<RhinoPoint3d>(data.Positions.Count);
            foreach (var position in data.Positions)
            {
                var point = program.Robot.BaseFrame.TransformPoint(position.Point);
                var worldPoint = new RhinoPoint3d(
                    point.X * context.MetersToDocumentScale,
                    point.Y * context.MetersToDocumentScale,
                    point.Z * context.MetersToDocumentScale);
                var color = position.UsesJointSpaceMotion ? JointPointColour : CartesianPointColour;
                // Only positions strictly after Index fade, so the position at Index stays vivid.
                var faded = highlighted >= 0 && position.Index > highlighted;
                if (faded)
                {
                    color = FadeColour(color);
                }

                points.Add(worldPoint);
                _previewPoints.Add((worldPoint, color, faded));
                _previewBounds.Union(worldPoint);
            }

            da.SetDataList(3, points);
            // curves[i] matches data.Pieces[i] because the loop above adds exactly one curve per
            // piece, in order, or throws.
            for (var i = 0; i < curves.Count; i++)
            {
                var color = program.MotionSegments[data.Pieces[i].SegmentIndex].UsesJointSpaceMotion
                    ? MotionPreviewDrawing.JointSpaceColour : MotionPreviewDrawing.ConstrainedColour;
                // Segment k ends at position k+1. With Index 2, segments 0 and 1 lead up to the
                // current position and stay vivid, while segment 2 onward fades.
                var faded = highlighted >= 0 && data.Pieces[i].SegmentIndex >= highlighted;
                if (faded)
                {
                    // Faded curves also drop to alpha 180, on top of the lightened colour.
                    color = Color.FromArgb(180, FadeColour(color));
                }

                _previewCurves.Add((curves[i], color, highlighted < 0 ? 2 : faded ? 1 : 3));
                _previewBounds.Union(curves[i].GetBoundingBox(false));
            }

            foreach (var diagnostic in data.Diagnostics)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, diagnostic);
            }

            foreach (var warning in program.BakeWarnings)
            {
                // Bake warnings that start with this text are not shown; every other bake warning
                // becomes a remark.
                if (!warning.StartsWith("Blend could not be created", StringComparison.Ordinal))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, warning);
                }
            }

            foreach (var diagnostic in program.BlockingDiagnostics)
            {
                // Blocking diagnostics are raised at Warning level, above the remarks used for
                // data and bake messages.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, diagnostic);
            }
            if (program.MotionSegments.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "The program has no motion segments.");
            }
        }
        catch (Exception exception)
        {
            // Any exception from unit capture, Build or geometry creation becomes a warning.
            // Outputs and preview items set before the exception remain.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, exception.Message);
        }
    }

    public override BoundingBox ClippingBox => _previewBounds;

    public override void DrawViewportWires(IGH_PreviewArgs args)
    {
        base.DrawViewportWires(args);
        // A selected component draws every curve and point one pixel larger.
        var selectedSizeBonus = Attributes.Selected ? 1 : 0;
        var pen = new Rhino.Display.DisplayPen();
        // Pass 0 draws only width-1 faded curves and pass 1 draws the rest, so vivid curves end up
        // drawn over faded ones.
        for (var pass = 0; pass < 2; pass++)
        {
            foreach (var item in _previewCurves)
            {
                if ((item.Width == 1) != (pass == 0))
                {
                    continue;
                }

                pen.Color = item.Color;
                pen.Thickness = ScalePreviewSize(item.Width) + selectedSizeBonus;
                args.Display.DrawCurve(item.Curve, pen);
            }
        }
        // Points follow the same order: faded points first, then vivid ones on top.
        for (var pass = 0; pass < 2; pass++)
        {
            foreach (var item in _previewPoints)
            {
                if (item.Faded == (pass == 0))
                {
                    args.Display.DrawPoint(item.Point, Rhino.Display.PointStyle.Circle, ScalePreviewSize(item.Faded ? 1 : 2) + selectedSizeBonus, item.Color);
                }
            }
        }

        // Depth testing and writing are switched off so markers show through the path and the
        // model. The finally block pops them in reverse order to restore the display state even if
        // a draw call throws.
        args.Display.PushDepthTesting(false);
        args.Display.PushDepthWriting(false);
        try
        {
            foreach (var item in _previewMarkers)
            {
                args.Display.DrawPoint(item.Point, Rhino.Display.PointStyle.Circle,
                    ScalePreviewSize(2) + selectedSizeBonus, CurrentPointColour);
            }
        }
        finally
        {
            args.Display.PopDepthWriting();
            args.Display.PopDepthTesting();
        }
    }

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        var sizeItem = Menu_AppendItem(menu, "Preview Size");
        // Adds one item per PreviewSize value, with the active size checked.
        foreach (PreviewSize candidate in Enum.GetValues(typeof(PreviewSize)))
        {
            Menu_AppendItem(sizeItem.DropDown, candidate.ToString(),
                (_, _) => SetPreviewSize(candidate), enabled: true, candidate == _previewSize);
        }
    }

    private void SetPreviewSize(PreviewSize size)
    {
        // Choosing the current size again records no undo step and causes no redraw.
        if (_previewSize == size)
        {
            return;
        }

        // The undo event is recorded before the field changes so that undo restores the previous
        // size. ExpirePreview redraws without re-solving.
        RecordUndoEvent("Preview Size");
        _previewSize = size;
        ExpirePreview(true);
    }

    /// <summary>
    /// The factors are 0.65 for Small, 1.6 for Large and 1.0 otherwise, with a floor of 1. For
    /// example, width 3 becomes 2 at Small and 5 at Large, and width 1 stays 1 at Small.
    /// </summary>
    private int ScalePreviewSize(int size) => Math.Max(1,
        (int)Math.Round(size * (_previewSize is PreviewSize.Small ? 0.65 : _previewSize == PreviewSize.Large ? 1.6 : 1.0),
            MidpointRounding.AwayFromZero));

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        writer.SetInt32("PreviewSize", (int)_previewSize);
        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // Files with no PreviewSize entry, or with an undefined value, fall back to Medium.
        _previewSize = PreviewSize.Medium;
        if (reader.ItemExists("PreviewSize"))
        {
            var value = reader.GetInt32("PreviewSize");
            if (Enum.IsDefined(typeof(PreviewSize), value))
            {
                _previewSize = (PreviewSize)value;
            }
        }

        return base.Read(reader);
    }

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        HideCurveOutputPreview();
    }

    /// <summary>
    /// Relies on outputs 0, 1 and 3 being registered, so it only works after RegisterOutputParams.
    /// It is called from both AddedToDocument and BeforeSolveInstance.
    /// </summary>
    private void HideCurveOutputPreview()
    {
        if (Params.Output[0] is IGH_PreviewObject curveOutput)
        {
            curveOutput.Hidden = true;
        }
        if (Params.Output[1] is IGH_PreviewObject markerOutput)
        {
            markerOutput.Hidden = true;
        }
        if (Params.Output[3] is IGH_PreviewObject pointOutput)
        {
            pointOutput.Hidden = true;
        }
    }

    /// <summary>
    /// Lightens each channel toward a pale grey and always returns an opaque colour. For example,
    /// (95, 40, 150) becomes (158, 140, 176). Inputs from 0 to 255 map to the range 126 to 211, so
    /// the result stays in range.
    /// </summary>
    private static Color FadeColour(Color colour) => Color.FromArgb(
        (colour.R + 380) / 3, (colour.G + 380) / 3, (colour.B + 380) / 3);

    private enum PreviewSize
    {
        /// <summary>
        /// Write stores the ordinal of these members, so their order is part of the saved file
        /// format.
        /// </summary>
        Small,
        Medium,
        Large,
    }

    protected override Bitmap? Icon =>
        PlaceholderIconFactory.CreateComponentIcon("Program Curve _24x24.png", "Cr");

    public override GH_Exposure Exposure => GH_Exposure.tertiary;
}
