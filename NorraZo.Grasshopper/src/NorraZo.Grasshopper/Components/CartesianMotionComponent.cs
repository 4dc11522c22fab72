/*
 * Turns a target plane and motion settings into a cartesian motion command, once for each data
 * item Grasshopper solves. Each successful item also adds its target plane, its blend radius and
 * any reference plane to preview lists. BeforeSolveInstance empties these lists once per solution,
 * so they hold every item from the current solution. ClippingBox and DrawViewportWires then read
 * the lists to show all targets at once. Planes are kept in document units for display, while the
 * command receives poses converted with the captured unit scale.
 */
using Grasshopper.Kernel;
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Core.Tools;
using NorraZo.Grasshopper.Parameters;
using NorraZo.Grasshopper.Preview;
using NorraZo.Plugin;
using NorraZo.RhinoIntegration;
using Rhino.Geometry;

namespace NorraZo.Grasshopper.Components;

public sealed class CartesianMotionComponent : GH_Component
{
    /// <summary>
    /// Target planes from every successful item of the current solution, in document units; both
    /// preview members read them.
    /// </summary>
    private readonly List<Plane> previewTargets = new List<Plane>();
    /// <summary>
    /// Only holds reference planes that were actually supplied, so its indices do not line up with
    /// previewTargets.
    /// </summary>
    private readonly List<Plane> previewRelativeReferences = new List<Plane>();
    /// <summary>
    /// Kept parallel to previewTargets: entry i is the blend radius of target i, or 0.0 when none
    /// was given.
    /// </summary>
    private readonly List<double> previewBlendRadii = new List<double>();

    public CartesianMotionComponent()
        : base(
            "Cartesian Motion",
            "CartesianMotion",
            "Creates a cartesian robot motion command.",
            "SelteTor",
            "       Motion Commands")
    {
    }

    public override Guid ComponentGuid => new Guid("CBC0D9A7-D068-4EBE-95CC-687429C600C9");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddPlaneParameter("Target", "T", "Target cartesian plane.", GH_ParamAccess.item);
        pManager.AddBooleanParameter("Relative", "R", "Whether the motion is relative.", GH_ParamAccess.item, false);
        pManager.AddPlaneParameter("Relative Reference", "Ref", "Optional reference plane for relative motion.", GH_ParamAccess.item);
        pManager[2].Optional = true;
        pManager.AddIntegerParameter("Motion Type", "M", "Motion type: 0 = MoveJ, 1 = MoveL.", GH_ParamAccess.item, 1);
        pManager.AddParameter(new Param_Speed(), "Speed", "S", "Motion speed object.", GH_ParamAccess.item);
        pManager[4].Optional = true;
        pManager.AddParameter(new Param_Tool(), "Tool", "T", "Optional tool definition used by this motion command.", GH_ParamAccess.item);
        pManager[5].Optional = true;
        pManager.AddNumberParameter("Blend Radius", "B", "Optional blend radius for transitioning through this target.", GH_ParamAccess.item);
        pManager[6].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new Param_MotionCommand(), "Motion Command", "C", "Cartesian motion command.", GH_ParamAccess.item);
    }

    /// <summary>
    /// Runs once before the per-item SolveInstance calls, so clearing here lets the lists collect
    /// every item of a list input instead of only the last one.
    /// </summary>
    protected override void BeforeSolveInstance()
    {
        this.previewTargets.Clear();
        this.previewRelativeReferences.Clear();
        this.previewBlendRadii.Clear();

        base.BeforeSolveInstance();
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        var targetPlane = Plane.Unset;
        var isRelative = false;
        var relativeReferencePlane = Plane.Unset;
        var hasRelativeReference = false;
        var motionTypeValue = 1;
        Speed? speed = null;
        ToolDefinition? tool = null;
        var blendRadius = 0.0;
        var hasBlendRadius = false;

        // A missing required input ends this item with no output and no preview entry.
        if (!da.GetData(0, ref targetPlane))
        {
            return;
        }
        if (!da.GetData(1, ref isRelative))
        {
            return;
        }
        // GetData returns false when nothing is connected, and that false later makes the
        // command's reference pose null instead of a converted plane.
        hasRelativeReference = da.GetData(2, ref relativeReferencePlane);
        if (!da.GetData(3, ref motionTypeValue))
        {
            return;
        }
        da.GetData(4, ref speed);
        da.GetData(5, ref tool);
        hasBlendRadius = da.GetData(6, ref blendRadius);

        // The integer is checked against MotionType before the cast, so a value with no matching
        // member becomes an error instead of an undefined enum value.
        if (!Enum.IsDefined(typeof(MotionType), motionTypeValue))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Motion type must be 0 (MoveJ) or 1 (MoveL).");
            return;
        }

        // Zero is accepted and only negative values are rejected; when no radius is supplied the
        // check is skipped.
        if (hasBlendRadius && blendRadius < 0.0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Blend radius must be non-negative.");
            return;
        }

        // Capturing the document units can throw, and its message is then shown as the component
        // error with no output for this item.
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

        // Both planes are converted with the same captured scale. A missing blend radius is passed
        // as null to the command, while the preview below records it as 0.0.
        var command = new CartesianMotionCommand(
            RhinoGeometryConversions.PoseFromPlane(targetPlane, unitContext.DocumentToMetersScale),
            isRelative,
            (MotionType)motionTypeValue,
            speed,
            tool,
            hasBlendRadius ? blendRadius : null,
            hasRelativeReference
                ? RhinoGeometryConversions.PoseFromPlane(relativeReferencePlane, unitContext.DocumentToMetersScale)
                : null);
        // Preview entries are added only after every check has passed, so a failed item leaves no
        // trace. Target and radius are appended together to keep the two lists parallel.
        this.previewTargets.Add(targetPlane);
        this.previewBlendRadii.Add(hasBlendRadius ? blendRadius : 0.0);
        if (hasRelativeReference)
        {
            this.previewRelativeReferences.Add(relativeReferencePlane);
        }

        da.SetData(0, command);
    }

    public override BoundingBox ClippingBox
    {
        get
        {
            var bounds = BoundingBox.Empty;

            foreach (var targetPlane in this.previewTargets)
            {
                bounds.Union(MotionPreviewDrawing.GetPlaneBounds(targetPlane, axisLength: 20.0));
            }

            // Indexing previewBlendRadii by the target index depends on both lists having the same
            // count.
            for (int i = 0; i < this.previewTargets.Count; i++)
            {
                bounds.Union(MotionPreviewDrawing.GetRadiusBounds(this.previewTargets[i].Origin, this.previewBlendRadii[i]));
            }

            foreach (var relativeReferencePlane in this.previewRelativeReferences)
            {
                bounds.Union(MotionPreviewDrawing.GetPlaneBounds(relativeReferencePlane, axisLength: 20.0));
            }

            return bounds;
        }
    }

    public override void DrawViewportWires(IGH_PreviewArgs args)
    {
        base.DrawViewportWires(args);
        MotionPreviewDrawing.DrawPreviewWires(args, this.previewTargets.ToArray());
        MotionPreviewDrawing.DrawPreviewWires(args, this.previewRelativeReferences.ToArray());
        // Draws one goldenrod circle per target at its origin, sized by that target's blend
        // radius; targets without a radius use 0.0.
        for (int i = 0; i < this.previewTargets.Count; i++)
        {
            MotionPreviewDrawing.DrawScreenOrientedCircle(
                args.Display,
                this.previewTargets[i].Origin,
                this.previewBlendRadii[i],
                System.Drawing.Color.Goldenrod);
        }
    }

    protected override System.Drawing.Bitmap Icon => PlaceholderIconFactory.CreateComponentIcon("Carthesian Motion_24x24.png", "CaM");

    public override GH_Exposure Exposure => GH_Exposure.secondary;
}
