/*
 * Wraps a SampledJointPath behind the older sampled joint-sequence API and forwards sample count,
 * sampling and trimming to it. Trim returns a new wrapper around the trimmed path and leaves this
 * one unchanged. The implicit conversion lets a wrapper be passed wherever a SampledJointPath is
 * expected.
 */
using System;
using NorraZo.Core.Programs;

namespace NorraZo.Execution.Baking
{
    /// <summary>
    /// Compatibility wrapper for code that still consumes the pre-spline sampled
    /// joint-sequence type. New execution code should carry SampledJointPath.
    /// </summary>
    [Obsolete("Use SampledJointPath. This compatibility type will be removed in a future release.")]
    public sealed class LinearJointSequenceCache
    {
        private readonly SampledJointPath path;

        public LinearJointSequenceCache(double[] parameters, double[] jointValues)
        {
            path = new SampledJointPath(parameters, jointValues);
        }

        /// <summary>
        /// Used by Trim; rejects null, so a wrapper built this way never holds a null path.
        /// </summary>
        private LinearJointSequenceCache(SampledJointPath path)
        {
            this.path = path ?? throw new ArgumentNullException(nameof(path));
        }

        public int Count
        {
            get { return path.SampleCount; }
        }

        public double[] Sample(double parameter)
        {
            return path.Sample(parameter);
        }

        public LinearJointSequenceCache Trim(double startParameter, double endParameter)
        {
            return new LinearJointSequenceCache(path.Trim(startParameter, endParameter));
        }

        public static implicit operator SampledJointPath(LinearJointSequenceCache cache)
        {
            // A null wrapper converts to null instead of throwing.
            return cache?.path;
        }
    }
}
