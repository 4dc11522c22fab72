/*
 * Samples a baked robot program at the normalized Position input, or at an integer step cursor. It
 * resolves the sampled pose into meshes, planes and transforms, then writes joints, pose geometry,
 * segment and command details, I/O state, URScript and a profiling report to the outputs. The
 * ProgramSimulation is cached and rebuilt only when a different program arrives. Its timeline is
 * kept so that MoveStepCursor and CanMoveStepCursor can step through entries. The step cursor
 * stays in effect only while the Position input holds the value seen when stepping began; any
 * other value returns to position sampling. Cursor state is saved and restored with the document,
 * and the TCP plane and meshes are kept for viewport drawing.
 */
using Grasshopper.Kernel;
using NorraZo.Core.Programs;
using NorraZo.Core.Tools;
using NorraZo.Execution.Baking;
using NorraZo.Execution.Simulation;
using NorraZo.Grasshopper.Parameters;
using NorraZo.Grasshopper.Preview;
using NorraZo.Plugin;
using NorraZo.RhinoIntegration;
using Rhino.Display;
using Rhino.Geometry;
using System.Collections.Generic;

namespace NorraZo.Grasshopper.Components;

public sealed class ProgramSimulationComponent : GH_Component
{
    /// <summary>
    /// The Robot Meshes output is hidden at registration, at each solve and when added to a
    /// document, so that only the component's own preview draws the meshes.
    /// </summary>
    private const int RobotMeshesOutputIndex = 2;

    /// <summary>
    /// Reused across solves while its timeline refers to the same program instance. It is dropped
    /// when no program or a null program arrives.
    /// </summary>
    private ProgramSimulation? cachedSimulation;
    private ProgramSimulationTimeline? lastTimeline;
    /// <summary>
    /// stepCursorIndex is meaningful only while stepCursorActive is true. The last external
    /// position records the Position input at the time the cursor was last reset, and stepping is
    /// tested against it.
    /// </summary>
    private int stepCursorIndex;
    private bool stepCursorActive;
    private bool hasLastExternalPosition;
    private double lastExternalPosition;

    /// <summary>
    /// Preview state is cleared at the start of every solve, so an early return leaves nothing
    /// stale to draw or clip.
    /// </summary>
    private Plane previewPlane = Plane.Unset;
    private RhinoPreviewMesh[] previewMeshes = [];
    private BoundingBox previewBounds = BoundingBox.Empty;

    public ProgramSimulationComponent()
        : base("Program Simulation", "ProgramSim", "Samples a robot program at a normalized position and returns the interpolated pose.", "SelteTor", "    Program")
    {
    }

    public override Guid ComponentGuid => new("25722159-7EBA-4429-A154-3695CC8F732B");

    /// <summary>
    /// LastTimeline is null until a solve succeeds, and again after a failed or program-less solve.
    /// A null timeline makes both cursor-step methods do nothing.
    /// </summary>
    internal ProgramSimulationTimeline? LastTimeline => lastTimeline;
    internal bool IsStepCursorActive => stepCursorActive;
    internal int StepCursorIndex => stepCursorIndex;

    public override void CreateAttributes()
    {
        // Replaces the default attributes with a custom attributes class.
        m_attributes = new ProgramSimulationComponentAttributes(this);
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new Param_Program(), "Program", "P", "Robot program object.", GH_ParamAccess.item);
        pManager.AddNumberParameter("Position", "T", "Normalized position in the program, from 0 to 1.", GH_ParamAccess.item, 0d);
        pManager.AddBooleanParameter("Use Collision Meshes", "C", "Use collision meshes instead of visual meshes for the preview and Robot Meshes output.", GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddNumberParameter("Joints", "J", "Interpolated joint values.", GH_ParamAccess.list);
        pManager.AddPlaneParameter("TCP Plane", "TCP", "Interpolated TCP plane.", GH_ParamAccess.item);
        pManager.AddMeshParameter("Robot Meshes", "M", "Robot meshes transformed to the sampled pose. Uses collision meshes when Use Collision Meshes is true.", GH_ParamAccess.list);
        pManager.AddPlaneParameter("Joint Planes", "JP", "Robot joint planes transformed to the sampled pose.", GH_ParamAccess.list);
        pManager.AddTransformParameter("Forward Transforms", "X", "All ForwardAll transforms as Rhino 4x4 matrices. Index 0 is the base transform.", GH_ParamAccess.list);
        pManager.AddIntegerParameter("Segment Index", "S", "Motion segment index.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Command Index", "C", "Source command index.", GH_ParamAccess.item);
        pManager.AddTextParameter("Command Type", "Type", "Source command type.", GH_ParamAccess.item);
        pManager.AddTextParameter("Command Name", "Name", "Source command name.", GH_ParamAccess.item);
        pManager.AddNumberParameter("Local Parameter", "U", "Local interpolation parameter inside the segment.", GH_ParamAccess.item);
        pManager.AddNumberParameter("Dexterity", "D", "Robot-independent DH-less singularity score from 0 to 1 for the sampled joint configuration. Values near 0 indicate proximity to an elbow or wrist singularity.", GH_ParamAccess.item);
        pManager.AddTextParameter("Profile Report", "Profile", "Profiling report for simulation and interpolation.", GH_ParamAccess.item);
        pManager.AddParameter(new Param_IoState(), "IO State", "IO", "Simulated I/O output state at the sampled program position.", GH_ParamAccess.item);
        pManager.AddTextParameter("Current URScript", "Script", "URScript lines for the command currently selected by the simulation.", GH_ParamAccess.list);
        // Hides the Robot Meshes output at registration.
        pManager.HideParameter(RobotMeshesOutputIndex);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        // Runs before any input is read, so the mesh output stays hidden even when the solve
        // returns early.
        HideMeshOutputPreview();
        var profiler = new OperationProfiler();
        using (profiler.Measure("simulation component"))
        {
            previewPlane = Plane.Unset;
            previewMeshes = [];
            previewBounds = BoundingBox.Empty;

            BakedRobotProgram? program = null;
            double position = 0;
            var useCollisionMeshes = false;

            // No program data: the cache and the timeline are cleared, so cursor stepping becomes
            // unavailable.
            if (!da.GetData(0, ref program))
            {
                cachedSimulation = null;
                lastTimeline = null;
                return;
            }
            // A missing position returns early, but the cached simulation and timeline are kept.
            if (!da.GetData(1, ref position)) return;
            da.GetData(2, ref useCollisionMeshes);

            if (program is null)
            {
                cachedSimulation = null;
                lastTimeline = null;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Program is required.");
                return;
            }

            try
            {
                ProgramSimulation simulation;
                using (profiler.Measure("simulation component/setup simulation"))
                {
                    // A new simulation is built when there is no cache, or when the cached
                    // timeline's program differs from the incoming one.
                    if (cachedSimulation?.Timeline.Program != program)
                    {
                        cachedSimulation = new ProgramSimulation(program, profiler);
                    }

                    simulation = cachedSimulation;
                    lastTimeline = simulation.Timeline;
                }

                ProgramSimulationSample sample;
                using (profiler.Measure("simulation component/sample"))
                {
                    // TryGetStepCursor also updates the cursor state and the component Message. It
                    // therefore runs on every solve, even when position sampling is chosen.
                    sample = TryGetStepCursor(position, simulation.Timeline, out var cursorIndex)
                        ? simulation.SampleAtCursor(cursorIndex, profiler)
                        : simulation.Sample(position, profiler);
                }

                using (profiler.Measure("simulation component/resolve pose"))
                {
                    // The robot definition is loaded again on every solve with the current unit
                    // context and the program's base frame. Only the simulation itself is cached.
                    var unitContext = GrasshopperUnitContext.Capture();
                    var robotDefinition = RobotUrdfLoader.Load(program.Robot.Model, unitContext)
                        .WithBaseFrame(program.Robot.BaseFrame);
                    var resolver = new RhinoRobotPoseResolver(robotDefinition, unitContext);
                    var poseState = resolver.AdaptPoseState(sample.KinematicPose, sample.ActiveTool);
                    var meshKind = useCollisionMeshes ? RobotMeshKind.Collision : RobotMeshKind.Visual;
                    previewMeshes = RhinoPoseMeshAssembler.Build(
                        robotDefinition,
                        poseState.PoseTransforms,
                        meshKind,
                        ResolveSourceTool(program, sample.Segment),
                        poseState.FlangePlane,
                        out var usedDefaultToolMesh);
                    // A remark, not an error: the meshes are still output, using a default tool
                    // mesh.
                    if (usedDefaultToolMesh)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Tool collision mesh is unavailable; using the default tool mesh.");
                    }
                    previewPlane = poseState.TcpPlane;
                    // The clipping box is built from the same plane and meshes that the viewport
                    // draws, so nothing in the preview is cut off.
                    previewBounds = BuildPreviewBounds(previewPlane, previewMeshes);

                    da.SetDataList(0, new List<double>(sample.Joints));
                    da.SetData(1, previewPlane);
                    da.SetDataList(RobotMeshesOutputIndex, RhinoPoseMeshAssembler.CreateOutputCopies(previewMeshes));
                    da.SetDataList(3, poseState.JointPlanes);
                    da.SetDataList(4, poseState.ForwardTransforms);
                    // Found by reference within the program's motion segments. It is -1 if the
                    // sampled segment is not in that list.
                    da.SetData(5, GetSegmentIndex(program, sample.Segment));
                    da.SetData(6, sample.Segment.CommandIndex);
                    da.SetData(7, sample.Segment.CommandType);
                    da.SetData(8, sample.Segment.CommandName);
                    da.SetData(9, sample.LocalParameter);
                    da.SetData(10, sample.Dexterity);
                }

                // Built after the pose measurement scope above has closed, so the report includes
                // that timing.
                da.SetData(11, profiler.BuildReport("Program Simulation Profile"));
                da.SetData(12, sample.IoState);
                da.SetDataList(13, sample.CurrentUrScript);
            }
            catch (Exception ex)
            {
                // Clearing the timeline disables cursor stepping after a failure. The cached
                // simulation is kept for the next solve.
                lastTimeline = null;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }
    }

    /// <summary>
    /// Empty until a solve succeeds, so a failed or early-returned solve adds nothing to the
    /// viewport clipping.
    /// </summary>
    public override BoundingBox ClippingBox => previewBounds;

    public override void DrawViewportWires(IGH_PreviewArgs args)
    {
        base.DrawViewportWires(args);
        MotionPreviewDrawing.DrawPreviewWires(args, new[] { previewPlane });
    }

    public override void DrawViewportMeshes(IGH_PreviewArgs args)
    {
        // Meshes are drawn with the selected material while the component is selected.
        var material = Attributes.Selected ? args.ShadeMaterial_Selected : args.ShadeMaterial;
        foreach (var mesh in previewMeshes)
        {
            mesh.Draw(args.Display, material);
        }
    }

    protected override System.Drawing.Bitmap Icon =>
        PlaceholderIconFactory.CreateComponentIcon("Simulate Program_24x24.png", "PrS");

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // Hides the mesh output again when the component is added to a document.
        HideMeshOutputPreview();
    }

    /// <summary>
    /// The keys written here must match those in Read, or the restored cursor state is lost.
    /// </summary>
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        writer.SetBoolean("StepCursorActive", stepCursorActive);
        writer.SetInt32("StepCursorIndex", stepCursorIndex);
        writer.SetBoolean("HasLastExternalPosition", hasLastExternalPosition);
        writer.SetDouble("LastExternalPosition", lastExternalPosition);
        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // Each key is read only if present. A file without a key leaves that field at its current
        // value.
        if (reader.ItemExists("StepCursorActive"))
        {
            stepCursorActive = reader.GetBoolean("StepCursorActive");
        }

        if (reader.ItemExists("StepCursorIndex"))
        {
            stepCursorIndex = reader.GetInt32("StepCursorIndex");
        }

        if (reader.ItemExists("HasLastExternalPosition"))
        {
            hasLastExternalPosition = reader.GetBoolean("HasLastExternalPosition");
        }

        if (reader.ItemExists("LastExternalPosition"))
        {
            lastExternalPosition = reader.GetDouble("LastExternalPosition");
        }

        return base.Read(reader);
    }

    /// <summary>
    /// Example: the timeline has 10 entries, the cursor is inactive, and the last position is 0.5.
    /// If FindEntryAtOrBefore(0.5) returns 4, an offset of +1 sets the cursor to 5, activates it
    /// and re-solves. If the cursor is active at 9, +1 clamps back to 9 and returns without
    /// re-solving.
    /// </summary>
    internal void MoveStepCursor(int offset)
    {
        var timeline = lastTimeline;
        if (offset == 0 || timeline is null || timeline.Count == 0)
        {
            return;
        }

        // An active cursor is clamped first, because a restored or stale index may exceed the
        // current timeline. An inactive cursor starts from the entry at or before the last
        // external position, or 0 if no position has been seen.
        var current = stepCursorActive
            ? Math.Max(0, Math.Min(timeline.Count - 1, stepCursorIndex))
            : timeline.FindEntryAtOrBefore(hasLastExternalPosition ? lastExternalPosition : 0);
        // Widening to long keeps current plus a large offset from overflowing before the clamp.
        var nextIndex = ClampStepCursorIndex(current + (long)offset, timeline.Count);
        if (stepCursorActive && nextIndex == stepCursorIndex)
        {
            return;
        }

        stepCursorIndex = nextIndex;
        stepCursorActive = true;
        ExpireSolution(true);
    }

    /// <summary>
    /// Mirrors MoveStepCursor without changing state. It returns false at either end of the
    /// timeline, where the clamped target equals the current entry.
    /// </summary>
    internal bool CanMoveStepCursor(int offset)
    {
        var timeline = lastTimeline;
        if (offset == 0 || timeline is null || timeline.Count == 0)
        {
            return false;
        }

        var current = stepCursorActive
            ? Math.Max(0, Math.Min(timeline.Count - 1, stepCursorIndex))
            : timeline.FindEntryAtOrBefore(hasLastExternalPosition ? lastExternalPosition : 0);
        return ClampStepCursorIndex(current + (long)offset, timeline.Count) != current;
    }

    /// <summary>
    /// Example with 10 entries: -3 gives 0 and 12 gives 9. Callers have already ensured the count
    /// is above zero.
    /// </summary>
    private static int ClampStepCursorIndex(long index, int timelineCount)
    {
        return (int)Math.Max(0, Math.Min(timelineCount - 1L, index));
    }

    /// <summary>
    /// The cursor applies only if it is active and the position equals the last recorded value
    /// within 1e-12. Example: the position is still 0.25, the cursor is 3 and the count is 10, so
    /// index 3 is used and the Message shows "Step 4/10". Any other position deactivates the
    /// cursor, records the new position and shows it to three decimals.
    /// </summary>
    private bool TryGetStepCursor(double externalPosition, ProgramSimulationTimeline timeline, out int cursorIndex)
    {
        if (stepCursorActive &&
            hasLastExternalPosition &&
            Math.Abs(externalPosition - lastExternalPosition) <= 1e-12)
        {
            cursorIndex = Math.Max(0, Math.Min(timeline.Count - 1, stepCursorIndex));
            // The clamped index is written back, so a shorter timeline does not keep an index
            // beyond its end.
            stepCursorIndex = cursorIndex;
            Message = $"Step {cursorIndex + 1}/{timeline.Count}";
            return true;
        }

        stepCursorActive = false;
        hasLastExternalPosition = true;
        lastExternalPosition = externalPosition;
        cursorIndex = -1;
        Message = $"T {externalPosition:0.###}";
        return false;
    }

    /// <summary>
    /// A linear scan using reference equality. An equal but distinct segment object is not matched.
    /// </summary>
    private static int GetSegmentIndex(BakedRobotProgram program, ProgramMotionSegment segment)
    {
        for (var i = 0; i < program.MotionSegments.Count; i++)
        {
            if (ReferenceEquals(program.MotionSegments[i], segment))
            {
                return i;
            }
        }

        return -1;
    }

    private void HideMeshOutputPreview()
    {
        // Guards against calls made before the output parameters exist.
        if (Params.Output.Count <= RobotMeshesOutputIndex)
        {
            return;
        }

        if (Params.Output[RobotMeshesOutputIndex] is IGH_PreviewObject preview)
        {
            preview.Hidden = true;
        }
    }

    private static ToolDefinition? ResolveSourceTool(
        BakedRobotProgram program,
        ProgramMotionSegment segment)
    {
        // The tool comes from the motion command at the segment's command index. It is null when
        // that lookup fails or returns no command.
        return program.TryGetMotionCommand(segment.CommandIndex, out var command) && command is not null
            ? command.Tool
            : null;
    }

    private static BoundingBox BuildPreviewBounds(Plane previewPlane, IReadOnlyList<RhinoPreviewMesh> previewMeshes)
    {
        // The box starts from the plane bounds, with 20 passed as the size argument, and is then
        // grown by each valid mesh under its transform.
        var bounds = MotionPreviewDrawing.GetPlaneBounds(previewPlane, 20d);

        foreach (var preview in previewMeshes)
        {
            // Invalid meshes are skipped so they cannot affect the clipping box.
            if (!preview.Mesh.IsValid)
            {
                continue;
            }

            var meshBounds = preview.Mesh.GetBoundingBox(preview.Transform);
            if (bounds.IsValid)
            {
                bounds.Union(meshBounds);
            }
            else
            {
                bounds = meshBounds;
            }
        }

        return bounds;
    }
}
