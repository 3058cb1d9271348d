using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using vs.com.dalbero.evdalor.telrerel.dci.ped;
using vs.com.dalbero.evdalor.telrerel.dci.ped.impl;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using Xunit;

namespace DDSCore.Tests
{
    /// <summary>A main task that is no application: it prints its code property Url and beats until stopped.</summary>
    public class TaskOnlyApp : DCITaskBase
    {
        public string Url { get; set; }

        public TaskOnlyApp(IDCIConfiguration idcic, IDCILog idcil) : base(null, idcic, idcil) { }

        public override bool init() { return true; }

        public override bool start()
        {
            Console.WriteLine("TaskOnlyApp.start(): Url = " + Url);
            while (!IsStopped) { DCIProcessLife.onHeartBeating(); Thread.Sleep(1000); }
            return true;
        }
    }

    /// <summary>Runs DDSCore.exe from bin/ in a terminal (a tmux window) as a user does, and reads what it prints.</summary>
    public class StartTests
    {
        /// <summary>Runs a tmux command on the test's own tmux server; false when it fails.</summary>
        internal static bool tmux(string sServer, string sArgs)
        {
            using (var p = Process.Start(new ProcessStartInfo("tmux", $"-L {sServer} {sArgs}") { UseShellExecute = false, RedirectStandardError = true })) {
                p.WaitForExit();
                return p.ExitCode == 0;
            }
        }

        /// <summary>Types text into the program's window; "C-c" and the like are keys.</summary>
        internal static void keys(string sServer, string sText, bool IsLiteral = true)
        {
            tmux(sServer, $"send-keys -t t {(IsLiteral ? "-l " : "")}\"{sText}\"");
        }

        /// <summary>Starts the program; once sUntil is printed (if given) it is stopped, by default with Ctrl-C.
        /// The window stays a second after the program ends: tmux drops the last output of a window that closes at once.</summary>
        internal static string run(string sArgs, string sUntil, int nTimeoutSec = 60, string sCommand = "mono", Action<string> stop = null)
        {
            string sServer = "ddstest" + Guid.NewGuid().ToString("N"), sOut = Path.GetTempFileName();
            tmux(sServer, $"new-session -d -s t -x 200 -y 50 -c {AppDomain.CurrentDomain.BaseDirectory} \"sleep 1; MONO_IOMAP=all {sCommand} DDSCore.exe {sArgs}; sleep 1\"");
            tmux(sServer, $"pipe-pane -t t -o 'cat >> {sOut}'");
            Func<string> fnOut = () => File.ReadAllText(sOut);
            var swatch = Stopwatch.StartNew();
            while (sUntil != null && tmux(sServer, "has-session -t t") && !fnOut().Contains(sUntil) && swatch.Elapsed.TotalSeconds < nTimeoutSec)
                Thread.Sleep(200);
            if (sUntil != null && tmux(sServer, "has-session -t t")) {
                if (stop != null) stop(sServer);
                else keys(sServer, "C-c", false);
            }
            swatch.Restart();
            while (tmux(sServer, "has-session -t t") && swatch.Elapsed.TotalSeconds < nTimeoutSec)
                Thread.Sleep(200);
            tmux(sServer, "kill-server");
            return fnOut();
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
            Assert.Contains("DOTNET-PLATFORM> EntryPoint.start(): down.", sOut);   // the main task's end; what follows races the handler's exit and Main's return
            string sLog = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"), "demo_1_*.log").OrderBy(s => s).Last();
            Assert.Contains("FAB1/(EQType)/demo_1@", File.ReadAllText(sLog));
        }

        [Fact]
        public void A_main_task_that_is_no_application_gets_its_code_properties_and_starts_past_modules_not_found()
        {
            string sConf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "conf", "dds_core_t_task.xml");
            File.WriteAllText(sConf, @"<dds_core><application><name>t_task</name><rank>1</rank><factory>FAB1</factory>
  <code type='DDSCore.Tests.TaskOnlyApp, DDSCore.Tests'><property name='Url' value='http://h/?a=1&amp;b=&quot;2&quot;'/></code>
  <module><code_base>./</code_base><launcher><assembly_name>NoSuchModule</assembly_name><arguments>-app:nomod1</arguments></launcher></module>
  <module><code_base>./</code_base><launcher><assembly_name>NoSuchModule</assembly_name><arguments>-app:nomod2</arguments></launcher></module>
</application></dds_core>");
            string sOut;
            try { sOut = run("-app:t_task -run-mode:bare", "NonMonitor.onHeartBeating(t_task/", stop: p => { Thread.Sleep(2000); keys(p, "C-c", false); }); }
            finally { File.Delete(sConf); }

            Assert.Contains("TaskOnlyApp.start(): Url = http://h/?a=1&b=\"2\"", sOut);
            Assert.Contains("/DDSModuleTask_-app:nomod2/", sOut);   // the start goes on after the first module is not found
        }

        [Fact]
        public void The_start_kills_no_other_program_that_now_has_the_previous_instances_id()
        {
            using (var prSleep = Process.Start("sleep", "60")) {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DDSCore.id"), prSleep.Id + "\n");
                withAppSetting("AutoKillPreInstance", "1", () => run("-app:demo -run-mode:bare", "NonMonitor.onHeartBeating(demo/"));
                Assert.False(prSleep.HasExited);
                prSleep.Kill();
            }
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
