/*
 * Immutable outcome of a Dashboard load attempt. It separates a successful load, a refusal because
 * the robot is not in Remote mode, and any other failure. Only code in the same assembly can
 * create instances.
 */
namespace NorraZo.Execution.Remote.Dashboard
{
    public sealed class DashboardProgramLoadResult
    {
        private DashboardProgramLoadResult(bool loaded, bool remoteModeRequired, string message)
        {
            Loaded = loaded;
            RemoteModeRequired = remoteModeRequired;
            Message = message;
        }

        public bool Loaded { get; }

        public bool RemoteModeRequired { get; }

        public string Message { get; }

        /// <summary>
        /// The success message embeds the path exactly as passed in.
        /// </summary>
        internal static DashboardProgramLoadResult Success(string remoteProgramPath)
        {
            return new DashboardProgramLoadResult(
                loaded: true,
                remoteModeRequired: false,
                message: "Program loaded: " + remoteProgramPath);
        }

        /// <summary>
        /// This is the only factory that sets RemoteModeRequired, so callers can tell a mode
        /// problem apart from a communication failure.
        /// </summary>
        internal static DashboardProgramLoadResult RemoteModeUnavailable()
        {
            return new DashboardProgramLoadResult(
                loaded: false,
                remoteModeRequired: true,
                message: "Program was uploaded but not loaded because the robot is not in Remote mode.");
        }

        /// <summary>
        /// A generic failure has both flags false and carries the caller's message unchanged.
        /// </summary>
        internal static DashboardProgramLoadResult Failure(string message)
        {
            return new DashboardProgramLoadResult(
                loaded: false,
                remoteModeRequired: false,
                message: message);
        }
    }
}
