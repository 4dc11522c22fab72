/*
 * Immutable description of one delivery, created only through the two factory methods, which fix
 * the transport. ForSecondaryTcp supplies the secondary TCP client's default port, no password, an
 * empty remote folder, and no URP or delivery execution options. ForSftp takes all of these from
 * the caller. The private constructor replaces nulls with defaults, so
 * RobotProgramDeliveryOperation can read every option without null checks.
 */
using System;
using NorraZo.Core.Programs;
using NorraZo.Execution.Export.UrScript;
using NorraZo.Execution.Remote.SecondaryTcp;
using NorraZo.Execution.Remote.Sftp;

namespace NorraZo.Execution.Remote
{
    public sealed class RobotProgramDeliveryRequest
    {
        private RobotProgramDeliveryRequest(
            BakedRobotProgram program,
            RobotProgramTransport transport,
            string host,
            string password,
            int port,
            string remoteFolder,
            ProgramExecutionOptions executionOptions,
            UrpDocumentOptions urpOptions,
            RobotProgramDeliveryExecutionOptions deliveryExecutionOptions)
        {
            // The program is the only required argument. A null host becomes empty, which host
            // normalization later rejects, while a null password is kept as null.
            Program = program ?? throw new ArgumentNullException("program");
            Transport = transport;
            Host = host ?? string.Empty;
            Password = password;
            Port = port;
            RemoteFolder = remoteFolder ?? string.Empty;
            ExecutionOptions = executionOptions ?? ProgramExecutionOptions.Default;
            UrpOptions = urpOptions ?? UrpDocumentOptions.Default;
            // A missing delivery option set means None, so no dashboard load, start or verify is
            // attempted.
            DeliveryExecutionOptions = deliveryExecutionOptions
                ?? RobotProgramDeliveryExecutionOptions.None;
        }

        public BakedRobotProgram Program { get; private set; }
        public RobotProgramTransport Transport { get; private set; }
        public string Host { get; private set; }
        public string Password { get; private set; }
        public int Port { get; private set; }
        public string RemoteFolder { get; private set; }
        public ProgramExecutionOptions ExecutionOptions { get; private set; }
        public UrpDocumentOptions UrpOptions { get; private set; }
        public RobotProgramDeliveryExecutionOptions DeliveryExecutionOptions { get; private set; }

        /// <summary>
        /// Secondary TCP requests always carry None for delivery execution, and the operation skips
        /// the dashboard stages for this transport anyway.
        /// </summary>
        public static RobotProgramDeliveryRequest ForSecondaryTcp(
            BakedRobotProgram program,
            string host,
            ProgramExecutionOptions executionOptions = null)
        {
            return new RobotProgramDeliveryRequest(
                program,
                RobotProgramTransport.SecondaryTcp,
                host,
                null,
                SecondaryTcpRobotClient.DefaultPort,
                string.Empty,
                executionOptions,
                null,
                null);
        }

        /// <summary>
        /// Port and remote folder are stored as given, without range or format checks.
        /// </summary>
        public static RobotProgramDeliveryRequest ForSftp(
            BakedRobotProgram program,
            string host,
            string password,
            int port,
            string remoteFolder,
            ProgramExecutionOptions executionOptions = null,
            UrpDocumentOptions urpOptions = null,
            RobotProgramDeliveryExecutionOptions deliveryExecutionOptions = null)
        {
            return new RobotProgramDeliveryRequest(
                program,
                RobotProgramTransport.Sftp,
                host,
                password,
                port,
                remoteFolder,
                executionOptions,
                urpOptions,
                deliveryExecutionOptions);
        }
    }
}
