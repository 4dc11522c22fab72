/*
 * Grasshopper component that poses a loaded robot at six joint values. It outputs the TCP, flange
 * and joint planes, a dexterity score and the posed meshes, and draws its own viewport preview of
 * them. SolveInstance checks the inputs and resolves the pose through a resolver cached per robot
 * instance and display unit system. It then assembles meshes and appends to preview lists that
 * DrawViewportMeshes reads. BeforeSolveInstance empties those lists, so they build up over the
 * iterations of one solution and are cleared before the next; ClippingBox returns their combined
 * bounds. The Show Joint Angles menu flag is saved with the document and triggers a re-solve when
 * toggled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using NorraZo.Core.Kinematics;
using NorraZo.Core.Tools;
using NorraZo.Grasshopper.Parameters;
using NorraZo.Grasshopper.Preview;
using NorraZo.RhinoIntegration;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace NorraZo.Grasshopper.Components
{
    public sealed class RobotPosePreviewComponent : GH_Component
    {
        /// <summary>
        /// Label offset, label text height and axis length are given in meters and converted to
        /// document units through previewUnitContext each time they are used.
        /// </summary>
        private const double JointLabelOffsetMeters = 0.1;
        private const double JointLabelHeightMeters = 0.03;
        private const double PreviewAxisLengthMeters = 0.04;
        /// <summary>
        /// Must match the fifth registration in RegisterOutputParams (TCP, Flange, Joint Planes,
        /// Dexterity, Meshes); SolveInstance writes meshes to this index and HideMeshOutputPreview
        /// hides it.
        /// </summary>
        private const int RobotMeshesOutputIndex = 4;
        /// <summary>
        /// Cache key for the resolver: it is reused only while the same robot instance (reference
        /// equality) and the same display unit system are supplied; ClearData resets all three.
        /// </summary>
        private RobotDefinition? cachedRobot;
        private UnitSystem? cachedUnitSystem;
        private RhinoRobotPoseResolver? cachedPoseResolver;
        /// <summary>
        /// Controlled by the context menu and saved by Write; when false, SolveInstance builds no
        /// joint labels.
        /// </summary>
        private bool showJointAngles;
        /// <summary>
        /// Preview state appended by SolveInstance, read by DrawViewportMeshes and emptied by
        /// ClearPreview.
        /// </summary>
        private readonly List<RhinoPreviewMesh> previewMeshes = new();
        private readonly List<JointAngleLabel> previewJointAngleLabels = new();
        private readonly List<Plane> previewTcpPlanes = new();
        private readonly List<Plane> previewFlangePlanes = new();
        /// <summary>
        /// Running union of everything drawn, exposed as ClippingBox; it starts Empty, so AddBounds
        /// replaces it with the first valid box instead of unioning.
        /// </summary>
        private BoundingBox previewBounds = BoundingBox.Empty;
        /// <summary>
        /// Replaced at the start of each solve's try block; it drives resolver caching and every
        /// meters-to-document conversion, including those made while drawing.
        /// </summary>
        private ProgramUnitContext previewUnitContext = ProgramUnitContext.Meters;

        public RobotPosePreviewComponent()
            : base(
                "Robot Pose Preview",
                "RobotPose",
                "Previews a loaded robot model at the supplied joint pose with an optional tool.",
                "SelteTor",
                "   Preview")
        {
        }

        public override Guid ComponentGuid => new("BB2E12C6-B527-4E3E-9B55-D178414310D2");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_Robot(),
                "Robot",
                "R",
                "Loaded robot definition from the Select Robot component.",
                GH_ParamAccess.item);
            // SolveInstance rejects any count other than six and any NaN or infinite value.
            pManager.AddNumberParameter("Joints", "J", "Six joint axis values in radians.", GH_ParamAccess.list);
            pManager.AddParameter(
                new Param_Tool(),
                "Tool",
                "T",
                "Optional tool definition to preview at the robot flange.",
                GH_ParamAccess.item);
            // A missing tool leaves the tool variable null, and that null is passed on to
            // ToolKinematicState.FromTool and the mesh assembler.
            pManager[2].Optional = true;
            pManager.AddBooleanParameter(
                "Use Collision Meshes",
                "C",
                "Use collision meshes instead of visual meshes for the preview and Robot Meshes output.",
                GH_ParamAccess.item,
                false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter(
                "TCP Plane",
                "TCP",
                "TCP plane for the supplied joint pose and optional tool.",
                GH_ParamAccess.item);
            pManager.AddPlaneParameter(
                "Flange Plane",
                "F",
                "Flange plane for the supplied joint pose.",
                GH_ParamAccess.item);
            pManager.AddPlaneParameter(
                "Joint Planes",
                "JP",
                "Robot joint planes transformed to the supplied joint pose.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter(
                "Dexterity",
                "D",
                "Normalized singularity score for the joint pose. Values near 0 indicate proximity to a singularity.",
                GH_ParamAccess.item);
            pManager.AddMeshParameter(
                "Robot Meshes",
                "M",
                "Posed robot meshes followed by active tool meshes. Uses collision meshes when Use Collision Meshes is true.",
                GH_ParamAccess.list);
            // The component draws these meshes itself, so the output's own preview is hidden;
            // HideMeshOutputPreview reapplies this on add and on every solve.
            pManager.HideParameter(RobotMeshesOutputIndex);
        }

        /// <summary>
        /// Dropping the resolver cache here makes the next solve build a new resolver, even for the
        /// same robot instance.
        /// </summary>
        public override void ClearData()
        {
            ClearPreview();
            cachedRobot = null;
            cachedUnitSystem = null;
            cachedPoseResolver = null;
            base.ClearData();
        }

        /// <summary>
        /// SolveInstance only appends to the preview lists, so they must be emptied once per
        /// solution before its iterations run.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            ClearPreview();
            base.BeforeSolveInstance();
        }

        private void ClearPreview()
        {
            previewMeshes.Clear();
            previewJointAngleLabels.Clear();
            previewTcpPlanes.Clear();
            previewFlangePlanes.Clear();
            previewBounds = BoundingBox.Empty;
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            HideMeshOutputPreview();
            RobotDefinition? robot = null;
            List<double> joints = new();
            ToolDefinition? tool = null;
            var useCollisionMeshes = false;

            // Missing robot or joint data ends the solve without adding a message from this
            // component.
            if (!da.GetData(0, ref robot))
                return;

            if (!da.GetDataList(1, joints))
                return;

            // Results are not checked; on failure the tool stays null and the collision flag stays
            // false.
            da.GetData(2, ref tool);
            da.GetData(3, ref useCollisionMeshes);

            // A null robot can still arrive after GetData succeeds, so it is checked separately.
            if (robot is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Robot model must be a loaded robot definition from Select Robot.");
                return;
            }

            if (joints.Count != 6)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Joints must contain exactly 6 values.");
                return;
            }

            var jointValues = joints.ToArray();
            // A NaN or infinite value in any of the six joints rejects the whole pose before any
            // kinematics run.
            if (!AreFinite(jointValues))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Joint values must be finite numbers.");
                return;
            }

            try
            {
                // Captured before GetPoseResolver because the cache compares against its
                // DisplayUnitSystem; changing document units therefore rebuilds the resolver.
                previewUnitContext = GrasshopperUnitContext.Capture();
                var poseResolver = GetPoseResolver(robot);
                var toolKinematicState = ToolKinematicState.FromTool(tool);
                var visualPoseState = poseResolver.ResolvePoseState(jointValues, toolKinematicState);
                var meshKind = useCollisionMeshes ? RobotMeshKind.Collision : RobotMeshKind.Visual;
                // When labels are off, an empty array lets the bounds code below run unchanged.
                var labels = showJointAngles ? BuildJointAngleLabels(visualPoseState.JointPlanes, jointValues) : Array.Empty<JointAngleLabel>();

                var previewTcp = visualPoseState.TcpPlane;
                var previewFlange = visualPoseState.FlangePlane;
                // Meshes are placed by the per-link pose transforms, and the tool is placed at the
                // flange plane; the out flag reports that a default tool mesh replaced an
                // unavailable collision mesh.
                var meshes = RhinoPoseMeshAssembler.Build(robot, visualPoseState.PoseTransforms, meshKind, tool, previewFlange, out var usedFallbackGeometry);
                if (usedFallbackGeometry)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Tool collision mesh is unavailable; using the default tool mesh.");
                }

                // This local shadows the field: it holds only this iteration's bounds and is
                // merged into this.previewBounds at the end.
                var previewBounds = BuildPreviewBounds(previewTcp, previewFlange, meshes, labels);

                da.SetData(0, previewTcp);
                da.SetData(1, previewFlange);
                da.SetDataList(2, visualPoseState.JointPlanes);
                // Dexterity is computed from the raw joint values and does not go through the
                // resolver.
                da.SetData(3, UrDexterityCalculator.CalculateDhLess(jointValues));
                // The output receives the result of CreateOutputCopies, while the preview list
                // keeps the meshes list itself.
                da.SetDataList(4, RhinoPoseMeshAssembler.CreateOutputCopies(meshes));
                // Preview state is appended only after every output is set, so an exception
                // earlier in the block adds nothing to the preview for this iteration.
                previewMeshes.AddRange(meshes);
                previewJointAngleLabels.AddRange(labels);
                previewFlangePlanes.Add(previewFlange);
                previewTcpPlanes.Add(previewTcp);
                AddBounds(ref this.previewBounds, previewBounds);
            }
            catch (Exception ex)
            {
                // Any failure in resolving, assembling or output setting becomes an error message;
                // outputs already set before the throw remain.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        public override BoundingBox ClippingBox => previewBounds;

        /// <summary>
        /// Planes and labels are drawn in DrawViewportMeshes; only the base wire drawing happens
        /// here.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
        }

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            // The selected shade material is used while the component is selected, so the posed
            // robot shows the selection highlight.
            var material = Attributes.Selected
                ? args.ShadeMaterial_Selected
                : args.ShadeMaterial;

            foreach (var previewMesh in previewMeshes)
            {
                previewMesh.Draw(args.Display, material);
            }

            // Planes are drawn at the same converted length that AddPlaneBounds passes to
            // GetPlaneBounds, so the clipping box covers the drawn axes.
            var axisLengthDocument = previewUnitContext.MetersLengthToDocument(PreviewAxisLengthMeters);
            foreach (var previewPlane in previewFlangePlanes)
            {
                MotionPreviewDrawing.DrawPlane(args.Display, previewPlane, axisLengthDocument);
            }

            foreach (var previewPlane in previewTcpPlanes)
            {
                MotionPreviewDrawing.DrawPlane(args.Display, previewPlane, axisLengthDocument);
            }

            // Depth testing and writing are switched off so labels show through the robot meshes;
            // the finally block pops both in reverse order even if text drawing throws.
            args.Display.PushDepthTesting(false);
            args.Display.PushDepthWriting(false);
            try
            {
                var textHeightDocument = previewUnitContext.MetersLengthToDocument(JointLabelHeightMeters);
                foreach (var label in previewJointAngleLabels)
                {
                    // Built from the camera's X and Y axes, so each label faces the viewer from
                    // any view direction.
                    var textPlane = new Plane(
                        label.Position,
                        args.Viewport.CameraX,
                        args.Viewport.CameraY);
                    args.Display.Draw3dText(
                        label.Text,
                        label.Color,
                        textPlane,
                        textHeightDocument,
                        "Arial",
                        false,
                        false,
                        Rhino.DocObjects.TextHorizontalAlignment.Center,
                        Rhino.DocObjects.TextVerticalAlignment.Middle);
                }
            }
            finally
            {
                args.Display.PopDepthWriting();
                args.Display.PopDepthTesting();
            }
        }

        protected override Bitmap Icon => NorraZo.Plugin.PlaceholderIconFactory.CreateComponentIcon(
            "Robot Pose Preview_24x24.png",
            "PoR");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            // The checked state mirrors showJointAngles, and clicking the item calls
            // ToggleJointAngleDisplay.
            Menu_AppendItem(
                menu,
                "Show Joint Angles",
                ToggleJointAngleDisplay,
                enabled: true,
                @checked: showJointAngles);
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            HideMeshOutputPreview();
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("ShowJointAngles", showJointAngles);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Documents saved without the key keep the default value false.
            if (reader.ItemExists("ShowJointAngles"))
                showJointAngles = reader.GetBoolean("ShowJointAngles");
            return base.Read(reader);
        }

        /// <summary>
        /// Returns true for an empty sequence; only NaN or infinity fails.
        /// </summary>
        private static bool AreFinite(IEnumerable<double> values)
        {
            foreach (var value in values)
            {
                if (double.IsNaN(value) || double.IsInfinity(value))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The null-forgiving operator holds because EnsureResolverCache assigns a new resolver
        /// whenever the cache check fails.
        /// </summary>
        private RhinoRobotPoseResolver GetPoseResolver(RobotDefinition robot)
        {
            EnsureResolverCache(robot);
            return cachedPoseResolver!;
        }

        private void EnsureResolverCache(RobotDefinition robot)
        {
            // Reference equality is used, so an equal but distinct robot instance still creates a
            // new resolver.
            if (ReferenceEquals(cachedRobot, robot) &&
                cachedUnitSystem == previewUnitContext.DisplayUnitSystem &&
                cachedPoseResolver is not null)
            {
                return;
            }

            cachedRobot = robot;
            cachedUnitSystem = previewUnitContext.DisplayUnitSystem;
            cachedPoseResolver = new RhinoRobotPoseResolver(robot, previewUnitContext);
        }

        private void HideMeshOutputPreview()
        {
            // Guards against calls before the outputs exist, such as when the component is added
            // to a document.
            if (Params.Output.Count <= RobotMeshesOutputIndex)
                return;

            if (Params.Output[RobotMeshesOutputIndex] is IGH_PreviewObject preview)
                preview.Hidden = true;
        }

        private void ToggleJointAngleDisplay(object sender, EventArgs eventArgs)
        {
            showJointAngles = !showJointAngles;
            // Expiring the solution reruns SolveInstance, which builds labels or skips them
            // according to the new flag.
            ExpireSolution(true);
        }

        /// <summary>
        /// Label data: anchor point in document units, formatted degree text and color.
        /// </summary>
        private readonly struct JointAngleLabel
        {
            public JointAngleLabel(Point3d position, string text, Color color)
            {
                Position = position;
                Text = text;
                Color = color;
            }

            public Point3d Position { get; }

            public string Text { get; }

            public Color Color { get; }
        }

        private JointAngleLabel[] BuildJointAngleLabels(IReadOnlyList<Plane> jointPlanes, IReadOnlyList<double> joints)
        {
            // Pairs joints and planes by index and stops at the shorter list; for example, 6
            // joints and 7 planes give 6 labels.
            var count = Math.Min(joints.Count, jointPlanes.Count);
            var labels = new JointAngleLabel[count];
            for (var i = 0; i < count; i++)
            {
                var jointPlane = jointPlanes[i];
                // Example: 1.5708 rad gives 90.0°, placed at the joint origin plus 0.1 m,
                // converted to document units, along the plane's Y axis.
                var angleDegrees = joints[i] * 180.0 / Math.PI;
                var position = jointPlane.Origin + (jointPlane.YAxis * previewUnitContext.MetersLengthToDocument(JointLabelOffsetMeters));
                labels[i] = new JointAngleLabel(
                    position,
                    $"{angleDegrees:0.0}°",
                    GetJointAngleColor(angleDegrees));
            }

            return labels;
        }

        private static Color GetJointAngleColor(double angleDegrees)
        {
            // Clamped to ±360°. Negative angles blend from Violet at -360° to Lime at 0°, and
            // positive ones from Lime to Red at 360°; for example, -180° gives amount 0.5 and 90°
            // gives 0.25 toward Red.
            var clampedAngleDegrees = Math.Max(-360.0, Math.Min(360.0, angleDegrees));
            if (clampedAngleDegrees < 0.0)
            {
                return InterpolateColor(Color.Violet, Color.Lime, (clampedAngleDegrees + 360.0) / 360.0);
            }

            return InterpolateColor(Color.Lime, Color.Red, clampedAngleDegrees / 360.0);
        }

        private static Color InterpolateColor(Color from, Color to, double amount)
        {
            // Per-channel linear blend with amount clamped to 0..1; alpha is not passed, so the
            // result is opaque. Example: Lime (0,255,0) to Red (255,0,0) at 0.25 gives (64,191,0).
            var clampedAmount = Math.Max(0.0, Math.Min(1.0, amount));
            return Color.FromArgb(
                (int)Math.Round(from.R + ((to.R - from.R) * clampedAmount)),
                (int)Math.Round(from.G + ((to.G - from.G) * clampedAmount)),
                (int)Math.Round(from.B + ((to.B - from.B) * clampedAmount)));
        }

        /// <summary>
        /// Labels add only their anchor points, so the extent of the text is not part of the box.
        /// </summary>
        private BoundingBox BuildPreviewBounds(
            Plane tcpPlane,
            Plane flangePlane,
            IReadOnlyList<RhinoPreviewMesh> meshes,
            IReadOnlyList<JointAngleLabel> jointAngleLabels)
        {
            var bounds = BoundingBox.Empty;
            AddPlaneBounds(ref bounds, flangePlane);
            AddPlaneBounds(ref bounds, tcpPlane);
            AddMeshBounds(ref bounds, meshes);
            foreach (var label in jointAngleLabels)
            {
                AddBounds(ref bounds, new BoundingBox(label.Position, label.Position));
            }

            return bounds;
        }

        private void AddPlaneBounds(ref BoundingBox bounds, Plane plane)
        {
            // Invalid planes, such as an unreachable pose result, are skipped rather than breaking
            // the union.
            if (!plane.IsValid)
                return;

            AddBounds(ref bounds, MotionPreviewDrawing.GetPlaneBounds(plane, previewUnitContext.MetersLengthToDocument(PreviewAxisLengthMeters)));
        }

        private static void AddMeshBounds(ref BoundingBox bounds, IReadOnlyList<RhinoPreviewMesh> meshes)
        {
            foreach (var previewMesh in meshes)
            {
                if (!previewMesh.Mesh.IsValid)
                    continue;

                // Box of the mesh moved by its preview transform, which matches where it is drawn.
                AddBounds(ref bounds, previewMesh.Mesh.GetBoundingBox(previewMesh.Transform));
            }
        }

        /// <summary>
        /// Invalid boxes are ignored, and an invalid target is replaced outright instead of
        /// unioned.
        /// </summary>
        private static void AddBounds(ref BoundingBox bounds, BoundingBox additionalBounds)
        {
            if (!additionalBounds.IsValid)
                return;

            if (bounds.IsValid)
            {
                bounds.Union(additionalBounds);
                return;
            }

            bounds = additionalBounds;
        }
    }
}
