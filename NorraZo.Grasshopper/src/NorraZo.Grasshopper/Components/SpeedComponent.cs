/*
 * Builds a Speed object from linear speed and acceleration in millimetres, joint speed and
 * acceleration in radians, and an optional duration. Linear values are divided by
 * MillimetresPerMetre before storage, and joint values pass through unchanged. A supplied time
 * value is stored alongside them, with a remark that it overrides the rest.
 */
using Grasshopper.Kernel;
using NorraZo.Core.Commands;
using NorraZo.Grasshopper.Parameters;
using System;

namespace NorraZo.Grasshopper.Components
{
    public sealed class SpeedComponent : GH_Component
    {
        /// <summary>
        /// Converts the millimetre inputs to metres: the defaults 200 mm/s and 2200 mm/s² become
        /// 0.2 and 2.2.
        /// </summary>
        private const double MillimetresPerMetre = 1000.0;

        public SpeedComponent()
            : base(
                "Define Speed",
                "DefineSpeed",
                "Creates a robot speed object.",
                "SelteTor",
                "        Define and Load")
        {
        }

        public override Guid ComponentGuid
            => new Guid("9E48281C-D7D4-447E-8804-C5915FC29C46");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter(
                "Linear Speed [mm/s]",
                "LS",
                "Linear motion speed in millimetres per second.",
                GH_ParamAccess.item,
                200.0);

            pManager.AddNumberParameter(
                "Linear Acceleration [mm/s²]",
                "LA",
                "Linear motion acceleration in millimetres per second squared.",
                GH_ParamAccess.item,
                2200.0);

            pManager.AddNumberParameter(
                "Joint Speed [rad/s]",
                "JS",
                "Joint motion speed in radians per second.",
                GH_ParamAccess.item,
                1.0471975511965976);

            pManager.AddNumberParameter(
                "Joint Acceleration [rad/s²]",
                "JA",
                "Joint motion acceleration in radians per second squared.",
                GH_ParamAccess.item,
                1.3962634015954636);

            pManager.AddNumberParameter(
                "Time Value [s]",
                "T",
                "Optional motion duration in seconds. This value overrides speed and acceleration.",
                GH_ParamAccess.item);

            // Making input 4 optional lets the component solve with it unconnected. GetData then
            // returns false instead of the solve failing.
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                new Parameters.Param_Speed(),
                "Speed",
                "S",
                "SelteTor speed object.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            var linearSpeed = 200.0;
            var linearAcceleration = 2200.0;
            var jointSpeed = 1.0471975511965976;
            var jointAcceleration = 1.3962634015954636;
            var timeValue = 0.0;

            // Each of the four required reads ends the solve with no output if it fails.
            if (!da.GetData(0, ref linearSpeed)) return;
            if (!da.GetData(1, ref linearAcceleration)) return;
            if (!da.GetData(2, ref jointSpeed)) return;
            if (!da.GetData(3, ref jointAcceleration)) return;

            // hasTimeValue is false when nothing is connected, and null is then passed instead of
            // 0.0. An absent time is therefore distinct from a zero time. A supplied time is not
            // range-checked here.
            var hasTimeValue = da.GetData(4, ref timeValue);

            if (hasTimeValue)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Remark,
                    "Time value overrides the speed and acceleration values.");
            }

            // Only the linear terms are scaled; the joint terms are already in radians and go in
            // as read.
            da.SetData(0, new Speed(
                linearSpeed / MillimetresPerMetre,
                linearAcceleration / MillimetresPerMetre,
                jointSpeed,
                jointAcceleration,
                hasTimeValue ? timeValue : null));
        }

        protected override System.Drawing.Bitmap Icon
            => NorraZo.Plugin.PlaceholderIconFactory.CreateComponentIcon(
                "Define Speed_24x24.png",
                "Spe");

        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
