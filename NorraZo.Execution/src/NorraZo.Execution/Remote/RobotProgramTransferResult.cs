/*
 * Outcome reported by a transfer adapter, built only through Success or Failure. Success never
 * flags partial remote state. Failure may carry remote paths and that flag, which the delivery
 * operation turns into a warning appended to the failure message. Remote paths are optional in
 * both cases, but a blank URP path later blocks the dashboard load stage.
 */
namespace NorraZo.Execution.Remote
{
    public sealed class RobotProgramTransferResult
    {
        private RobotProgramTransferResult(
            bool succeeded,
            string message,
            string urpRemotePath,
            string scriptRemotePath,
            bool hasPotentialPartialRemoteState)
        {
            Succeeded = succeeded;
            Message = message;
            UrpRemotePath = urpRemotePath;
            ScriptRemotePath = scriptRemotePath;
            HasPotentialPartialRemoteState = hasPotentialPartialRemoteState;
        }

        public bool Succeeded { get; private set; }
        public string Message { get; private set; }
        public string UrpRemotePath { get; private set; }
        public string ScriptRemotePath { get; private set; }
        public bool HasPotentialPartialRemoteState { get; private set; }

        public static RobotProgramTransferResult Success(
            string message,
            string urpRemotePath = null,
            string scriptRemotePath = null)
        {
            return new RobotProgramTransferResult(
                true,
                message,
                urpRemotePath,
                scriptRemotePath,
                false);
        }

        /// <summary>
        /// Defaults to no paths and no partial state, which is how the operation reports a transfer
        /// that threw before any adapter result existed.
        /// </summary>
        public static RobotProgramTransferResult Failure(
            string message,
            string urpRemotePath = null,
            string scriptRemotePath = null,
            bool hasPotentialPartialRemoteState = false)
        {
            return new RobotProgramTransferResult(
                false,
                message,
                urpRemotePath,
                scriptRemotePath,
                hasPotentialPartialRemoteState);
        }
    }
}
