using System;
using System.Threading;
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
                Thread.Sleep(1500);
                StartTests.keys(sServer, s);
                Thread.Sleep(500);
                StartTests.keys(sServer, "Enter", false);
                if (s.StartsWith("load")) Thread.Sleep(5000);
            }
        }

        [Fact]
        public void The_admin_console_runs_commands_in_the_root_and_its_child_modules_until_shutdown()
        {
            string sOut = null;
            StartTests.withAppSetting("AdminConsoleOn", "1", () =>
                sOut = StartTests.run("-app:family -run-mode:bare", "NonMonitor.onHeartBeating(demo/", stop: p => type(p,
                    "show structure", ".1 IDCITask.GetType().Name#", "nosuch", "split", "load ./ DDSCore -app:demo -run-mode:bare", "show structure", "shutdown")));

            Assert.Contains("DDS_family console >>", sOut);
            Assert.Contains("\\-.1 task-id=demo, type-id=demo_1_", sOut);
            Assert.Contains("sRet = EntryPoint", sOut);
            Assert.Contains("unknown command: nosuch", sOut);
            Assert.Contains("usage: split <src-dot>", sOut);
            Assert.Contains("\\-.2 task-id=demo(1)", sOut);
            Assert.Contains("MT-2.2, [OK] children APD is unloaded.", sOut);
            Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(sOut, "EntryPoint.Main\\(\\): done.").Count);   // the root and both children
        }
    }
}
