using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DDSCore.Tests
{
    /// <summary>
    /// The tray icon and the module-tree window of DDSCore.exe with SystemTrayOff=0, on the X display :99 that .ci/run
    /// starts (Xvfb with the tray host trayer), driven with xdotool as a user clicks, and looked at with ImageMagick's import.
    /// </summary>
    public class TrayTests
    {
        const string DISPLAY = ":99";

        static string x(string sTool, string sArgs)
        {
            var psi = new ProcessStartInfo(sTool, sArgs) { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["DISPLAY"] = DISPLAY;
            using (var p = Process.Start(psi)) {
                string sOut = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return sOut.Trim();
            }
        }

        static Dictionary<string, int> geometry(string sWindow)
        {
            return x("xdotool", $"getwindowgeometry --shell {sWindow}").Split('\n').Select(s => s.Split('=')).ToDictionary(a => a[0], a => int.Parse(a[1]));
        }

        /// <summary>The last visible window whose name matches and which is at least nMinHeight high, once one shows (null after 10 s).</summary>
        static string window(string sNameRegex, int nMinHeight = 0)
        {
            for (int i = 0; i < 50; i++, Thread.Sleep(200)) {
                string sId = x("xdotool", $"search --onlyvisible --name \"{sNameRegex}\"").Split('\n').LastOrDefault(s => s != "" && geometry(s)["HEIGHT"] >= nMinHeight);
                if (sId != null) return sId;
            }
            return null;
        }

        /// <summary>Moves the mouse to a point of the window given as fractions of its size, and clicks (0: no click).</summary>
        static void point(string sWindow, double fx, double fy, int nButton)
        {
            var dicGeo = geometry(sWindow);
            x("xdotool", $"mousemove {dicGeo["X"] + (int) (dicGeo["WIDTH"] * fx)} {dicGeo["Y"] + (int) (dicGeo["HEIGHT"] * fy)}" + (nButton > 0 ? $" click {nButton}" : ""));
            Thread.Sleep(1000);
        }

        /// <summary>Clicks entry n of the tray menu: 0 the wiki link, 1 DDS產品結構, 2 Exit.</summary>
        static void menu(int n)
        {
            point(window("^panel$"), 0.5, 0.5, 3);
            point(window("^Menu PopUp$"), 0.5, (2 * n + 1) / 6.0, 1);
        }

        /// <summary>The left edge of each line of text in the window (dark pixels within its frame), top down, after a tick.</summary>
        static List<int> lines(string sWindow)
        {
            Thread.Sleep(1500);
            string sPng = Path.Combine(Path.GetTempPath(), $"dds_view_{Guid.NewGuid():N}.png");
            x("import", $"-window {sWindow} {sPng}");
            var stmPng = new MemoryStream(File.ReadAllBytes(sPng));
            File.Delete(sPng);
            var anLeft = new List<int>();
            using (var bmp = new Bitmap(stmPng)) {
                if (bmp.GetPixel(bmp.Width / 2, bmp.Height - 5).GetBrightness() < 0.4f) return anLeft;    // not drawn: no line
                int nBlankRows = 99;    // a line starts after more than 3 blank rows (an underscore is apart by fewer)
                for (int y = 4; y < bmp.Height - 4; y++) {
                    var anInk = Enumerable.Range(4, bmp.Width - 8).Where(i => bmp.GetPixel(i, y).GetBrightness() < 0.4f).ToList();
                    if (anInk.Count == 0) { nBlankRows++; continue; }
                    if (nBlankRows > 3) anLeft.Add(anInk[0]);
                    else anLeft[anLeft.Count - 1] = Math.Min(anLeft.Last(), anInk[0]);
                    nBlankRows = 0;
                }
            }
            return anLeft;
        }

        /// <summary>Runs the program with the tray icon on the test display; fnDrive clicks it once the module beats.</summary>
        static string runWithTray(string sArgs, Action fnDrive)
        {
            Environment.SetEnvironmentVariable("DISPLAY", DISPLAY);
            string sOut = null;
            Exception exDrive = null;
            StartTests.withAppSetting("SystemTrayOff", "0", () =>
                sOut = StartTests.run(sArgs, "onHeartBeating(demo/", stop: p => exDrive = Record.Exception(fnDrive)));
            Assert.Null(exDrive);
            return sOut;
        }

        [Fact]
        public void The_tray_icon_shows_the_title_and_its_menu_opens_the_module_tree_and_ends_the_program()
        {
            // demo_ear: the .NET platform hosting the demo from bundles/demo.ear
            DotNetPlatformTests.bundle("demo", "../..", "DDSCore", zf => {
                zf.AddFile("DDSCore.exe", "bin");
                zf.AddFile("DDSCore.exe.config", "");
                zf.AddFile("conf/dds_core_demo.xml", "conf");
                zf.AddFile("conf/dds_objects.xml", "conf");
            });
            string sTip = null;
            List<int> anLines = null;
            string sOut = runWithTray("-app:demo_ear -run-mode:bare", () => {
                x("xdotool", "mousemove 0 0");
                point(window("^panel$"), 0.5, 0.5, 0);    // onto the icon
                sTip = window("^demo_ear, FAB1, 1$");
                menu(1);
                anLines = lines(window("^demo_ear, FAB1, 1$", 100));    // the window, not the tip
                menu(2);
            });

            Assert.NotNull(sTip);
            // the platform, then its module one level further in
            Assert.Equal(2, anLines.Count);
            Assert.True(anLines[1] > anLines[0], sOut);
            Assert.Contains("EntryPoint.Main(): done.", sOut);
            Assert.DoesNotContain("Console_CancelKeyPress", sOut);
        }

        [Fact]
        public void In_monitored_mode_the_tree_fills_in_the_applications_domain_and_a_link_that_fails_leaves_the_menu_working()
        {
            List<int> anLines = null;
            string sOut = runWithTray("-app:demo", () => {
                menu(0);    // the wiki link, which fails without xdg-open (Debian's xdg-utils)
                menu(1);
                anLines = lines(window("^demo, FAB1, 1$", 100));
                menu(2);
            });

            Assert.Single(anLines);
            Assert.Contains("LM-3, IsStopped = True", sOut);
            Assert.Contains("EntryPoint.Main(): done.", sOut);
        }
    }
}
