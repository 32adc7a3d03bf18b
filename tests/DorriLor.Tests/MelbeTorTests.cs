/*
 * Starts MelbeTor.exe under mono-service as a child process with a registry folder of its own. It
 * then checks, through the log file, the Mono registry's values.xml and /proc, that the service
 * seeded HKLM, came far enough to catch SIGTERM, and logged its stop after kill -TERM. A second
 * test checks that Worker's monitor timer exists from construction, is kept by
 * StartDesktopAppFunc, and is disposed and cleared by StopWork. The helpers poll: WaitFor retries
 * a condition every 200 ms, and Status gives no lines once the process is gone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using MelbeTor.Classes;
using Xunit;

namespace DorriLor.Tests
{
    /// <summary>
    /// The MelbeTor service as its users start it (mono-service, a child process with a registry
    /// of its own), and the Worker's rules that hold without Windows.
    /// </summary>
    public class MelbeTorTests
    {
        /// <summary>
        /// The test assumes the service writes its log under the test assembly's base directory.
        /// The file is deleted before the start so lines from earlier runs can't satisfy the
        /// checks.
        /// </summary>
        private static readonly string s_log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "MelbeTor.txt");

        [Fact]
        public void Service_SeedsTheMachineKeyLogsAndLogsItsStop()
        {
            ChildRegistry registry = new ChildRegistry();
            string lockFile = Path.Combine(registry.Folder, "melbetor.lock");
            Directory.CreateDirectory(registry.MachineFolder);
            File.Delete(s_log);
            // With -l: mono-service writes the service's pid to the lock file. Exit code 0 only
            // says the launch went through, so everything after this polls.
            using (Process process = Process.Start(registry.StartInfo("mono-service", "-l:" + lockFile + " " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelbeTor.exe"))))
            {
                Assert.True(process.WaitForExit(30000) && process.ExitCode == 0, "mono-service did not start the service");
            }

            Assert.True(WaitFor(() => File.Exists(s_log) && File.ReadAllText(s_log).Contains("MelbeTor : Debugmod active: False")), "OnStart wrote no log");
            // Mono writes a changed key to disk a few seconds later.
            string values = Path.Combine(registry.MachineFolder, "LocalMachine", "software", "zenmezo", "dorrilor client", "values.xml");
            Dictionary<string, string> seeded = null;
            Assert.True(WaitFor(() => (seeded = Read(values)) != null), "HKLM was not seeded");
            // The pid from the lock file is what both /proc and kill need.
            string pid = File.ReadAllText(lockFile).Trim();
            // SIGTERM is sent only once the service catches it; sent earlier, it would end the
            // process without OnStop, and the stop line would be missing.
            Assert.True(WaitFor(() => HandlesSigterm(pid)), "OnStart did not return");
            Process.Start("kill", "-TERM " + pid).WaitForExit();
            // A stopped service has no State: line other than zombie: an unreaped child keeps its
            // /proc entry, and a reaped one gives no lines at all.
            Assert.True(WaitFor(() => !Status(pid).Any(l => l.StartsWith("State:") && !l.Contains("zombie"))), "the service did not stop");

            Assert.Contains("MelbeTor : Stopping of MelbeTor.", File.ReadAllText(s_log));
            // The pipe's access rules name their accounts by well-known SID, which maps on any system.
            Assert.DoesNotContain("Cannot map account name", File.ReadAllText(s_log));
            Assert.Equal("false", seeded["Debug"]);
            Assert.Equal("False", seeded["IsPremium"]);
            Assert.Equal("https://idp-host.example", seeded["MagellanIDP"]);
            Assert.Equal("", seeded["CustomerAddress"] + seeded["CustomerID"] + seeded["CustomerName"]);
        }

        [Fact]
        public void Worker_WatchesOnceUntilStopWork()
        {
            Worker worker = new Worker(4242);
            Timer watch = worker.MonitorDesktopApp;
            Assert.NotNull(watch);

            worker.StartDesktopAppFunc();
            // StartDesktopAppFunc must keep the timer the constructor made rather than start a
            // second one.
            Assert.Same(watch, worker.MonitorDesktopApp);

            worker.StopWork();
            Assert.Null(worker.MonitorDesktopApp);
            // Change on a disposed Timer throws ObjectDisposedException, which shows that StopWork
            // disposed the timer and did not only drop the field.
            Assert.Throws<ObjectDisposedException>(() => watch.Change(0, Timeout.Infinite));
        }

        /// <summary>
        /// mono-service catches SIGTERM only once OnStart has returned; a SIGTERM before that ends
        /// the process without OnStop.
        /// </summary>
        private static bool HandlesSigterm(string pid)
        {
            string caught = Status(pid).FirstOrDefault(l => l.StartsWith("SigCgt:"));
            // SigCgt is a hex mask of caught signals, with bit n-1 for signal n; SIGTERM is 15, so
            // the bit is 14. For example, a mask of 0000000000004000 gives 0x4000 & 0x4000, which
            // is true.
            return caught != null && (Convert.ToUInt64(caught.Substring(7).Trim(), 16) & (1UL << 14)) != 0;
        }

        private static Dictionary<string, string> Read(string values)
        {
            try
            {
                // Each value element becomes a name-to-text entry; a missing or half-written file
                // gives null, so WaitFor keeps polling.
                return XDocument.Load(values).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string[] Status(string pid)
        {
            try
            {
                return File.ReadAllLines("/proc/" + pid + "/status");
            }
            catch (IOException)
            {
                // Once the process is reaped its /proc folder is gone, and the read throws an
                // IOException subclass; no lines then counts as stopped.
                return new string[0];
            }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Up to 150 tries 200 ms apart, about 30 seconds. The final call decides, so a
            // condition met during the last sleep still passes.
            for (int i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(200);
            }
            return condition();
        }
    }
}
