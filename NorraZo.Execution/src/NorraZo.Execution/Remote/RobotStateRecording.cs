/*
 * Records robot-state samples through a recorder built by an injected factory, driven by repeated
 * Update calls that each carry the desired settings. Update compares each request with the
 * previous call. A Record edge from false to true, or a changed host, frequency or mode, starts a
 * new recorder; a true-to-false edge stops it and keeps its samples. Otherwise Update refreshes
 * the snapshot from the running recorder. Samples from earlier recordings are held in priorSamples
 * and joined with the live snapshot, renumbered from zero, so Append continues the list and
 * Overwrite empties it. An injected clock enforces an optional maximum record time.
 */
using NorraZo.Execution.Remote.RTDE;

namespace NorraZo.Execution.Remote
{
    /// <summary>
    /// Values are stored without validation, apart from a null host becoming empty; Update performs
    /// all range checks.
    /// </summary>
    public sealed class RobotStateRecordingRequest
    {
        public RobotStateRecordingRequest(
            string host,
            RobotStateRecordingPositionMode positionMode,
            RobotStateRecordingWriteMode writeMode,
            double frequencyHz,
            bool record,
            double maximumRecordTimeSeconds)
        {
            Host = host ?? string.Empty;
            PositionMode = positionMode;
            WriteMode = writeMode;
            FrequencyHz = frequencyHz;
            Record = record;
            MaximumRecordTimeSeconds = maximumRecordTimeSeconds;
        }

        public string Host { get; }

        public RobotStateRecordingPositionMode PositionMode { get; }

        public RobotStateRecordingWriteMode WriteMode { get; }

        public double FrequencyHz { get; }

        public bool Record { get; }

        public double MaximumRecordTimeSeconds { get; }
    }

    /// <summary>
    /// Each Update returns status, debug text, all samples, warnings and whether the caller should
    /// keep scheduling calls; after Dispose, Update throws ObjectDisposedException.
    /// </summary>
    public sealed class RobotStateRecordingSession : IDisposable
    {
        public const double DefaultFrequencyHz = 10d;
        public const double MaximumFrequencyHz = 500d;
        public const int MemoryWarningSampleCount = 100000;

        private readonly Func<string, double, IRobotStateRecorder> recorderFactory;
        private readonly Func<DateTime> utcNow;
        private IRobotStateRecorder? recorder;
        /// <summary>
        /// Settings the current recorder was built with, compared by HasRecorderSettingsChanged;
        /// they are cleared whenever the recorder is disposed.
        /// </summary>
        private string? recorderHost;
        private double? recorderFrequencyHz;
        private RobotStateRecordingPositionMode? recorderMode;
        /// <summary>
        /// The Record value seen on the previous Update, used to detect the start and stop edges.
        /// </summary>
        private bool wasRecord;
        private bool memoryWarningIssued;
        /// <summary>
        /// Set when the maximum record time stopped the recorder while Record stayed true; cleared
        /// when a new recording starts.
        /// </summary>
        private bool maximumRecordTimeReached;
        private DateTime? recordingStartedAtUtc;
        private RobotStateRecordingPositionMode lastOutputMode;
        /// <summary>
        /// Samples from finished recordings, prepended to the live recorder's samples by
        /// CombineSamples.
        /// </summary>
        private RecordedRobotStateSample[] priorSamples = Array.Empty<RecordedRobotStateSample>();
        private bool disposed;
        /// <summary>
        /// The array handed out in every update; the session replaces it instead of writing into
        /// it.
        /// </summary>
        private RecordedRobotStateSample[] lastSnapshot = Array.Empty<RecordedRobotStateSample>();
        private string lastStatus = "Recording is false.";
        private string lastDebug = string.Empty;

        /// <summary>
        /// Production wiring: RTDE recorders and the system UTC clock.
        /// </summary>
        public RobotStateRecordingSession()
            : this(
                (host, frequencyHz) => new RtdeRobotStateRecorder(host, frequencyHz),
                () => DateTime.UtcNow)
        {
        }

        /// <summary>
        /// The factory and clock are injectable so recording and time limits can be driven without
        /// a robot or real time.
        /// </summary>
        public RobotStateRecordingSession(
            Func<string, double, IRobotStateRecorder> recorderFactory,
            Func<DateTime> utcNow)
        {
            this.recorderFactory = recorderFactory ?? throw new ArgumentNullException(nameof(recorderFactory));
            this.utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
        }

        public RobotStateRecordingUpdate Update(RobotStateRecordingRequest request)
        {
            ThrowIfDisposed();

            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var warnings = new List<string>();
            if (!Enum.IsDefined(typeof(RobotStateRecordingPositionMode), request.PositionMode))
            {
                // The request's mode is invalid, so the last valid output mode is reported
                // instead.
                return StopForError(lastOutputMode, "Position Mode must be 0 for TCP or 1 for Joint.");
            }

            if (!Enum.IsDefined(typeof(RobotStateRecordingWriteMode), request.WriteMode))
            {
                return StopForError(request.PositionMode, "Write Mode must be 0 for Overwrite or 1 for Append.");
            }

            // Example: 800 Hz is clamped to 500 and passes with the warning added below; 0, NaN or
            // infinity fail here.
            if (!TryNormalizeFrequency(request.FrequencyHz, out double frequencyHz))
            {
                return StopForError(request.PositionMode, "Recording frequency must be greater than zero.");
            }

            if (!TryNormalizeMaximumRecordTime(request.MaximumRecordTimeSeconds, out double maximumRecordTimeSeconds))
            {
                return StopForError(request.PositionMode, "Maximum Record Time must be zero or greater.");
            }

            // The raw request value is tested because the normalized frequency has already been
            // clamped to 500.
            if (request.FrequencyHz > MaximumFrequencyHz)
            {
                warnings.Add("Recording frequency is limited to 500 Hz.");
            }

            // A host is required only while recording; with Record false an empty host passes, and
            // the Trim below is safe because Host is never null.
            if (request.Record && string.IsNullOrWhiteSpace(request.Host))
            {
                return StopForError(request.PositionMode, "Robot IP Address is required.");
            }

            string host = request.Host.Trim();
            // Start edge: Record is true now but was false on the previous call.
            bool started = request.Record && !wasRecord;
            // Requires an existing recorder, so after a maximum-time stop (recorder null) changed
            // settings do not restart recording until Record is toggled.
            bool settingsChanged = request.Record &&
                recorder is not null &&
                HasRecorderSettingsChanged(host, frequencyHz, request.PositionMode);

            if (started || settingsChanged)
            {
                if (settingsChanged)
                {
                    warnings.Add("Recording restarted because IP address, frequency, or mode changed.");
                }

                StartNewRecording(host, frequencyHz, request.PositionMode, request.WriteMode);
            }
            else if (!request.Record && wasRecord)
            {
                // Stop edge: the recorder is stopped but kept, and its samples move into
                // priorSamples.
                StopRecorderPreservingSnapshot();
            }

            if (request.Record && recorder is not null)
            {
                // Rebuilt on every call from the prior samples plus the recorder's full snapshot,
                // so the array grows with the live recording.
                lastSnapshot = CombineSamples(priorSamples, recorder.GetSnapshot());
                lastDebug = recorder.Debug;
                lastStatus = BuildStatus(request.PositionMode, recorder);
                // Checked after the refresh so the last samples before the limit are kept.
                if (HasMaximumRecordTimeElapsed(maximumRecordTimeSeconds))
                {
                    StopRecorderPreservingSnapshot(maximumTimeReached: true);
                    warnings.Add(BuildMaximumRecordTimeReachedMessage(maximumRecordTimeSeconds));
                    // Keeping wasRecord true stops the still-true Record from being read as a new
                    // start on the next call.
                    wasRecord = true;
                    lastOutputMode = request.PositionMode;
                    return CreateUpdate(request.PositionMode, false, false, frequencyHz, "RTDE off", null, warnings);
                }

                string? error = null;
                string displayMode = recorder.IsRecording ? $"Recording {FormatModeForMessage(request.PositionMode)}" : "RTDE stopped";
                // A stopped recorder whose status starts with "RTDE error:" is reported as an
                // error rather than a plain stop.
                if (!recorder.IsRecording && lastStatus.StartsWith("RTDE error:", StringComparison.Ordinal))
                {
                    displayMode = "RTDE error";
                    error = lastStatus;
                }

                // The memory warning fires once per recording; StartNewRecording resets the flag.
                if (!memoryWarningIssued && lastSnapshot.Length > MemoryWarningSampleCount)
                {
                    memoryWarningIssued = true;
                    warnings.Add("Recording contains more than 100000 samples and may use significant memory.");
                }

                wasRecord = request.Record;
                lastOutputMode = request.PositionMode;
                return CreateUpdate(
                    request.PositionMode,
                    recorder.IsRecording,
                    recorder.IsRecording,
                    frequencyHz,
                    displayMode,
                    error,
                    warnings);
            }

            if (request.Record && maximumRecordTimeReached)
            {
                lastStatus = BuildMaximumRecordTimeReachedStatus();
                warnings.Add("Maximum Record Time is reached, but Record is still true. Toggle Record false, then true to start a new recording.");
            }
            else if (!wasRecord)
            {
                lastStatus = lastSnapshot.Length == 0
                    ? "Recording is false."
                    : $"Recording stopped. {lastSnapshot.Length} sample(s).";
            }

            wasRecord = request.Record;
            lastOutputMode = request.PositionMode;
            return CreateUpdate(request.PositionMode, false, false, frequencyHz, "RTDE off", null, warnings);
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            StopAndDisposeRecorder();
        }

        /// <summary>
        /// The recorder is disposed without merging its live samples, but lastSnapshot and
        /// priorSamples are kept. Resetting wasRecord makes the next valid Record true count as a
        /// start; the reported frequency is the default.
        /// </summary>
        private RobotStateRecordingUpdate StopForError(RobotStateRecordingPositionMode mode, string error)
        {
            StopAndDisposeRecorder();
            wasRecord = false;
            lastStatus = error;
            lastDebug = string.Empty;
            return CreateUpdate(mode, false, false, DefaultFrequencyHz, "RTDE error", error, Array.Empty<string>());
        }

        /// <summary>
        /// Both overloads copy the session's current status, debug text and snapshot; they differ
        /// only in how warnings are passed.
        /// </summary>
        private RobotStateRecordingUpdate CreateUpdate(
            RobotStateRecordingPositionMode mode,
            bool active,
            bool shouldSchedule,
            double frequencyHz,
            string displayMessage,
            string? error,
            List<string> warnings)
        {
            return new RobotStateRecordingUpdate(
                mode,
                active,
                shouldSchedule,
                frequencyHz,
                lastStatus,
                lastDebug,
                lastSnapshot,
                displayMessage,
                error,
                warnings.ToArray());
        }

        private RobotStateRecordingUpdate CreateUpdate(
            RobotStateRecordingPositionMode mode,
            bool active,
            bool shouldSchedule,
            double frequencyHz,
            string displayMessage,
            string? error,
            string[] warnings)
        {
            return new RobotStateRecordingUpdate(
                mode,
                active,
                shouldSchedule,
                frequencyHz,
                lastStatus,
                lastDebug,
                lastSnapshot,
                displayMessage,
                error,
                warnings);
        }

        private void StartNewRecording(
            string host,
            double frequencyHz,
            RobotStateRecordingPositionMode mode,
            RobotStateRecordingWriteMode writeMode)
        {
            // Finalizing first folds any live samples into priorSamples, so Overwrite below
            // discards them too, while Append keeps them.
            FinalizeActiveRecording();
            if (writeMode == RobotStateRecordingWriteMode.Overwrite)
            {
                priorSamples = Array.Empty<RecordedRobotStateSample>();
            }

            recorder = recorderFactory(host, frequencyHz);
            recorderHost = host;
            recorderFrequencyHz = frequencyHz;
            recorderMode = mode;
            // Showing priorSamples immediately means an Append restart reports the earlier samples
            // before the new recorder produces any.
            lastSnapshot = priorSamples;
            lastOutputMode = mode;
            lastStatus = BuildRecordingStatus(mode, recorder);
            lastDebug = string.Empty;
            memoryWarningIssued = false;
            maximumRecordTimeReached = false;
            // The clock starts before recorder.Start, so the start time itself counts toward the
            // maximum record time.
            recordingStartedAtUtc = utcNow();
            recorder.Start();
        }

        /// <summary>
        /// A normal stop keeps the stopped recorder and its settings. A maximum-time stop disposes
        /// it, so that the settings comparison in Update is skipped.
        /// </summary>
        private void StopRecorderPreservingSnapshot(bool maximumTimeReached = false)
        {
            if (recorder is not null)
            {
                lastSnapshot = CombineSamples(priorSamples, recorder.GetSnapshot());
                priorSamples = lastSnapshot;
                lastDebug = recorder.Debug;
                recorder.Stop();
                if (maximumTimeReached)
                {
                    recorder.Dispose();
                    recorder = null;
                    recorderHost = null;
                    recorderFrequencyHz = null;
                    recorderMode = null;
                }
            }

            maximumRecordTimeReached = maximumTimeReached;
            recordingStartedAtUtc = null;
            lastStatus = maximumTimeReached
                ? BuildMaximumRecordTimeReachedStatus()
                : $"Recording stopped. {lastSnapshot.Length} sample(s).";
        }

        /// <summary>
        /// Unlike FinalizeActiveRecording, this discards the recorder's unmerged samples.
        /// </summary>
        private void StopAndDisposeRecorder()
        {
            recorder?.Dispose();
            recorder = null;
            recorderHost = null;
            recorderFrequencyHz = null;
            recorderMode = null;
            recordingStartedAtUtc = null;
        }

        private void FinalizeActiveRecording()
        {
            if (recorder is null)
            {
                return;
            }

            // Only a recorder that still reports recording is merged. A recorder already stopped
            // through StopRecorderPreservingSnapshot had its samples folded in there and, if it
            // reports not recording, is not counted twice.
            if (recorder.IsRecording)
            {
                lastSnapshot = CombineSamples(priorSamples, recorder.GetSnapshot());
                priorSamples = lastSnapshot;
            }

            recorder.Dispose();
            recorder = null;
            recorderHost = null;
            recorderFrequencyHz = null;
            recorderMode = null;
            recordingStartedAtUtc = null;
        }

        private static RecordedRobotStateSample[] CombineSamples(
            IReadOnlyList<RecordedRobotStateSample> prior,
            IReadOnlyList<RecordedRobotStateSample> current)
        {
            // Example: 3 prior and 2 current samples give indices 0 to 4, with the current samples
            // renumbered 3 and 4 whatever their own indices were.
            var combined = new RecordedRobotStateSample[prior.Count + current.Count];
            for (int i = 0; i < prior.Count; i++)
            {
                combined[i] = new RecordedRobotStateSample(i, prior[i].State);
            }

            for (int i = 0; i < current.Count; i++)
            {
                combined[prior.Count + i] = new RecordedRobotStateSample(prior.Count + i, current[i].State);
            }

            return combined;
        }

        private bool HasRecorderSettingsChanged(string host, double frequencyHz, RobotStateRecordingPositionMode mode)
        {
            // A missing stored frequency counts as changed; the host comparison ignores case, like
            // the read operation's.
            return !string.Equals(recorderHost, host, StringComparison.OrdinalIgnoreCase) ||
                !recorderFrequencyHz.HasValue ||
                Math.Abs(recorderFrequencyHz.Value - frequencyHz) > 0.000000001 ||
                recorderMode != mode;
        }

        private static bool TryNormalizeFrequency(double requestedFrequencyHz, out double frequencyHz)
        {
            if (double.IsNaN(requestedFrequencyHz) ||
                double.IsInfinity(requestedFrequencyHz) ||
                requestedFrequencyHz <= 0d)
            {
                frequencyHz = DefaultFrequencyHz;
                return false;
            }

            frequencyHz = Math.Min(requestedFrequencyHz, MaximumFrequencyHz);
            return true;
        }

        /// <summary>
        /// Zero is valid and means no limit, because HasMaximumRecordTimeElapsed requires a
        /// positive limit.
        /// </summary>
        private static bool TryNormalizeMaximumRecordTime(double requestedMaximumRecordTimeSeconds, out double maximumRecordTimeSeconds)
        {
            if (double.IsNaN(requestedMaximumRecordTimeSeconds) ||
                double.IsInfinity(requestedMaximumRecordTimeSeconds) ||
                requestedMaximumRecordTimeSeconds < 0d)
            {
                maximumRecordTimeSeconds = 0d;
                return false;
            }

            maximumRecordTimeSeconds = requestedMaximumRecordTimeSeconds;
            return true;
        }

        private static string BuildStatus(RobotStateRecordingPositionMode mode, IRobotStateRecorder recorder)
        {
            // While recording, the status is built here; once the recorder has stopped, its own
            // status text is passed through unchanged.
            return recorder.IsRecording
                ? BuildRecordingStatus(mode, recorder)
                : recorder.Status;
        }

        private static string BuildRecordingStatus(RobotStateRecordingPositionMode mode, IRobotStateRecorder recorder)
        {
            // Example: joints at 33.333 Hz with a 250 Hz stream give "Recording joints at 33.33
            // Hz. RTDE stream 250 Hz."; equal rates omit the stream part.
            string status = $"Recording {FormatModeForStatus(mode)} at {recorder.FrequencyHz:0.##} Hz.";
            return Math.Abs(recorder.RtdeStreamFrequencyHz - recorder.FrequencyHz) < 0.000000001
                ? status
                : status + $" RTDE stream {recorder.RtdeStreamFrequencyHz:0.##} Hz.";
        }

        private static string FormatModeForMessage(RobotStateRecordingPositionMode mode)
        {
            return mode == RobotStateRecordingPositionMode.Joint ? "joints" : "TCP";
        }

        private static string FormatModeForStatus(RobotStateRecordingPositionMode mode)
        {
            return mode == RobotStateRecordingPositionMode.Joint ? "joints" : "TCP";
        }

        private bool HasMaximumRecordTimeElapsed(double maximumRecordTimeSeconds)
        {
            // Example: with a limit of 10 s and a start at T, a call at T+10.2 s returns true;
            // with no start time it is always false.
            return maximumRecordTimeSeconds > 0d &&
                recordingStartedAtUtc.HasValue &&
                (utcNow() - recordingStartedAtUtc.Value).TotalSeconds >= maximumRecordTimeSeconds;
        }

        private string BuildMaximumRecordTimeReachedStatus()
        {
            return $"Maximum Record Time reached. Recording stopped. {lastSnapshot.Length} sample(s).";
        }

        private static string BuildMaximumRecordTimeReachedMessage(double maximumRecordTimeSeconds)
        {
            return $"Maximum Record Time of {maximumRecordTimeSeconds:0.##} second(s) reached. Recording stopped, but Record is still true.";
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(RobotStateRecordingSession));
            }
        }
    }

    /// <summary>
    /// Samples is the session's snapshot array at the time of the call; ShouldSchedule is true only
    /// while the recorder reports recording.
    /// </summary>
    public sealed class RobotStateRecordingUpdate
    {
        public RobotStateRecordingUpdate(
            RobotStateRecordingPositionMode positionMode,
            bool isRecording,
            bool shouldSchedule,
            double scheduleFrequencyHz,
            string status,
            string debug,
            RecordedRobotStateSample[] samples,
            string displayMessage,
            string? error,
            string[] warnings)
        {
            PositionMode = positionMode;
            IsRecording = isRecording;
            ShouldSchedule = shouldSchedule;
            ScheduleFrequencyHz = scheduleFrequencyHz;
            Status = status;
            Debug = debug;
            Samples = samples ?? throw new ArgumentNullException(nameof(samples));
            DisplayMessage = displayMessage;
            Error = error;
            Warnings = warnings ?? throw new ArgumentNullException(nameof(warnings));
        }

        public RobotStateRecordingPositionMode PositionMode { get; }

        public bool IsRecording { get; }

        public bool ShouldSchedule { get; }

        public double ScheduleFrequencyHz { get; }

        public string Status { get; }

        public string Debug { get; }

        public RecordedRobotStateSample[] Samples { get; }

        public string DisplayMessage { get; }

        public string? Error { get; }

        public string[] Warnings { get; }
    }
}
