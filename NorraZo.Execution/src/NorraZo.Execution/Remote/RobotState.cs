/*
 * Immutable snapshot of joint, TCP and elbow readings, together with an I/O state, three raw
 * status codes and a receive timestamp. Every list argument is required and copied on
 * construction, so the snapshot does not change when the caller later edits its own lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraZo.Execution.Remote
{
    public sealed class RobotState
    {
        public RobotState(
            double controllerTimeSeconds,
            IReadOnlyList<double> actualJoints,
            IReadOnlyList<double> actualJointSpeeds,
            IReadOnlyList<double> actualTcpPose,
            IReadOnlyList<double> actualTcpSpeed,
            IReadOnlyList<double> tcpOffset,
            IReadOnlyList<double> elbowPosition,
            IReadOnlyList<double> elbowVelocity,
            RobotIoState ioState,
            int safetyStatus,
            int robotMode,
            int programState,
            DateTime receivedAt)
        {
            ControllerTimeSeconds = controllerTimeSeconds;
            // Each list is null-checked and copied with ToArray, and a null argument throws
            // ArgumentNullException naming it. List lengths are not checked, so a three-element
            // joint list, for example, is accepted as is.
            ActualJoints = (actualJoints != null ? actualJoints.ToArray() : null)
                ?? throw new ArgumentNullException("actualJoints");
            ActualJointSpeeds = (actualJointSpeeds != null ? actualJointSpeeds.ToArray() : null)
                ?? throw new ArgumentNullException("actualJointSpeeds");
            ActualTcpPose = (actualTcpPose != null ? actualTcpPose.ToArray() : null)
                ?? throw new ArgumentNullException("actualTcpPose");
            ActualTcpSpeed = (actualTcpSpeed != null ? actualTcpSpeed.ToArray() : null)
                ?? throw new ArgumentNullException("actualTcpSpeed");
            TcpOffset = (tcpOffset != null ? tcpOffset.ToArray() : null)
                ?? throw new ArgumentNullException("tcpOffset");
            ElbowPosition = (elbowPosition != null ? elbowPosition.ToArray() : null)
                ?? throw new ArgumentNullException("elbowPosition");
            ElbowVelocity = (elbowVelocity != null ? elbowVelocity.ToArray() : null)
                ?? throw new ArgumentNullException("elbowVelocity");
            // The I/O state is stored by reference, not copied. RobotIoState has only private
            // setters, so sharing the reference does not expose a way to change it.
            IoState = ioState ?? throw new ArgumentNullException("ioState");
            // Safety status, robot mode and program state are kept as raw integers, and nothing
            // here interprets their values.
            SafetyStatus = safetyStatus;
            RobotMode = robotMode;
            ProgramState = programState;
            // The receive time is stored unchanged, with whatever DateTimeKind the caller used.
            ReceivedAt = receivedAt;
        }

        public double ControllerTimeSeconds { get; private set; }
        public IReadOnlyList<double> ActualJoints { get; private set; }
        public IReadOnlyList<double> ActualJointSpeeds { get; private set; }
        public IReadOnlyList<double> ActualTcpPose { get; private set; }
        public IReadOnlyList<double> ActualTcpSpeed { get; private set; }
        public IReadOnlyList<double> TcpOffset { get; private set; }
        public IReadOnlyList<double> ElbowPosition { get; private set; }
        public IReadOnlyList<double> ElbowVelocity { get; private set; }
        public RobotIoState IoState { get; private set; }
        public int SafetyStatus { get; private set; }
        public int RobotMode { get; private set; }
        public int ProgramState { get; private set; }
        public DateTime ReceivedAt { get; private set; }
    }
}
