/*
 * Immutable outcome of a Dashboard program operation: a success flag plus a message. Instances
 * come only from the Success and Failure factories.
 */
namespace NorraZo.Execution.Remote.Dashboard
{
    public sealed class DashboardProgramExecutionResult
    {
        /// <summary>
        /// The private constructor forces callers to state the outcome through a named factory.
        /// </summary>
        private DashboardProgramExecutionResult(bool succeeded, string message)
        {
            Succeeded = succeeded;
            Message = message;
        }

        public bool Succeeded { get; }

        public string Message { get; }

        public static DashboardProgramExecutionResult Success(string message)
        {
            return new DashboardProgramExecutionResult(succeeded: true, message: message);
        }

        public static DashboardProgramExecutionResult Failure(string message)
        {
            return new DashboardProgramExecutionResult(succeeded: false, message: message);
        }
    }
}
