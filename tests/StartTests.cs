using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace DDSCore.Tests
{
    /// <summary>Runs DDSCore.exe from bin/ in a terminal (util-linux script) as a user does, and reads what it prints.</summary>
    public class StartTests
    {
        /// <summary>Starts the program; once sUntil is printed (if given) it is stopped, by default with Ctrl-C.</summary>
        internal static string run(string sArgs, string sUntil, int nTimeoutSec = 60, string sCommand = "mono", Action<Process> stop = null)
        {
            var psi = new ProcessStartInfo("script", $"-qec \"{sCommand} DDSCore.exe {sArgs}\" /dev/null") {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            var sb = new StringBuilder();
            using (var p = Process.Start(psi)) {
                p.OutputDataReceived += (o, e) => { lock (sb) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += (o, e) => { lock (sb) sb.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                var swatch = Stopwatch.StartNew();
                while (sUntil != null && !p.HasExited && swatch.Elapsed.TotalSeconds < nTimeoutSec) {
                    lock (sb) if (sb.ToString().Contains(sUntil)) break;
                    Thread.Sleep(200);
                }
                if (sUntil != null && !p.HasExited) {
                    if (stop != null) stop(p);
                    else { p.StandardInput.Write('\x03'); p.StandardInput.Flush(); }
                }
                if (!p.WaitForExit(nTimeoutSec * 1000)) p.Kill();
                p.WaitForExit();
            }
            lock (sb) return sb.ToString();
        }

        /// <summary>Runs fnTest with an appSetting of bin/DDSCore.exe.config changed, then puts the file back.</summary>
        internal static void withAppSetting(string sKey, string sValue, Action fnTest)
        {
            string sConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DDSCore.exe.config");
            string sOriginal = File.ReadAllText(sConfig);
            File.WriteAllText(sConfig, System.Text.RegularExpressions.Regex.Replace(sOriginal, $"key=\"{sKey}\" value=\"[^\"]*\"", $"key=\"{sKey}\" value=\"{sValue}\""));
            try { fnTest(); }
            finally { File.WriteAllText(sConfig, sOriginal); }
        }

        [Fact]
        public void Bare_mode_runs_the_demo_application_until_interrupted()
        {
            string sOut = run("-app:demo -run-mode:bare", "NonMonitor.onHeartBeating(demo/");

            Assert.Contains("Program Name = [demo]", sOut);
            Assert.Contains("Fab Shop = [FAB1]", sOut);
            Assert.Contains("_Platform: init() is called.", sOut);
            Assert.Contains("_Platform: start() is called.", sOut);
            Assert.Contains("Console_CancelKeyPress", sOut);
            Assert.Contains("EntryPoint.Main(): done.", sOut);
            string sLog = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"), "demo_1_*.log").OrderBy(s => s).Last();
            Assert.Contains("FAB1/(EQType)/demo_1@", File.ReadAllText(sLog));
        }

        [Fact]
        public void A_missing_application_configuration_ends_the_start_cleanly()
        {
            string sOut = run("-app:nothere -run-mode:bare", null);

            Assert.Contains("EntryPoint.start(1): unexpected EXP: EntryPoint.start(): Config-file is not found", sOut);
            Assert.Contains("EntryPoint.Main(): done.", sOut);
        }

        [Fact]
        public void An_argument_that_does_not_convert_prints_the_usage_and_runs_nothing()
        {
            string sOut = run("-app:demo -appsetting-mae-disable:x", null);

            Assert.Contains("-run-mode:<String>", sOut);
            Assert.DoesNotContain("EntryPoint.start()", sOut);
        }
    }
}
