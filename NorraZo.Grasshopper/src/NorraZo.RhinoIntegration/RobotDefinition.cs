/*
 * Holds one loaded robot: identifying strings, link and joint meshes in visual and collision sets,
 * joint planes, the kinematic definition and load warnings. The public constructor validates its
 * inputs and re-wraps every mesh entry, and each wrapper duplicates its mesh, so caller-held
 * meshes stay separate. Joint planes are recomputed from the kinematics at all-zero joint values,
 * and the supplied planes contribute only names and types. WithBaseFrame builds a second instance
 * through the private constructor that shares every array with the source and replaces only the
 * kinematics. This class does not write to those arrays after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraZo.Core.Kinematics;
using NorraZo.Core.RobotModel;
using NorraZo.Core.Posing;
using CorePose = NorraZo.Core.Geometry.Pose;

namespace NorraZo.RhinoIntegration
{
    /// <summary>Loaded robot data plus cached zero-pose visual geometry.</summary>
    public sealed class RobotDefinition
    {
        private readonly RobotLinkMesh[] collisionLinkMeshes;
        private readonly RobotLinkMesh[] visualLinkMeshes;
        private readonly RobotJointMesh[] collisionJointMeshes;
        private readonly RobotJointMesh[] visualJointMeshes;
        private readonly RobotJointPlane[] jointPlanes;
        private readonly string[] visualLoadWarnings;

        /// <summary>
        /// Blank model, name or source path throws ArgumentException, and a null collection throws
        /// ArgumentNullException. Empty collections are accepted.
        /// </summary>
        public RobotDefinition(
            string model,
            string name,
            string sourcePath,
            IEnumerable<RobotLinkMesh> collisionLinkMeshes,
            IEnumerable<RobotLinkMesh> visualLinkMeshes,
            IEnumerable<RobotJointMesh> collisionJointMeshes,
            IEnumerable<RobotJointMesh> visualJointMeshes,
            IEnumerable<RobotJointPlane> jointPlanes,
            RobotKinematicDefinition kinematics,
            IEnumerable<string> visualLoadWarnings)
        {
            if (string.IsNullOrWhiteSpace(model))
            {
                throw new ArgumentException("Robot model is required.", nameof(model));
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Robot name is required.", nameof(name));
            }

            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                throw new ArgumentException("Robot source path is required.", nameof(sourcePath));
            }

            Model = model;
            Name = name;
            SourcePath = sourcePath;
            // Re-wrapping runs each wrapper constructor again, which duplicates its mesh, so later
            // edits to the caller's objects do not reach this definition.
            this.collisionLinkMeshes = (collisionLinkMeshes ?? throw new ArgumentNullException(nameof(collisionLinkMeshes)))
                .Select(mesh => new RobotLinkMesh(mesh.LinkName, mesh.SourcePath, mesh.Mesh)).ToArray();
            this.visualLinkMeshes = (visualLinkMeshes ?? throw new ArgumentNullException(nameof(visualLinkMeshes)))
                .Select(mesh => new RobotLinkMesh(mesh.LinkName, mesh.SourcePath, mesh.Mesh)).ToArray();
            this.collisionJointMeshes = (collisionJointMeshes ?? throw new ArgumentNullException(nameof(collisionJointMeshes)))
                .Select(jointMesh => new RobotJointMesh(jointMesh.Name, jointMesh.LinkName, jointMesh.Mesh, jointMesh.MotionIndex)).ToArray();
            this.visualJointMeshes = (visualJointMeshes ?? throw new ArgumentNullException(nameof(visualJointMeshes)))
                .Select(jointMesh => new RobotJointMesh(jointMesh.Name, jointMesh.LinkName, jointMesh.Mesh, jointMesh.MotionIndex)).ToArray();
            Kinematics = kinematics ?? throw new ArgumentNullException(nameof(kinematics));
            // The supplied joint planes are not stored as given. They are replaced by
            // forward-kinematics frames at zero joint values.
            this.jointPlanes = CreateZeroPoseJointPlanes(
                Kinematics,
                jointPlanes ?? throw new ArgumentNullException(nameof(jointPlanes)));
            // Blank or whitespace warnings are dropped, so an empty list means there was nothing
            // worth reporting.
            this.visualLoadWarnings = (visualLoadWarnings ?? throw new ArgumentNullException(nameof(visualLoadWarnings)))
                .Where(warning => !string.IsNullOrWhiteSpace(warning))
                .ToArray();
        }


        /// <summary>
        /// Array and string references are shared rather than copied. This keeps WithBaseFrame
        /// cheap for robots with many meshes.
        /// </summary>
        private RobotDefinition(RobotDefinition source, RobotKinematicDefinition kinematics)
        {
            Model = source.Model;
            Name = source.Name;
            SourcePath = source.SourcePath;
            collisionLinkMeshes = source.collisionLinkMeshes;
            visualLinkMeshes = source.visualLinkMeshes;
            collisionJointMeshes = source.collisionJointMeshes;
            visualJointMeshes = source.visualJointMeshes;
            jointPlanes = source.jointPlanes;
            Kinematics = kinematics;
            visualLoadWarnings = source.visualLoadWarnings;
        }

        public string Model { get; }
        public string Name { get; }
        public string SourcePath { get; }
        public IReadOnlyList<RobotLinkMesh> CollisionLinkMeshes => collisionLinkMeshes;
        public IReadOnlyList<RobotLinkMesh> VisualLinkMeshes => visualLinkMeshes;
        public IReadOnlyList<RobotJointMesh> CollisionJointMeshes => collisionJointMeshes;
        public IReadOnlyList<RobotJointMesh> VisualJointMeshes => visualJointMeshes;

        public IReadOnlyList<RobotLinkMesh> GetLinkMeshes(RobotMeshKind meshKind) => meshKind switch
        {
            RobotMeshKind.Visual => visualLinkMeshes,
            RobotMeshKind.Collision => collisionLinkMeshes,
            _ => throw new ArgumentOutOfRangeException(nameof(meshKind), meshKind, null)
        };

        public IReadOnlyList<RobotJointMesh> GetJointMeshes(RobotMeshKind meshKind) => meshKind switch
        {
            RobotMeshKind.Visual => visualJointMeshes,
            RobotMeshKind.Collision => collisionJointMeshes,
            _ => throw new ArgumentOutOfRangeException(nameof(meshKind), meshKind, null)
        };

        /// <summary>
        /// Every call duplicates every joint mesh, so callers get geometry they may edit freely.
        /// The CollisionMeshes and VisualMeshes properties below allocate again on each access.
        /// </summary>
        public IReadOnlyList<Rhino.Geometry.Mesh> GetMeshes(RobotMeshKind meshKind)
        {
            return GetJointMeshes(meshKind).Select(jointMesh => jointMesh.Mesh.DuplicateMesh()).ToArray();
        }
        public IReadOnlyList<RobotJointPlane> JointPlaneDefinitions => jointPlanes;
        public IReadOnlyList<Rhino.Geometry.Mesh> CollisionMeshes => GetMeshes(RobotMeshKind.Collision);
        public IReadOnlyList<Rhino.Geometry.Mesh> VisualMeshes => GetMeshes(RobotMeshKind.Visual);
        /// <summary>
        /// Projects the stored planes into a new array on each access.
        /// </summary>
        public IReadOnlyList<Rhino.Geometry.Plane> JointPlanes => jointPlanes.Select(jointPlane => jointPlane.Plane).ToArray();
        public RobotDhParameters DhParameters => Kinematics.DhParameters;
        public IReadOnlyList<string> VisualLoadWarnings => visualLoadWarnings;
        public JointPositionLimits JointPositionLimits => Kinematics.JointPositionLimits;
        public RobotKinematicDefinition Kinematics { get; }

        /// <summary>
        /// Returns this instance when the new frame compares equal to the current one, so repeated
        /// calls with an unchanged frame allocate nothing.
        /// </summary>
        public RobotDefinition WithBaseFrame(CorePose baseFrame)
        {
            return Kinematics.BaseFrame == baseFrame
                ? this
                : new RobotDefinition(this, Kinematics.WithBaseFrame(baseFrame));
        }

        /// <summary>
        /// The count shown is the number of collision joint meshes. The frame is printed as
        /// position then rotation-vector components, each rounded to three decimals.
        /// </summary>
        public override string ToString()
        {
            var frame = Kinematics.BaseFrame;
            var rotation = frame.ToRotationVector();
            return $"{Model} ({collisionJointMeshes.Length} joint meshes, base frame: " +
                   $"[{frame.Position.X:0.###}, {frame.Position.Y:0.###}, {frame.Position.Z:0.###}, " +
                   $"{rotation.X:0.###}, {rotation.Y:0.###}, {rotation.Z:0.###}])";
        }

        /// <summary>
        /// The number of planes follows the forward-kinematics result, not the metadata. Metadata
        /// supplies only the name and type for matching indices, and its plane is discarded.
        /// Example: 3 metadata entries and 7 transforms keep the given names for indices 0 to 2 and
        /// name indices 3 to 6 "joint_3" to "joint_6" with type "revolute". Index 0 becomes "base"
        /// only when no metadata exists at all.
        /// </summary>
        private static RobotJointPlane[] CreateZeroPoseJointPlanes(
            RobotKinematicDefinition kinematics,
            IEnumerable<RobotJointPlane> metadataPlanes)
        {
            RobotJointPlane[] metadata = metadataPlanes.ToArray();
            IReadOnlyList<NorraZo.Core.Kinematics.Matrix4x4D> transforms =
                new RobotKinematicPoseResolver(kinematics).ResolveForwardTransforms(new double[RobotKinematicPoseResolver.SampledJointCount]);
            RobotJointPlane[] planes = new RobotJointPlane[transforms.Count];
            for (int index = 0; index < transforms.Count; index++)
            {
                RobotJointPlane fallback = index < metadata.Length ? metadata[index] :
                    new RobotJointPlane(index == 0 ? "base" : $"joint_{index}", index == 0 ? "base" : "revolute", Rhino.Geometry.Plane.WorldXY);
                planes[index] = new RobotJointPlane(fallback.Name, fallback.Type, RhinoKinematicTransformConverter.MatrixToPlane(transforms[index]));
            }

            return planes;
        }
    }

    /// <summary>
    /// A named joint frame. Name and type must be non-blank, but the plane is stored without a
    /// validity check.
    /// </summary>
    public sealed class RobotJointPlane
    {
        public RobotJointPlane(string name, string type, Rhino.Geometry.Plane plane)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Joint name is required.", nameof(name));
            }

            if (string.IsNullOrWhiteSpace(type))
            {
                throw new ArgumentException("Joint type is required.", nameof(type));
            }

            Name = name;
            Type = type;
            Plane = plane;
        }

        public string Name { get; }
        public string Type { get; }
        public Rhino.Geometry.Plane Plane { get; }
    }

    /// <summary>
    /// A mesh tied to a joint, with MotionIndex selecting which pose transform moves it (zero by
    /// default). Negative indices throw.
    /// </summary>
    public sealed class RobotJointMesh
    {
        public RobotJointMesh(string name, string linkName, Rhino.Geometry.Mesh mesh, int motionIndex = 0)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Joint name is required.", nameof(name));
            }

            if (string.IsNullOrWhiteSpace(linkName))
            {
                throw new ArgumentException("Link name is required.", nameof(linkName));
            }

            if (motionIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(motionIndex), "Motion index cannot be negative.");
            }

            Name = name;
            LinkName = linkName;
            // The stored mesh is a private duplicate, but the property returns that same instance,
            // so edits through it change this joint mesh.
            Mesh = mesh?.DuplicateMesh() ?? throw new ArgumentNullException(nameof(mesh));
            MotionIndex = motionIndex;
        }

        public string Name { get; }
        public string LinkName { get; }
        public Rhino.Geometry.Mesh Mesh { get; }
        public int MotionIndex { get; }
    }

    /// <summary>Single link mesh loaded from a per-link file.</summary>
    public sealed class RobotLinkMesh
    {
        /// <summary>
        /// Both strings must be non-blank, and the mesh is duplicated on entry. A null mesh throws
        /// ArgumentNullException.
        /// </summary>
        public RobotLinkMesh(string linkName, string sourcePath, Rhino.Geometry.Mesh mesh)
        {
            if (string.IsNullOrWhiteSpace(linkName))
            {
                throw new ArgumentException("Link name is required.", nameof(linkName));
            }

            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                throw new ArgumentException("Mesh source path is required.", nameof(sourcePath));
            }

            LinkName = linkName;
            SourcePath = sourcePath;
            Mesh = mesh?.DuplicateMesh() ?? throw new ArgumentNullException(nameof(mesh));
        }

        public string LinkName { get; }
        public string SourcePath { get; }
        public Rhino.Geometry.Mesh Mesh { get; }
    }
}
