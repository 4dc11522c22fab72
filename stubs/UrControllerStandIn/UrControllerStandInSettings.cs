// A stand-in for a Universal Robots controller (not the real device): the settings it starts with.
// The stand-in reads them while it runs, so a caller may change them (remote control, joints, IO bits) at any time.

namespace NorraZo.Stubs
{
    public sealed class UrControllerStandInSettings
    {
        public string Address { get; set; } = "127.0.0.1";

        // The folder that "load <path>" looks in: relative paths are taken under it, absolute ones must lie inside it.
        public string ProgramsFolder { get; set; } = string.Empty;

        public bool RemoteControl { get; set; } = true;

        public string RobotModel { get; set; } = "UR5";

        // Answered to PolyscopeVersion as "URSoftware <version> (stand-in)" and to RTDE 'v' as four numbers.
        public string PolyscopeVersion { get; set; } = "5.11.1.108318";

        public double[] JointValues { get; set; } = { 0d, -1.5708, 1.5708, -1.5708, -1.5708, 0d };
        public double[] JointSpeeds { get; set; } = new double[6];
        public double[] TcpPose { get; set; } = { 0.1, -0.4, 0.3, 0d, 3.1416, 0d };
        public double[] TcpSpeed { get; set; } = new double[6];
        public double[] TcpOffset { get; set; } = new double[6];
        public double[] ElbowPosition { get; set; } = { 0d, -0.1, 0.5 };
        public double[] ElbowVelocity { get; set; } = new double[3];
        public ulong DigitalInputBits { get; set; }
        public ulong DigitalOutputBits { get; set; }
        public uint AnalogIoTypes { get; set; }
        public double StandardAnalogInput0 { get; set; }
        public double StandardAnalogInput1 { get; set; }
        public double StandardAnalogOutput0 { get; set; }
        public double StandardAnalogOutput1 { get; set; }
        public uint ToolAnalogInputTypes { get; set; }
        public double ToolAnalogInput0 { get; set; }
        public double ToolAnalogInput1 { get; set; }
        public int ToolOutputVoltage { get; set; }
        public double ToolOutputCurrent { get; set; }
        public int SafetyStatus { get; set; } = 1;
        public int RobotMode { get; set; } = 7;
    }
}
