/*
 * Acts as a one-shot placement helper: once added to a Grasshopper document, it replaces itself
 * with six degree sliders wired into a Merge component whose output feeds a Radians component, all
 * inside a group. AddedToDocument defers the work to a scheduled callback, and
 * ExpandIntoJointInputSetup creates, positions, connects and groups the objects, then removes this
 * component. It has no inputs, outputs or solve logic of its own.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Plugin;
using Grasshopper;
using NorraZo.Plugin;

namespace NorraZo.Grasshopper.Components;

public sealed class JointInputSetupComponent : GH_Component
{
    private static readonly Guid MergeComponentGuid = new Guid("3CADDDEF-1E2B-4C09-9390-0E8F78F7609F");
    private static readonly Guid RadiansComponentGuid = new Guid("A4CD2751-414D-42EC-8916-476EBF62D7FE");
    /// <summary>
    /// Each entry gives one slider, in order, and the array length sets how many sliders and merge
    /// inputs are built.
    /// </summary>
    private static readonly string[] JointNames =
    {
        "Base___",
        "Shoulder",
        "Elbow__",
        "Wrist 1_",
        "Wrist 2_",
        "Wrist 3_"
    };

    /// <summary>
    /// Keeps the expansion from running twice if the scheduled callback fires again.
    /// </summary>
    private bool hasExpanded;

    public JointInputSetupComponent()
        : base("Define Joints", "DefineJoints", "Places six joint-angle sliders, a named merge, and a degrees-to-radians converter.", "SelteTor", " Util")
    {
    }

    public override Guid ComponentGuid => new Guid("EEC48E3A-7B55-4212-A2A5-25D789D488A0");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
    }

    protected override Bitmap Icon => PlaceholderIconFactory.CreateComponentIcon("Define Joints_24x24.png", "DJ");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // Deferring through ScheduleSolution keeps the document from being changed during the add
        // itself. The callback runs before the next solution.
        document.ScheduleSolution(1, callbackDocument =>
        {
            ExpandIntoJointInputSetup(callbackDocument);
        });
    }

    private void ExpandIntoJointInputSetup(GH_Document document)
    {
        // Returns early if the expansion already ran, if attributes do not exist yet (their pivot
        // places everything), or if the component left the document before the callback ran.
        if (hasExpanded || Attributes == null || !document.Objects.Contains(this))
        {
            return;
        }

        // Set before any object is built, so a failure partway through is not retried.
        hasExpanded = true;
        var pivot = Attributes.Pivot;
        var merge = CreateBuiltInComponent(MergeComponentGuid, "Merge");
        var radians = CreateBuiltInComponent(RadiansComponentGuid, "Radians");
        var group = new GH_Group
        {
            Name = "Define Joints",
            NickName = "Define Joints",
            Border = GH_GroupBorder.Box
        };
        group.Colour = Color.FromArgb(70, group.Colour);

        ConfigureMergeInputs(merge);
        merge.CreateAttributes();
        radians.CreateAttributes();
        // Merge and Radians sit to the right of the slider column, 240 and 320 units from this
        // component's pivot.
        merge.Attributes.Pivot = new PointF(pivot.X + 240F, pivot.Y + 60F);
        radians.Attributes.Pivot = new PointF(pivot.X + 320F, pivot.Y + 60F);

        document.AddObject(group, false, int.MaxValue);
        document.AddObject(merge, false, int.MaxValue);
        document.UndoUtil.RecordAddObjectEvent("Place joint input setup", merge);
        document.AddObject(radians, false, int.MaxValue);
        document.UndoUtil.RecordAddObjectEvent("Place joint input setup", radians);

        for (int index = 0; index < JointNames.Length; index++)
        {
            var slider = CreateJointSlider(JointNames[index]);
            slider.CreateAttributes();
            // Sliders stack downward from this component's pivot, 20 units apart.
            slider.Attributes.Pivot = new PointF(pivot.X, pivot.Y + index * 20F);

            document.AddObject(slider, false, int.MaxValue);
            document.UndoUtil.RecordAddObjectEvent("Place joint input setup", slider);

            // Slider i feeds merge input i, which ConfigureMergeInputs has already created.
            merge.Params.Input[index].AddSource(slider);
            group.ObjectIDs.Add(slider.InstanceGuid);
        }

        merge.Params.UnregisterInputParameter(merge.Params.Input[merge.Params.Input.Count - 1], true);
        radians.Params.Input[0].AddSource(merge.Params.Output[0]);
        group.ObjectIDs.Add(merge.InstanceGuid);
        group.ObjectIDs.Add(radians.InstanceGuid);
        group.ExpireCaches();
        document.UndoUtil.RecordAddObjectEvent("Place joint input setup", group);
        // This component is removed last, leaving only the group, sliders, Merge and Radians.
        document.RemoveObject(this, false);
    }

    private static GH_NumberSlider CreateJointSlider(string jointName)
    {
        var slider = new GH_NumberSlider
        {
            Name = jointName,
            NickName = jointName,
            Description = $"{jointName} joint angle in degrees."
        };
        // Range is −360 to 360 degrees, starting at zero. The Radians component downstream
        // receives these degree values through the merge.
        slider.Slider.Minimum = -360M;
        slider.Slider.Maximum = 360M;
        slider.Slider.Value = 0M;
        return slider;
    }

    /// <summary>
    /// Creates a component from the component server by GUID. A null or non-component result
    /// throws, which stops the expansion.
    /// </summary>
    private static IGH_Component CreateBuiltInComponent(Guid componentGuid, string componentName)
    {
        if (Instances.ComponentServer.EmitObject(componentGuid) is not IGH_Component component)
        {
            throw new InvalidOperationException($"The built-in {componentName} component is unavailable.");
        }

        return component;
    }

    /// <summary>
    /// Adds generic inputs at the end until there are at least six, then notifies the parameter
    /// list of the change. It also marks the first six inputs optional, so an empty input raises no
    /// warning.
    /// </summary>
    private static void ConfigureMergeInputs(IGH_Component merge)
    {
        while (merge.Params.Input.Count < JointNames.Length)
        {
            merge.Params.RegisterInputParam(new Param_GenericObject(), merge.Params.Input.Count);
        }

        merge.Params.OnParametersChanged();

        for (int index = 0; index < JointNames.Length; index++)
        {
            var input = merge.Params.Input[index];
            input.Optional = true;
        }
    }
}
