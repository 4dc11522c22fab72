/*
 * Shared helpers for segment interpolators: a required program resolver, an optional profiler that
 * may be null, and CreateSample. CreateSample builds a sample from joint values, adding a
 * dexterity score from UrDexterityCalculator.CalculateDhLess and a pose from the resolver. The
 * joint array is passed to the sample as given, and the segment's active tool is copied onto it.
 */
using System;
using NorraZo.Core.Kinematics;
using NorraZo.Core.Programs;
using NorraZo.Execution.Baking;

namespace NorraZo.Execution.Simulation.Interpolation
{
    internal sealed class SimulationInterpolationContext
    {
        public SimulationInterpolationContext(
            RobotProgramResolver resolver,
            OperationProfiler profiler = null)
        {
            if (resolver == null)
                throw new ArgumentNullException("resolver");

            Resolver = resolver;
            Profiler = profiler;
        }

        public RobotProgramResolver Resolver { get; private set; }
        public OperationProfiler Profiler { get; private set; }

        public double CalculateDexterity(double[] joints)
        {
            return UrDexterityCalculator.CalculateDhLess(joints);
        }

        public ProgramSimulationSample CreateSample(
            ProgramMotionSegment segment,
            double normalizedPosition,
            double localParameter,
            double[] joints)
        {
            return new ProgramSimulationSample(
                segment,
                normalizedPosition,
                localParameter,
                joints,
                CalculateDexterity(joints),
                Resolver.ResolvePose(joints),
                segment.ActiveTool);
        }
    }
}
