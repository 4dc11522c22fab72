/*
 * Draws a custom, resizable Grasshopper component body: a black capsule with a centred heading,
 * the input nicknames beside their grips, an overview strip, and three stacked white plot panels
 * for TCP location, six joint positions and dexterity. RefreshGraphData turns a baked program into
 * sampled series and per-panel value ranges, caching them against the program instance, and
 * rebuilds the shared ProgramGraphView from the first TCP series on every call. Layout computes
 * the overview, panel and input rectangles that Render and the mouse handlers later read, so it
 * must run before either. Render draws wires through the inputs' own attributes, then the capsule,
 * text, overview and each panel in turn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using NorraZo.Core.Programs;
using NorraZo.Execution.Simulation;
using NorraZo.Grasshopper.Preview;

namespace NorraZo.Grasshopper.Components;

internal sealed class ProgramGraphComponentAttributes : GH_ResizableAttributes<ProgramGraphComponent>
{
    /// <summary>
    /// Number of stacked panels; graphBounds and GraphTitles must hold one entry per panel, in the
    /// order CreateGraphDefinitions builds them.
    /// </summary>
    private const int GraphCount = 3;
    private const float GraphGap = 4f;
    private const float HeaderHeight = 22f;
    private const float OverviewHeight = 26f;
    private static readonly Color JointSpaceColour = MotionPreviewDrawing.JointSpaceColour;
    private static readonly Color ConstrainedColour = MotionPreviewDrawing.ConstrainedColour;
    /// <summary>
    /// Legend-only series with no points, used so the dexterity panel's legend explains the two
    /// interval colours rather than naming its single data series.
    /// </summary>
    private static readonly GraphSeries[] DexterityLegend =
    [
        new("Joint space", JointSpaceColour, []),
        new("Constrained", ConstrainedColour, [])
    ];
    private static readonly string[] GraphTitles = ["TCP Location", "Joint Positions", "Dexterity"];
    /// <summary>
    /// Set by Layout and read by Render for the overview strip above the panels.
    /// </summary>
    private RectangleF overviewBounds;
    /// <summary>
    /// Program whose samples are in cachedGraphs, compared by reference so a new instance forces
    /// resampling even if its content is equal.
    /// </summary>
    private BakedRobotProgram? displayedProgram;
    private readonly RectangleF[] graphBounds = new RectangleF[GraphCount];
    /// <summary>
    /// Definitions built for displayedProgram; ClearDisplay leaves these intact so a later refresh
    /// with the same program skips resampling.
    /// </summary>
    private GraphDefinition[] cachedGraphs = [];
    private ProgramGraphView view = ProgramGraphView.Empty;
    /// <summary>
    /// What Render actually draws; empty until RefreshGraphData runs and again after ClearDisplay,
    /// giving "Awaiting program" in every panel.
    /// </summary>
    private GraphDefinition[] graphs = [];

    public ProgramGraphComponentAttributes(ProgramGraphComponent owner) : base(owner)
    {
        // Initial size only; Layout clamps it up to MinimumSize on every pass.
        Bounds = new RectangleF(0, 0, 220, 360);
    }

    /// <summary>
    /// No grips on the capsule edge itself; each input parameter positions and renders its own grip
    /// inside the body.
    /// </summary>
    public override bool HasInputGrip => false;

    public override bool HasOutputGrip => false;

    protected override System.Drawing.Size MinimumSize => new(140, 300);

    protected override System.Windows.Forms.Padding SizingBorders => new(6);

    /// <summary>
    /// Appending the input attributes as children lets the canvas render and hit-test them even
    /// though they sit inside this component's bounds; no output attributes are appended.
    /// </summary>
    public override void AppendToAttributeTree(List<IGH_Attributes> attributes)
    {
        attributes.Add(this);

        foreach (var input in Owner.Params.Input)
            input.Attributes.AppendToAttributeTree(attributes);
    }

    /// <summary>
    /// Worked example at the default 220x360: content height is 360-22-26-16 = 296, each panel is
    /// (296-2*4)/3 = 96 high, panels start 58, 158 and 258 below the top and are 192 wide, and the
    /// overview is 164 wide starting 48 in.
    /// </summary>
    protected override void Layout()
    {
        // Pivot is used as the top-left corner, and a user-resized size is kept unless it falls
        // below the minimum.
        Bounds = new RectangleF(
            Pivot,
            new System.Drawing.SizeF(
                Math.Max(MinimumSize.Width, Bounds.Width),
                Math.Max(MinimumSize.Height, Bounds.Height)));

        // The input parameters are outside the terminal graph so they do not obscure the TCP chart.
        overviewBounds = new RectangleF(
            Bounds.X + 48f,
            Bounds.Y + HeaderHeight + 4f,
            Bounds.Width - 56f,
            OverviewHeight);
        var contentBounds = new RectangleF(
            Bounds.X + 24f,
            Bounds.Y + HeaderHeight + OverviewHeight + 10f,
            Bounds.Width - 28f,
            Bounds.Height - HeaderHeight - OverviewHeight - 16f);
        // Subtracts the gaps between panels before dividing, so panels plus gaps fill the content
        // height exactly.
        var graphHeight = (contentBounds.Height - (GraphCount - 1) * GraphGap) / GraphCount;

        for (var index = 0; index < GraphCount; index++)
        {
            graphBounds[index] = new RectangleF(
                contentBounds.X,
                contentBounds.Y + index * (graphHeight + GraphGap),
                contentBounds.Width,
                graphHeight);
        }

        // Input i is centred vertically on panel i; its attribute box is 22 wide (reusing
        // HeaderHeight) and 18 high, with the pivot 12 in from the left edge.
        for (var index = 0; index < Owner.Params.Input.Count; index++)
        {
            var attributes = Owner.Params.Input[index].Attributes;
            var y = graphBounds[index].Top + graphBounds[index].Height * 0.5f;
            attributes.Pivot = new System.Drawing.PointF(Bounds.Left + 12f, y);
            attributes.Bounds = new RectangleF(Bounds.Left, y - 9f, HeaderHeight, 18f);
        }
    }

    /// <summary>
    /// Returning Ignore over an input keeps this component from starting its own drag or resize
    /// there, so the press can reach the input parameter instead.
    /// </summary>
    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (IsInputRegion(e.CanvasLocation))
            return GH_ObjectResponse.Ignore;

        return base.RespondToMouseDown(sender, e);
    }

    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // Only passive hovering is ignored; once a button is held, moves go to the base handler so
        // an ongoing drag or resize keeps tracking.
        if (e.Button == System.Windows.Forms.MouseButtons.None && IsInputRegion(e.CanvasLocation))
            return GH_ObjectResponse.Ignore;

        return base.RespondToMouseMove(sender, e);
    }

    /// <summary>
    /// A point counts as an input if it lies in an input's attribute box or within 8 canvas units
    /// of its grip on both axes, a 17x17 square around the grip.
    /// </summary>
    private bool IsInputRegion(System.Drawing.PointF location)
    {
        foreach (var input in Owner.Params.Input)
        {
            var attributes = input.Attributes;
            var grip = attributes.InputGrip;

            if (attributes.Bounds.Contains(location)
                || Math.Abs(location.X - grip.X) <= 8f && Math.Abs(location.Y - grip.Y) <= 8f)
            {
                return true;
            }
        }

        return false;
    }

    protected override void Render(GH_Canvas canvas, System.Drawing.Graphics graphics, GH_CanvasChannel channel)
    {
        // On the wires pass, only the inputs draw, so their incoming wires appear; every pass
        // other than wires and objects draws nothing.
        if (channel == GH_CanvasChannel.Wires)
        {
            foreach (var input in Owner.Params.Input)
                input.Attributes.RenderToCanvas(canvas, channel);

            return;
        }

        if (channel != GH_CanvasChannel.Objects)
            return;

        // Passing each input grip's height to the capsule places the grip markings on the capsule
        // outline at the rows Layout chose.
        using (var capsule = GH_Capsule.CreateCapsule(
            Bounds,
            GH_Palette.Black,
            5,
            30))
        {
            // Match Grasshopper's rendered row spacing so stacked parameters never collapse.
            foreach (var input in Owner.Params.Input)
                capsule.AddInputGrip(input.Attributes.InputGrip.Y);

            capsule.SetJaggedEdges(false, true);
            capsule.Render(
                graphics,
                Selected,
                Owner.Locked,
                true);
        }

        // Anti-aliasing is applied only for this body and restored in the finally block, so later
        // canvas drawing keeps whatever mode it had, even if drawing throws.
        var previousSmoothing = graphics.SmoothingMode;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        try
        {
            using var titleBrush = new System.Drawing.SolidBrush(
                System.Drawing.Color.FromArgb(235, 10, 10, 10));
            using var backgroundBrush = new System.Drawing.SolidBrush(
                System.Drawing.Color.FromArgb(255, 46, 38, 78));

            // Replace Grasshopper's default component nickname with a readable heading.
            using var titleFont = new System.Drawing.Font(
                System.Drawing.SystemFonts.MenuFont?.FontFamily
                    ?? System.Drawing.FontFamily.GenericSansSerif,
                12f,
                System.Drawing.FontStyle.Bold);
            using var titleFormat = new System.Drawing.StringFormat
            {
                Alignment = System.Drawing.StringAlignment.Center
            };
            var titleBounds = new RectangleF(
                Bounds.X + 2f,
                Bounds.Y + 2f,
                Bounds.Width - 4f,
                18f);
            // Keep the original black header text, but centre it on the component title bar.
            graphics.DrawString(
                "Program Graph",
                titleFont,
                titleBrush,
                titleBounds,
                titleFormat);

            // Draw input names beside their grips.
            using var inputFont = new System.Drawing.Font(
                System.Drawing.SystemFonts.MenuFont?.FontFamily
                    ?? System.Drawing.FontFamily.GenericSansSerif,
                7f);
            using var inputBrush = new System.Drawing.SolidBrush(
                System.Drawing.Color.FromArgb(45, 45, 45));
            // Nicknames are centred in each input's 22x18 box on a single line.
            using var inputFormat = new System.Drawing.StringFormat
            {
                Alignment = System.Drawing.StringAlignment.Center,
                LineAlignment = System.Drawing.StringAlignment.Center,
                FormatFlags = System.Drawing.StringFormatFlags.NoWrap
            };

            foreach (var input in Owner.Params.Input)
            {
                graphics.DrawString(
                    input.NickName,
                    inputFont,
                    inputBrush,
                    input.Attributes.Bounds,
                    inputFormat);
            }

            using var navigationFont = new System.Drawing.Font(
                System.Drawing.SystemFonts.MenuFont?.FontFamily
                    ?? System.Drawing.FontFamily.GenericSansSerif,
                6f);

            // The overview owns the whole sampled program. Its selected range is the one searchable
            // domain used by every detailed graph, and the index marker spans all graphs at once.
            ProgramGraphNavigationDrawing.DrawOverview(
                graphics,
                overviewBounds,
                view,
                navigationFont);

            // Panels without a definition get null, which DrawGraph turns into the "Awaiting
            // program" placeholder while still drawing the panel frame.
            for (var index = 0; index < GraphCount; index++)
            {
                var graph = index < graphs.Length ? graphs[index] : null;

                DrawGraph(
                    graphics,
                    graphBounds[index],
                    GraphTitles[index],
                    graph);
            }
        }
        finally
        {
            graphics.SmoothingMode = previousSmoothing;
        }
    }

    internal void ClearDisplay()
    {
        // Only the visible state is dropped; the cache and displayedProgram stay, so redisplaying
        // the same program is cheap.
        graphs = [];
        view = ProgramGraphView.Empty;
    }

    /// <summary>
    /// Sampling happens only when the program reference changes, but the view is rebuilt on every
    /// call so a new index or extent takes effect with cached graphs. The view's domain comes from
    /// the TCP X series points, which the overview and every panel's horizontal mapping share.
    /// </summary>
    internal void RefreshGraphData(BakedRobotProgram? program, int index, int extent)
    {
        if (!ReferenceEquals(program, displayedProgram))
        {
            cachedGraphs = program is null
                ? []
                : CreateGraphDefinitions(ProgramGraphData.Sample(program));
            displayedProgram = program;
        }

        graphs = cachedGraphs;
        view = graphs.Length == 0
            ? ProgramGraphView.Empty
            : ProgramGraphView.Create(graphs[0].Series[0].Points, index, extent);
    }

    /// <summary>
    /// An empty TCP X series yields no definitions at all, so every panel shows the placeholder.
    /// Otherwise the order is TCP, joints, dexterity to match GraphTitles, and joint data must
    /// supply six series, indexed 0 to 5.
    /// </summary>
    private static GraphDefinition[] CreateGraphDefinitions(ProgramGraphData data)
    {
        if (data.TcpX.Count == 0)
            return [];

        // Each GraphDefinition computes its vertical range as it is constructed, picked by the
        // range kind passed as its second argument.
        return
        [
            new GraphDefinition(
            [
                new GraphSeries(
                    "X",
                    System.Drawing.Color.FromArgb(190, 55, 55),
                    data.TcpX),
                new GraphSeries(
                    "Y",
                    System.Drawing.Color.FromArgb(35, 135, 65),
                    data.TcpY),
                new GraphSeries(
                    "Z",
                    System.Drawing.Color.FromArgb(40, 105, 185),
                    data.TcpZ)
            ],
            GraphRangeKind.Values),
            new GraphDefinition(
            [
                new GraphSeries(
                    "J1",
                    System.Drawing.Color.FromArgb(190, 55, 55),
                    data.JointPositions[0]),
                new GraphSeries(
                    "J2",
                    System.Drawing.Color.FromArgb(180, 105, 25),
                    data.JointPositions[1]),
                new GraphSeries(
                    "J3",
                    System.Drawing.Color.FromArgb(135, 120, 15),
                    data.JointPositions[2]),
                new GraphSeries(
                    "J4",
                    System.Drawing.Color.FromArgb(35, 135, 65),
                    data.JointPositions[3]),
                new GraphSeries(
                    "J5",
                    System.Drawing.Color.FromArgb(30, 115, 175),
                    data.JointPositions[4]),
                new GraphSeries(
                    "J6",
                    System.Drawing.Color.FromArgb(130, 65, 180),
                    data.JointPositions[5])
            ],
            GraphRangeKind.Joints),
            new GraphDefinition(
            [
                new GraphSeries(
                    "Dexterity",
                    JointSpaceColour,
                    data.Dexterity,
                    data.IntervalUsesJointSpaceMotion)
            ],
            GraphRangeKind.Dexterity)
        ];
    }

    /// <summary>
    /// Panel layout: the plot is inset 24 on the left for range labels, 16 at the top for the
    /// title, and 18 at the bottom for the horizontal axis, with 12 more at the top each for the
    /// dexterity legend and the marker readout. Example: a 96-high TCP panel with a marker gets a
    /// plot 96-34-12 = 50 high starting 28 below the panel top.
    /// </summary>
    private void DrawGraph(
        System.Drawing.Graphics graphics,
        System.Drawing.RectangleF bounds,
        string title,
        GraphDefinition? graph)
    {
        using var plotBrush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
        using var borderPen = new System.Drawing.Pen(
            System.Drawing.Color.FromArgb(170, 170, 170));
        using var gridPen = new System.Drawing.Pen(
            System.Drawing.Color.FromArgb(220, 220, 220));
        using var textBrush = new System.Drawing.SolidBrush(
            System.Drawing.Color.FromArgb(45, 45, 45));
        using var titleFont = new System.Drawing.Font(
            System.Drawing.SystemFonts.MenuFont?.FontFamily
                ?? System.Drawing.FontFamily.GenericSansSerif,
            7f,
            System.Drawing.FontStyle.Bold);
        using var font = new System.Drawing.Font(
            System.Drawing.SystemFonts.MenuFont?.FontFamily
                ?? System.Drawing.FontFamily.GenericSansSerif,
            6f);

        graphics.FillRectangle(plotBrush, bounds);
        graphics.DrawRectangle(
            borderPen,
            bounds.X,
            bounds.Y,
            bounds.Width,
            bounds.Height);
        graphics.DrawString(title, titleFont, textBrush, bounds.X + 4f, bounds.Y + 3f);

        var legendHeight = title == "Dexterity" ? 12f : 0f;
        var markerReadoutHeight = view.MarkerIndex is null ? 0f : 12f;
        var plotBounds = new System.Drawing.RectangleF(
            bounds.X + 24f,
            bounds.Y + 16f + legendHeight + markerReadoutHeight,
            bounds.Width - 28f,
            bounds.Height - 34f - legendHeight - markerReadoutHeight);

        // A definition whose series all have no points is treated like a missing one.
        if (graph is null || graph.Series.All(series => series.Points.Count == 0))
        {
            graphics.DrawString(
                "Awaiting program",
                font,
                textBrush,
                plotBounds.X + 4f,
                plotBounds.Y + 4f);

            return;
        }

        // Joint panel range labels are shown in degrees; the other panels print raw values.
        var angleRange = title == "Joint Positions";
        var valueRange = graph.Range;
        // Every range builder keeps zero inside the range, so this grid line always falls within
        // the plot; for dexterity, whose range starts at 0, it is the bottom edge.
        var zeroY = ValueToY(0.0, valueRange, plotBounds);

        graphics.DrawLine(gridPen, plotBounds.Left, zeroY, plotBounds.Right, zeroY);
        graphics.DrawString(
            FormatRangeValue(valueRange.Maximum, angleRange),
            font,
            textBrush,
            bounds.X + 2f,
            plotBounds.Top - 3f);
        graphics.DrawString(
            FormatRangeValue(valueRange.Minimum, angleRange),
            font,
            textBrush,
            bounds.X + 2f,
            plotBounds.Bottom - 8f);
        if (angleRange || title == "TCP Location")
        {
            using var leftZeroFormat = new System.Drawing.StringFormat
            {
                LineAlignment = System.Drawing.StringAlignment.Center
            };
            // Pin 0 to the left plot edge if the global range makes the axis label overlap either
            // range endpoint. This deliberately overlays the plot: the label must never change layout.
            var zeroX = zeroY - plotBounds.Top < 12f || plotBounds.Bottom - zeroY < 12f
                ? plotBounds.Left + 2f
                : bounds.X + 2f;
            graphics.DrawString(
                "0",
                font,
                textBrush,
                new RectangleF(
                    zeroX,
                    zeroY - 6f,
                    20f,
                    12f),
                leftZeroFormat);
        }

        // The zero line in the dexterity panel is labelled at its right end, sharing the line's
        // 12-high band.
        if (title == "Dexterity")
        {
            using var singularityFormat = new System.Drawing.StringFormat
            {
                Alignment = System.Drawing.StringAlignment.Far,
                LineAlignment = System.Drawing.StringAlignment.Center
            };
            graphics.DrawString(
                "Singularity",
                font,
                textBrush,
                new RectangleF(
                    plotBounds.Left,
                    zeroY - 6f,
                    plotBounds.Width - 2f,
                    12f),
                singularityFormat);
        }

        // The series and marker are drawn before the index readout and axis, so those labels stay
        // on top of the data lines.
        DrawPlot(
            graphics,
            plotBounds,
            valueRange,
            graph);
        DrawIndexLabel(graphics, plotBounds, titleFont);
        ProgramGraphNavigationDrawing.DrawHorizontalAxis(graphics, plotBounds, view, font);

        // Keep every legend on its own row: Dexterity is beneath a dedicated singularity gutter,
        // while other panels keep their existing label placement.
        bounds.Y += legendHeight;
        DrawLegend(
            graphics,
            bounds,
            title == "Dexterity"
                ? DexterityLegend
                : graph.Series,
            font);
    }

    /// <summary>
    /// Centres the readout over the marker but clamps it inside the plot horizontally, in the row
    /// reserved above the plot. Example: plot left 0, width 100, label width 40, marker x 95 gives
    /// left = max(0, min(75, 60)) = 60.
    /// </summary>
    private void DrawIndexLabel(
        System.Drawing.Graphics graphics,
        RectangleF plotBounds,
        System.Drawing.Font font)
    {
        if (view.MarkerIndex is null || view.MarkerPosition is null)
            return;

        var text = $"Index {view.MarkerIndex.Value}";
        // Label width is capped at the plot width, so the clamp below always has room.
        var width = Math.Min(plotBounds.Width, graphics.MeasureString(text, font).Width + 6f);
        var x = ValueToX(view.MarkerPosition.Value, plotBounds);
        var left = Math.Max(plotBounds.Left, Math.Min(x - width * 0.5f, plotBounds.Right - width));

        using var markerBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(90, 60, 150));
        using var markerFormat = new System.Drawing.StringFormat
        {
            Alignment = System.Drawing.StringAlignment.Center,
            LineAlignment = System.Drawing.StringAlignment.Center,
            FormatFlags = System.Drawing.StringFormatFlags.NoWrap
        };

        graphics.DrawString(
            text,
            font,
            markerBrush,
            new RectangleF(left, plotBounds.Top - 12f, width, 12f),
            markerFormat);
    }

    private void DrawPlot(
        System.Drawing.Graphics graphics,
        RectangleF plotBounds,
        ValueRange range,
        GraphDefinition graph)
    {
        foreach (var series in graph.Series)
            DrawSeries(graphics, plotBounds, range, series);

        // The marker is skipped when absent or outside the view's current position window.
        if (view.MarkerPosition is not double markerPosition
            || markerPosition < view.MinimumPosition
            || markerPosition > view.MaximumPosition)
        {
            return;
        }

        using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(90, 60, 150));

        var x = ValueToX(markerPosition, plotBounds);

        // Draws the marker as 2x2 dots every 5 units down the plot; the last dot is shortened so
        // it never passes the bottom edge.
        for (var y = plotBounds.Top; y < plotBounds.Bottom; y += 5f)
        {
            graphics.FillEllipse(
                brush,
                x - 1f,
                y,
                2f,
                Math.Min(2f, plotBounds.Bottom - y));
        }
    }

    /// <summary>
    /// Starts from the data's extent forced to include zero, widens a flat range by 1 each way,
    /// then pads both ends by 8% of the span. Example: values 2 to 10 give 0 to 10, padding 0.8,
    /// range -0.8 to 10.8; all-zero values give -1.16 to 1.16. At least one point across the series
    /// is needed for Min and Max.
    /// </summary>
    private static ValueRange GetValueRange(GraphDefinition graph)
    {
        var values = graph.Series
            .SelectMany(series => series.Points)
            .Select(point => point.Value)
            .ToArray();
        var minimum = Math.Min(0.0, values.Min());
        var maximum = Math.Max(0.0, values.Max());

        if (maximum - minimum < 0.000000001)
        {
            minimum -= 1.0;
            maximum += 1.0;
        }

        var padding = (maximum - minimum) * 0.08;

        return new ValueRange(minimum - padding, maximum + padding);
    }

    /// <summary>
    /// Fixed floor at 0 with a ceiling of at least 0.5 and no padding; with no points
    /// DefaultIfEmpty yields 0, so the range is 0 to 0.5.
    /// </summary>
    private static ValueRange GetDexterityRange(GraphDefinition graph)
    {
        var maximum = graph.Series
            .SelectMany(series => series.Points)
            .Select(point => point.Value)
            .DefaultIfEmpty()
            .Max();

        return new ValueRange(0.0, Math.Max(0.5, maximum));
    }

    /// <summary>
    /// Guarantees at least -π to π, which is -180° to 180° on the labels, widening only if the
    /// padded data exceed it.
    /// </summary>
    private static ValueRange GetJointRange(GraphDefinition graph)
    {
        var range = GetValueRange(graph);
        return new ValueRange(
            Math.Min(-Math.PI, range.Minimum),
            Math.Max(Math.PI, range.Maximum));
    }

    /// <summary>
    /// A lone point is drawn as a 4-wide dot; otherwise each interval overlapping the view window
    /// is clipped to it and added to a path, and the path is drawn whenever the colour changes and
    /// once at the end.
    /// </summary>
    private void DrawSeries(
        System.Drawing.Graphics graphics,
        RectangleF plotBounds,
        ValueRange range,
        GraphSeries series)
    {
        if (series.Points.Count == 0)
            return;

        using var pen = new System.Drawing.Pen(series.Colour, 1.5f)
        {
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round
        };

        if (series.Points.Count == 1)
        {
            var point = series.Points[0];

            if (point.Position < view.MinimumPosition || point.Position > view.MaximumPosition)
                return;

            var x = ValueToX(point.Position, plotBounds);
            var y = ValueToY(point.Value, range, plotBounds);

            using var fillBrush = new System.Drawing.SolidBrush(series.Colour);
            graphics.FillEllipse(fillBrush, x - 2f, y - 2f, 4f, 4f);

            return;
        }

        using var path = new System.Drawing.Drawing2D.GraphicsPath();

        for (var index = 1; index < series.Points.Count; index++)
        {
            var start = series.Points[index - 1];
            var end = series.Points[index];

            // Intervals lying entirely before or after the visible window are skipped.
            if (end.Position < view.MinimumPosition || start.Position > view.MaximumPosition)
                continue;

            // Every drawable interval is linear.
            var sampledStartPosition = Math.Max(start.Position, view.MinimumPosition);
            var sampledEndPosition = Math.Min(end.Position, view.MaximumPosition);
            var sampledStartValue = start.Value;
            var sampledEndValue = end.Value;
            var segmentPositionSpan = end.Position - start.Position;
            // A zero-length segment keeps its endpoint values, avoiding a division by zero.
            if (segmentPositionSpan > 0.0)
            {
                var segmentValueSpan = end.Value - start.Value;
                sampledStartValue += segmentValueSpan * ((sampledStartPosition - start.Position) / segmentPositionSpan);
                sampledEndValue = start.Value + segmentValueSpan * ((sampledEndPosition - start.Position) / segmentPositionSpan);
            }

            // Flags are indexed by interval, so interval index-1 joins points index-1 and index;
            // series without flags keep their own colour.
            var intervalColour = series.IntervalUsesJointSpaceMotion is null
                ? series.Colour
                : series.IntervalUsesJointSpaceMotion[index - 1]
                    ? JointSpaceColour
                    : ConstrainedColour;
            // Consecutive intervals of the same colour share one path; on a change the pending
            // path is drawn in the old colour before the pen is switched.
            if (pen.Color != intervalColour)
            {
                if (path.PointCount > 0)
                    graphics.DrawPath(pen, path);

                path.Reset();
                pen.Color = intervalColour;
            }

            path.AddLine(
                ValueToX(sampledStartPosition, plotBounds),
                ValueToY(sampledStartValue, range, plotBounds),
                ValueToX(sampledEndPosition, plotBounds),
                ValueToY(sampledEndValue, range, plotBounds));
        }

        if (path.PointCount > 0)
            graphics.DrawPath(pen, path);
    }

    /// <summary>
    /// Lays entries out from the right edge leftwards, last series first, so the list reads in
    /// series order ending 4 units from the right. Each entry takes its label width plus 10 for the
    /// 5x5 swatch and spacing, with 3 more between entries.
    /// </summary>
    private static void DrawLegend(
        System.Drawing.Graphics graphics,
        System.Drawing.RectangleF bounds,
        IReadOnlyList<GraphSeries> series,
        System.Drawing.Font font)
    {
        var x = bounds.Right - 4f;

        for (var index = series.Count - 1; index >= 0; index--)
        {
            var item = series[index];
            var labelSize = graphics.MeasureString(item.Name, font);
            var width = labelSize.Width + 10f;
            x -= width;

            using var colourBrush = new System.Drawing.SolidBrush(item.Colour);
            graphics.FillRectangle(colourBrush, x, bounds.Y + 5f, 5f, 5f);

            using var labelBrush = new System.Drawing.SolidBrush(
                System.Drawing.Color.FromArgb(65, 65, 65));
            graphics.DrawString(
                item.Name,
                font,
                labelBrush,
                x + 7f,
                bounds.Y + 2f);

            x -= 3f;
        }
    }

    /// <summary>
    /// Horizontal placement comes entirely from the shared view, so every panel and the overview
    /// agree on where a position falls.
    /// </summary>
    private float ValueToX(
        double position,
        System.Drawing.RectangleF plotBounds)
    {
        var normalized = view.Normalize(position);

        return plotBounds.Left + (float)normalized * plotBounds.Width;
    }

    /// <summary>
    /// Screen Y grows downwards, so the range minimum maps to the plot bottom. Example: range -1 to
    /// 1 puts value 0 at mid-height. The three range builders never return equal bounds, so the
    /// division is defined.
    /// </summary>
    private static float ValueToY(
        double value,
        ValueRange range,
        System.Drawing.RectangleF plotBounds)
    {
        var normalized = (value - range.Minimum) / (range.Maximum - range.Minimum);

        return plotBounds.Bottom - (float)normalized * plotBounds.Height;
    }

    /// <summary>
    /// Degrees are rounded to whole numbers, so π prints as "180°". Other values use one decimal at
    /// magnitude 10 or more and two below, so 10.8 prints "10.8" and -1.16 prints "-1.16".
    /// </summary>
    private static string FormatRangeValue(double value, bool useDegrees)
    {
        if (useDegrees)
            return $"{value * 180.0 / Math.PI:0}°";

        return Math.Abs(value) >= 10.0
            ? value.ToString("0.0")
            : value.ToString("0.00");
    }

    /// <summary>
    /// Series is assigned before Range because each range builder reads this instance's Series.
    /// </summary>
    private sealed class GraphDefinition
    {
        public GraphDefinition(
            IReadOnlyList<GraphSeries> series,
            GraphRangeKind rangeKind)
        {
            Series = series;
            Range = rangeKind switch
            {
                GraphRangeKind.Joints => GetJointRange(this),
                GraphRangeKind.Dexterity => GetDexterityRange(this),
                _ => GetValueRange(this)
            };
        }

        public IReadOnlyList<GraphSeries> Series { get; }

        public ValueRange Range { get; }
    }

    /// <summary>
    /// Selects which range builder a GraphDefinition uses; Values is also the fallback for any
    /// other value.
    /// </summary>
    private enum GraphRangeKind
    {
        Values,
        Joints,
        Dexterity
    }

    /// <summary>
    /// Holds a series' legend name, drawing colour, sampled points and optional per-interval motion
    /// flags.
    /// </summary>
    private sealed class GraphSeries
    {
        public GraphSeries(
            string name,
            System.Drawing.Color colour,
            IReadOnlyList<ProgramGraphPoint> points)
            : this(name, colour, points, null)
        {
        }

        public GraphSeries(
            string name,
            System.Drawing.Color colour,
            IReadOnlyList<ProgramGraphPoint> points,
            IReadOnlyList<bool>? intervalUsesJointSpaceMotion)
        {
            Name = name;
            Colour = colour;
            Points = points;
            IntervalUsesJointSpaceMotion = intervalUsesJointSpaceMotion;
        }

        /// <summary>
        /// When present, one flag per interval between consecutive points; true draws the interval
        /// in the joint-space colour, false in the constrained colour.
        /// </summary>
        public IReadOnlyList<bool>? IntervalUsesJointSpaceMotion { get; }

        public string Name { get; }

        public System.Drawing.Color Colour { get; }

        public IReadOnlyList<ProgramGraphPoint> Points { get; }
    }

    /// <summary>
    /// Vertical plot range, ordered minimum then maximum, with the minimum drawn at the bottom.
    /// </summary>
    private readonly struct ValueRange
    {
        public ValueRange(double minimum, double maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public double Minimum { get; }

        public double Maximum { get; }
    }
}
