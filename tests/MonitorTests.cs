/*
 * Checks DDSCore.exe's monitored run mode by starting it through StartTests.run in a tmux window
 * and reading what it prints and the log files it writes. The tests cover heartbeat logging, a
 * restart after a missed heartbeat, a period that is not a number, a task that ends by itself, and
 * service mode under mono-service. Settings are changed through withAppSetting, which rewrites
 * DDSCore.exe.config only for the length of one run and then restores it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace DDSCore.Tests
{
    public class MonitorTests
    {
        [Fact]
        public void Monitored_mode_runs_the_application_in_its_own_domain_and_logs_the_heartbeats()
        {
            // Moved back a second so that a log file written in the same second the run began
            // still passes the write-time filter below.
            DateTime dtStart = DateTime.Now.AddSeconds(-1);
            // run waits for the first heartbeat line and then stops the program with Ctrl-C, its
            // default stop.
            string sOut = StartTests.run("-app:demo", "LiveMonitor.onHeartBeating(demo/");

            Assert.Contains("LiveMonitor.start(): thread_info=MTA/LM_demo/", sOut);
            Assert.Contains("_Platform: start() is called.", sOut);
            // Among the .txt logs written since the start, takes the last by name; Last throws if
            // there is none.
            string sLog = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"), "*.txt")
                .Where(s => File.GetLastWriteTime(s) >= dtStart).OrderBy(s => s).Last();
            // FileShare.ReadWrite lets the log be opened even if its writer still holds it open
            // for writing.
            using (var sr = new StreamReader(new FileStream(sLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains("LiveMonitor.onHeartBeating(demo/", sr.ReadToEnd());
        }

        [Fact]
        public void A_task_that_misses_its_heartbeat_is_failed_unloaded_and_started_again()
        {
            string sOut = null;
            // The no-op stop means run does not interrupt once "LM-3, IsStopped" appears; it waits
            // up to nTimeoutSec for the session to end, then kills the tmux server.
            StartTests.withAppSetting("PeriodOfMonitorInSec", "2", () =>
                sOut = StartTests.run("-app:demo", "LM-3, IsStopped", stop: s => { }, nTimeoutSec: 20));   // runs on 20 s after it, for the restart

            Assert.Contains("LM-2.2, [OK] target APD is unloaded.", sOut);
            Assert.Contains("LM-3, IsStopped = False", sOut);
            // A count of two or more start() calls shows that the platform was started again after
            // the unload.
            Assert.True(Regex.Matches(sOut, "_Platform: start\\(\\) is called").Count >= 2, sOut);
        }

        [Fact]
        public void A_period_that_is_no_number_keeps_the_default_and_the_task_runs_on()
        {
            string sOut = null;
            // With "x" as the period, the stop waits 4 s past the first heartbeat before sending
            // Ctrl-C, which gives the monitor time to act if it were going to.
            StartTests.withAppSetting("PeriodOfMonitorInSec", "x", () =>
                sOut = StartTests.run("-app:demo", "LiveMonitor.onHeartBeating(demo/", stop: s => { Thread.Sleep(4000); StartTests.keys(s, "C-c", false); }));

            // This check must come first, because the Substring below needs the marker: IndexOf
            // would return -1 and Substring would throw.
            Assert.Contains("Console_CancelKeyPress", sOut);
            Assert.DoesNotContain("LM-1", sOut.Substring(0, sOut.IndexOf("Console_CancelKeyPress")));   // not failed before Ctrl-C
        }

        [Fact]
        public void A_task_that_ends_by_itself_ends_the_monitor()
        {
            // With sUntil null, run sends no keys and only waits up to 60 s for the program to end
            // on its own.
            string sOut = StartTests.run("-app:nothere", null);

            Assert.Contains("LiveMonitor.onTerminated(): called.", sOut);
            Assert.Contains("LM-3, IsStopped = True", sOut);
            Assert.Contains("EntryPoint.Main(): done.", sOut);
        }

        [Fact]
        public void Service_mode_runs_under_mono_service_and_stops_cleanly()
        {
            // Each run gets a unique lock file; mono-service's -l option writes the service's
            // process id there, and the stop reads that id and passes it to kill.
            string sLock = Path.Combine(Path.GetTempPath(), $"dds_{Guid.NewGuid():N}.lock");
            string sOut = null;
            // StartMode 1 applies only for this run.
            StartTests.withAppSetting("StartMode", "1", () =>
                sOut = StartTests.run("-app:demo -run-mode:bare", "NonMonitor.onHeartBeating(demo/", sCommand: $"mono-service --no-daemon -l:{sLock}",
                    stop: s => Process.Start("kill", File.ReadAllText(sLock).Trim()).WaitForExit()));

            Assert.Contains("DCIServiceWrapper\\GetCurrentDirectory", sOut);
            Assert.Contains("_Platform: start() is called.", sOut);
            Assert.Contains("DOTNET-PLATFORM> EntryPoint.start(): down.", sOut);
            Assert.Contains("EntryPoint.Main(): done.", sOut);
        }
    }
}
