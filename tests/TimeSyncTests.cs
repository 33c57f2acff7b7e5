/*
 * Runs TimeSync.exe under mono from a temporary folder holding its Config.xml, answers its SNTP
 * requests from local UDP servers on port 123, and checks the "SetSystemTime" lines it prints.
 * Serve and Install prepare each run, Start launches the program, and AssertServerTime checks that
 * a printed time came from the test server.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TimeSync.Tests
{
    // One class, so that the tests that answer on 127.0.0.1:123 never run at the same time.
    public class TimeSyncTests
    {
        /// <summary>
        /// Two days, 3 h, 4 min and 5 s; a clock set this far ahead can only have come from the
        /// test server.
        /// </summary>
        static readonly TimeSpan Ahead = new TimeSpan(2, 3, 4, 5);

        // Answers SNTP requests with a time Ahead of this machine's, or sends each request back unchanged.
        static UdpClient Serve(string address, bool echo = false)
        {
            var server = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 123));
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] request = server.Receive(ref from), reply = new byte[48];
                        reply[0] = 0x1C; // version 3, mode 4 (server)
                        // Whole and fractional seconds since 1900, the NTP era start.
                        var seconds = (DateTime.UtcNow + Ahead - new DateTime(1900, 1, 1)).TotalSeconds;
                        // Scaling by 2^32 puts whole seconds in the high 32 bits and the fraction
                        // in the low 32, the NTP timestamp layout; Reverse turns BitConverter's
                        // little-endian order on common hosts into network order.
                        var stamp = BitConverter.GetBytes((ulong)(seconds * 4294967296.0));
                        Array.Reverse(stamp);
                        // The same stamp serves as receive (32) and transmit (40) time, so
                        // NTPClient's ((T2 - T1) + (T3 - T4)) / 2 comes out close to Ahead.
                        Array.Copy(stamp, 0, reply, 32, 8);
                        Array.Copy(stamp, 0, reply, 40, 8);
                        // An echoed request keeps mode 3 in its first byte, so NTPClient's mode-4
                        // check throws for that server.
                        server.Send(echo ? request : reply, 48, from);
                    }
                }
                catch (Exception) { } // the test has closed it
            }) { IsBackground = true }.Start();
            return server;
        }

        // A folder of its own holding TimeSync.exe and the given settings.
        static string Install(string settings)
        {
            // A fresh GUID folder keeps runs from sharing settings.
            string folder = Path.Combine(Path.GetTempPath(), "TimeSync-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TimeSync.exe"), Path.Combine(folder, "TimeSync.exe"));
            File.WriteAllText(Path.Combine(folder, "Config.xml"), "<Config>" + settings + "</Config>");
            return folder;
        }

        static Process Start(string command, string arguments)
        {
            // Working directory "/" checks that Config.xml is found beside the exe, not in the
            // current folder.
            var info = new ProcessStartInfo(command, arguments)
            {
                WorkingDirectory = "/",
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // The loader searches this stubs folder, four levels above the test output, before the
            // system libraries.
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            return Process.Start(info);
        }

        static void AssertServerTime(string line)
        {
            Assert.StartsWith("SetSystemTime ", line);
            // Substring(14) skips the 14 characters of "SetSystemTime ".
            var set = DateTime.ParseExact(line.Substring(14), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            // The lower bound allows for time between the set and this check.
            Assert.InRange(set - DateTime.UtcNow, Ahead - TimeSpan.FromSeconds(10), Ahead + TimeSpan.FromSeconds(1));
        }

        [Fact]
        public void ConsoleSetsTheClockFromTheFirstServerThatAnswers()
        {
            string folder = Install("<TimeServer2>127.0.0.2</TimeServer2><TimeServer3>127.0.0.3</TimeServer3>"
                + "<TimeServer4>127.0.0.1</TimeServer4>");
            using (Serve("127.0.0.3", echo: true))
            using (Serve("127.0.0.1"))
            using (var program = Start("mono", Path.Combine(folder, "TimeSync.exe") + " Console"))
            {
                // Closing input makes any read of it by the program end at once instead of
                // blocking.
                program.StandardInput.Close();
                Assert.True(program.WaitForExit(60000));
                var lines = program.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal("Console", lines[0]);
                AssertServerTime(Assert.Single(lines.Skip(1)));
            }
        }

        [Fact]
        public void ServiceSetsTheClockAtStartAndEveryMinuteUntilStopped()
        {
            string folder = Install("<Time>1</Time><TimeServer1>127.0.0.1</TimeServer1>");
            using (Serve("127.0.0.1"))
            using (var service = Start("mono-service", "--debug -d:" + folder + " -l:" + folder + "/lock TimeSync.exe"))
            {
                try
                {
                    var started = DateTime.UtcNow;
                    // Reading on a task bounds two possibly blocking ReadLine calls to 150 s.
                    Assert.True(Task.Run(() =>
                    {
                        AssertServerTime(service.StandardOutput.ReadLine());
                        AssertServerTime(service.StandardOutput.ReadLine());
                    }).Wait(TimeSpan.FromSeconds(150)));
                    // With Time 1 the second set should come about one minute after the first.
                    Assert.InRange(DateTime.UtcNow - started, TimeSpan.FromSeconds(55), TimeSpan.FromSeconds(90));
                    // Plain kill sends SIGTERM; the service must then exit within 20 s.
                    Process.Start("kill", service.Id.ToString()).WaitForExit();
                    Assert.True(service.WaitForExit(20000));
                }
                finally
                {
                    // Ensures a failed assertion leaves no process holding port 123.
                    if (!service.HasExited) service.Kill();
                }
            }
        }

        [Fact]
        public void InstallerRegistersTheServiceUnderItsOwnName()
        {
            // Compares names without installing anything.
            var installer = new WindowsServiceInstaller().Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(new WindowsService().ServiceName, installer.ServiceName);
        }
    }
}
