// A stand-in for a Universal Robots controller (not the real device), written from NorraZo's remote client code.
// It listens on one loopback address: Dashboard Server text commands on 29999, URScript on the secondary port 30002
// (kept, never answered) and RTDE on 30004 (protocol versions 1 and 2, output recipes streamed from the state it holds).
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace NorraZo.Stubs
{
    public sealed partial class UrControllerStandIn : IDisposable
    {
        public const int DashboardPort = 29999;
        public const int SecondaryPort = 30002;
        public const int RtdePort = 30004;

        // RTDE runtime_state values.
        private const int Stopped = 1;
        private const int Playing = 2;
        private const int Paused = 4;

        private readonly object syncRoot = new();
        private readonly List<string> receivedScripts = new();
        private readonly List<string> dashboardCommands = new();
        private readonly List<TcpListener> listeners = new();
        private readonly List<TcpClient> connections = new();
        private readonly Stopwatch clock = new();
        private string? loadedProgram;
        private int runtimeState = Stopped;
        private bool disposed;

        public UrControllerStandIn(UrControllerStandInSettings settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public UrControllerStandInSettings Settings { get; }

        // Where received scripts and Dashboard commands are printed; null prints nothing.
        public TextWriter? Log { get; set; } = Console.Out;

        public string[] ReceivedScripts
        {
            get { lock (syncRoot) return receivedScripts.ToArray(); }
        }

        public string[] DashboardCommands
        {
            get { lock (syncRoot) return dashboardCommands.ToArray(); }
        }

        public string? LoadedProgram
        {
            get { lock (syncRoot) return loadedProgram; }
        }

        public bool IsProgramRunning
        {
            get { lock (syncRoot) return runtimeState == Playing; }
        }

        private int RuntimeState
        {
            get { lock (syncRoot) return runtimeState; }
        }

        public void Start()
        {
            var address = IPAddress.Parse(Settings.Address);
            clock.Start();
            Listen(address, DashboardPort, ServeDashboard);
            Listen(address, SecondaryPort, ServeSecondary);
            Listen(address, RtdePort, connection => new RtdeConnection(this, connection.GetStream()).Run());
        }

        public bool WaitForScripts(int count, int timeoutMilliseconds)
        {
            var watch = Stopwatch.StartNew();
            lock (syncRoot)
            {
                while (receivedScripts.Count < count)
                {
                    var remaining = timeoutMilliseconds - (int)watch.ElapsedMilliseconds;
                    if (remaining <= 0)
                        return false;
                    Monitor.Wait(syncRoot, remaining);
                }

                return true;
            }
        }

        public void Dispose()
        {
            TcpListener[] openListeners;
            TcpClient[] openConnections;
            lock (syncRoot)
            {
                if (disposed)
                    return;
                disposed = true;
                openListeners = listeners.ToArray();
                openConnections = connections.ToArray();
            }

            foreach (var listener in openListeners)
                listener.Stop();
            foreach (var connection in openConnections)
                connection.Close();
        }

        private void Listen(IPAddress address, int port, Action<TcpClient> serve)
        {
            var listener = new TcpListener(address, port);
            AllowRebindWhileClosing(listener.Server);
            listener.Start();
            lock (syncRoot)
                listeners.Add(listener);

            StartThread(() =>
            {
                while (true)
                {
                    TcpClient connection;
                    try
                    {
                        connection = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    lock (syncRoot)
                    {
                        if (disposed)
                        {
                            connection.Close();
                            return;
                        }

                        connections.Add(connection);
                    }

                    StartThread(() =>
                    {
                        try
                        {
                            serve(connection);
                        }
                        catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                        {
                        }
                        catch (Exception ex)
                        {
                            Log?.WriteLine("stand-in: connection on port " + port + " ended: " + ex.Message);
                        }
                        finally
                        {
                            lock (syncRoot)
                                connections.Remove(connection);
                            connection.Close();
                        }
                    });
                }
            });
        }

        // Plain SO_REUSEADDR, so that a new stand-in can listen while the last one's connections close.
        // Mono's ReuseAddress option also sets SO_REUSEPORT, which would let two stand-ins share a port.
        private static void AllowRebindWhileClosing(Socket socket)
        {
            try
            {
                var enabled = 1;
                setsockopt(socket.Handle, 1, 2, ref enabled, sizeof(int));
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int setsockopt(IntPtr socket, int level, int name, ref int value, int length);

        private static void StartThread(ThreadStart body)
        {
            new Thread(body) { IsBackground = true }.Start();
        }

        private void ServeDashboard(TcpClient connection)
        {
            var stream = connection.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var writer = new StreamWriter(stream, new ASCIIEncoding()) { NewLine = "\n", AutoFlush = true };
            writer.WriteLine("Connected: Universal Robots Dashboard Server");

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                var command = line.Trim();
                string answer;
                lock (syncRoot)
                {
                    dashboardCommands.Add(command);
                    answer = AnswerDashboard(command);
                }

                Log?.WriteLine("dashboard: " + command + " -> " + answer);
                writer.WriteLine(answer);
                if (string.Equals(command, "quit", StringComparison.OrdinalIgnoreCase))
                    return;
            }
        }

        private string AnswerDashboard(string command)
        {
            var lower = command.ToLowerInvariant();
            switch (lower)
            {
                case "get robot model":
                    return Settings.RobotModel;
                case "polyscopeversion":
                    return "URSoftware " + Settings.PolyscopeVersion + " (stand-in)";
                case "is in remote control":
                    return Settings.RemoteControl ? "true" : "false";
                case "running":
                    return "Program running: " + (runtimeState == Playing ? "true" : "false");
                // Play only sets the state to playing: nothing moves and the joints and pose that
                // RTDE reports stay as the settings hold them, unlike a real controller, which
                // runs the program. The RemoteControl setting is not checked here either, while a
                // real controller in local mode refuses play.
                case "play":
                    if (loadedProgram == null)
                        return "Failed to execute: play";
                    runtimeState = Playing;
                    return "Starting program";
                case "stop":
                    if (runtimeState == Stopped)
                        return "Failed to execute: stop";
                    runtimeState = Stopped;
                    return "Stopped";
                case "pause":
                    if (runtimeState != Playing)
                        return "Failed to execute: pause";
                    runtimeState = Paused;
                    return "Pausing program";
                case "quit":
                    return "Disconnected";
            }

            if (lower.StartsWith("load ", StringComparison.Ordinal))
            {
                var path = command.Substring(5).Trim();
                if (!ProgramFileExists(path))
                    return "File not found: " + path;
                loadedProgram = path;
                runtimeState = Stopped;
                return "Loading program: " + path;
            }

            // Only the answer is given; no popup is shown anywhere, unlike a real controller,
            // which displays it on the teach pendant.
            if (lower.StartsWith("popup ", StringComparison.Ordinal))
                return "showing popup";

            return "could not understand: '" + command + "'";
        }

        private bool ProgramFileExists(string path)
        {
            if (string.IsNullOrWhiteSpace(Settings.ProgramsFolder) || path.Length == 0)
                return false;

            try
            {
                var folder = Path.GetFullPath(Settings.ProgramsFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var file = Path.GetFullPath(Path.Combine(folder, path));
                return file.StartsWith(folder, StringComparison.Ordinal) && File.Exists(file);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is IOException)
            {
                return false;
            }
        }

        private void ServeSecondary(TcpClient connection)
        {
            // The script is recorded only once the client closes its side of the connection,
            // unlike a real controller, which runs a script while the socket stays open. The
            // script is never run either, so the loaded program and runtime state stay as they
            // were.
            var script = new StreamReader(connection.GetStream(), Encoding.ASCII).ReadToEnd();
            if (script.Length == 0)
                return;

            lock (syncRoot)
            {
                receivedScripts.Add(script);
                Monitor.PulseAll(syncRoot);
            }

            Log?.WriteLine("secondary: received a script of " + script.Length + " characters:");
            Log?.WriteLine(script);
        }
    }
}
