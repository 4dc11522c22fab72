// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using System.Drawing;
using System.Windows.Forms;

namespace Grasshopper.GUI.Canvas;

public enum GH_CanvasChannel
{
    Wires = 20,
    Objects = 30
}

public enum GH_ObjectResponse
{
    Ignore,
    Release = 2,
    Handled
}

public enum GH_Palette
{
    Normal,
    Black
}

public class GH_Canvas
{
    public Graphics Graphics { get; set; }

    public Cursor? Cursor { get; set; }
}

public sealed class GH_Capsule : IDisposable
{
    private readonly RectangleF box;
    private readonly GH_Palette palette;

    private GH_Capsule(RectangleF box, GH_Palette palette)
    {
        this.box = box;
        this.palette = palette;
    }

    /// <summary>
    /// Radius and highlight are ignored here and Render fills a plain rectangle, unlike
    /// Grasshopper, whose capsules draw rounded corners and a highlight.
    /// </summary>
    public static GH_Capsule CreateCapsule(RectangleF box, GH_Palette palette, int radius, int highlight) => new GH_Capsule(box, palette);

    public void AddInputGrip(float y)
    {
    }

    public void SetJaggedEdges(bool left, bool right)
    {
    }

    public void Render(Graphics G, bool selected, bool locked, bool hidden)
    {
        using var fill = new SolidBrush(palette == GH_Palette.Black ? Color.FromArgb(50, 50, 50) : Color.FromArgb(200, 200, 200));
        using var edge = new Pen(selected ? Color.DarkGreen : Color.Black);
        G.FillRectangle(fill, box);
        G.DrawRectangle(edge, box.X, box.Y, box.Width, box.Height);
    }

    public void Dispose()
    {
    }
}
