/*
 * Builds a joint-space motion command from six joint values, a relative flag and optional speed,
 * tool and blend radius. It validates the joint count and blend radius, then scores the joint
 * position with UrDexterityCalculator. It reports a warning or remark when the score falls below
 * one of two thresholds. It outputs the JointMotionCommand together with that score.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using NorraZo.Core.Commands;
using NorraZo.Core.Kinematics;
using NorraZo.Core.Tools;
using NorraZo.Grasshopper.Parameters;

namespace NorraZo.Grasshopper.Components;

public sealed class JointMotionComponent : GH_Component
{
    /// <summary>
    /// Scores at or below 0.05 raise a warning, scores above 0.05 up to 0.25 raise a remark, and
    /// higher scores raise nothing; for example, 0.1 gives a remark.
    /// </summary>
    private const double SingularityWarningThreshold = 0.05;
    private const double SingularityRemarkThreshold = 0.25;

    public JointMotionComponent()
        : base(
            "Joint Motion",
            "JointMotion",
            "Creates a joint-space robot motion command.",
            "SelteTor",
            "       Motion Commands")
    {
    }

    public override Guid ComponentGuid => new("EAB6D39E-49D6-49AA-AC2B-7DA44140213D");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // The parameter accepts any list length; the requirement of exactly six values is enforced
        // only in SolveInstance.
        pManager.AddNumberParameter("Joint Target", "J", "Six joint axis values.", GH_ParamAccess.list);
        pManager.AddBooleanParameter("Relative", "R", "Whether the motion is relative.", GH_ParamAccess.item, false);
        pManager.AddParameter(
            new Param_Speed(),
            "Speed",
            "S",
            "Motion speed object.",
            GH_ParamAccess.item);
        // When Speed is unwired, speed stays null and is handed to the command as null.
        pManager[2].Optional = true;
        pManager.AddParameter(
            new Param_Tool(),
            "Tool",
            "T",
            "Optional tool definition used by this motion command.",
            GH_ParamAccess.item);
        pManager[3].Optional = true;
        // This input has no default, so the result of GetData is the only sign of whether a blend
        // radius was supplied.
        pManager.AddNumberParameter(
            "Blend Radius",
            "B",
            "Optional blend radius for transitioning through this target.",
            GH_ParamAccess.item);
        pManager[4].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(
            new Param_MotionCommand(),
            "Motion Command",
            "C",
            "Joint motion command.",
            GH_ParamAccess.item);
        pManager.AddNumberParameter(
            "Dexterity",
            "D",
            "Normalized singularity score for the joint target. Values near 0 indicate proximity to a singularity.",
            GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        var jointValues = new List<double>();
        var relative = false;
        Speed? speed = null;
        ToolDefinition? tool = null;
        var blendRadius = 0.0;
        var hasBlendRadius = false;

        // A missing joint list or relative flag ends the solve with no outputs set; Relative has a
        // default of false, so it normally succeeds.
        if (!da.GetDataList(0, jointValues)) return;
        if (!da.GetData(1, ref relative)) return;
        // The results of the speed and tool reads are ignored, so an absent input leaves the null
        // initial value in place.
        da.GetData(2, ref speed);
        da.GetData(3, ref tool);
        // The flag keeps an absent radius apart from an explicit 0, which is a valid value.
        hasBlendRadius = da.GetData(4, ref blendRadius);

        if (jointValues.Count != 6)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Joint target must contain exactly 6 values.");
            return;
        }

        // Zero passes this check; only a supplied negative radius is rejected.
        if (hasBlendRadius && blendRadius < 0.0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Blend radius must be non-negative.");
            return;
        }

        var jointArray = jointValues.ToArray();
        // The same array feeds both the dexterity score and the command, so both describe
        // identical joint values.
        var dexterity = UrDexterityCalculator.CalculateDhLess(jointArray);
        if (dexterity <= SingularityWarningThreshold)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Warning,
                "Low Dexterity: Joint Position may be close to singularity");
        }
        else if (dexterity <= SingularityRemarkThreshold)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Remark,
                "Low Dexterity: Joint Position may be close to singularity");
        }

        // An absent blend radius becomes null rather than 0.0, so the command can tell "not set"
        // apart from a zero radius.
        var command = new JointMotionCommand(jointArray, relative, speed, tool, hasBlendRadius ? blendRadius : null);
        da.SetData(0, command);
        da.SetData(1, dexterity);
    }

    protected override System.Drawing.Bitmap Icon =>
        Plugin.PlaceholderIconFactory.CreateComponentIcon("Joint Motion_24x24.png", "JoM");

    public override GH_Exposure Exposure => GH_Exposure.secondary;
}
