// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.GUI;

public class GH_CanvasMouseEvent
{
    public GH_CanvasMouseEvent(PointF canvasLocation, MouseButtons button)
    {
        CanvasLocation = canvasLocation;
        Button = button;
    }

    public PointF CanvasLocation { get; }

    public MouseButtons Button { get; }
}

public class GH_CursorServer
{
    internal GH_CursorServer()
    {
    }

    public void ResetCursor(GH_Canvas canvas) => canvas.Cursor = null;
}
