/*
 * Contract for one interpolation method: it names the ProgramMotionInterpolation it handles and
 * turns a motion segment, its normalized position, local parameter and shared context into a
 * simulation sample.
 */
using NorraZo.Core.Programs;

namespace NorraZo.Execution.Simulation.Interpolation
{
    internal interface IProgramSegmentInterpolator
    {
        ProgramMotionInterpolation Interpolation { get; }

        ProgramSimulationSample Interpolate(
            ProgramMotionSegment segment,
            double normalizedPosition,
            double localParameter,
            SimulationInterpolationContext context);
    }
}
