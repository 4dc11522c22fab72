/*
 * Maps a transport to one of two adapters held for the factory's lifetime, so every Create call
 * for a given transport returns the same instance.
 */
using System;

namespace NorraZo.Execution.Remote
{
    public sealed class RobotProgramTransferAdapterFactory : IRobotProgramTransferAdapterFactory
    {
        private readonly IRobotProgramTransferAdapter secondaryTcpAdapter;
        private readonly IRobotProgramTransferAdapter sftpAdapter;

        public RobotProgramTransferAdapterFactory(
            IRobotProgramTransferAdapter secondaryTcpAdapter = null,
            IRobotProgramTransferAdapter sftpAdapter = null)
        {
            // Nulls select the built-in adapters. Each adapter's own Transport is then checked
            // against its slot, so a swapped or mismatched substitute fails here with
            // ArgumentException instead of at transfer time.
            this.secondaryTcpAdapter = secondaryTcpAdapter
                ?? new SecondaryTcpProgramTransferAdapter();
            this.sftpAdapter = sftpAdapter ?? new SftpProgramTransferAdapter();
            if (this.secondaryTcpAdapter.Transport != RobotProgramTransport.SecondaryTcp)
                throw new ArgumentException(
                    "The secondary TCP adapter has the wrong transport.",
                    "secondaryTcpAdapter");
            if (this.sftpAdapter.Transport != RobotProgramTransport.Sftp)
                throw new ArgumentException(
                    "The SFTP adapter has the wrong transport.",
                    "sftpAdapter");
        }

        public IRobotProgramTransferAdapter Create(RobotProgramTransport transport)
        {
            switch (transport)
            {
                case RobotProgramTransport.SecondaryTcp:
                    return secondaryTcpAdapter;
                case RobotProgramTransport.Sftp:
                    return sftpAdapter;
                // Any other transport value throws NotSupportedException, which
                // RobotProgramDeliveryOperation catches and reports as a transfer failure.
                default:
                    throw new NotSupportedException(
                        string.Format(
                            "Unsupported robot program upload transport: {0}.",
                            transport));
            }
        }
    }
}
