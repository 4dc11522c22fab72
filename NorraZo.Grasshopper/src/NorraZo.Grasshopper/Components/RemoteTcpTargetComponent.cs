/*
 * Takes a motion command and a plane, and outputs the result of giving that command the plane as
 * its remote TCP orient target. The command must be an absolute Cartesian motion and the plane
 * must be valid. The plane is turned into a pose using the scale from the document unit context
 * captured at solve time. When a check fails, the component reports an error and sets no output.
 */
using Grasshopper.Kernel;
using NorraZo.Core.Commands;
using NorraZo.Core.Geometry;
using NorraZo.Grasshopper.Parameters;
using NorraZo.Plugin;
using NorraZo.RhinoIntegration;
using Rhino.Geometry;
using System;
using System.Drawing;

namespace NorraZo.Grasshopper.Components
{
    /// <summary>
    /// Stand-alone component that applies an Orient transform from a Cartesian motion plane to a remote TCP plane.
    /// </summary>
    public sealed class RemoteTcpTargetComponent : GH_Component
    {
        /// <summary>
        /// Initializes the component metadata.
        /// </summary>
        public RemoteTcpTargetComponent()
            : base("Remote TCP Target", "RemoteTCP", "Applies an Orient transform from a Cartesian motion plane to a remote TCP plane.", "SelteTor", "       Motion Commands")
        {
        }

        /// <summary>
        /// Gets the version-stable component identifier.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C371AC9F-CEAB-42D5-B946-6FADFAE95B9B");

        /// <summary>
        /// Registers the Cartesian motion and external TCP plane inputs.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Registration order fixes the input indices that SolveInstance reads: 0 for the
            // motion and 1 for the plane.
            pManager.AddParameter(new Param_MotionCommand(), "Cartesian Motion", "C", "Cartesian motion whose target is the source plane in the Orient operation.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("External TCP Plane", "R", "Remote TCP plane that is the target plane in the Orient operation.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Registers the modified motion command output.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_MotionCommand(), "Motion Command", "C", "Copied motion command with the Orient result as its configured tool target.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Performs Orient(C:Plane, R:Plane), copies C, and replaces only its remote TCP target.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess da)
        {
            MotionCommand command = null;
            Plane externalPlane = Plane.Unset;
            // If either input is missing, the component stops without its own message or output.
            if (!da.GetData(0, ref command) || !da.GetData(1, ref externalPlane))
            {
                return;
            }

            // The cast yields null for any motion command that is not Cartesian, which is reported
            // as an error.
            CartesianMotionCommand cartesianMotion = command as CartesianMotionCommand;
            if (cartesianMotion == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input must be a Cartesian motion command.");
                return;
            }

            if (!externalPlane.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "External TCP plane must be valid.");
                return;
            }

            // Relative Cartesian motions are rejected, so only absolute motions reach the
            // conversion below.
            if (cartesianMotion.IsRelative)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Remote TCP Target does not support relative Cartesian motions.");
                return;
            }

            ProgramUnitContext unitContext;
            try
            {
                // A failed capture is caught and its exception message is shown as the component
                // error instead of propagating out of the solve.
                unitContext = GrasshopperUnitContext.Capture();
            }
            catch (Exception exception)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, exception.Message);
                return;
            }

            // The document-to-meters scale from the captured context is passed along with the
            // plane when the pose is built.
            Pose remotePose = RhinoGeometryConversions.PoseFromPlane(externalPlane, unitContext.DocumentToMetersScale);
            // The output is whatever WithRemoteTcpOrientTarget returns for the validated command.
            da.SetData(0, cartesianMotion.WithRemoteTcpOrientTarget(remotePose));
        }

        protected override Bitmap Icon => PlaceholderIconFactory.CreateComponentIcon("Remote TCP_24x24.png", "RTT");
        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
