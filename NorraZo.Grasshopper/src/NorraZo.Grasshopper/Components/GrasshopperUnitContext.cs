/*
 * Builds the program unit context from the active Rhino document's model unit system, throwing
 * InvalidOperationException when no document is active.
 */
using System;
using Rhino;
using NorraZo.RhinoIntegration;

namespace NorraZo.Grasshopper.Components;

internal static class GrasshopperUnitContext
{
    public static ProgramUnitContext Capture()
    {
        return new ProgramUnitContext(
            (RhinoDoc.ActiveDoc ?? throw new InvalidOperationException(
                "An active Rhino document with a concrete unit system is required."))
                .ModelUnitSystem);
    }
}
