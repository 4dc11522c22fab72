// A stand-in for a Universal Robots controller (not the real device): the command line that runs it
// until Ctrl+C, SIGTERM, or the end of standard input (ignored when standard input is /dev/null).
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace NorraZo.Stubs
{
    internal static class Program
    {
        private const string Usage =
            "usage: UrControllerStandIn [--address 127.0.0.1] [--programs <folder>] [--remote-control true|false] " +
            "[--model UR5] [--polyscope 5.11.1.108318] [--joints j1,j2,j3,j4,j5,j6] [--digital-inputs <bits>] [--digital-outputs <bits>]";

        private static int Main(string[] args)
        {
            var settings = new UrControllerStandInSettings();
            try
            {
                if (args.Length % 2 != 0)
                    throw new FormatException("every option takes one value");

                for (var index = 0; index < args.Length; index += 2)
                {
                    var value = args[index + 1];
                    switch (args[index])
                    {
                        case "--address": settings.Address = value; break;
                        case "--programs": settings.ProgramsFolder = value; break;
                        case "--remote-control": settings.RemoteControl = bool.Parse(value); break;
                        case "--model": settings.RobotModel = value; break;
                        case "--polyscope": settings.PolyscopeVersion = value; break;
                        case "--joints":
                            settings.JointValues = value.Split(',').Select(joint => double.Parse(joint, CultureInfo.InvariantCulture)).ToArray();
                            break;
                        case "--digital-inputs": settings.DigitalInputBits = ulong.Parse(value, CultureInfo.InvariantCulture); break;
                        case "--digital-outputs": settings.DigitalOutputBits = ulong.Parse(value, CultureInfo.InvariantCulture); break;
                        default: throw new FormatException("unknown option " + args[index]);
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }

            using var standIn = new UrControllerStandIn(settings);
            standIn.Start();
            Console.WriteLine(
                "UR controller stand-in listening on " + settings.Address +
                " (Dashboard 29999, secondary 30002, RTDE 30004).");

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            if (!StandardInputIsDevNull())
            {
                new Thread(() =>
                {
                    Console.In.ReadToEnd();
                    stop.Set();
                }) { IsBackground = true }.Start();
            }

            stop.WaitOne();
            return 0;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        private static bool StandardInputIsDevNull()
        {
            try
            {
                var buffer = new byte[256];
                var length = readlink("/proc/self/fd/0", buffer, buffer.Length);
                return length > 0 && Encoding.ASCII.GetString(buffer, 0, length) == "/dev/null";
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
