/*
 * Builds a SetDigitalOutCommand from an output index and a boolean value, rejecting negative
 * indexes with a runtime error.
 */
using System.Drawing;
using Grasshopper.Kernel;
using NorraZo.Core.Commands;
using NorraZo.Grasshopper.Parameters;
using System;

namespace NorraZo.Grasshopper.Components
{
    public sealed class SetDigitalOutComponent : GH_Component
    {
        public SetDigitalOutComponent()
            : base(
                "Set Digital IO",
                "SetDigitalIO",
                "Creates a command that sets a standard digital output.",
                "SelteTor",
                "      IO Commands")
        {
        }

        public override Guid ComponentGuid
            => new Guid("7FDC30A7-EA15-4E69-80F2-730E580C6785");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Both inputs are item access, so Grasshopper runs SolveInstance once per index/value
            // pair when lists are connected, giving one command per pair.
            pManager.AddIntegerParameter(
                "Output Index",
                "N",
                "Digital output index.",
                GH_ParamAccess.item,
                0);

            pManager.AddBooleanParameter(
                "Value",
                "B",
                "Digital output value.",
                GH_ParamAccess.item,
                false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_Command(),
                "Command",
                "C",
                "Set digital output command.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            var index = 0;
            var value = false;

            // If either input fails to read, the solve ends with no command.
            if (!da.GetData(0, ref index)
                || !da.GetData(1, ref value))
            {
                return;
            }

            // Only negative indexes are refused here. Any index of zero or more is passed to the
            // command as given.
            if (index < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Output index cannot be negative.");
                return;
            }

            // The output is a new command built from the checked index and the value.
            da.SetData(0, new SetDigitalOutCommand(index, value));
        }

        protected override System.Drawing.Bitmap Icon
            => NorraZo.Plugin.PlaceholderIconFactory.CreateComponentIcon(
                "Set Digital IO_24x24.png",
                "DO");

        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
