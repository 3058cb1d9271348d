using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Ionic.Zip;
using Xunit;
using static DDSCore.Tests.DotNetPlatformTests;
using Platform = vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.python.EntryPoint;

namespace DDSCore.Tests
{
    /// <summary>The Python platform runs the script of a bundle from bin/bundles/ in IronPython, and again when it changes.</summary>
    public class PythonPlatformTests : ConsoleCapture
    {
        int count(string s) => Regex.Matches(Output, Regex.Escape(s)).Count;

        /// <summary>Hosts bundles/&lt;sApp&gt;.ear with the script conf/t_platform/main.py (the app of config()) and pylib/greet.py on its library path; returns the deployed script.</summary>
        string host(string sApp, string sScript)
        {
            Directory.CreateDirectory("bundles");
            using (var zf = new ZipFile()) {
                zf.AddEntry("META-INF/MANIFEST.MF", "DDS-Library-Path: [\"${EAR_DIR}pylib\"]\nDDS-Assembly-Name: main\nDDS-Main-Class: Demo.Main\n");
                zf.AddEntry("conf/t_platform/main.py", sScript);
                zf.AddEntry("pylib/greet.py", "word = u'简体字'\n");
                zf.Save($"bundles/{sApp}.ear");
            }
            new Platform(config(sApp), new NullLog());
            waitFor(() => Output.Contains("sSourcePath = "));
            return Regex.Match(Output, @"sSourcePath = (\S+)").Groups[1].Value;
        }

        /// <summary>Saves the script once the watcher is on again, and waits until it has run.</summary>
        void edit(string sPath, string sScript, Func<bool> IsRun)
        {
            Thread.Sleep(500);
            File.WriteAllText(sPath, sScript);
            waitFor(IsRun);
        }

        [Fact]
        public void Platform_prints_the_scripts_Main_in_Traditional_Chinese_and_again_when_it_changes()
        {
            string sPath = host("t_py", "from greet import word\ndef Main():\n    return u'%s %s %s %s' % (word, ConfigInfo_ApplicationName, MainClass, type(idcitMain).__name__)\n");
            waitFor(() => Output.Contains("sRet = "));
            Assert.Contains("PYTHON-PLATFORM> sRet = 簡體字 t_platform Demo.Main EntryPoint", Output);

            edit(sPath, "def Main():\n    return u'发展'\n", () => Output.Contains("sRet = 發展"));
            Assert.Contains("PYTHON-PLATFORM> sRet = 發展", Output);
        }

        [Fact]
        public void Platform_reports_a_script_error_and_runs_the_script_again_once_mended()
        {
            string sPath = host("t_py_bad", "def Main(:\n");
            waitFor(() => Output.Contains("script EXP:"));
            Assert.Contains("PYTHON-PLATFORM> script EXP: invalid syntax", Output);

            // the watcher's run of a broken script reports it too, and keeps watching
            edit(sPath, "def Main():\n    return u'一'\n", () => Output.Contains("sRet = 一"));
            edit(sPath, "def Main(:\n", () => count("script EXP: invalid syntax") >= 2);
            edit(sPath, "def Main():\n    return u'二'\n", () => Output.Contains("sRet = 二"));
            Assert.Contains("PYTHON-PLATFORM> sRet = 二", Output);
            Assert.True(count("script EXP: invalid syntax") >= 2);
        }
    }
}
