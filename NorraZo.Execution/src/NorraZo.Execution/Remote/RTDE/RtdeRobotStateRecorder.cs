/*
 * Records robot state from an RTDE client on a background task, keeping samples thinned to the
 * requested rate and exposing status, diagnostics and a copied list of the samples. Start clears
 * old samples and runs RecordLoop. Stop cancels that loop's token and disposes the client. Dispose
 * calls Stop and then blocks further Starts. Every shared field is touched only under syncRoot, so
 * the loop thread and property readers agree. The controller stream runs at least at
 * MinimumRtdeStreamFrequencyHz, and samples are spaced by controller time rather than wall-clock
 * time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorraZo.Core;
using NorraZo.Execution.Remote.RTDE;

namespace NorraZo.Execution.Remote.RTDE
{
    /// <summary>
    /// Pairs a state with its zero-based position; RecordLoop takes the index from the list count
    /// when adding, so indexes run 0, 1, 2 in order.
    /// </summary>
    public sealed class RecordedRobotStateSample
    {
        public RecordedRobotStateSample(int index, RobotState state)
        {
            Index = index;
            State = state ?? throw new ArgumentNullException(nameof(state));
        }

        public int Index { get; }
        public RobotState State { get; }
    }

    public sealed class RtdeRobotStateRecorder : IRobotStateRecorder, IDisposable
    {
        /// <summary>
        /// A slower recording rate is met by streaming at this rate and dropping samples in
        /// RecordLoop.
        /// </summary>
        private const double MinimumRtdeStreamFrequencyHz = 60.0;

        private readonly object syncRoot = new();
        private readonly List<RecordedRobotStateSample> samples = new();
        private readonly string ipAddress;
        private readonly double frequencyHz;
        private readonly double rtdeStreamFrequencyHz;
        private CancellationTokenSource? cancellationTokenSource;
        private Task? recordingTask;
        private RtdeRobotStateClient? client;
        private bool disposed;
        private string status = "Recording is false.";
        private string debug = string.Empty;
        private bool isRecording;

        public RtdeRobotStateRecorder(string ipAddress, double frequencyHz)
        {
            if (string.IsNullOrWhiteSpace(ipAddress)) throw new ArgumentException("Robot IP address is required.", nameof(ipAddress));
            if (frequencyHz <= 0 || double.IsNaN(frequencyHz) || double.IsInfinity(frequencyHz)) throw new ArgumentOutOfRangeException(nameof(frequencyHz), "Recording frequency must be greater than zero.");
            this.ipAddress = ipAddress.Trim();
            this.frequencyHz = frequencyHz;
            // For example, a 10 Hz request streams at 60 Hz and keeps about one state in six,
            // while a 125 Hz request streams at 125 Hz.
            this.rtdeStreamFrequencyHz = Math.Max(frequencyHz, MinimumRtdeStreamFrequencyHz);
        }

        public double FrequencyHz => frequencyHz;
        public double RtdeStreamFrequencyHz => rtdeStreamFrequencyHz;

        public bool IsRecording
        {
            get { lock (syncRoot) return isRecording; }
        }

        public string Status
        {
            get { lock (syncRoot) return status; }
        }

        public string Debug
        {
            get { lock (syncRoot) return debug; }
        }

        public int Count
        {
            get { lock (syncRoot) return samples.Count; }
        }

        public void Start()
        {
            ThrowIfDisposed();
            CancellationTokenSource tokenSource;
            lock (syncRoot)
            {
                if (isRecording) return;
                // A second Start while recording returns above with samples intact; otherwise
                // earlier samples are lost here, so copy them with GetSnapshot first.
                samples.Clear();
                debug = string.Empty;
                status = BuildRecordingStatus();
                isRecording = true;
                tokenSource = new CancellationTokenSource();
                cancellationTokenSource = tokenSource;
                // The lambda captures the local tokenSource, so the loop keeps its own token even
                // after Stop clears the field or a later Start replaces it.
                recordingTask = Task.Run(() => RecordLoop(tokenSource.Token));
                // Disposes the source once its loop ends, clearing the field only if no later
                // Start has installed a newer one.
                recordingTask.ContinueWith(_ =>
                {
                    lock (syncRoot)
                    {
                        if (ReferenceEquals(cancellationTokenSource, tokenSource))
                        {
                            cancellationTokenSource = null;
                        }

                        tokenSource.Dispose();
                    }
                }, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Takes the token source and client out of the fields under the lock and cancels the loop;
        /// the sample count is reported only if a recording was running.
        /// </summary>
        public void Stop()
        {
            CancellationTokenSource? localCancellationTokenSource;
            RtdeRobotStateClient? localClient;

            lock (syncRoot)
            {
                localCancellationTokenSource = cancellationTokenSource;
                localClient = client;
                cancellationTokenSource = null;
                client = null;

                var wasRecording = isRecording;
                isRecording = false;

                if (wasRecording)
                {
                    status = $"Recording stopped. {samples.Count} sample(s).";
                }

                localCancellationTokenSource?.Cancel();
            }

            // Disposed after the lock is released, so the lock is not held while the client shuts
            // down.
            localClient?.Dispose();
        }

        public RecordedRobotStateSample[] GetSnapshot()
        {
            lock (syncRoot)
            {
                return samples.ToArray();
            }
        }

        /// <summary>
        /// Only Start checks the disposed flag, so Stop, GetSnapshot and the properties still work
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            Stop();
            lock (syncRoot)
            {
                cancellationTokenSource = null;
                recordingTask = null;
                disposed = true;
            }
        }

        /// <summary>
        /// On exit it releases the shared client and recording flag unless a newer Start owns them;
        /// the finally block always disposes its own client.
        /// </summary>
        private void RecordLoop(CancellationToken cancellationToken)
        {
            RtdeRobotStateClient? localClient = null;
            try
            {
                localClient = new RtdeRobotStateClient(ipAddress, rtdeStreamFrequencyHz, rtdeCommandPort: RtdeRobotStateClient.DefaultPort, timeoutMilliseconds: 1000);
                lock (syncRoot)
                {
                    // Stop may have run while connecting; returning leaves client unset and the
                    // finally block disposes the new connection.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    client = localClient;
                }

                double? lastSavedControllerTimeSeconds = null;
                var sampleIntervalSeconds = 1.0 / frequencyHz;

                while (!cancellationToken.IsCancellationRequested)
                {
                    var state = localClient.ReadState();

                    if (ShouldSaveSample(state.ControllerTimeSeconds, lastSavedControllerTimeSeconds, sampleIntervalSeconds))
                    {
                        lock (syncRoot)
                        {
                            // Rechecked under the lock so no sample is added after Stop has
                            // written its final count.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }

                            samples.Add(new RecordedRobotStateSample(samples.Count, state));
                            // Steps the save time by one interval to keep a steady grid, but jumps
                            // to the state's time when more than one interval behind, or on the
                            // first sample, where null plus a value is null and the comparison is
                            // false. At 10 Hz: last 1.0, state 1.13 gives 1.1; last 1.1, state 1.5
                            // gives 1.5.
                            lastSavedControllerTimeSeconds = lastSavedControllerTimeSeconds + sampleIntervalSeconds > state.ControllerTimeSeconds - sampleIntervalSeconds ? lastSavedControllerTimeSeconds + sampleIntervalSeconds : state.ControllerTimeSeconds;
                            status = BuildRecordingStatus();
                            debug = localClient.LastConnectionDiagnostics;
                        }
                    }
                    else
                    {
                        lock (syncRoot)
                        {
                            debug = localClient.LastConnectionDiagnostics;
                        }
                    }
                }

                lock (syncRoot)
                {
                    if (ReferenceEquals(client, localClient))
                    {
                        client = null;
                    }

                    // Cancelled while isRecording is true means a new Start followed Stop, so this
                    // old loop leaves the newer recording's state alone.
                    if (cancellationToken.IsCancellationRequested && isRecording)
                    {
                        return;
                    }

                    isRecording = false;

                    if (cancellationToken.IsCancellationRequested)
                    {
                        status = $"Recording stopped. {samples.Count} sample(s).";
                    }
                }
            }
            catch (Exception ex)
            {
                lock (syncRoot)
                {
                    if (ReferenceEquals(client, localClient))
                    {
                        client = null;
                    }

                    if (cancellationToken.IsCancellationRequested && isRecording)
                    {
                        return;
                    }

                    isRecording = false;

                    var moreDebuggingInformation = localClient?.LastConnectionDiagnostics;
                    // Debug gets the client's diagnostics, if any, joined with the full exception
                    // text.
                    debug = !String.IsNullOrWhiteSpace(moreDebuggingInformation) ? $"{moreDebuggingInformation} | Exception: {ex}" : $"{ex}";

                    // An exception after cancellation is shown as an ordinary stop; only one
                    // during an active recording is shown as an RTDE error.
                    status = cancellationToken.IsCancellationRequested ? $"Recording stopped. {samples.Count} sample(s)." : $"RTDE error: {ex.Message}";
                }
            }
            finally
            {
                localClient?.Dispose();
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException(nameof(RtdeRobotStateRecorder));
        }

        private string BuildRecordingStatus()
        {
            // Compared with a tolerance; differing rates produce, for example, "Recording RTDE at
            // 10 Hz. RTDE stream 60 Hz."
            if (Math.Abs(rtdeStreamFrequencyHz - frequencyHz) < 0.000000001)
            {
                return $"Recording RTDE at {frequencyHz:0.##} Hz.";
            }

            return $"Recording RTDE at {frequencyHz:0.##} Hz. RTDE stream {rtdeStreamFrequencyHz:0.##} Hz.";
        }

        /// <summary>
        /// The first state is always saved; later ones once controller time is at least one
        /// interval past the last save time, so at 10 Hz a state 0.05 s later is skipped and one
        /// 0.12 s later is saved.
        /// </summary>
        private static bool ShouldSaveSample(double controllerTimeSeconds, double? lastSavedControllerTimeSeconds, double sampleIntervalSeconds)
        {
            return lastSavedControllerTimeSeconds == null ? true : (controllerTimeSeconds - lastSavedControllerTimeSeconds.Value) >= sampleIntervalSeconds;
        }
    }
}
