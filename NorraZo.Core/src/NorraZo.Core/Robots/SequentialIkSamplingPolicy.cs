/*
 * Base class whose defaults give a starting capacity of eight samples, no retry after a failed
 * solve and acceptance of every solution. Only the choice of the next parameter must be supplied.
 */
namespace NorraZo.Core.Robots
{
    /// <summary>
    /// Decides which path parameters a sequential inverse-kinematics walk visits.
    /// </summary>
    public abstract class SequentialIkSamplingPolicy
    {
        public virtual int InitialSampleCapacity
        {
            get { return 8; }
        }

        public abstract bool TryGetNextParameter(double currentParameter, out double parameter);

        public virtual bool RetryFailedSolve()
        {
            return false;
        }

        public virtual bool AcceptSample(double parameter, double[] joints, double[] nextJoints)
        {
            return true;
        }
    }
}
