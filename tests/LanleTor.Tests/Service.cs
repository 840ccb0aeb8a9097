using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// One service at a time: the pipe name and Global.ZKManager are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanleTor.Tests
{
    /// <summary>
    /// Runs the service as MainService does, with its settings in a temporary registry, and
    /// speaks to it as the terminals, the management software and the companion program do.
    /// </summary>
    public class Service : IDisposable
    {
        static Service()
        {
            // Under Mono the registry lives in files under MONO_REGISTRY_PATH. Unless the variable
            // is already set, a fresh temporary folder keeps these Settings writes away from any
            // others.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "LanleTor.Tests." + Guid.NewGuid().ToString("N")));
            }
        }

        /// <summary>
        /// Port of the fixture shared by TerminalTests; ServiceTests uses its own ports.
        /// </summary>
        internal const int Port = 18081;

        internal TaskMain TaskMain = new TaskMain();

        public Service() : this(Port)
        {
        }

        internal Service(int port)
        {
            // Settings must exist before DoStart, which reads the port from them, and the wait
            // keeps requests from arriving before the listener runs.
            WriteSettings(port);
            TaskMain.DoStart();
            WaitFor(() => TaskMain.Listener.IsRunning);
        }

        public void Dispose()
        {
            TaskMain.DoStop();
        }

        /// <summary>
        /// What the companion program writes: logging on, the access-control server on this machine.
        /// </summary>
        internal static void WriteSettings(int port)
        {
            string xml = string.Format("<ConfigData><General><ListenerPort>{0}</ListenerPort><LogActivated>True</LogActivated><Seltalor3_IP>127.0.0.1</Seltalor3_IP></General></ConfigData>", port);
            // Same key, value name and ASCII-encoded XML as the companion program writes.
            RegistryKey rk = Registry.LocalMachine.CreateSubKey("Software\\\\LanleTor");
            rk.SetValue("Settings", Encoding.ASCII.GetBytes(xml));
            rk.Close();
        }

        /// <summary>
        /// WebClient throws WebException for a refused connection or an error status, which the
        /// tests rely on.
        /// </summary>
        internal static string Get(string path, int port = Port)
        {
            using (var client = new WebClient())
            {
                return client.DownloadString(string.Format("http://127.0.0.1:{0}/{1}", port, path));
            }
        }

        internal static string Post(string path, string body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "text/plain";
                return client.UploadString(string.Format("http://127.0.0.1:{0}/{1}", Port, path), body);
            }
        }

        /// <summary>
        /// Connect throws TimeoutException after 5000 ms without a server. The single read returns
        /// whatever the first read brings, at most 4096 bytes.
        /// </summary>
        internal static string Pipe(string request)
        {
            using (var pipe = new NamedPipeClientStream(".", "A974A4E7-18CE-4B15-8174-FA48667F498B", PipeDirection.InOut))
            {
                pipe.Connect(5000);
                byte[] data = Encoding.ASCII.GetBytes(request);
                pipe.Write(data, 0, data.Length);
                byte[] answer = new byte[4096];
                return Encoding.ASCII.GetString(answer, 0, pipe.Read(answer, 0, answer.Length));
            }
        }

        internal static string LogText()
        {
            // The same path that Log builds.
            string path = Path.GetDirectoryName(typeof(TaskMain).Assembly.Location) + "\\Log\\MainService_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        internal static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            // Polls every 100 ms until the deadline, then asserts once more so a timeout fails the
            // test.
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }
    }

    public class ServiceTests
    {
        [Fact]
        public void Service_starts_answers_follows_its_settings_and_stops()
        {
            // The log file is per day and shared, so only text written after this length is
            // checked.
            int logStart = Service.LogText().Length;
            var service = new Service(18071);
            string marker = Guid.NewGuid().ToString("N");

            Assert.Equal("OK", Service.Get("iclock/ping?SN=" + marker, 18071));
            // The pipe reply repeats the request name, then a line ending in the port being
            // listened on.
            Assert.Equal("Solnovan Service" + Environment.NewLine + "11 18071", Service.Pipe("Solnovan Service"));
            Assert.StartsWith("Solnovan ZK Devices" + Environment.NewLine + "1,", Service.Pipe("Solnovan ZK Devices"));

            // The settings are read again every few seconds: the listener moves to the new port.
            Service.WriteSettings(18072);
            Service.WaitFor(() => Service.LogText().Substring(logStart).Contains("Push server - SUCCESS: listening at port 18072"));
            Assert.Equal("OK", Service.Get("iclock/ping?SN=" + marker, 18072));

            service.Dispose();

            string log = Service.LogText().Substring(logStart);
            Assert.Contains("Service started: version ", log);
            Assert.Contains("Push server - SUCCESS: listening at port 18071", log);
            Assert.Contains("Push server - STOPPED: stopped listening at port 18071", log);
            Assert.Contains("Service: start listening...", log);
            Assert.Contains("Service: stop listening...", log);
            Assert.EndsWith("Service stopped" + Environment.NewLine, log);
            // After the stop, the new port answers nothing.
            Assert.Throws<WebException>(() => Service.Get("iclock/ping?SN=" + marker, 18072));

            // A stop right after the start still ends the pipe.
            var pipe = new PipeLine.PipeServer(service.TaskMain);
            pipe.Start();
            pipe.Stop();
            // With the pipe server stopped, connecting runs into its timeout.
            Assert.Throws<TimeoutException>(() => Service.Pipe("Solnovan Service"));
        }
    }
}
