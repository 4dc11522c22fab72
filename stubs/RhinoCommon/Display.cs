// Stand-in for the Rhino SDK (RhinoCommon): only the members NorraZo calls; not the real SDK.
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

/// <summary>
/// Mimics RhinoCommon display types without rendering: draw, depth and transform calls are empty
/// and DisplayMaterial ignores its arguments.
/// </summary>
public enum PointStyle
{
    Circle = 6,
    RoundSimple = 16
}

public class DisplayMaterial
{
    public DisplayMaterial(Color diffuse, double transparency)
    {
    }
}

public class DisplayPen
{
    public Color Color { get; set; }
    public float Thickness { get; set; }
}

public class RhinoViewport
{
    /// <summary>
    /// The camera axes are fixed world X and Y here, unlike Rhino, which reports the live camera.
    /// </summary>
    public Vector3d CameraX => Vector3d.XAxis;
    public Vector3d CameraY => Vector3d.YAxis;
}

public class DisplayPipeline
{
    public RhinoViewport Viewport { get; } = new RhinoViewport();

    public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface, bool bold, bool italic, TextHorizontalAlignment horizontalAlignment, TextVerticalAlignment verticalAlignment)
    {
    }

    public void DrawArc(Arc arc, Color color, int thickness)
    {
    }

    public void DrawCircle(Circle circle, Color color, int thickness)
    {
    }

    public void DrawCurve(Curve curve, DisplayPen pen)
    {
    }

    public void DrawLine(Line line, Color color, int thickness)
    {
    }

    public void DrawMeshShaded(Mesh mesh, DisplayMaterial material)
    {
    }

    public void DrawPoint(Point3d point, PointStyle style, int radius, Color color)
    {
    }

    public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness)
    {
    }

    public void PushDepthTesting(bool enable)
    {
    }

    public void PopDepthTesting()
    {
    }

    public void PushDepthWriting(bool enable)
    {
    }

    public void PopDepthWriting()
    {
    }

    public void PushModelTransform(Transform xform)
    {
    }

    public void PopModelTransform()
    {
    }
}
