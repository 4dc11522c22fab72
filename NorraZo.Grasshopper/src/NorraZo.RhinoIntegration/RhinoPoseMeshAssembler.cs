/*
 * Places a robot's per-joint meshes and an optional tool mesh for one pose, producing
 * RhinoPreviewMesh pairs of a shared mesh and its placing transform. Build runs BuildRobot and
 * BuildTool and places the robot parts first, then the tool. A preview either draws itself under a
 * pushed model transform or, through CreateOutputCopies, becomes a transformed duplicate. The
 * preview values hold the definition's own meshes, so only CreateOutputCopies leaves geometry that
 * callers may edit.
 */
using System;
using Rhino.Display;
using Rhino.Geometry;
using NorraZo.Core.Tools;

namespace NorraZo.RhinoIntegration
{
    /// <summary>
    /// One-pose convenience assembly for output and very small-scene drawing. Not the hot drawing path.
    /// </summary>
    internal static class RhinoPoseMeshAssembler
    {
        public static RhinoPreviewMesh[] Build(
            RobotDefinition robot,
            System.Collections.Generic.IReadOnlyList<Rhino.Geometry.Transform> poseTransforms,
            RobotMeshKind meshKind,
            ToolDefinition tool,
            Plane flangePlane,
            out bool usedDefaultToolMeshFallback)
        {
            var robotMeshes = BuildRobot(robot, poseTransforms, meshKind);
            var toolMeshes = BuildTool(tool, flangePlane, meshKind, out usedDefaultToolMeshFallback);
            // When there is no tool, the robot array is returned directly to avoid a second
            // allocation and copy.
            if (toolMeshes.Length == 0) return robotMeshes;
            var combined = new RhinoPreviewMesh[robotMeshes.Length + toolMeshes.Length];
            Array.Copy(robotMeshes, combined, robotMeshes.Length);
            Array.Copy(toolMeshes, 0, combined, robotMeshes.Length, toolMeshes.Length);
            return combined;
        }

        public static RhinoPreviewMesh[] BuildRobot(
            RobotDefinition robot,
            System.Collections.Generic.IReadOnlyList<Rhino.Geometry.Transform> poseTransforms,
            RobotMeshKind meshKind)
        {
            if (robot == null) throw new ArgumentNullException(nameof(robot));
            if (poseTransforms == null) throw new ArgumentNullException(nameof(poseTransforms));
            var source = robot.GetJointMeshes(meshKind);
            var result = new RhinoPreviewMesh[source.Count];
            for (int index = 0; index < source.Count; index++)
            {
                RobotJointMesh meshPart = source[index];
                int motionIndex = meshPart.MotionIndex;
                // Parts whose MotionIndex has no matching pose transform stay at identity. For
                // example, with 7 transforms a part with index 9 is drawn where its mesh was
                // modelled.
                Rhino.Geometry.Transform transform = motionIndex >= 0 && motionIndex < poseTransforms.Count
                    ? poseTransforms[motionIndex]
                    : Rhino.Geometry.Transform.Identity;
                // The mesh is referenced, not duplicated, so each preview shares geometry with the
                // RobotDefinition.
                result[index] = new RhinoPreviewMesh(meshPart.Mesh, transform);
            }
            return result;
        }

        public static System.Collections.Generic.IReadOnlyList<Rhino.Geometry.Mesh> CreateOutputCopies(System.Collections.Generic.IReadOnlyList<RhinoPreviewMesh> previewMeshes)
        {
            var outputs = new System.Collections.Generic.List<Rhino.Geometry.Mesh>(previewMeshes.Count);
            foreach (RhinoPreviewMesh preview in previewMeshes)
            {
                // Duplicating before transforming keeps the shared definition meshes unchanged.
                // Each output gets the pose baked into its vertices.
                Rhino.Geometry.Mesh copy = preview.Mesh.DuplicateMesh();
                copy.Transform(preview.Transform);
                outputs.Add(copy);
            }
            return outputs;
        }

        /// <summary>
        /// Returns an empty array, with the flag left false, when there is no tool, the flange
        /// plane is invalid, no registered visual exists, or the chosen mesh is null. Any other
        /// meshKind throws.
        /// </summary>
        private static RhinoPreviewMesh[] BuildTool(ToolDefinition tool, Plane flangePlane, RobotMeshKind meshKind, out bool usedDefaultMeshFallback)
        {
            usedDefaultMeshFallback = false;
            if (tool == null || !flangePlane.IsValid) return Array.Empty<RhinoPreviewMesh>();
            RhinoToolVisualRegistry.ToolVisual visual = RhinoToolVisualRegistry.Get(tool);
            if (visual == null) return Array.Empty<RhinoPreviewMesh>();
            Mesh toolMesh = meshKind switch
            {
                RobotMeshKind.Visual => visual.Mesh,
                RobotMeshKind.Collision => visual.CollisionMesh ?? visual.Mesh,
                _ => throw new ArgumentOutOfRangeException(nameof(meshKind), meshKind, null)
            };
            // Becomes true only when collision geometry was requested, the tool has none, and a
            // visual mesh was substituted.
            usedDefaultMeshFallback = meshKind == RobotMeshKind.Collision && visual.CollisionMesh == null && toolMesh != null;
            if (toolMesh == null) return Array.Empty<RhinoPreviewMesh>();
            // The tool mesh is modelled with its flange on world XY, so mapping WorldXY onto the
            // flange plane mounts it there.
            Rhino.Geometry.Transform transform = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, flangePlane);
            return new[] { new RhinoPreviewMesh(toolMesh, transform) };
        }
    }

    /// <summary>
    /// A mesh paired with the transform that places it. It is drawn through the display model
    /// transform instead of being copied and transformed.
    /// </summary>
    internal readonly struct RhinoPreviewMesh
    {
        public RhinoPreviewMesh(Mesh mesh, Rhino.Geometry.Transform transform)
        {
            Mesh = mesh;
            Transform = transform;
        }
        public Mesh Mesh { get; }
        public Rhino.Geometry.Transform Transform { get; }
        public void Draw(DisplayPipeline display, DisplayMaterial material)
        {
            // Push and pop are paired in try/finally so a draw failure does not leave this
            // transform on the pipeline stack for later draws.
            display.PushModelTransform(Transform);
            try { display.DrawMeshShaded(Mesh, material); }
            finally { display.PopModelTransform(); }
        }
    }
}
