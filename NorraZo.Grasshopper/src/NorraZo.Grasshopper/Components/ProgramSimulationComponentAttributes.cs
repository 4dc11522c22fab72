/*
 * Adds a footer panel of eight stepper buttons below the simulation component's body, so the
 * owner's step cursor can be moved from the canvas. Layout computes the panel and button
 * rectangles and widens Bounds to cover them. Render and the mouse handlers both use those same
 * rectangles for drawing and hit-testing. A click works in two phases: mouse-down marks a button
 * as pressed only if the owner allows that offset, and mouse-up moves the cursor only if the
 * release lands on that same button. Each button's MouseDown and MouseOver flags carry this state
 * between input events and rendering.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using static Grasshopper.Instances;
using Grasshopper.Kernel.Attributes;

namespace NorraZo.Grasshopper.Components
{
    /// <summary>
    /// Adds stepper buttons below the simulation component without creating a second Grasshopper component.
    /// </summary>
    internal sealed class ProgramSimulationComponentAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// The panel's three rows fit inside this height: the title sits at 3–15, the buttons at
        /// 18–38 and the label at 42–52 (ButtonRowY + ButtonHeight + 4, plus 10).
        /// </summary>
        private const float PanelHeight = 56.0f;
        private const float PanelMargin = 4.0f;
        private const float ButtonHorizontalMargin = 3.0f;
        private const float ButtonGap = 2.0f;
        private const float ButtonHeight = 20.0f;
        private const float ButtonRowY = 18.0f;

        /// <summary>
        /// Holds the body rectangle produced by base.Layout before Bounds is widened, so the panel
        /// can be placed directly under the body rather than under the enlarged area.
        /// </summary>
        private RectangleF componentBounds;
        private RectangleF panelBounds;
        /// <summary>
        /// Array order fixes each button's left-to-right slot in Layout. The offsets, including the
        /// Int32 extremes on the end buttons, go unchanged to the owner's CanMoveStepCursor and
        /// MoveStepCursor.
        /// </summary>
        private readonly StepperButton[] buttons = new[]
        {
            new StepperButton("|‹", Int32.MinValue),
            new StepperButton("-100", -100),
            new StepperButton("-10", -10),
            new StepperButton("‹", -1),
            new StepperButton("›", 1),
            new StepperButton("+10", 10),
            new StepperButton("+100", 100),
            new StepperButton("›|", Int32.MaxValue)
        };

        public ProgramSimulationComponentAttributes(ProgramSimulationComponent owner) : base(owner)
        {
        }

        protected override void Layout()
        {
            // Runs first so that Bounds holds the component body, which is captured just below
            // before it is replaced.
            base.Layout();

            componentBounds = Bounds;
            panelBounds = new RectangleF(
                componentBounds.X,
                componentBounds.Bottom + PanelMargin,
                componentBounds.Width,
                PanelHeight);

            // Splits the width evenly after removing both side margins and the seven gaps. For
            // example, a width of 160 gives 160 - 6 - 14 = 140, so each button is 17.5 wide.
            // Button i then starts at X + 3 + i * 19.5, and the last button ends 3 short of the
            // right edge.
            float availableWidth = panelBounds.Width - (2.0f * ButtonHorizontalMargin) - (ButtonGap * (buttons.Length - 1));
            float buttonWidth = availableWidth / buttons.Length;
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].Bounds = new RectangleF(
                    panelBounds.X + ButtonHorizontalMargin + (i * (buttonWidth + ButtonGap)),
                    panelBounds.Y + ButtonRowY,
                    buttonWidth,
                    ButtonHeight);
            }

            // Including the panel in Bounds lets the canvas treat the panel area as part of this
            // object, so clicks and moves there reach the handlers below.
            Bounds = RectangleF.Union(componentBounds, panelBounds);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            // The footer is drawn only during the Wires channel pass; every other channel gets
            // just the base rendering.
            if (channel != GH_CanvasChannel.Wires)
            {
                return;
            }

            ProgramSimulationComponent component = (ProgramSimulationComponent)Owner;
            // The smoothing mode is restored in the finally block, so the shared Graphics is left
            // as it was found even if drawing throws.
            SmoothingMode originalSmoothingMode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            try
            {
                using (SolidBrush panelBrush = new SolidBrush(Color.FromArgb(42, 0, 0, 0)))
                using (Pen borderPen = new Pen(Color.FromArgb(120, 95, 95, 95)))
                using (SolidBrush fontBrush = new SolidBrush(Color.FromArgb(235, 240, 240, 240)))
                using (Font titleFont = new Font(SystemFonts.MenuFont?.FontFamily ?? FontFamily.GenericSansSerif, 7.0f, FontStyle.Bold))
                using (Font labelFont = new Font(SystemFonts.MenuFont?.FontFamily ?? FontFamily.GenericSansSerif, 6.5f))
                {
                    graphics.FillRectangle(panelBrush, panelBounds);
                    graphics.DrawRectangle(borderPen, panelBounds.X, panelBounds.Y, panelBounds.Width, panelBounds.Height);

                    foreach (StepperButton button in buttons)
                    {
                        // Each button's enabled state is asked of the owner on every render, so
                        // the greying follows the cursor position without any cached state.
                        DrawButton(graphics, button, component.CanMoveStepCursor(button.Offset));
                    }

                    string label = BuildLabel(component);
                    RectangleF titleBounds = new RectangleF(
                        panelBounds.X + ButtonHorizontalMargin,
                        panelBounds.Y + 3.0f,
                        panelBounds.Width - (2.0f * ButtonHorizontalMargin),
                        12.0f);
                    RectangleF textBounds = new RectangleF(
                        panelBounds.X + ButtonHorizontalMargin,
                        panelBounds.Y + ButtonRowY + ButtonHeight + 4.0f,
                        panelBounds.Width - (2.0f * ButtonHorizontalMargin),
                        10.0f);
                    using (StringFormat format = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    })
                    {
                        graphics.DrawString("PROGRAM STEP", titleFont, fontBrush, titleBounds, format);
                        graphics.DrawString(label, labelFont, fontBrush, textBounds, format);
                    }
                }
            }
            finally
            {
                graphics.SmoothingMode = originalSmoothingMode;
            }
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // A locked or hidden owner gets plain base behaviour, so the buttons do nothing.
            if (Owner.Locked || Owner.Hidden)
            {
                return base.RespondToMouseDown(sender, e);
            }

            if (e.Button == MouseButtons.Left)
            {
                ProgramSimulationComponent component = (ProgramSimulationComponent)Owner;
                StepperButton button = FindButton(e.CanvasLocation);
                // A click on a disabled button, or outside all buttons, falls through to the base
                // handler, so no press is recorded.
                if (button != null && component.CanMoveStepCursor(button.Offset))
                {
                    button.MouseDown = true;
                    // Triggers a redraw so that the pressed colour appears at once.
                    Owner.OnDisplayExpired(false);
                    return GH_ObjectResponse.Handled;
                }
            }

            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (Owner.Locked || Owner.Hidden)
            {
                return base.RespondToMouseUp(sender, e);
            }

            if (e.Button == MouseButtons.Left)
            {
                ProgramSimulationComponent component = (ProgramSimulationComponent)Owner;
                StepperButton pressedButton = null;
                // Clears every press flag, so no button stays pressed after any left release. The
                // last flagged button is taken as the one pressed.
                foreach (StepperButton button in buttons)
                {
                    if (button.MouseDown)
                    {
                        pressedButton = button;
                    }

                    button.MouseDown = false;
                }

                // Dragging off the pressed button before releasing cancels the move.
                // CanMoveStepCursor is not checked again here.
                if (pressedButton != null && pressedButton.Bounds.Contains(e.CanvasLocation))
                {
                    component.MoveStepCursor(pressedButton.Offset);
                }

                CursorServer.ResetCursor(sender);
                Owner.OnDisplayExpired(false);
                // Any left-button release returns Release, even when no button was pressed.
                return GH_ObjectResponse.Release;
            }

            return base.RespondToMouseUp(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (Owner.Locked || Owner.Hidden)
            {
                return base.RespondToMouseMove(sender, e);
            }

            // changed records whether any hover flag flipped, so a redraw is requested only on
            // hover transitions and not on every move.
            bool changed = false;
            bool overButton = false;
            foreach (StepperButton button in buttons)
            {
                bool contains = button.Bounds.Contains(e.CanvasLocation);
                changed |= button.MouseOver != contains;
                button.MouseOver = contains;
                overButton |= contains;
            }

            if (changed)
            {
                Owner.OnDisplayExpired(false);
            }

            if (overButton)
            {
                sender.Cursor = Cursors.Hand;
                return GH_ObjectResponse.Handled;
            }

            CursorServer.ResetCursor(sender);
            // Returning Ignore when the pointer is off the buttons leaves the event to other
            // canvas handling.
            return GH_ObjectResponse.Ignore;
        }

        private static void DrawButton(Graphics graphics, StepperButton button, bool enabled)
        {
            // A disabled button is always grey, whatever its hover or press state. For an enabled
            // button, pressed takes precedence over hover, and hover over normal.
            Color fill = enabled
                ? (button.MouseDown ? Color.FromArgb(180, 68, 52, 138) : button.MouseOver ? Color.FromArgb(160, 106, 88, 204) : Color.FromArgb(110, 93, 75, 178))
                : Color.FromArgb(55, 90, 90, 90);
            Color text = enabled ? Color.FromArgb(245, 245, 245, 245) : Color.FromArgb(120, 180, 180, 180);

            using (SolidBrush fillBrush = new SolidBrush(fill))
            using (Pen borderPen = new Pen(Color.FromArgb(135, 115, 115, 115)))
            using (SolidBrush textBrush = new SolidBrush(text))
            using (Font font = new Font(SystemFonts.MenuFont?.FontFamily ?? FontFamily.GenericSansSerif, button.Label.Length > 1 ? 6.5f : 10.0f, FontStyle.Bold))
            using (StringFormat format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            })
            {
                graphics.FillRectangle(fillBrush, button.Bounds);
                graphics.DrawRectangle(borderPen, button.Bounds.X, button.Bounds.Y, button.Bounds.Width, button.Bounds.Height);
                graphics.DrawString(button.Label, font, textBrush, button.Bounds, format);
            }
        }

        private StepperButton FindButton(PointF location)
        {
            // Returns the first button that contains the point. The ButtonGap spacing keeps the
            // rectangles apart, so at most one can match.
            foreach (StepperButton button in buttons)
            {
                if (button.Bounds.Contains(location))
                {
                    return button;
                }
            }

            return null;
        }

        private static string BuildLabel(ProgramSimulationComponent component)
        {
            Execution.Simulation.ProgramSimulationTimeline timeline = component.LastTimeline;
            // Shows one of three states: no timeline yet, the cursor not in use (the slider
            // governs), or the current step.
            if (timeline == null || timeline.Count == 0)
            {
                return "Awaiting program";
            }

            if (!component.IsStepCursorActive)
            {
                return "Slider position";
            }

            // Clamps the cursor into the timeline's range and shows it 1-based. For example, with
            // Count 5 and StepCursorIndex 9, index becomes 4 and the text reads "5/5  " followed
            // by that entry's label.
            int index = Math.Max(0, Math.Min(timeline.Count - 1, component.StepCursorIndex));
            Execution.Simulation.ProgramSimulationTimelineEntry entry = timeline.GetEntry(index);
            return String.Format("{0}/{1}  {2}", index + 1, timeline.Count, entry.Label);
        }

        /// <summary>
        /// Backing model for one footer button.
        /// </summary>
        private sealed class StepperButton
        {
            public StepperButton(string label, int offset)
            {
                Label = label;
                Offset = offset;
            }

            public string Label { get; }
            public int Offset { get; }
            /// <summary>
            /// Bounds is written by Layout and read by rendering and hit-testing. MouseDown and
            /// MouseOver are set by the mouse handlers and read by DrawButton.
            /// </summary>
            public RectangleF Bounds { get; set; }
            public bool MouseDown { get; set; }
            public bool MouseOver { get; set; }
        }
    }
}
