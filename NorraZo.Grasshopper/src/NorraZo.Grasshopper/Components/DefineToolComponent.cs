/*
 * Validates a tool TCP, given as a plane or a transform, together with its center of gravity,
 * weight and optional meshes. It converts them to meter-based values using the captured unit
 * context and emits a ToolDefinition. The meshes are stored in RhinoToolVisualRegistry under that
 * tool and read back from there for the preview. The TCP plane, preview meshes and bounds are kept
 * in fields that ClippingBox and the viewport draw overrides read. SolveInstance must refresh
 * these fields first on every run so the preview matches the latest solve.
 */
using System;
using System.Drawing;
using Rhino.Geometry;
using Rhino.Runtime;
using NorraZo.Core.Geometry;
using NorraZo.Grasshopper.Parameters;
using NorraZo.Grasshopper.Preview;
using NorraZo.Plugin;
using NorraZo.RhinoIntegration;

namespace NorraZo.Grasshopper.Components;

/// <summary>
/// Grasshopper component that emits a tool definition runtime object.
/// </summary>
public sealed class DefineToolComponent : global::Grasshopper.Kernel.GH_Component
{
    /// <summary>
    /// State shared between SolveInstance and the preview overrides. These fields hold their unset
    /// or empty values whenever the last solve did not produce a tool.
    /// </summary>
    private Plane previewTcp = Plane.Unset;
    private Mesh[] previewMeshes = Array.Empty<Mesh>();
    /// <summary>
    /// Returned as ClippingBox. It stays empty until a solve succeeds.
    /// </summary>
    private BoundingBox previewBounds = BoundingBox.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="DefineToolComponent"/> class.
    /// </summary>
    public DefineToolComponent()
        : base(
            "Define Tool",
            "DefineTool",
            "Creates a named tool definition object from TCP, center of gravity, weight, and meshes.",
            "SelteTor",
            "        Define and Load")
    {
    }

    /// <inheritdoc />
    public override Guid ComponentGuid => new("F17EBF9B-9514-44D7-B2FF-BF4F3C08B40E");

    /// <inheritdoc />
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // A generic parameter, so either a plane or a transform can be connected. TryResolveTcp
        // decides which one arrived.
        pManager.AddGenericParameter(
            "TCP",
            "TCP",
            "Tool TCP as a plane or a 4x4 transform.",
            global::Grasshopper.Kernel.GH_ParamAccess.item);

        pManager.AddTextParameter(
            "Name",
            "N",
            "Optional tool name.",
            global::Grasshopper.Kernel.GH_ParamAccess.item);
        pManager[1].Optional = true;

        // Center of gravity defaults to the origin and weight defaults to 0.0, so a tool can be
        // defined from a TCP alone.
        pManager.AddPointParameter(
            "Center Of Gravity",
            "COG",
            "Tool center of gravity point.",
            global::Grasshopper.Kernel.GH_ParamAccess.item,
            Point3d.Origin);
        pManager[2].Optional = true;

        pManager.AddNumberParameter(
            "Weight",
            "W",
            "Tool weight in kilograms.",
            global::Grasshopper.Kernel.GH_ParamAccess.item,
            0.0);
        pManager[3].Optional = true;

        pManager.AddMeshParameter(
            "Mesh",
            "M",
            "Tool mesh in its default state.",
            global::Grasshopper.Kernel.GH_ParamAccess.item);
        pManager[4].Optional = true;

        pManager.AddMeshParameter(
            "Collision Mesh",
            "CM",
            "Optional simplified tool mesh for collision geometry.",
            global::Grasshopper.Kernel.GH_ParamAccess.item);
        pManager[5].Optional = true;
    }

    /// <inheritdoc />
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new Param_Tool(), "Tool", "T", "Tool definition object.", global::Grasshopper.Kernel.GH_ParamAccess.item);
        pManager.AddPlaneParameter("TCP Plane", "P", "Tool TCP as a plane.", global::Grasshopper.Kernel.GH_ParamAccess.item);
        pManager.AddTransformParameter("TCP Transform", "X", "Tool TCP as a 4x4 transform.", global::Grasshopper.Kernel.GH_ParamAccess.item);
    }

    /// <inheritdoc />
    protected override void SolveInstance(global::Grasshopper.Kernel.IGH_DataAccess da)
    {
        // Reset before any early return, so a failed solve does not keep drawing the previous
        // tool.
        previewTcp = Plane.Unset;
        previewMeshes = Array.Empty<Mesh>();
        previewBounds = BoundingBox.Empty;

        object? rawTcp = null;
        string? name = null;
        Point3d centerOfGravity = Point3d.Origin;
        double weight = 0.0;
        Mesh? mesh = null;
        Mesh? collisionMesh = null;

        // The TCP is the only input that must be present.
        if (!da.GetData(0, ref rawTcp))
        {
            return;
        }

        da.GetData(1, ref name);
        da.GetData(2, ref centerOfGravity);
        da.GetData(3, ref weight);
        da.GetData(4, ref mesh);
        da.GetData(5, ref collisionMesh);

        if (!TryResolveTcp(rawTcp, out Plane tcpPlane, out Transform tcpTransform, out bool tcpProvidedAsTransform, out string tcpError))
        {
            AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, tcpError);
            return;
        }

        if (!centerOfGravity.IsValid)
        {
            AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, "Center of gravity point must be valid.");
            return;
        }

        // The explicit NaN check is needed because NaN fails the less-than-zero test. Here -1 is
        // rejected and 0 is accepted.
        if (double.IsNaN(weight) || double.IsInfinity(weight) || weight < 0.0)
        {
            AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, "Weight must be a finite value greater than or equal to zero.");
            return;
        }

        // The meshes are optional and are checked only when one is supplied.
        if (mesh is not null && !mesh.IsValid)
        {
            AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, "Tool mesh must be valid.");
            return;
        }

        if (collisionMesh is not null && !collisionMesh.IsValid)
        {
            AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, "Collision mesh must be valid.");
            return;
        }

        ProgramUnitContext unitContext;
        try
        {
            unitContext = GrasshopperUnitContext.Capture();
        }
        catch (Exception ex)
        {
            AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.Message);
            return;
        }

        // Pose and center of gravity are converted from document units to meters. A transform
        // input is converted directly, so its own values are kept; otherwise the plane is used. A
        // null name is passed through as is.
        var tool = new NorraZo.Core.Tools.ToolDefinition(
            tcpProvidedAsTransform
                ? RhinoGeometryConversions.PoseFromTransform(tcpTransform, unitContext.DocumentToMetersScale)
                : RhinoGeometryConversions.PoseFromPlane(tcpPlane, unitContext.DocumentToMetersScale),
            name,
            RhinoGeometryConversions.VectorFromPoint(centerOfGravity, unitContext.DocumentToMetersScale),
            weight);

        // The meshes are not placed on the tool itself. The registry pairs them with this tool
        // instance, and BuildPreviewMeshes reads them back.
        RhinoToolVisualRegistry.Set(tool, mesh, collisionMesh);
        // When the TCP arrived as a transform, this is the plane derived from it in TryResolveTcp.
        previewTcp = tcpPlane;
        previewMeshes = BuildPreviewMeshes(tool);
        previewBounds = BuildPreviewBounds(previewTcp, previewMeshes);
        da.SetData(0, tool);
        da.SetData(1, tcpPlane);
        da.SetData(2, tcpTransform);
    }

    /// <inheritdoc />
    public override BoundingBox ClippingBox => previewBounds;

    /// <inheritdoc />
    public override void DrawViewportWires(global::Grasshopper.Kernel.IGH_PreviewArgs args)
    {
        base.DrawViewportWires(args);
        // Draws the TCP frame only. The meshes are drawn in DrawViewportMeshes.
        MotionPreviewDrawing.DrawPreviewWires(args, new[] { previewTcp });
    }

    /// <inheritdoc />
    public override void DrawViewportMeshes(global::Grasshopper.Kernel.IGH_PreviewArgs args)
    {
        base.DrawViewportMeshes(args);

        var meshMaterial = new Rhino.Display.DisplayMaterial(Color.LightGray, 0.0);
        var collisionMaterial = new Rhino.Display.DisplayMaterial(Color.OrangeRed, 0.0);

        // Index 0 is drawn light gray and index 1 orange-red. When only a collision mesh exists,
        // it sits at index 0 and is drawn gray.
        if (previewMeshes.Length > 0)
        {
            args.Display.DrawMeshShaded(previewMeshes[0], meshMaterial);
        }

        if (previewMeshes.Length > 1)
        {
            args.Display.DrawMeshShaded(previewMeshes[1], collisionMaterial);
        }
    }

    /// <inheritdoc />
    protected override Bitmap? Icon =>
        PlaceholderIconFactory.CreateComponentIcon("Define Tool_24x24.png", "Tol");

    /// <inheritdoc />
    public override global::Grasshopper.Kernel.GH_Exposure Exposure => global::Grasshopper.Kernel.GH_Exposure.primary;

    /// <summary>
    /// Orders the array as main mesh then collision mesh, leaving out whichever is missing. It
    /// returns an empty array when the registry has no visual for the tool.
    /// </summary>
    private static Mesh[] BuildPreviewMeshes(NorraZo.Core.Tools.ToolDefinition tool)
    {
        RhinoToolVisualRegistry.ToolVisual? visual = RhinoToolVisualRegistry.Get(tool);
        if (visual?.Mesh is not null && visual.CollisionMesh is not null)
        {
            return new[] { visual.Mesh, visual.CollisionMesh };
        }

        if (visual?.Mesh is not null)
        {
            return new[] { visual.Mesh };
        }

        if (visual?.CollisionMesh is not null)
        {
            return new[] { visual.CollisionMesh };
        }

        return Array.Empty<Mesh>();
    }

    /// <summary>
    /// Starts from the TCP plane's bounds with a size of 20.0, then unions in each valid mesh's
    /// accurate bounding box. If the plane bounds are invalid, the first valid mesh's box becomes
    /// the starting box instead.
    /// </summary>
    private static BoundingBox BuildPreviewBounds(Plane tcpPlane, Mesh[] meshes)
    {
        BoundingBox result = MotionPreviewDrawing.GetPlaneBounds(tcpPlane, 20.0);
        foreach (Mesh mesh in meshes)
        {
            if (!mesh.IsValid)
            {
                continue;
            }

            BoundingBox meshBounds = mesh.GetBoundingBox(accurate: true);
            if (result.IsValid)
            {
                result.Union(meshBounds);
            }
            else
            {
                result = meshBounds;
            }
        }

        return result;
    }

    /// <summary>
    /// The value is unwrapped first and then matched by type. A plane is turned into a transform
    /// from World XY to that plane. Any other type, an invalid plane or transform, or a transform
    /// whose columns do not form a valid plane all fall through to the shared failure values.
    /// </summary>
    private static bool TryResolveTcp(object? value, out Plane tcpPlane, out Transform tcpTransform, out bool tcpProvidedAsTransform, out string tcpError)
    {
        object? unwrapped = GrasshopperValueConversion.Unwrap(value);

        if (unwrapped is Plane plane)
        {
            if (plane.IsValid)
            {
                tcpPlane = plane;
                tcpTransform = Transform.PlaneToPlane(Plane.WorldXY, plane);
                tcpProvidedAsTransform = false;
                tcpError = string.Empty;
                return true;
            }
        }
        else if (unwrapped is Transform transform)
        {
            if (transform.IsValid)
            {
                tcpTransform = transform;
                tcpProvidedAsTransform = true;
                // The origin comes from the translation column, and the X and Y axes come from the
                // first two columns. The third column is not read.
                tcpPlane = new Plane(
                    new Point3d(transform.M03, transform.M13, transform.M23),
                    new Vector3d(transform.M00, transform.M10, transform.M20),
                    new Vector3d(transform.M01, transform.M11, transform.M21));
                if (tcpPlane.IsValid)
                {
                    tcpError = string.Empty;
                    return true;
                }
            }
        }

        tcpPlane = Plane.Unset;
        tcpTransform = Transform.Unset;
        tcpProvidedAsTransform = false;
        tcpError = "TCP must be a valid plane or a 4x4 transform that describes a valid coordinate frame.";
        return false;
    }
}
