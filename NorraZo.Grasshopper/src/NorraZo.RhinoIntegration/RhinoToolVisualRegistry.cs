/*
 * Attaches an optional display mesh and collision mesh to a ToolDefinition instance without
 * changing the tool itself. The table is keyed by reference and does not keep tools alive. Set
 * stores copies of the meshes, and Get returns what was stored or null.
 */
using System;
using System.Runtime.CompilerServices;
using Rhino.Geometry;
using NorraZo.Core.Tools;

namespace NorraZo.RhinoIntegration;

internal static class RhinoToolVisualRegistry
{
    private static readonly ConditionalWeakTable<ToolDefinition, ToolVisual> Visuals = new();

    public static void Set(ToolDefinition tool, Mesh? mesh, Mesh? collisionMesh)
    {
        if (tool is null)
        {
            throw new ArgumentNullException(nameof(tool));
        }

        // Removing first is needed because Add throws on an existing key. Passing two nulls just
        // clears the entry.
        Visuals.Remove(tool);
        if (mesh is not null || collisionMesh is not null)
        {
            // The meshes are duplicated, so later edits by the caller do not change the stored
            // visual.
            Visuals.Add(
                tool,
                new ToolVisual(
                    mesh?.DuplicateMesh(),
                    collisionMesh?.DuplicateMesh()));
        }
    }

    public static ToolVisual? Get(ToolDefinition? tool)
    {
        return tool is not null && Visuals.TryGetValue(tool, out var visual)
            ? visual
            : null;
    }

    internal sealed class ToolVisual
    {
        public ToolVisual(Mesh? mesh, Mesh? collisionMesh)
        {
            Mesh = mesh;
            CollisionMesh = collisionMesh;
        }

        public Mesh? Mesh { get; }

        public Mesh? CollisionMesh { get; }
    }
}
