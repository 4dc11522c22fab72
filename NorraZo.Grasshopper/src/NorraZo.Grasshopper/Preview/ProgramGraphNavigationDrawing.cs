/*
 * Builds a zoomed view over a list of program graph points and paints its navigation aids with
 * GDI+. ProgramGraphView.Create picks a visible index range around a marker index, the matching
 * position range, and up to three axis ticks: first, nearest to the middle, and last.
 * DrawOverviewTrack treats the view's minimum, maximum and marker positions as fractions of the
 * track, clamped to 0..1. DrawHorizontalAxis places tick labels through Normalize and merges them
 * into one range label when they would crowd. DrawOverview labels the full index range and
 * delegates to DrawOverviewTrack.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using NorraZo.Execution.Simulation;

namespace NorraZo.Grasshopper.Preview;

internal static class ProgramGraphNavigationDrawing
{
    /// <summary>
    /// Draws the first and last point index with a title above the overview track.
    /// </summary>
    public static void DrawOverview(
        Graphics graphics,
        RectangleF bounds,
        ProgramGraphView view,
        Font font)
    {
        // An empty view draws nothing, so the last-index label can never show -1.
        if (view.PointCount == 0) return;

        using var darkBrush = new SolidBrush(Color.FromArgb(65, 65, 65));
        using var labelFormat = new StringFormat { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
        // All three labels share one 12-pixel strip and differ only in alignment: near for 0,
        // centred for the title, and far for the last index.
        var labelBounds = new RectangleF(bounds.X, bounds.Y, bounds.Width, 12.0f);
        graphics.DrawString("0", font, darkBrush, labelBounds, labelFormat);
        labelFormat.Alignment = StringAlignment.Center;
        graphics.DrawString("Program", font, darkBrush, labelBounds, labelFormat);
        labelFormat.Alignment = StringAlignment.Far;
        graphics.DrawString((view.PointCount - 1).ToString(), font, darkBrush, labelBounds, labelFormat);

        // The track starts 14 pixels down, leaving a 2-pixel gap below the label strip for the
        // 8-pixel-tall track.
        DrawOverviewTrack(graphics,
            new RectangleF(bounds.X, bounds.Y + 14.0f, bounds.Width, 8.0f),
            view);
    }

    public static void DrawOverviewTrack(
        Graphics graphics,
        RectangleF track,
        ProgramGraphView view)
    {
        if (view.PointCount == 0) return;

        using var trackBrush = new SolidBrush(Color.FromArgb(220, 220, 220));
        using var windowBrush = new SolidBrush(Color.FromArgb(190, 170, 225));
        using var markerBrush = new SolidBrush(Color.FromArgb(90, 60, 150));

        graphics.FillRectangle(trackBrush, track);

        // The maximum is clamped to at least the minimum, so the window width can never be
        // negative.
        double normalizedMinimum = Math.Clamp(view.MinimumPosition, 0.0, 1.0);
        double normalizedMaximum = Math.Clamp(view.MaximumPosition, normalizedMinimum, 1.0);
        // The window is at least 2 pixels wide so a tiny range stays visible, and at most the
        // track width. For example, 0.25 to 0.75 on a 200-pixel track gives a 100-pixel window
        // starting 50 pixels in.
        float windowWidth = Math.Min(
            track.Width,
            Math.Max(2.0f, (float)(normalizedMaximum - normalizedMinimum) * track.Width));
        // When the minimum-width window would run past the right end, it is shifted left so it
        // stays inside the track.
        float windowLeft = Math.Min(
            track.Right - windowWidth,
            track.Left + (float)normalizedMinimum * track.Width);
        graphics.FillRectangle(windowBrush, windowLeft, track.Top, windowWidth, track.Height);

        // Without a marker, only the track and the window are drawn.
        if (view.MarkerPosition is not { } markerPosition) return;

        double normalizedMarker = Math.Clamp(markerPosition, 0.0, 1.0);
        // The 2-pixel marker is pulled back from the right edge so a marker at 1.0 stays inside
        // the track. It extends one pixel above and below the track.
        float markerLeft = Math.Min(
            track.Right - 2.0f,
            track.Left + (float)normalizedMarker * track.Width);
        graphics.FillRectangle(
            markerBrush,
            markerLeft,
            track.Top - 1.0f,
            2.0f,
            track.Height + 2.0f);
    }

    public static void DrawHorizontalAxis(
        Graphics graphics,
        RectangleF plot,
        ProgramGraphView view,
        Font font)
    {
        // Create adds at least one tick whenever there are points, so an empty tick list means an
        // empty view.
        if (view.Ticks.Count == 0) return;

        using var brush = new SolidBrush(Color.FromArgb(65, 65, 65));
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap
        };

        RectangleF LabelBounds(ProgramGraphAxisTick tick)
        {
            // Label width is the measured text width plus 4 pixels of padding, capped at the plot
            // width.
            float labelWidth = Math.Min(
                plot.Width,
                graphics.MeasureString(tick.Index.ToString(), font).Width + 4.0f);
            float tickX = plot.Left + (float)view.Normalize(tick.Position) * plot.Width;
            // Centres the label on its tick, then clamps it so it neither starts before plot.Left
            // nor ends past plot.Right.
            float labelX = Math.Max(
                plot.Left,
                Math.Min(tickX - labelWidth * 0.5f, plot.Right - labelWidth));
            return new RectangleF(labelX, plot.Bottom + 3.0f, labelWidth, 12.0f);
        }

        void DrawTick(ProgramGraphAxisTick tick, RectangleF label)
        {
            float tickX = plot.Left + (float)view.Normalize(tick.Position) * plot.Width;
            graphics.FillRectangle(brush, tickX - 0.5f, plot.Bottom, 1.0f, 3.0f);
            graphics.DrawString(tick.Index.ToString(), font, brush, label, format);
        }

        // Create adds ticks in ascending index order, so element 0 is the first visible point and
        // ^1 the last.
        var first = view.Ticks[0];
        var firstLabel = LabelBounds(first);
        if (view.Ticks.Count == 1)
        {
            DrawTick(first, firstLabel);
            return;
        }

        var last = view.Ticks[^1];
        var lastLabel = LabelBounds(last);
        const float minimumLabelGap = 4.0f;
        // If the first and last labels would come within 4 pixels of each other, one centred
        // "first–last" label replaces all tick marks and labels.
        if (firstLabel.Right + minimumLabelGap > lastLabel.Left)
        {
            graphics.DrawString($"{first.Index}–{last.Index}",
                font, brush,
                new RectangleF(plot.Left, plot.Bottom + 3.0f, plot.Width, 12.0f), format);
        }
        else
        {
            DrawTick(first, firstLabel);
            DrawTick(last, lastLabel);

            // A middle tick exists only in a three-tick view, and it is drawn only if its label
            // keeps 4 pixels clear of both neighbours.
            if (view.Ticks.Count == 3)
            {
                var middle = view.Ticks[1];
                var middleLabel = LabelBounds(middle);
                const float minimumLabelSpacing = 4.0f;
                if (middleLabel.Left >= firstLabel.Right + minimumLabelSpacing &&
                    middleLabel.Right + minimumLabelSpacing <= lastLabel.Left)
                {
                    DrawTick(middle, middleLabel);
                }
            }
        }
    }
}

internal sealed class ProgramGraphView
{
    private ProgramGraphView(
        int count,
        int first,
        int last,
        double minimum,
        double maximum,
        int? markerIndex,
        double? markerPosition,
        IReadOnlyList<ProgramGraphAxisTick> ticks)
    {
        PointCount = count;
        FirstIndex = first;
        LastIndex = last;
        MinimumPosition = minimum;
        MaximumPosition = maximum;
        MarkerIndex = markerIndex;
        MarkerPosition = markerPosition;
        Ticks = ticks;
    }

    public int PointCount { get; }
    public int FirstIndex { get; }
    public int LastIndex { get; }
    public double MinimumPosition { get; }
    public double MaximumPosition { get; }
    public int? MarkerIndex { get; }
    public double? MarkerPosition { get; }
    public IReadOnlyList<ProgramGraphAxisTick> Ticks { get; }

    /// <summary>
    /// Maps a position in the visible range to 0..1. For example, range 2..6 and position 3 give
    /// 0.25. Create leaves the range as either the default 0..1 or a span over 1e-12, so the
    /// divisor is never zero.
    /// </summary>
    public double Normalize(double position)
    {
        return (position - MinimumPosition) / (MaximumPosition - MinimumPosition);
    }

    public static ProgramGraphView Create(
        IReadOnlyList<ProgramGraphPoint> points,
        int index,
        int extent)
    {
        if (points is null) throw new ArgumentNullException(nameof(points));

        int first = 0;
        int last = Math.Max(0, points.Count - 1);
        double minimum = 0.0;
        double maximum = 1.0;
        // The marker is null for an empty list or a negative index. An index past the end is
        // clamped, so index 12 with 10 points marks point 9.
        int? marker = points.Count > 0 && index >= 0
            ? Math.Min(index, last)
            : null;

        // Zooms to extent points on each side of the marker. The long arithmetic keeps a very
        // large extent from overflowing int. For example, marker 5 and extent 3 with 20 points
        // give indices 2..8.
        if (marker is int markerIndex && extent > 0)
        {
            var candidateFirst = (int)Math.Max(0, (long)markerIndex - extent);
            var candidateLast = (int)Math.Min(last, (long)markerIndex + extent);
            double candidateMinimum = points[candidateFirst].Position;
            double candidateMaximum = points[candidateLast].Position;
            // If the candidate window spans almost no position change, such as a single point or
            // repeated positions, the full default view is kept so Normalize does not divide by
            // zero.
            if (candidateMaximum - candidateMinimum > 1e-12)
            {
                first = candidateFirst;
                last = candidateLast;
                minimum = candidateMinimum;
                maximum = candidateMaximum;
            }
        }

        // The capacity of 3 covers the first, middle and last ticks.
        var ticks = new List<ProgramGraphAxisTick>(3);
        if (points.Count > 0)
        {
            ticks.Add(new ProgramGraphAxisTick(first, points[first].Position));
            // Binary search for the first index in first..last whose position is not below the
            // midpoint. This relies on point positions ascending with index.
            double middlePosition = (minimum + maximum) * 0.5;
            int lower = first;
            int upper = last;
            while (lower < upper)
            {
                int middle = lower + ((upper - lower) >> 1);
                if (points[middle].Position < middlePosition) lower = middle + 1;
                else upper = middle;
            }

            int middleIndex = lower;
            // Steps back one index when the previous point is at least as close to the midpoint,
            // so ties go to the lower index. For example, positions 0, 0.4, 0.6, 1 with midpoint
            // 0.5 end the search at 2, then step back to 1.
            if (middleIndex > first)
            {
                double lowerDistance = Math.Abs(
                    points[middleIndex - 1].Position - middlePosition);
                double upperDistance = Math.Abs(
                    points[middleIndex].Position - middlePosition);
                if (lowerDistance <= upperDistance) middleIndex--;
            }

            // A middle tick is added only when it differs from both ends, so views of one or two
            // points get no middle tick.
            if (middleIndex > first && middleIndex < last)
            {
                ticks.Add(new ProgramGraphAxisTick(
                    middleIndex, points[middleIndex].Position));
            }

            // A single-point view gets only the first tick.
            if (last > first)
                ticks.Add(new ProgramGraphAxisTick(last, points[last].Position));
        }

        return new ProgramGraphView(
            points.Count,
            first,
            last,
            minimum,
            maximum,
            marker,
            marker is { } markerPointIndex
                ? points[markerPointIndex].Position
                : null,
            ticks.AsReadOnly());
    }

    /// <summary>
    /// Built through Create with no points, giving PointCount 0, no marker, no ticks and the
    /// default 0..1 range.
    /// </summary>
    public static ProgramGraphView Empty { get; } = Create(
        Array.Empty<ProgramGraphPoint>(), -1, 0);
}

/// <summary>
/// Index is the point index printed as the label, and Position is passed through Normalize to place
/// the tick on the plot.
/// </summary>
internal readonly struct ProgramGraphAxisTick
{
    public ProgramGraphAxisTick(int index, double position)
    {
        Index = index;
        Position = position;
    }

    public int Index { get; }
    public double Position { get; }
}
