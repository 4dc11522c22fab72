/*
 * Placeholder component with no parameters that, once added to a document, replaces itself with a
 * drop-down value list of robot model names. AddedToDocument schedules ExpandIntoRobotSelection to
 * run in a later solution. That callback builds the list at this component's position, adds it,
 * records an undo event and removes the component.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace NorraZo.Grasshopper.Components
{
    public sealed class RobotSelectionComponent : GH_Component
    {
        /// <summary>
        /// Each name becomes a list item whose value is the name wrapped in double quotes.
        /// </summary>
        private static readonly string[] RobotModels =
        {
            "UR3",
            "UR3e",
            "UR5",
            "UR5e",
            "UR7e",
            "UR8long",
            "UR10",
            "UR10e",
            "UR12e",
            "UR15",
            "UR16e",
            "UR18",
            "UR20",
            "UR30"
        };

        private bool hasExpanded;

        public RobotSelectionComponent()
            : base(
                "Robot List",
                "RobotSelection",
                "Places a value list for selecting a Universal Robots model.",
                "SelteTor",
                " Util")
        {
        }

        public override Guid ComponentGuid => new("E5367F9F-72C7-4F03-A11A-A74FE496E2D4");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
        }

        protected override Bitmap Icon => NorraZo.Plugin.PlaceholderIconFactory.CreateComponentIcon(
            "Robot List_24x24.png",
            "SR");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            document.ScheduleSolution(1, ExpandIntoRobotSelection);
        }

        private void ExpandIntoRobotSelection(GH_Document document)
        {
            // hasExpanded and the Contains check stop a repeated or stale callback; without
            // Attributes there is no pivot to copy.
            if (hasExpanded || Attributes is null || !document.Objects.Contains(this))
                return;

            hasExpanded = true;

            var valueList = new GH_ValueList
            {
                Name = "Robot Model",
                NickName = "Robo Model",
                Description = "Universal Robots model selection.",
                ListMode = GH_ValueListMode.DropDown
            };

            valueList.ListItems.Clear();
            foreach (var robotModel in RobotModels)
            {
                valueList.ListItems.Add(new GH_ValueListItem(robotModel, "\"" + robotModel + "\""));
            }

            // Trailing dotted item whose value is a quoted string of spaces.
            valueList.ListItems.Add(new GH_ValueListItem("...............", "\"   \""));
            valueList.SelectItem(0);
            // Attributes are created before Pivot is set so the list appears where this component
            // sat.
            valueList.CreateAttributes();
            valueList.Attributes.Pivot = Attributes.Pivot;

            document.AddObject(valueList, false, int.MaxValue);
            document.UndoUtil.RecordAddObjectEvent("Place robot selection", valueList);
            // Removal comes after adding the list, so the list replaces the component in the
            // document.
            document.RemoveObject(this, false);
        }
    }
}
