/*
 * Builds a circular motion command from a via plane and a target plane, with an orientation mode,
 * a relative flag and optional speed, tool and blend radius. Unlike the cartesian component, it
 * keeps preview state in single fields that are reset at the start of every SolveInstance call.
 * Only the last solved item is therefore shown, and an item that fails clears the previous
 * preview. The planes stay in document units for drawing, and the command receives poses scaled by
 * the captured unit context.
 */
using Grasshopper.Kernel;
using NorraZo.Core.Commands;
using NorraZo.Core.Tools;
using NorraZo.Grasshopper.Parameters;
using NorraZo.Grasshopper.Preview;
using NorraZo.Plugin;
using NorraZo.RhinoIntegration;
using Rhino.Geometry;

namespace NorraZo.Grasshopper.Components;

public sealed class CircularMotionComponent : GH_Component
{
    /// <summary>
    /// With the two planes below, this holds the preview of the last successful item; after a reset
    /// it is 0.0 and the planes are Plane.Unset.
    /// </summary>
    private double previewBlendRadius;
    private Plane previewVia = Plane.Unset;
    private Plane previewTarget = Plane.Unset;

    public CircularMotionComponent()
        : base("Circular Motion", "CircularMotion", "Creates a native circular robot motion command.", "SelteTor",
            "       Motion Commands")
    {
    }

    public override Guid ComponentGuid => new Guid("2B504552-04F2-45CE-8B40-317AD68994C2");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddPlaneParameter("Via", "V", "Point on the circular path. Its orientation is ignored.", GH_ParamAccess.item);
        pManager.AddPlaneParameter("Target", "T", "End point of the circular path.", GH_ParamAccess.item);
        pManager.AddIntegerParameter(
            "Mode",
            "M",
            "0: interpolate to target orientation. 1: keep orientation fixed relative to the arc tangent.",
            GH_ParamAccess.item,
            0);
        pManager.AddBooleanParameter("Relative", "R", "Resolve via and target from the TCP pose at motion start.", GH_ParamAccess.item, false);
        pManager.AddParameter(new Param_Speed(), "Speed", "S", "Motion speed object.", GH_ParamAccess.item);
        pManager[4].Optional = true;
        pManager.AddParameter(new Param_Tool(), "Tool", "T", "Optional tool definition used by this motion command.", GH_ParamAccess.item);
        pManager[5].Optional = true;
        pManager.AddNumberParameter("Blend Radius", "B", "Optional blend radius at the target pose.", GH_ParamAccess.item);
        pManager[6].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new Param_MotionCommand(), "Motion Command", "C", "Circular motion command.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        // The reset comes before any input is read, so an item that returns early leaves an empty
        // preview, not a stale one.
        this.previewVia = Plane.Unset;
        this.previewTarget = Plane.Unset;
        this.previewBlendRadius = 0.0;

        var viaPlane = Plane.Unset;
        var targetPlane = Plane.Unset;
        var modeValue = 0;
        var isRelative = false;
        Speed? speed = null;
        ToolDefinition? tool = null;
        var blendRadius = 0.0;

        // The || operators short-circuit, so the first missing required input stops reading and
        // the item ends with no output.
        if (!da.GetData(0, ref viaPlane) ||
            !da.GetData(1, ref targetPlane) ||
            !da.GetData(2, ref modeValue) ||
            !da.GetData(3, ref isRelative))
        {
            return;
        }

        da.GetData(4, ref speed);
        da.GetData(5, ref tool);
        var hasBlendRadius = da.GetData(6, ref blendRadius);

        // The mode integer must match a CircularOrientationMode member before it is cast; any
        // other value is reported as an error.
        if (!Enum.IsDefined(typeof(CircularOrientationMode), modeValue))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mode must be 0 (unconstrained) or 1 (fixed).");
            return;
        }

        // A radius of zero passes; only a supplied negative radius is rejected.
        if (hasBlendRadius && blendRadius < 0.0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Blend radius must be non-negative.");
            return;
        }

        // A failure to capture the document units is reported as an error, and no command is
        // produced.
        ProgramUnitContext unitContext;
        try
        {
            unitContext = GrasshopperUnitContext.Capture();
        }
        catch (Exception exception)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, exception.Message);
            return;
        }

        // Via and target are converted with the same scale. When no blend radius is given the
        // command gets null, while the preview records 0.0.
        da.SetData(0, new CircularMotionCommand(
            RhinoGeometryConversions.PoseFromPlane(viaPlane, unitContext.DocumentToMetersScale),
            RhinoGeometryConversions.PoseFromPlane(targetPlane, unitContext.DocumentToMetersScale),
            isRelative,
            speed,
            (CircularOrientationMode)modeValue,
            tool,
            hasBlendRadius ? blendRadius : null));
        // Preview fields are set only after the command has been output, so they always describe a
        // command that was produced.
        this.previewVia = viaPlane;
        this.previewTarget = targetPlane;
        this.previewBlendRadius = hasBlendRadius ? blendRadius : 0.0;
    }

    public override BoundingBox ClippingBox
    {
        get
        {
            // The box covers both planes with 20-unit axes plus the blend circle around the
            // target's origin.
            var bounds = MotionPreviewDrawing.GetPlaneBounds(this.previewVia, axisLength: 20.0);
            bounds.Union(MotionPreviewDrawing.GetPlaneBounds(this.previewTarget, axisLength: 20.0));
            bounds.Union(MotionPreviewDrawing.GetRadiusBounds(this.previewTarget.Origin, this.previewBlendRadius));
            return bounds;
        }
    }

    public override void DrawViewportWires(IGH_PreviewArgs args)
    {
        base.DrawViewportWires(args);
        MotionPreviewDrawing.DrawPreviewWires(args, this.previewVia, this.previewTarget);
        // Only the target gets a blend circle, because the blend radius applies at the target
        // pose.
        MotionPreviewDrawing.DrawScreenOrientedCircle(
            args.Display,
            this.previewTarget.Origin,
            this.previewBlendRadius,
            System.Drawing.Color.Goldenrod);
    }

    protected override System.Drawing.Bitmap Icon => PlaceholderIconFactory.CreateComponentIcon("Circular Motion_24x24.png", "CiM");

    public override GH_Exposure Exposure => GH_Exposure.secondary;
}
