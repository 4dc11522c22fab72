// Stand-in for the Grasshopper SDK: only the members NorraZo calls; not the real SDK.
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel.Attributes;

public class GH_Attributes<T> : IGH_Attributes
    where T : IGH_DocumentObject
{
    public GH_Attributes(T owner)
    {
        Owner = owner;
    }

    public T Owner { get; }
    public PointF Pivot { get; set; }
    public RectangleF Bounds { get; set; }
    public bool Selected { get; set; }
    public virtual bool HasInputGrip => true;
    public virtual bool HasOutputGrip => true;
    public virtual PointF InputGrip => new PointF(Bounds.Left, Bounds.Top + Bounds.Height / 2F);

    public virtual void AppendToAttributeTree(List<IGH_Attributes> attributes) => attributes.Add(this);

    public void PerformLayout() => Layout();

    protected virtual void Layout()
    {
    }

    public void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel) => Render(canvas, canvas.Graphics, channel);

    protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
    }

    public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;

    public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;

    public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
}

public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
{
    private const float RowHeight = 20F;
    private const float Width = 120F;
    private const float GripWidth = 30F;

    public GH_ComponentAttributes(IGH_Component owner)
        : base(owner)
    {
    }

    protected override void Layout()
    {
        // Every component here is 120 wide with 20-unit rows, so three inputs and two outputs give
        // a 120 by 60 box. Grasshopper instead sizes components from their icon or name and their
        // parameter labels.
        var rows = Math.Max(1, Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count));
        Bounds = new RectangleF(Pivot.X, Pivot.Y, Width, rows * RowHeight);
        LayoutParameters(Owner.Params.Input, Bounds.Left);
        LayoutParameters(Owner.Params.Output, Bounds.Right - GripWidth);
    }

    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
        if (channel != GH_CanvasChannel.Objects)
        {
            return;
        }

        using var capsule = GH_Capsule.CreateCapsule(Bounds, GH_Palette.Normal, 3, 0);
        capsule.Render(graphics, Selected, Owner.Locked, Owner.Hidden);
    }

    private void LayoutParameters(List<IGH_Param> parameters, float left)
    {
        for (var index = 0; index < parameters.Count; index++)
        {
            var height = Bounds.Height / parameters.Count;
            var attributes = parameters[index].Attributes;
            attributes.Bounds = new RectangleF(left, Bounds.Top + index * height, GripWidth, height);
            attributes.Pivot = new PointF(left + GripWidth / 2F, Bounds.Top + (index + 0.5F) * height);
        }
    }
}

public abstract class GH_ResizableAttributes<T> : GH_Attributes<T>
    where T : IGH_DocumentObject
{
    protected GH_ResizableAttributes(T owner)
        : base(owner)
    {
    }

    protected abstract Size MinimumSize { get; }

    protected virtual Padding SizingBorders => new Padding(6);
}
