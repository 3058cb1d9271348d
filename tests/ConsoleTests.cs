/*
 * Drives the admin console of a running platform through the StartTests helpers. Each console test
 * turns AdminConsoleOn on, starts the program with run, waits for a heartbeat line, and sends
 * keystrokes from the stop callback to the target it receives. The tests then search the captured
 * output for the console's replies and for the program's shutdown messages. The last test checks
 * ConsoleUtil.findIConsoleNode directly against a fake node with two loaded children.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using vs.com.galretro.pam.util;
using Xunit;

namespace DDSCore.Tests
{
    public class ConsoleTests
    {
        /// <summary>Types the hot key O, then each line, as a user at the console does; a loaded module is given time to start.</summary>
        static void type(string sServer, params string[] asLine)
        {
            StartTests.keys(sServer, "o");
            foreach (string s in asLine) {
                // The waits give the console time to show its prompt and take each line before the
                // next keys arrive.
                Thread.Sleep(1500);
                StartTests.keys(sServer, s);
                Thread.Sleep(500);
                StartTests.keys(sServer, "Enter", false);
                // A load starts a whole module, so commands after it wait 5 s more for the child
                // to come up.
                if (s.StartsWith("load")) Thread.Sleep(5000);
            }
        }

        [Fact]
        public void The_admin_console_runs_commands_in_the_root_and_its_child_modules_until_shutdown()
        {
            string sOut = null;
            // The command list covers a command run in child .1, an unknown command, split without
            // its argument, a failed load, a load that works, and shutdown.
            StartTests.withAppSetting("AdminConsoleOn", "1", () =>
                sOut = StartTests.run("-app:family -run-mode:bare", "NonMonitor.onHeartBeating(demo/", stop: p => type(p,
                    "show structure", ".1 IDCITask.GetType().Name#", "nosuch", "split", "load ./ NoSuchModule -app:x", "load ./ DDSCore -app:demo -run-mode:bare", "show structure", "shutdown")));

            Assert.Contains("DDS_family console >>", sOut);
            Assert.Contains("\\-.1 task-id=demo, type-id=demo_1_", sOut);
            Assert.Contains("sRet = EntryPoint", sOut);
            Assert.Contains("unknown command: nosuch", sOut);
            Assert.Contains("usage: split <src-dot>", sOut);
            // The usage text after the failed load shows the error was reported and the later
            // commands still ran.
            Assert.Contains("usage: load ./ DDSCore -app:EP", sOut);   // a module not found fails the load, and the console goes on
            Assert.Contains("\\-.2 task-id=demo(1)", sOut);
            Assert.Contains("MT-2.2, [OK] children APD is unloaded.", sOut);
            // Three done lines come from the root and its two children, so shutdown stopped every
            // module.
            Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(sOut, "EntryPoint.Main\\(\\): done.").Count);   // the root and both children
        }

        [Fact]
        public void The_console_opens_and_closes_in_an_app_whose_children_are_tasks()
        {
            // Copies the demo configuration under the name t_smc and adds a StatusManager database
            // item refreshing every second; finally deletes the copy even if the run fails.
            string sConf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "conf", "dds_core_t_smc.xml");
            File.WriteAllText(sConf, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "conf", "dds_core_demo.xml"))
                .Replace("<name>demo</name>", "<name>t_smc</name>").Replace("</dds_core>", @"<database><item><id>StatusManager</id><provider>Oracle.ManagedDataAccess.Client</provider>
<params><param action='add' key='RefreshSec' value='1'/></params></item></database></dds_core>"));
            string sOut = null;
            try {
                StartTests.withAppSetting("AdminConsoleOn", "1", () =>
                    sOut = StartTests.run("-app:t_smc -run-mode:bare", "NonMonitor.onHeartBeating(t_smc/", stop: p => {
                        // The empty line after whoami is sent as a lone Enter.
                        type(p, "whoami", "");
                        Thread.Sleep(4000);
                        // The program is ended with C-c instead of a shutdown command.
                        StartTests.keys(p, "C-c", false);
                    }));
            } finally {
                File.Delete(sConf);
            }

            Assert.Contains("sProgramTitle = t_smc", sOut);
            // Later assertions look only at output after whoami's reply, so the status manager,
            // the heartbeat and the final down message are shown to come after the console was
            // used.
            string sAfter = sOut.Substring(sOut.IndexOf("sProgramTitle = t_smc"));   // what whoami printed, and what came after
            Assert.Contains("DCIStatusManager.runTask(): datetime", sAfter);
            Assert.Contains("NonMonitor.onHeartBeating(t_smc/", sAfter);
            Assert.Contains("DOTNET-PLATFORM> EntryPoint.start(): down.", sAfter);
        }

        [Fact]
        public void A_console_line_that_arrives_at_once_runs_at_once()
        {
            string sOut = null;
            StartTests.withAppSetting("AdminConsoleOn", "1", () =>
                sOut = StartTests.run("-app:demo -run-mode:bare", "NonMonitor.onHeartBeating(demo/", stop: p => {
                    StartTests.keys(p, "o");
                    Thread.Sleep(1500);
                    // The carriage return inside the text ends the line, with no separate Enter
                    // key sent.
                    StartTests.keys(p, "whoami\r");   // pasted: all keys of the line in one write
                    Thread.Sleep(2000);
                    StartTests.keys(p, "C-c", false);
                }));

            Assert.Contains("sProgramTitle = demo", sOut);
        }

        /// <summary>A module with two loaded children (itself twice).</summary>
        class Node : IConsoleNode
        {
            public IEnumerable ConfigedChildren => null;
            public int ConfigedChildrenCount => 0;
            /// <summary>
            /// The same node twice gives two loaded children and no configured ones, enough to test
            /// path bounds.
            /// </summary>
            public IEnumerable LoadedChildren => new[] { this, this };
            public int LoadedChildrenCount => 2;
            public IPAMConsole IPAMConsole { get; set; }
            public string ShortID => "n";
            public string ID => "n";
        }

        [Fact]
        public void A_path_past_the_loaded_children_is_invalid()
        {
            // ".5" asks for a fifth loaded child where only two exist, and ".1.0" asks for child 0
            // under child 1. Both are rejected with false instead of a node.
            Assert.Equal(false, ConsoleUtil.findIConsoleNode(new Node(), ".5"));
            Assert.Equal(false, ConsoleUtil.findIConsoleNode(new Node(), ".1.0"));
        }
    }
}
