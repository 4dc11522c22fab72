/*
 * Turns a robot model name and a base plane into a loaded robot, its name and URDF path, and its
 * collision meshes, visual meshes and joint planes in document units. Results are cached in three
 * layers held in instance fields. The first layer is the loaded robot, keyed by trimmed model name
 * and display unit system. The second is a copy placed at the base pose. The third is the
 * transformed meshes and planes, keyed by that base pose. Loading a different robot clears the two
 * later layers. Any failure becomes an error message plus a remark listing the supported models.
 */
using Grasshopper.Kernel;
using NorraZo.Core.Geometry;
using NorraZo.Core.RobotModel;
using NorraZo.RhinoIntegration;
using Rhino.Geometry;
using NorraZo.Grasshopper.Parameters;

namespace NorraZo.Grasshopper.Components;

public sealed class LoadRobotComponent : GH_Component
{
    /// <summary>
    /// The key has the form "model|unitsystem" and is compared case-insensitively, so "UR10e|X"
    /// matches "ur10e|X".
    /// </summary>
    private string? cachedRobotKey;
    private RobotDefinition? cachedRobot;
    private IReadOnlyList<Mesh>? cachedCollisionMeshes;
    private IReadOnlyList<Mesh>? cachedVisualMeshes;
    private IReadOnlyList<Plane>? cachedJointPlanes;
    /// <summary>
    /// Records the base pose the three output caches were built for; EnsureFrameOutputCache
    /// compares it with the robot's current base frame.
    /// </summary>
    private Pose? cachedOutputBaseFrame;
    /// <summary>
    /// This copy is produced by WithBaseFrame and reused while the requested base pose is equal to
    /// its own.
    /// </summary>
    private RobotDefinition? cachedFramedRobot;

    public LoadRobotComponent()
        : base(
            "Select Robot",
            "SelectRobot",
            "Selects a robot model from the bundled database and assembles its meshes from the URDF.",
            "SelteTor",
            "        Define and Load")
    {
    }

    public override Guid ComponentGuid => new("D009AE08-D278-47D6-9815-D868A1A4AB0D");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter("Robot Model", "M", "Robot model identifier, for example ur10e.", GH_ParamAccess.item);
        // The WorldXY default lets GetData succeed when the input is unwired.
        pManager.AddPlaneParameter("Robot Base Frame", "B", "Optional robot-base plane in document coordinates.", GH_ParamAccess.item, Plane.WorldXY);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(
            new Param_Robot(),
            "Robot",
            "R",
            "Loaded robot definition object.",
            GH_ParamAccess.item);
        pManager.AddTextParameter("Name", "N", "Robot name from the URDF.", GH_ParamAccess.item);
        pManager.AddTextParameter("URDF Path", "U", "Absolute path to the URDF used for loading.", GH_ParamAccess.item);
        pManager.AddMeshParameter("Collision Meshes", "C", "Robot collision meshes loaded from the URDF collision geometry.", GH_ParamAccess.list);
        pManager.AddMeshParameter("Visual Meshes", "V", "Robot visual meshes loaded from the URDF visual geometry.", GH_ParamAccess.list);
        pManager.AddPlaneParameter("Joint Planes", "J", "Robot joint location planes derived from zero-pose ForwardAll kinematics.", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        var robotModel = string.Empty;
        var baseFrame = Plane.WorldXY;
        // The model input has no default, so an unwired input ends the solve silently.
        if (!da.GetData(0, ref robotModel)) return;
        if (!da.GetData(1, ref baseFrame)) return;

        if (string.IsNullOrWhiteSpace(robotModel))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Robot model is required.");
            return;
        }

        try
        {
            // Captured once per solve; its scales convert the base plane to meters and convert the
            // outputs back to document units.
            var unitContext = GrasshopperUnitContext.Capture();
            if (!baseFrame.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Base Frame must be a valid plane.");
                return;
            }

            // The plane is scaled into meters before being compared against or applied to the
            // cached robot.
            var basePose = RhinoGeometryConversions.PoseFromPlane(baseFrame, unitContext.DocumentToMetersScale);
            var robot = GetRobotForBaseFrame(robotModel, unitContext, basePose);
            da.SetData(0, robot);
            da.SetData(1, robot.Name);
            da.SetData(2, robot.SourcePath);
            // Each of the three getters calls EnsureFrameOutputCache; the first call builds all
            // three lists and the other two reuse them.
            da.SetDataList(3, GetCollisionMeshes(robot, unitContext));
            da.SetDataList(4, GetVisualMeshes(robot, unitContext));
            da.SetDataList(5, GetJointPlanes(robot, unitContext));

            foreach (var warning in robot.VisualLoadWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from loading, conversion or output leave the remaining outputs unset for
            // this solve.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);

            // The list is sorted case-insensitively and shown only when it is not blank.
            var availableModels = string.Join(", ", RobotModelDatabase.SupportedModels.OrderBy(model => model, StringComparer.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(availableModels))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Available models: {availableModels}");
            }
        }
    }

    protected override System.Drawing.Bitmap Icon =>
        Plugin.PlaceholderIconFactory.CreateComponentIcon("Select Robot_24x24.png", "SeR");

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    private RobotDefinition GetOrLoadRobot(string robotModel, ProgramUnitContext unitContext)
    {
        // Trimming lets " ur10e " and "ur10e" share one cache entry.
        var normalizedModel = robotModel.Trim();
        // A cache hit needs both the model name and the display unit system to match, because the
        // loader receives the unit context.
        if (cachedRobot is not null &&
            string.Equals(cachedRobotKey, $"{normalizedModel}|{unitContext.DisplayUnitSystem}", StringComparison.OrdinalIgnoreCase))
        {
            return cachedRobot;
        }

        // If Load throws, the key and every cache keep their previous values, so they stay
        // consistent with one another.
        cachedRobot = RobotUrdfLoader.Load(normalizedModel, unitContext);
        cachedRobotKey = $"{normalizedModel}|{unitContext.DisplayUnitSystem}";
        // Clearing is required because the framed-robot and output caches compare only base
        // frames; without it, a new model placed at the same base pose would return the previous
        // model's robot and geometry.
        cachedCollisionMeshes = null;
        cachedVisualMeshes = null;
        cachedJointPlanes = null;
        cachedOutputBaseFrame = null;
        cachedFramedRobot = null;
        return cachedRobot;
    }

    private RobotDefinition GetRobotForBaseFrame(
        string robotModel,
        ProgramUnitContext unitContext,
        Pose baseFrame)
    {
        var robot = GetOrLoadRobot(robotModel, unitContext);
        // Pose equality is the only test here; a change of model is handled by the clearing in
        // GetOrLoadRobot.
        if (cachedFramedRobot is not null &&
            cachedFramedRobot.Kinematics.BaseFrame == baseFrame)
        {
            return cachedFramedRobot;
        }

        cachedFramedRobot = robot.WithBaseFrame(baseFrame);
        return cachedFramedRobot;
    }

    private IReadOnlyList<Mesh> GetCollisionMeshes(RobotDefinition robot, ProgramUnitContext unitContext)
    {
        EnsureFrameOutputCache(robot, unitContext);
        return cachedCollisionMeshes!;
    }

    private IReadOnlyList<Mesh> GetVisualMeshes(RobotDefinition robot, ProgramUnitContext unitContext)
    {
        EnsureFrameOutputCache(robot, unitContext);
        return cachedVisualMeshes!;
    }

    private IReadOnlyList<Plane> GetJointPlanes(RobotDefinition robot, ProgramUnitContext unitContext)
    {
        EnsureFrameOutputCache(robot, unitContext);
        return cachedJointPlanes!;
    }

    private void EnsureFrameOutputCache(RobotDefinition robot, ProgramUnitContext unitContext)
    {
        // The outputs are reused only when they were built for the same base pose and all three
        // lists exist.
        if (cachedOutputBaseFrame == robot.Kinematics.BaseFrame &&
            cachedCollisionMeshes is not null &&
            cachedVisualMeshes is not null &&
            cachedJointPlanes is not null)
        {
            return;
        }

        // The transform maps WorldXY onto the base plane expressed in document units. Joint planes
        // are first scaled from meters to document units, while meshes are transformed as stored.
        var transform = Transform.PlaneToPlane(
            Plane.WorldXY,
            RhinoGeometryConversions.PlaneFromPose(robot.Kinematics.BaseFrame, unitContext.MetersToDocumentScale));
        cachedCollisionMeshes = TransformMeshes(robot.CollisionMeshes, transform);
        cachedVisualMeshes = TransformMeshes(robot.VisualMeshes, transform);
        cachedJointPlanes = robot.JointPlanes
            .Select(unitContext.MetersPlaneToDocument)
            .Select(plane => TransformPlane(plane, transform))
            .ToArray();
        cachedOutputBaseFrame = robot.Kinematics.BaseFrame;
    }

    private static IReadOnlyList<Mesh> TransformMeshes(IReadOnlyList<Mesh> meshes, Transform transform) =>
        meshes
            .Select(mesh =>
            {
                // Duplicating first leaves the robot's stored meshes untouched, so rebuilding the
                // cache never stacks transforms on the same mesh.
                var transformed = mesh.DuplicateMesh();
                transformed.Transform(transform);
                return transformed;
            })
            .ToArray();

    /// <summary>
    /// Plane is a struct, so the transform changes only the local copy, which is then returned.
    /// </summary>
    private static Plane TransformPlane(Plane plane, Transform transform)
    {
        plane.Transform(transform);
        return plane;
    }
}
