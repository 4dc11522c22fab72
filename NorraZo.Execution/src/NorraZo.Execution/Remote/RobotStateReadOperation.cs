/*
 * Reads one robot state per call through an RTDE client that stays open between calls and is
 * reused while the host and frequency stay the same. When either changes, the old client is closed
 * and the robot identity is resolved. The identity comes from the request or from a dashboard
 * query cached per host. Only then is a new client opened. Except for a null request, every
 * failure becomes a failure result instead of an exception, and the client is closed so the next
 * call reconnects. Status text on success and failure is built from the client's diagnostics.
 */
using NorraZo.Execution.Remote.Dashboard;
using NorraZo.Execution.Remote.RTDE;

namespace NorraZo.Execution.Remote
{
    /// <summary>
    /// Holds mutable connection and identity state across Read calls with no locking, so callers
    /// should not overlap calls; Dispose closes the client.
    /// </summary>
    public sealed class RobotStateReadOperation : IDisposable
    {
        /// <summary>
        /// These three fields describe the open client and are cleared together in CloseClient;
        /// connectedHost and connectedFrequencyHz are what HasMatchingClient compares against.
        /// </summary>
        private RtdeRobotStateClient? client;
        private string? connectedHost;
        private double? connectedFrequencyHz;
        /// <summary>
        /// Identity cache keyed by robotModelHost; it survives CloseClient, so reconnecting to the
        /// same host after an RTDE failure does not query the dashboard again.
        /// </summary>
        private RobotStateReadIdentity? robotIdentity;
        private string? robotModelHost;

        public RobotStateReadResult Read(RobotStateReadRequest request)
        {
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // A missing client, a different host or a different frequency all force a full
            // reconnect.
            if (!HasMatchingClient(request))
            {
                // Closing first means a client for the previous host is released even if the
                // identity lookup below fails.
                CloseClient();

                try
                {
                    EnsureRobotIdentity(request);
                }
                catch (Exception ex)
                {
                    // No client exists at this point, so the failure's diagnostics carry no
                    // protocol version and empty connection text.
                    return CreateFailure(request, RobotStateReadFailureKind.Dashboard, ex);
                }

                try
                {
                    client = new RtdeRobotStateClient(
                        request.Host,
                        request.FrequencyHz,
                        RtdeRobotStateClient.DefaultPort,
                        1000);
                    // Host and frequency are stored only after the constructor returns, so a
                    // throwing constructor leaves nothing that HasMatchingClient would match.
                    connectedHost = request.Host;
                    connectedFrequencyHz = request.FrequencyHz;
                }
                catch (Exception ex)
                {
                    return CreateFailure(request, RobotStateReadFailureKind.Rtde, ex);
                }
            }

            try
            {
                // The client is non-null here: it either matched the request or was just created
                // above.
                RobotState state = client.ReadState();
                RobotStateReadDiagnostics diagnostics = CreateDiagnostics(client);
                return RobotStateReadResult.Success(state, robotIdentity, BuildSuccessStatus(request, diagnostics), diagnostics);
            }
            catch (Exception ex)
            {
                // CreateFailure closes the client, so a single failed read makes the next Read
                // reconnect.
                return CreateFailure(request, RobotStateReadFailureKind.Rtde, ex);
            }
        }

        public void Dispose()
        {
            CloseClient();
        }

        private bool HasMatchingClient(RobotStateReadRequest request)
        {
            // The host comparison ignores case and the request host is already trimmed; the
            // frequency tolerance makes 125 and 125.0000000001 count as equal.
            return client is not null &&
                string.Equals(connectedHost, request.Host, StringComparison.OrdinalIgnoreCase) &&
                connectedFrequencyHz.HasValue &&
                Math.Abs(connectedFrequencyHz.Value - request.FrequencyHz) < 0.000000001d;
        }

        private void EnsureRobotIdentity(RobotStateReadRequest request)
        {
            // An identity supplied in the request always wins and is cached under the request
            // host, replacing any dashboard result.
            if (request.RobotIdentity is not null)
            {
                robotIdentity = request.RobotIdentity;
                robotModelHost = request.Host;
                return;
            }

            // The dashboard is queried only when the cached host differs, so one query per host
            // serves every later reconnect.
            if (!string.Equals(robotModelHost, request.Host, StringComparison.OrdinalIgnoreCase))
            {
                // The cache is cleared before the query so that, if the query throws, the failure
                // result carries no identity from the previous host.
                robotIdentity = null;
                robotModelHost = null;

                using var dashboard = new DashboardRobotClient(request.Host, DashboardRobotClient.DefaultPort, 1000);
                robotIdentity = NormalizeRobotIdentity(dashboard.GetRobotIdentification());
                robotModelHost = request.Host;
            }
        }

        private RobotStateReadResult CreateFailure(
            RobotStateReadRequest request,
            RobotStateReadFailureKind failureKind,
            Exception exception)
        {
            // Diagnostics and status are taken before CloseClient, because closing drops the
            // client and with it the last connection diagnostics.
            RobotStateReadDiagnostics diagnostics = CreateDiagnostics(client);
            string status = BuildFailureStatus(request, exception, diagnostics.ConnectionDiagnostics);
            CloseClient();
            return RobotStateReadResult.CreateFailure(
                robotIdentity,
                status,
                diagnostics,
                new RobotStateReadFailure(failureKind, exception));
        }

        private void CloseClient()
        {
            client?.Dispose();
            client = null;
            connectedHost = null;
            connectedFrequencyHz = null;
        }

        private static RobotStateReadDiagnostics CreateDiagnostics(RtdeRobotStateClient? stateClient)
        {
            return new RobotStateReadDiagnostics(
                stateClient?.NegotiatedProtocolVersion,
                stateClient?.LastReadReconnectedAfterBacklog ?? false,
                stateClient?.LastPackagesDrained ?? 0,
                stateClient?.LastConnectionDiagnostics ?? string.Empty);
        }

        private static string BuildSuccessStatus(RobotStateReadRequest request, RobotStateReadDiagnostics diagnostics)
        {
            string baseStatus = request.Mode == RobotStateReadMode.Snapshot
                ? $"Read RTDE v{diagnostics.ProtocolVersion} snapshot from {request.Host}:{RtdeRobotStateClient.DefaultPort}."
                : $"Read latest RTDE v{diagnostics.ProtocolVersion} state from {request.Host}:{RtdeRobotStateClient.DefaultPort}.";
            // A reconnect message takes precedence, so the drained-package count is not reported
            // in the same status.
            if (diagnostics.ReconnectedAfterBacklog)
            {
                return baseStatus + " Reconnected to drop stale buffered packets.";
            }

            return diagnostics.PackagesDrained <= 0
                ? baseStatus
                : baseStatus + $" Drained {diagnostics.PackagesDrained} queued RTDE data package(s).";
        }

        private static string BuildFailureStatus(
            RobotStateReadRequest request,
            Exception exception,
            string diagnostics)
        {
            // A TimeoutException's message is shown on its own; any other exception is wrapped in
            // a hint about checking the connection.
            string baseMessage = exception is TimeoutException
                ? exception.Message
                : $"Could not read RTDE state from {request.Host}:{RtdeRobotStateClient.DefaultPort}. Check the IP address, robot mode, network connection, and whether RTDE is reachable. Error: {exception.Message}";
            return string.IsNullOrWhiteSpace(diagnostics) ? baseMessage : baseMessage + " Debug: " + diagnostics;
        }

        public static RobotStateReadIdentity NormalizeRobotIdentity(DashboardRobotIdentification identification)
        {
            // Example: " UR5" from an e-Series robot becomes "ur5e"; "ur5e" stays unchanged;
            // "ur20" is not in the classic list and stays unchanged; a non-e-Series "ur5" stays
            // "ur5".
            string robotModel = identification.RobotModel.Trim().ToLowerInvariant();
            bool isESeries = identification.Series == DashboardRobotSeries.ESeries;
            if (isESeries && IsClassicModelRequiringESuffix(robotModel) && !robotModel.EndsWith("e", StringComparison.OrdinalIgnoreCase))
            {
                robotModel += "e";
            }

            return new RobotStateReadIdentity(robotModel, identification.PolyscopeVersion, isESeries);
        }

        private static bool IsClassicModelRequiringESuffix(string robotModel)
        {
            return string.Equals(robotModel, "ur3", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(robotModel, "ur5", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(robotModel, "ur10", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(robotModel, "ur16", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Validation happens at construction, so every request reaching Read has a non-blank, trimmed
    /// host and a finite, positive frequency.
    /// </summary>
    public sealed class RobotStateReadRequest
    {
        public RobotStateReadRequest(string host, double frequencyHz, RobotStateReadMode mode, RobotStateReadIdentity? robotIdentity = null)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                throw new ArgumentException("Robot host is required.", nameof(host));
            }

            if (frequencyHz <= 0d || double.IsNaN(frequencyHz) || double.IsInfinity(frequencyHz))
            {
                throw new ArgumentOutOfRangeException(nameof(frequencyHz), "RTDE frequency must be greater than zero.");
            }

            Host = host.Trim();
            FrequencyHz = frequencyHz;
            Mode = mode;
            RobotIdentity = robotIdentity;
        }

        public string Host { get; }

        public double FrequencyHz { get; }

        public RobotStateReadMode Mode { get; }

        public RobotStateReadIdentity? RobotIdentity { get; }
    }

    /// <summary>
    /// Succeeded is true exactly when Failure is null; State is null on every failure.
    /// RobotIdentity may be set on either outcome.
    /// </summary>
    public sealed class RobotStateReadResult
    {
        private RobotStateReadResult(
            RobotState? state,
            RobotStateReadIdentity? robotIdentity,
            string status,
            RobotStateReadDiagnostics diagnostics,
            RobotStateReadFailure? failure)
        {
            State = state;
            RobotIdentity = robotIdentity;
            Status = status;
            Diagnostics = diagnostics;
            Failure = failure;
        }

        public RobotState? State { get; }

        public RobotStateReadIdentity? RobotIdentity { get; }

        public string Status { get; }

        public RobotStateReadDiagnostics Diagnostics { get; }

        public RobotStateReadFailure? Failure { get; }

        public bool Succeeded => Failure is null;

        internal static RobotStateReadResult Success(
            RobotState state,
            RobotStateReadIdentity? robotIdentity,
            string status,
            RobotStateReadDiagnostics diagnostics)
        {
            return new RobotStateReadResult(state, robotIdentity, status, diagnostics, null);
        }

        internal static RobotStateReadResult CreateFailure(
            RobotStateReadIdentity? robotIdentity,
            string status,
            RobotStateReadDiagnostics diagnostics,
            RobotStateReadFailure failure)
        {
            return new RobotStateReadResult(null, robotIdentity, status, diagnostics, failure);
        }
    }

    public sealed class RobotStateReadIdentity
    {
        public RobotStateReadIdentity(string model, string polyscopeVersion, bool isESeries)
        {
            Model = model ?? throw new ArgumentNullException(nameof(model));
            PolyscopeVersion = polyscopeVersion ?? throw new ArgumentNullException(nameof(polyscopeVersion));
            IsESeries = isESeries;
        }

        public string Model { get; }

        public string PolyscopeVersion { get; }

        public bool IsESeries { get; }
    }

    /// <summary>
    /// ConnectionDiagnostics is never null: a null argument becomes an empty string.
    /// </summary>
    public sealed class RobotStateReadDiagnostics
    {
        public RobotStateReadDiagnostics(int? protocolVersion, bool reconnectedAfterBacklog, int packagesDrained, string connectionDiagnostics)
        {
            ProtocolVersion = protocolVersion;
            ReconnectedAfterBacklog = reconnectedAfterBacklog;
            PackagesDrained = packagesDrained;
            ConnectionDiagnostics = connectionDiagnostics ?? string.Empty;
        }

        public int? ProtocolVersion { get; }

        public bool ReconnectedAfterBacklog { get; }

        public int PackagesDrained { get; }

        public string ConnectionDiagnostics { get; }
    }

    public sealed class RobotStateReadFailure
    {
        public RobotStateReadFailure(RobotStateReadFailureKind kind, Exception exception)
        {
            Kind = kind;
            Exception = exception ?? throw new ArgumentNullException(nameof(exception));
        }

        public RobotStateReadFailureKind Kind { get; }

        public Exception Exception { get; }
    }
}
