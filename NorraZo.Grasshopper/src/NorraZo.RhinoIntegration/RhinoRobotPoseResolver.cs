/*
 * Turns joint values into Rhino geometry for a robot. A kinematic resolver, built from the robot's
 * kinematics, yields pose and forward matrices. These are converted to Rhino transforms, scaled
 * from meters to document units and placed on the robot's base frame. Those pose transforms then
 * drive the joint planes, the flange and TCP planes, and the visual or collision meshes. Each
 * entry point that takes joints validates the array before solving. AdaptPoseState also accepts an
 * already solved kinematic state.
 */
using System;
using System.Collections.Generic;
using NorraZo.Core.Kinematics;
using NorraZo.Core.Posing;
using NorraZo.Core.Tools;

namespace NorraZo.RhinoIntegration;

public sealed class RhinoRobotPoseResolver
{
    private readonly RobotDefinition robot;
    private RobotKinematicPoseResolver kinematicPoseResolver;
    private readonly ProgramUnitContext unitContext;

    public RhinoRobotPoseResolver(RobotDefinition robot, ProgramUnitContext unitContext)
    {
        this.robot = robot ?? throw new ArgumentNullException(nameof(robot));
        this.unitContext = unitContext ?? throw new ArgumentNullException(nameof(unitContext));
    }

    /// <summary>
    /// The resolver is created from robot.Kinematics on first access and reused for every later
    /// call.
    /// </summary>
    private RobotKinematicPoseResolver KinematicPoseResolver =>
        kinematicPoseResolver ??= new RobotKinematicPoseResolver(robot.Kinematics);

    /// <summary>
    /// Solves once and feeds the same pose transforms to both mesh sets, so visual and collision
    /// meshes match; no tool is passed.
    /// </summary>
    public RobotVisualPose Resolve(double[] joints)
    {
        RobotVisualPoseState poseState = ResolvePoseState(joints);
        return new RobotVisualPose(
            ResolveVisualMeshes(poseState.PoseTransforms),
            ResolveCollisionMeshes(poseState.PoseTransforms),
            poseState.JointPlanes);
    }

    /// <summary>
    /// Uses forward transforms instead of pose transforms, with the same base placement and unit
    /// scaling.
    /// </summary>
    public IReadOnlyList<Rhino.Geometry.Transform> ResolveForwardTransforms(double[] joints)
    {
        ValidateJoints(joints);
        return ConvertToRhinoTransforms(KinematicPoseResolver.ResolveForwardTransforms(joints));
    }

    public IReadOnlyList<Rhino.Geometry.Transform> ResolvePoseTransforms(double[] joints)
    {
        ValidateJoints(joints);
        return ConvertToRhinoTransforms(KinematicPoseResolver.Resolve(joints).PoseTransforms);
    }

    public RobotVisualPoseState ResolvePoseState(double[] joints, ToolKinematicState tool = null)
    {
        ValidateJoints(joints);
        return AdaptPoseState(KinematicPoseResolver.Resolve(joints), tool);
    }

    public RobotVisualPoseState AdaptPoseState(RobotKinematicPoseState kinematicPoseState, ToolKinematicState tool = null)
    {
        if (kinematicPoseState == null)
        {
            throw new ArgumentNullException(nameof(kinematicPoseState));
        }

        // Robot definitions own the base frame because kinematics itself is pose-math only.
        // The adapter keeps that app-level placement material while returning Rhino transforms.
        IReadOnlyList<Rhino.Geometry.Transform> poseTransforms = ConvertToRhinoTransforms(kinematicPoseState.PoseTransforms);
        IReadOnlyList<Rhino.Geometry.Transform> forwardTransforms = ConvertToRhinoTransforms(kinematicPoseState.ForwardTransforms);
        // The base frame is applied to the meter-space pose before scaling, so the flange plane
        // lands in the same document frame as the converted transforms.
        Rhino.Geometry.Plane flangePlane = RhinoGeometryConversions.PlaneFromPose(
            robot.Kinematics.BaseFrame * kinematicPoseState.FlangePose,
            unitContext.MetersToDocumentScale);
        // A null tool is handed to GetTcpPose unchanged.
        Rhino.Geometry.Plane tcpPlane = RhinoGeometryConversions.PlaneFromPose(
            robot.Kinematics.BaseFrame * kinematicPoseState.GetTcpPose(tool),
            unitContext.MetersToDocumentScale);

        return new RobotVisualPoseState(
            poseTransforms,
            forwardTransforms,
            TransformJointPlanes(poseTransforms),
            flangePlane,
            tcpPlane);
    }

    public IReadOnlyList<Rhino.Geometry.Mesh> ResolveVisualMeshes(IReadOnlyList<Rhino.Geometry.Transform> poseTransforms)
    {
        return ResolveMeshes(RobotMeshKind.Visual, poseTransforms);
    }

    public IReadOnlyList<Rhino.Geometry.Mesh> ResolveCollisionMeshes(IReadOnlyList<Rhino.Geometry.Transform> poseTransforms)
    {
        return ResolveMeshes(RobotMeshKind.Collision, poseTransforms);
    }

    public IReadOnlyList<Rhino.Geometry.Mesh> ResolveMeshes(
        RobotMeshKind meshKind,
        IReadOnlyList<Rhino.Geometry.Transform> poseTransforms)
    {
        // BuildRobot places meshes of the requested kind under the given transforms, and
        // CreateOutputCopies produces the list returned to callers.
        return RhinoPoseMeshAssembler.CreateOutputCopies(RhinoPoseMeshAssembler.BuildRobot(robot, poseTransforms, meshKind));
    }

    private IReadOnlyList<Rhino.Geometry.Plane> TransformJointPlanes(
        IReadOnlyList<Rhino.Geometry.Transform> poseTransforms)
    {
        var transformedPlanes = new List<Rhino.Geometry.Plane>(robot.JointPlaneDefinitions.Count);

        // Extra definitions or extra transforms are dropped: 7 definitions with 6 transforms yield
        // 6 planes.
        int planeCount = Math.Min(robot.JointPlaneDefinitions.Count, poseTransforms.Count);
        for (int i = 0; i < planeCount; i++)
        {
            // The first plane is the base frame itself; its definition plane and poseTransforms[0]
            // are not used.
            if (i == 0)
            {
                transformedPlanes.Add(RhinoGeometryConversions.PlaneFromPose(
                    robot.Kinematics.BaseFrame,
                    unitContext.MetersToDocumentScale));
                continue;
            }

            // Publish the current definition plane under this exact preview transform.
            Rhino.Geometry.Plane plane = unitContext.MetersPlaneToDocument(robot.JointPlaneDefinitions[i].Plane);
            // The definition plane was scaled into document units first because this transform
            // already carries document units and base placement.
            plane.Transform(poseTransforms[i]);
            transformedPlanes.Add(plane);
        }

        return transformedPlanes;
    }

    private IReadOnlyList<Rhino.Geometry.Transform> ConvertToRhinoTransforms(
        IReadOnlyList<Matrix4x4D> sourceTransforms)
    {
        var convertedTransforms = new Rhino.Geometry.Transform[sourceTransforms.Count];
        // Built once per call, this maps world XY onto the base frame plane so that each
        // base-relative matrix ends up in document space.
        Rhino.Geometry.Transform basePlaneTransform = Rhino.Geometry.Transform.PlaneToPlane(
            Rhino.Geometry.Plane.WorldXY,
            RhinoGeometryConversions.PlaneFromPose(robot.Kinematics.BaseFrame, unitContext.MetersToDocumentScale));

        for (int i = 0; i < convertedTransforms.Length; i++)
        {
            Rhino.Geometry.Transform convertedTransform = RhinoKinematicTransformConverter.MatrixToTransform(
                sourceTransforms[i],
                unitContext.MetersToDocumentScale);
            // Rhino transforms compose right to left, so the base placement is applied after the
            // converted matrix.
            convertedTransforms[i] = basePlaneTransform * convertedTransform;
        }

        return convertedTransforms;
    }

    private static void ValidateJoints(double[] joints)
    {
        if (joints == null)
        {
            throw new ArgumentNullException(nameof(joints));
        }

        // The length must equal SampledJointCount exactly, so shorter or longer arrays are
        // rejected rather than padded or truncated.
        if (joints.Length != RobotKinematicPoseResolver.SampledJointCount)
        {
            throw new ArgumentException("Joint values must contain exactly 6 values.", nameof(joints));
        }
    }
}
