/*
 * Draws extra canvas graphics around a Grasshopper component: coloured divider lines between
 * groups of outputs, and a fixed-size I/O panel hung below the component that shows the latest
 * robot I/O state as small section cards. Layout computes the component and panel rectangles, and
 * Render reads them on later passes, so the panel follows the component as it moves. Render splits
 * its work by canvas channel, adding dividers on the Objects pass and the panel on the Wires pass.
 * The panel holds a grid of digital and tool cards plus two stacked analog cards. Each card is
 * drawn with a shared frame helper and a colour palette chosen by section style.
 */
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;
using NorraZo.Execution.Remote;

namespace NorraZo.Grasshopper.Components;

internal sealed class IoStateComponentAttributes : GH_ComponentAttributes
{
    /// <summary>
    /// Panel geometry in canvas units; DrawIoPanel and GetSectionBounds lay out every card from
    /// these values.
    /// </summary>
    private const float PanelMargin = 4F;
    private const float PanelWidth = 220F;
    /// <summary>
    /// Panel height is fixed, not measured: the 16-unit title offset, two 62-unit card rows and a
    /// 4-unit gap reach 144, leaving 6 units spare at the bottom.
    /// </summary>
    private const float WidePanelHeight = 150F;
    private const float SectionGap = 4F;
    /// <summary>
    /// Also used as the x indent of left-column indicators, which leaves room for their index
    /// labels.
    /// </summary>
    private const float HeaderHeight = 11F;
    private const float DigitalSectionHeight = 62F;
    /// <summary>
    /// Two analog cards stacked reach 62, the same height as one digital card, so they fill the
    /// second row exactly.
    /// </summary>
    private const float AnalogSectionHeight = 31F;
    private const float IndicatorSize = 8F;

    /// <summary>
    /// Both rectangles are recomputed in Layout and only read while rendering.
    /// </summary>
    private RectangleF panelBounds;
    private RectangleF componentBounds;

    public IoStateComponentAttributes(IoStateComponent owner)
        : base(owner)
    {
    }

    /// <summary>
    /// Lets the base class size the component, then centres a 220-wide panel 4 units below it. For
    /// a component at X=100 with width 120, the panel starts at X=100+(120-220)/2=50 and overhangs
    /// 50 on each side.
    /// </summary>
    protected override void Layout()
    {
        base.Layout();
        componentBounds = Bounds;
        panelBounds = new RectangleF(
            componentBounds.X + ((componentBounds.Width - PanelWidth) / 2F),
            componentBounds.Bottom + PanelMargin,
            PanelWidth,
            WidePanelHeight);
    }

    /// <summary>
    /// Render runs once per canvas channel. The base drawing runs on every channel, dividers are
    /// added only on the Objects pass and the I/O panel only on the Wires pass, so each is drawn
    /// once per redraw.
    /// </summary>
    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
        base.Render(canvas, graphics, channel);
        var owner = (IoStateComponent)Owner;
        if (channel == GH_CanvasChannel.Objects)
        {
            DrawOutputGroupDividers(graphics, owner);
        }

        if (channel != GH_CanvasChannel.Wires)
        {
            return;
        }

        // A null state is allowed here and shows the waiting message instead of the cards.
        DrawIoPanel(graphics, owner.LastIoState);
    }

    /// <summary>
    /// Lines go under output 3 (amber) and output 7 (blue), which splits the outputs into groups
    /// 0–3, 4–7 and the rest.
    /// </summary>
    private void DrawOutputGroupDividers(Graphics graphics, IoStateComponent component)
    {
        DrawOutputGroupDivider(graphics, component, 3, Color.FromArgb(225, 214, 133, 34));
        DrawOutputGroupDivider(graphics, component, 7, Color.FromArgb(225, 50, 139, 176));
    }

    private void DrawOutputGroupDivider(Graphics graphics, IoStateComponent component, int outputIndex, Color colour)
    {
        // Returns without drawing when the component has fewer outputs or the output has no
        // attributes yet, so a short parameter list does not throw.
        if (outputIndex >= component.Params.Output.Count)
        {
            return;
        }

        var attributes = component.Params.Output[outputIndex].Attributes;
        if (attributes == null)
        {
            return;
        }

        // Placed one unit below the output's own bounds and drawn across the component with a
        // 2-unit inset on each side.
        float dividerY = attributes.Bounds.Bottom + 1F;
        using var pen = new Pen(colour, 1F);
        graphics.DrawLine(pen, componentBounds.X + 2F, dividerY, componentBounds.Right - 2F, dividerY);
    }

    private void DrawIoPanel(Graphics graphics, RobotIoState ioState)
    {
        // Smoothing is switched to anti-alias for the panel and restored in finally, so the change
        // does not reach later drawing, even after the early return or an exception.
        var previousSmoothingMode = graphics.SmoothingMode;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        try
        {
            using (var shadowBrush = new SolidBrush(Color.FromArgb(45, 0, 0, 0)))
            using (var borderPen = new Pen(Color.FromArgb(115, 95, 95, 95)))
            using (var textBrush = new SolidBrush(Color.FromArgb(235, 240, 240, 240)))
            using (var titleFont = new Font(SystemFonts.MenuFont?.FontFamily ?? FontFamily.GenericSansSerif, 7F, FontStyle.Bold))
            {
                graphics.FillRectangle(shadowBrush, panelBounds);
                graphics.DrawRectangle(borderPen, panelBounds.X, panelBounds.Y, panelBounds.Width, panelBounds.Height);
                graphics.DrawString("I/O STATE", titleFont, textBrush, panelBounds.X + 4F, panelBounds.Y + 3F);

                if (ioState == null)
                {
                    DrawWaitingState(graphics);
                    return;
                }

                // With the 220 panel width, each card is (220-20)/4 = 50 wide. Four cards plus
                // three 4-unit gaps take 212, starting 4 in, which leaves 4 on the right.
                float sectionWidth = ((panelBounds.Width - 20F) / 4F);
                float left = panelBounds.X + 4F;
                float top = panelBounds.Y + 16F;
                // Cards 0–3 fill the first row, and indexes 4 and 5 wrap to columns 0 and 1 of the
                // second row.
                const int cardsPerRow = 4;

                DrawDigitalSection(
                    graphics,
                    GetSectionBounds(0, cardsPerRow, left, top, sectionWidth),
                    "Conf. IN",
                    ioState.ConfigurableDigitalInputs,
                    IoSectionStyle.Configurable,
                    showIndexInsideBox: false);

                DrawDigitalSection(
                    graphics,
                    GetSectionBounds(1, cardsPerRow, left, top, sectionWidth),
                    "Conf. OUT",
                    ioState.ConfigurableDigitalOutputs,
                    IoSectionStyle.Configurable,
                    showIndexInsideBox: false);

                DrawDigitalSection(
                    graphics,
                    GetSectionBounds(2, cardsPerRow, left, top, sectionWidth),
                    "Digital IN",
                    ioState.StandardDigitalInputs,
                    IoSectionStyle.Standard,
                    showIndexInsideBox: false);

                DrawDigitalSection(
                    graphics,
                    GetSectionBounds(3, cardsPerRow, left, top, sectionWidth),
                    "Digital OUT",
                    ioState.StandardDigitalOutputs,
                    IoSectionStyle.Standard,
                    showIndexInsideBox: false);

                DrawToolInputSection(
                    graphics,
                    GetSectionBounds(4, cardsPerRow, left, top, sectionWidth),
                    "Tool IN",
                    ioState.ToolDigitalInputs,
                    ioState.ToolAnalogInputs,
                    ioState.ToolAnalogInputTypes,
                    showIndexInsideBox: false);

                DrawToolOutputSection(
                    graphics,
                    GetSectionBounds(5, cardsPerRow, left, top, sectionWidth),
                    "Tool OUT",
                    ioState.ToolDigitalOutputs,
                    ioState.ToolOutputVoltage,
                    ioState.ToolOutputCurrent,
                    showIndexInsideBox: false);

                // The analog cards take columns 2 and 3 of the second row: width is 2×50+4 = 104,
                // left is left+2×54 = left+108, and top is one card height plus a gap below the
                // first row.
                float analogWidth = (2F * sectionWidth) + SectionGap;
                float analogLeft = left + (2F * (sectionWidth + SectionGap));
                float analogTop = top + DigitalSectionHeight + SectionGap;

                DrawAnalogSection(
                    graphics,
                    new RectangleF(analogLeft, analogTop, analogWidth, AnalogSectionHeight),
                    "Analog IN",
                    ioState.StandardAnalogInputs,
                    ioState.StandardAnalogInputTypes,
                    useCompactLabels: false);

                // Stacked directly under Analog IN, so the two together span 62, the height of a
                // tool card beside them.
                DrawAnalogSection(
                    graphics,
                    new RectangleF(analogLeft, analogTop + AnalogSectionHeight, analogWidth, AnalogSectionHeight),
                    "Analog OUT",
                    ioState.StandardAnalogOutputs,
                    ioState.StandardAnalogOutputTypes,
                    useCompactLabels: false);
            }
        }
        finally
        {
            graphics.SmoothingMode = previousSmoothingMode;
        }
    }

    /// <summary>
    /// Maps a card index to a grid cell in row-major order. Index 5 with four per row gives column
    /// 1, row 1, which is X = left+54 and Y = top+66 for 50-wide cards.
    /// </summary>
    private static RectangleF GetSectionBounds(int index, int cardsPerRow, float left, float top, float sectionWidth)
    {
        int column = index % cardsPerRow;
        int row = index / cardsPerRow;
        return new RectangleF(
            left + (column * (sectionWidth + SectionGap)),
            top + (row * (DigitalSectionHeight + SectionGap)),
            sectionWidth,
            DigitalSectionHeight);
    }

    /// <summary>
    /// Drawn below the title inside the panel, and only when no I/O state has arrived.
    /// </summary>
    private void DrawWaitingState(Graphics graphics)
    {
        using var textBrush = new SolidBrush(Color.FromArgb(150, 150, 150, 150));
        using var bodyFont = new Font(SystemFonts.MenuFont?.FontFamily ?? FontFamily.GenericSansSerif, 7F);
        graphics.DrawString("Waiting for IO data", bodyFont, textBrush, panelBounds.X + 4F, panelBounds.Y + 24F);
    }

    /// <summary>
    /// Draws eight indicators in two columns of four, indexes 0–3 on the left and 4–7 on the right,
    /// so signals must hold at least eight entries. On a 62-high card the rows start 15 below the
    /// top and are (62-11-6)/4 = 11.25 apart.
    /// </summary>
    private static void DrawDigitalSection(Graphics graphics, RectangleF bounds, string title, IReadOnlyList<bool> signals, IoSectionStyle style, bool showIndexInsideBox)
    {
        var palette = IoSectionPalette.FromStyle(style);
        DrawSectionFrame(graphics, bounds, title, palette);

        float top = bounds.Y + HeaderHeight + 4F;
        float spacing = (bounds.Height - HeaderHeight - 6F) / 4F;
        float columnOffset = bounds.Width / 2F;
        for (int row = 0; row < 4; row++)
        {
            // The left column starts HeaderHeight in from the card edge so its index label, drawn
            // 6 units left of the box, stays inside the card.
            DrawDigitalIndicator(graphics, bounds.X + HeaderHeight, top + (row * spacing), row, signals[row], palette, showIndexInsideBox, labelOnRight: false);
            DrawDigitalIndicator(graphics, bounds.X + columnOffset + 1F, top + (row * spacing), row + 4, signals[row + 4], palette, showIndexInsideBox, labelOnRight: true);
        }
    }

    /// <summary>
    /// Draws one row of two indicators (indexes 0 and 1), then the two tool analog fields. Both
    /// lists need at least two entries, and analogTypes chooses the unit shown for each value.
    /// </summary>
    private static void DrawToolInputSection(Graphics graphics, RectangleF bounds, string title, IReadOnlyList<bool> digitalSignals, IReadOnlyList<double> analogValues, IReadOnlyList<RobotIoAnalogSignalType> analogTypes, bool showIndexInsideBox)
    {
        var palette = IoSectionPalette.FromStyle(IoSectionStyle.Tool);
        DrawSectionFrame(graphics, bounds, title, palette);

        float indicatorTop = bounds.Y + HeaderHeight + 4F;
        float columnOffset = bounds.Width / 2F;
        DrawDigitalIndicator(graphics, bounds.X + HeaderHeight, indicatorTop, 0, digitalSignals[0], palette, showIndexInsideBox, labelOnRight: false);
        DrawDigitalIndicator(graphics, bounds.X + columnOffset + 1F, indicatorTop, 1, digitalSignals[1], palette, showIndexInsideBox, labelOnRight: true);

        DrawToolAnalogValues(graphics, bounds, palette, analogValues, analogTypes, showIndexInsideBox);
    }

    /// <summary>
    /// Shows two tool digital outputs, then voltage and current as text lines below them. Voltage
    /// prints as a whole number and current with up to two decimals, so 24 and 1.5 give "V  24V"
    /// and "I  1.5mA".
    /// </summary>
    private static void DrawToolOutputSection(Graphics graphics, RectangleF bounds, string title, IReadOnlyList<bool> digitalSignals, int outputVoltage, double outputCurrent, bool showIndexInsideBox)
    {
        var palette = IoSectionPalette.FromStyle(IoSectionStyle.Tool);
        DrawSectionFrame(graphics, bounds, title, palette);

        float indicatorTop = bounds.Y + HeaderHeight + 4F;
        float columnOffset = bounds.Width / 2F;
        DrawDigitalIndicator(graphics, bounds.X + HeaderHeight, indicatorTop, 0, digitalSignals[0], palette, showIndexInsideBox, labelOnRight: false);
        DrawDigitalIndicator(graphics, bounds.X + columnOffset + 1F, indicatorTop, 1, digitalSignals[1], palette, showIndexInsideBox, labelOnRight: true);

        using var valueBrush = new SolidBrush(palette.TextColour);
        using var valueFont = new Font(SystemFonts.MenuFont?.FontFamily ?? FontFamily.GenericSansSerif, 6F);
        graphics.DrawString($"V  {outputVoltage}V", valueFont, valueBrush, bounds.X + 4F, bounds.Y + HeaderHeight + 21F);
        graphics.DrawString($"I  {outputCurrent:0.##}mA", valueFont, valueBrush, bounds.X + 4F, bounds.Y + HeaderHeight + 33F);
    }

    /// <summary>
    /// Places the TA-0 and TA-1 fields under the indicator row, 30 and 42 below the card top. Each
    /// is 10 high, so the second ends at 52 inside a 62-high card. Value boxes start 18 in and stop
    /// 4 short of the right edge, which makes them 28 wide on a 50-wide card.
    /// </summary>
    private static void DrawToolAnalogValues(Graphics graphics, RectangleF bounds, IoSectionPalette palette, IReadOnlyList<double> values, IReadOnlyList<RobotIoAnalogSignalType> signalTypes, bool useCompactLabels)
    {
        float labelX = bounds.X + 4F;
        float valueX = bounds.X + 18F;
        float valueWidth = bounds.Right - valueX - 4F;
        float firstY = bounds.Y + HeaderHeight + 19F;
        float secondY = bounds.Y + HeaderHeight + AnalogSectionHeight;

        DrawAnalogValueField(
            graphics,
            labelX,
            firstY,
            "TA-0",
            new RectangleF(valueX, firstY, valueWidth, 10F),
            FormatAnalogValue(values[0], signalTypes[0]),
            palette);
        DrawAnalogValueField(
            graphics,
            labelX,
            secondY,
            "TA-1",
            new RectangleF(valueX, secondY, valueWidth, 10F),
            FormatAnalogValue(values[1], signalTypes[1]),
            palette);
    }

    /// <summary>
    /// Draws two value fields side by side, split at half the card width. On a 104-wide card the
    /// first box spans X+12 to X+48 and the second X+62 to X+100, each 31-14-3 = 14 high.
    /// </summary>
    private static void DrawAnalogSection(Graphics graphics, RectangleF bounds, string title, IReadOnlyList<double> standardValues, IReadOnlyList<RobotIoAnalogSignalType> standardTypes, bool useCompactLabels)
    {
        var palette = IoSectionPalette.FromStyle(IoSectionStyle.Analog);
        DrawSectionFrame(graphics, bounds, title, palette);

        float columnOffset = bounds.Width / 2F;
        float bodyTop = bounds.Y + HeaderHeight + 3F;
        float bodyHeight = bounds.Bottom - bodyTop - 3F;

        DrawAnalogValueField(
            graphics,
            bounds.X + 4F,
            bodyTop,
            "0",
            new RectangleF(bounds.X + 12F, bodyTop, columnOffset - 16F, bodyHeight),
            FormatAnalogValue(standardValues[0], standardTypes[0]),
            palette);

        DrawAnalogValueField(
            graphics,
            bounds.X + columnOffset + 2F,
            bodyTop,
            "1",
            new RectangleF(bounds.X + columnOffset + 10F, bodyTop, columnOffset - 14F, bodyHeight),
            FormatAnalogValue(standardValues[1], standardTypes[1]),
            palette);
    }

    /// <summary>
    /// Draws the label at labelX, then a translucent white box outlined in the palette border
    /// colour at 130 alpha, then the value text inset 2 and 1 inside the box. Label and box share
    /// the same y so they line up.
    /// </summary>
    private static void DrawAnalogValueField(Graphics graphics, float labelX, float y, string label, RectangleF valueBounds, string value, IoSectionPalette palette)
    {
        using var labelBrush = new SolidBrush(palette.TextColour);
        using var valueBrush = new SolidBrush(Color.FromArgb(70, 255, 255, 255));
        using var borderPen = new Pen(Color.FromArgb(130, palette.BorderColour));
        using var textBrush = new SolidBrush(palette.TextColour);
        using var fieldFont = new Font(SystemFonts.MenuFont?.FontFamily ?? FontFamily.GenericSansSerif, 6F);

        graphics.DrawString(label, fieldFont, labelBrush, labelX, y + 1F);
        graphics.FillRectangle(valueBrush, valueBounds);
        graphics.DrawRectangle(borderPen, valueBounds.X, valueBounds.Y, valueBounds.Width, valueBounds.Height);
        graphics.DrawString(value, fieldFont, textBrush, valueBounds.X + 2F, valueBounds.Y + 1F);
    }

    /// <summary>
    /// Draws the common card chrome: body fill, a HeaderHeight-tall header strip, the outline and
    /// the bold title. Callers draw their contents after this, so the frame sits underneath.
    /// </summary>
    private static void DrawSectionFrame(Graphics graphics, RectangleF bounds, string title, IoSectionPalette palette)
    {
        using var bodyBrush = new SolidBrush(palette.BodyColour);
        using var headerBrush = new SolidBrush(palette.HeaderColour);
        using var borderPen = new Pen(palette.BorderColour);
        using var headerFont = new Font(SystemFonts.MenuFont?.FontFamily ?? FontFamily.GenericSansSerif, 6.3F, FontStyle.Bold);
        using var textBrush = new SolidBrush(palette.HeaderTextColour);

        graphics.FillRectangle(bodyBrush, bounds);
        graphics.FillRectangle(headerBrush, bounds.X, bounds.Y, bounds.Width, HeaderHeight);
        graphics.DrawRectangle(borderPen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
        graphics.DrawString(title, headerFont, textBrush, bounds.X + 3F, bounds.Y + 2F);
    }

    /// <summary>
    /// Draws an 8×8 square, blue when on and light grey when off. The index number goes outside the
    /// box, at x-6 on the left or x+10 on the right, or with showIndexInsideBox it goes inside in
    /// white or dark grey to contrast with the fill. Every caller in this file passes false.
    /// </summary>
    private static void DrawDigitalIndicator(Graphics graphics, float x, float y, int index, bool isOn, IoSectionPalette palette, bool showIndexInsideBox, bool labelOnRight)
    {
        using var indexBrush = new SolidBrush(palette.TextColour);
        using var indexFont = new Font(SystemFonts.MenuFont?.FontFamily ?? FontFamily.GenericSansSerif, 6.7F);
        using var offBrush = new SolidBrush(Color.FromArgb(235, 235, 235));
        using var onBrush = new SolidBrush(Color.FromArgb(67, 157, 238));
        using var borderPen = new Pen(Color.FromArgb(110, 110, 110));

        if (!showIndexInsideBox)
        {
            float labelX = labelOnRight ? x + IndicatorSize + SectionGap - 2F : x - 6F;
            graphics.DrawString(index.ToString(), indexFont, indexBrush, labelX, y - 1F);
        }

        float toggleX = x;
        graphics.FillRectangle(isOn ? onBrush : offBrush, toggleX, y, IndicatorSize, IndicatorSize);
        graphics.DrawRectangle(borderPen, toggleX, y, IndicatorSize, IndicatorSize);

        if (showIndexInsideBox)
        {
            using var insideIndexBrush = new SolidBrush(isOn ? Color.White : Color.FromArgb(45, 45, 45));
            using var insideIndexFont = new Font(SystemFonts.MenuFont?.FontFamily ?? FontFamily.GenericSansSerif, 5.2F, FontStyle.Bold);
            graphics.DrawString(index.ToString(), insideIndexFont, insideIndexBrush, toggleX + 1.5F, y - 0.2F);
        }
    }

    /// <summary>
    /// Immutable set of five colours for one card: header strip, body, outline, body text and
    /// header text.
    /// </summary>
    private readonly struct IoSectionPalette
    {
        public IoSectionPalette(Color headerColour, Color bodyColour, Color borderColour, Color textColour, Color headerTextColour)
        {
            HeaderColour = headerColour;
            BodyColour = bodyColour;
            BorderColour = borderColour;
            TextColour = textColour;
            HeaderTextColour = headerTextColour;
        }

        public Color HeaderColour { get; }

        public Color BodyColour { get; }

        public Color BorderColour { get; }

        public Color TextColour { get; }

        public Color HeaderTextColour { get; }

        /// <summary>
        /// Standard has no case of its own, so it takes the grey default branch, as any other value
        /// would.
        /// </summary>
        public static IoSectionPalette FromStyle(IoSectionStyle style)
        {
            return style switch
            {
                IoSectionStyle.Configurable => new IoSectionPalette(
                    Color.FromArgb(241, 220, 80),
                    Color.FromArgb(255, 250, 190),
                    Color.FromArgb(205, 170, 25),
                    Color.FromArgb(55, 45, 0),
                    Color.FromArgb(40, 35, 0)),
                IoSectionStyle.Tool => new IoSectionPalette(
                    Color.FromArgb(76, 119, 152),
                    Color.FromArgb(218, 234, 245),
                    Color.FromArgb(49, 96, 132),
                    Color.FromArgb(25, 55, 80),
                    Color.White),
                IoSectionStyle.Analog => new IoSectionPalette(
                    Color.FromArgb(104, 104, 104),
                    Color.FromArgb(238, 238, 238),
                    Color.FromArgb(128, 128, 128),
                    Color.FromArgb(45, 45, 45),
                    Color.White),
                _ => new IoSectionPalette(
                    Color.FromArgb(168, 168, 168),
                    Color.FromArgb(246, 246, 246),
                    Color.FromArgb(155, 155, 155),
                    Color.FromArgb(45, 45, 45),
                    Color.FromArgb(35, 35, 35))
            };
        }
    }

    private enum IoSectionStyle
    {
        Standard,
        Configurable,
        Tool,
        Analog
    }

    /// <summary>
    /// Current signals get mA and every other type gets V. The 0.## format rounds to two places and
    /// drops trailing zeros, so 4.126 becomes "4.13V" and 5.0 becomes "5V". The decimal separator
    /// follows the current culture.
    /// </summary>
    private static string FormatAnalogValue(double value, RobotIoAnalogSignalType signalType)
    {
        string unit = signalType == RobotIoAnalogSignalType.Current ? "mA" : "V";
        return $"{value:0.##}{unit}";
    }
}
