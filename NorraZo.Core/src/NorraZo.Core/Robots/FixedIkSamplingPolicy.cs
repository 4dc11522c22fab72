/*
 * Offers the first parameter in a caller-supplied list that lies beyond the current one, so a
 * sequential walk steps through the list in its stored order.
 */
using System.Collections.Generic;

namespace NorraZo.Core.Robots
{
    /// <summary>
    /// Visits a fixed, ascending list of path parameters from zero through one.
    /// </summary>
    public sealed class FixedIkSamplingPolicy : SequentialIkSamplingPolicy
    {
        /// <summary>
        /// A candidate within 1e-12 of the current parameter counts as already visited.
        /// </summary>
        private const double ParameterTolerance = 1e-12;
        private readonly List<double> parameters;

        public FixedIkSamplingPolicy(List<double> parameters)
        {
            // The list is kept by reference, so later changes to it affect the parameters offered.
            this.parameters = parameters ?? throw new System.ArgumentNullException(nameof(parameters));
        }

        public override int InitialSampleCapacity
        {
            get { return parameters.Count; }
        }

        /// <summary>
        /// Scans from the start on every call. With {0, 0.5, 1} and current 0 it returns 0.5, then
        /// 1, and then false at 1, with parameter left equal to current.
        /// </summary>
        public override bool TryGetNextParameter(double currentParameter, out double parameter)
        {
            foreach (double candidate in parameters)
            {
                if (candidate > currentParameter + ParameterTolerance)
                {
                    parameter = candidate;
                    return true;
                }
            }

            parameter = currentParameter;
            return false;
        }
    }
}
