/*
 * Rotates the target pose of a Cartesian motion command about the target's own z-axis by a user
 * angle and outputs a copy built with WithTarget. The angle is converted from degrees when the
 * angle input is set to degrees, halved, and turned into a z-axis quaternion that is multiplied
 * onto the existing orientation. The target's position is never changed.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Grasshopper.Parameters;
using NorraZo.Plugin;
using Rhino;

namespace NorraZo.Grasshopper.Components;

public sealed class RotateTargetComponent : GH_Component
{
    public RotateTargetComponent()
        : base(
            "Rotate Motion Target",
            "RotTarget",
            "Rotates the target of a cartesian motion command around its local z-axis.",
            "SelteTor",
            "       Motion Commands")
    {
    }

    public override Guid ComponentGuid => new("8B62044D-185A-437F-91A7-AACFFB536871");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(
            new Param_MotionCommand(),
            "Cartesian Motion",
            "C",
            "Cartesian motion command whose target to rotate.",
            GH_ParamAccess.item);

        pManager.AddAngleParameter(
            "Rotation Angle",
            "R",
            "Rotation around the target's local z-axis.",
            GH_ParamAccess.item,
            0.0);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(
            new Param_MotionCommand(),
            "Motion Command",
            "C",
            "Cartesian motion command with a rotated target.",
            GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        MotionCommand input = null;
        double rotationAngle = 0.0;

        // Without a motion command or an angle the solve ends without setting the output.
        if (!da.GetData(0, ref input))
        {
            return;
        }

        if (!da.GetData(1, ref rotationAngle))
        {
            return;
        }

        if (input is not CartesianMotionCommand cartesianMotion)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Error,
                "Input must be a Cartesian motion command.");
            return;
        }

        if (!RhinoMath.IsValidDouble(rotationAngle))
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Error,
                "Target rotation must be a valid angle.");
            return;
        }

        // A z-axis rotation quaternion uses half the angle: zero x and y, sine of the half-angle
        // on z and its cosine last. For example, 90 degrees gives a half-angle of 45 degrees, so
        // both z and w are about 0.7071.
        double halfAngle =
            (IsRotationInputInDegrees ? RhinoMath.ToRadians(rotationAngle) : rotationAngle) / 2.0;
        var localRotation = new Quaternion(
            0.0,
            0.0,
            Math.Sin(halfAngle),
            Math.Cos(halfAngle));

        Pose oldTarget = cartesianMotion.Target;
        // The local rotation is multiplied on the right of the old orientation so it turns about
        // the target's own z-axis; the position is copied unchanged.
        Pose rotatedTarget = new Pose(
            oldTarget.Position,
            oldTarget.Orientation * localRotation);

        da.SetData(0, cartesianMotion.WithTarget(rotatedTarget));
    }

    /// <summary>
    /// Grasshopper hands over the raw number, so the degree setting must be read from the parameter
    /// itself to know whether to convert to radians.
    /// </summary>
    private bool IsRotationInputInDegrees =>
        Params.Input[1] is Param_Number number &&
        number.AngleParameter &&
        number.UseDegrees;

    protected override Bitmap Icon =>
        PlaceholderIconFactory.CreateComponentIcon(
            "Rotate Motion Target_24x24.png",
            "RoT");

    public sealed override GH_Exposure Exposure => GH_Exposure.secondary;
}
