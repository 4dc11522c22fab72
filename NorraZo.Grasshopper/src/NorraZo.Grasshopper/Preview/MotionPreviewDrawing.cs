/*
 * Draws motion preview geometry into a Rhino display pipeline and computes bounding boxes that
 * cover the same extents, so previews are not clipped. GetPlaneBounds covers the origin and the
 * three axis tips that DrawPlane draws. GetRadiusBounds covers a cube around the screen-oriented
 * circle, and GetPointBounds covers any set of points. Invalid planes, arcs and circles draw
 * nothing, and radii at or below RhinoMath.ZeroTolerance also draw nothing and yield
 * BoundingBox.Empty.
 */
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using DrawingColor = System.Drawing.Color;

namespace NorraZo.Grasshopper.Preview;

internal static class MotionPreviewDrawing
{
    public static readonly DrawingColor JointSpaceColour =
        DrawingColor.FromArgb(130, 65, 180);

    public static readonly DrawingColor ConstrainedColour =
        DrawingColor.FromArgb(225, 125, 25);

    public static void DrawPlane(DisplayPipeline display, Plane plane, double axisLength)
    {
        if (!plane.IsValid) return;

        var origin = plane.Origin;
        display.DrawPoint(origin, PointStyle.RoundSimple, 3, DrawingColor.White);
        // Each line is axisLength long because Rhino plane axes are unit vectors. X, Y and Z are
        // drawn in red, green and blue.
        display.DrawLine(new Line(origin, origin + plane.XAxis * axisLength), DrawingColor.IndianRed, 2);
        display.DrawLine(new Line(origin, origin + plane.YAxis * axisLength), DrawingColor.SeaGreen, 2);
        display.DrawLine(new Line(origin, origin + plane.ZAxis * axisLength), DrawingColor.SteelBlue, 2);
    }

    public static BoundingBox GetPlaneBounds(Plane plane, double axisLength)
    {
        if (!plane.IsValid) return BoundingBox.Empty;

        // Starts as a degenerate box at the origin and grows to include each axis tip. For
        // example, the world XY plane with axisLength 20 gives (0,0,0) to (20,20,20).
        var bounds = new BoundingBox(plane.Origin, plane.Origin);
        bounds.Union(plane.Origin + plane.XAxis * axisLength);
        bounds.Union(plane.Origin + plane.YAxis * axisLength);
        bounds.Union(plane.Origin + plane.ZAxis * axisLength);
        return bounds;
    }

    public static void DrawArc(DisplayPipeline display, Arc arc)
    {
        if (!arc.IsValid) return;
        display.DrawArc(arc, DrawingColor.Goldenrod, 2);
    }

    public static void DrawInvalidArcFallback(
        DisplayPipeline display,
        Point3d from,
        Point3d via,
        Point3d to)
    {
        // Draws the three points as two straight segments, so a motion whose arc cannot be built
        // still appears in the preview.
        display.DrawPolyline(new[] { from, via, to }, DrawingColor.Goldenrod, 2);
    }

    /// <summary>
    /// With no points, BoundingBox.Empty is returned instead of building a box from an empty array.
    /// </summary>
    public static BoundingBox GetPointBounds(params Point3d[] points)
    {
        return points.Length == 0
            ? BoundingBox.Empty
            : new BoundingBox(points);
    }

    public static void DrawScreenOrientedCircle(
        DisplayPipeline display,
        Point3d center,
        double radius,
        DrawingColor color,
        int thickness = 1)
    {
        if (radius <= RhinoMath.ZeroTolerance) return;
        // Building the plane from the camera's X and Y axes makes the circle face the viewer from
        // any view direction, so it always appears round on screen.
        var plane = new Plane(center, display.Viewport.CameraX, display.Viewport.CameraY);
        var circle = new Circle(plane, radius);
        if (!circle.IsValid) return;
        display.DrawCircle(circle, color, thickness);
    }

    public static BoundingBox GetRadiusBounds(Point3d center, double radius)
    {
        // Returns a cube of side 2 × radius, which encloses the camera-facing circle whatever the
        // view direction. For example, center (0,0,0) and radius 5 give (-5,-5,-5) to (5,5,5).
        if (radius <= RhinoMath.ZeroTolerance) return BoundingBox.Empty;
        return new BoundingBox(
            new Point3d(center.X - radius, center.Y - radius, center.Z - radius),
            new Point3d(center.X + radius, center.Y + radius, center.Z + radius));
    }

    /// <summary>Draws an axis frame for each supplied plane.</summary>
    public static void DrawPreviewWires(IGH_PreviewArgs args, params Plane[] planes)
    {
        foreach (var plane in planes)
        {
            // The axis length is fixed at 20, so bounds computed with GetPlaneBounds need the same
            // length to cover these wires.
            DrawPlane(args.Display, plane, axisLength: 20.0);
        }
    }
}
