/*
 * Immutable holders for robot visualization results. Meshes and joint planes are kept for display,
 * and transforms with the flange and TCP planes describe one pose.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace NorraZo.RhinoIntegration;

/// <summary>
/// Each list must be non-null but may be empty; the lists are kept as passed, not copied.
/// </summary>
public sealed class RobotVisualPose
{
    public RobotVisualPose(
        IReadOnlyList<Mesh> visualMeshes,
        IReadOnlyList<Mesh> collisionMeshes,
        IReadOnlyList<Plane> jointPlanes)
    {
        VisualMeshes = visualMeshes ?? throw new ArgumentNullException(nameof(visualMeshes));
        CollisionMeshes = collisionMeshes ?? throw new ArgumentNullException(nameof(collisionMeshes));
        JointPlanes = jointPlanes ?? throw new ArgumentNullException(nameof(jointPlanes));
    }

    public IReadOnlyList<Mesh> VisualMeshes { get; }

    public IReadOnlyList<Mesh> CollisionMeshes { get; }

    public IReadOnlyList<Plane> JointPlanes { get; }
}

/// <summary>
/// Null lists throw ArgumentNullException. The planes are stored as given.
/// </summary>
public sealed class RobotVisualPoseState
{
    public RobotVisualPoseState(
        IReadOnlyList<Transform> poseTransforms,
        IReadOnlyList<Transform> forwardTransforms,
        IReadOnlyList<Plane> jointPlanes,
        Plane flangePlane,
        Plane tcpPlane)
    {
        PoseTransforms = poseTransforms ?? throw new ArgumentNullException(nameof(poseTransforms));
        ForwardTransforms = forwardTransforms ?? throw new ArgumentNullException(nameof(forwardTransforms));
        JointPlanes = jointPlanes ?? throw new ArgumentNullException(nameof(jointPlanes));
        FlangePlane = flangePlane;
        TcpPlane = tcpPlane;
    }

    public IReadOnlyList<Transform> PoseTransforms { get; }

    public IReadOnlyList<Transform> ForwardTransforms { get; }

    public Plane FlangePlane { get; }

    public Plane TcpPlane { get; }

    public IReadOnlyList<Plane> JointPlanes { get; }
}
