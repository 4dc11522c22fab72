/*
 * Wraps a duration in seconds in a SleepCommand after checking that it is a finite, non-negative
 * number.
 */
using Grasshopper.Kernel;
using NorraZo.Core.Commands;
using NorraZo.Grasshopper.Parameters;
using System;

namespace NorraZo.Grasshopper.Components
{
    public sealed class SleepComponent : GH_Component
    {
        public SleepComponent()
            : base(
                "Sleep",
                "Sleep",
                "Creates a command that pauses program execution.",
                "SelteTor",
                "     Script")
        {
        }

        public override Guid ComponentGuid
            => new Guid("CCB4F170-E7A4-461D-8DB3-82D3139E0EAF");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter(
                "Duration",
                "T",
                "Sleep duration in seconds.",
                GH_ParamAccess.item,
                1.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_Command(),
                "Command",
                "C",
                "Sleep command.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            var duration = 1.0;

            // A failed read ends the solve with no command.
            if (!da.GetData(0, ref duration))
            {
                return;
            }

            // NaN, both infinities and negative values are refused, and the output stays empty.
            // Zero passes, giving a sleep of 0 seconds. Values of any size above zero are
            // accepted.
            if (double.IsNaN(duration) || double.IsInfinity(duration) || duration < 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Duration must be a finite non-negative value.");
                return;
            }

            // The duration is passed to SleepCommand in seconds, exactly as read.
            da.SetData(0, new SleepCommand(duration));
        }

        protected override System.Drawing.Bitmap Icon
            => NorraZo.Plugin.PlaceholderIconFactory.CreateComponentIcon(
                "Sleep_24x24.png",
                "Slp");

        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
