/*
 * Immutable success-or-failure outcome with a message; the private constructor means instances
 * come only from Success and Failure, so Succeeded always matches the factory used.
 */
namespace NorraZo.Execution.Remote.SecondaryTcp
{
    /// <summary>
    /// Result of a secondary TCP URScript upload.
    /// </summary>
    public sealed class SecondaryTcpUploadResult
    {
        private SecondaryTcpUploadResult(bool succeeded, string message)
        {
            Succeeded = succeeded;
            Message = message;
        }

        public bool Succeeded { get; }
        public string Message { get; }

        public static SecondaryTcpUploadResult Success(string message) => new(true, message);
        public static SecondaryTcpUploadResult Failure(string message) => new(false, message);
    }
}
