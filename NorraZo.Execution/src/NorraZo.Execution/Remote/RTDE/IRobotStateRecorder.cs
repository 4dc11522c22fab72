/*
 * Disposable recorder with start and stop control, status and debug texts, two frequencies and an
 * array snapshot of recorded samples.
 */
using System;

namespace NorraZo.Execution.Remote.RTDE
{
    public interface IRobotStateRecorder : IDisposable
    {
        double FrequencyHz { get; }
        double RtdeStreamFrequencyHz { get; }
        bool IsRecording { get; }
        string Status { get; }
        string Debug { get; }

        void Start();
        void Stop();
        RecordedRobotStateSample[] GetSnapshot();
    }
}
