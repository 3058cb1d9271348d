using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Ionic.Zip;
using vs.com.dalbero.evdalor.telrerel.dci.ped;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using Xunit;
using Platform = vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.EntryPoint;

namespace DDSCore.Tests
{
    /// <summary>The .NET platform runs .ear bundles from bin/bundles/ (the tests' working directory) in AppDomains of their own.</summary>
    public class DotNetPlatformTests : ConsoleCapture
    {
        internal class NullLog : IDCILog
        {
            public DCILogLevel LogLevelMax { get; set; }
            public Common.Logging.ILog ILogCommon { get; set; }
            public void write(int level, string msg, object valueOrException) { }
        }

        /// <summary>The platform's configuration with one module hosted from bundles/&lt;sApp&gt;.ear, as the container hands it over.</summary>
        internal static IDCIConfiguration config(string sApp)
        {
            string sPath = Path.Combine(Path.GetTempPath(), $"dds_core_{Guid.NewGuid():N}.xml");
            File.WriteAllText(sPath, $@"<dds_core><application><name>t_platform</name><rank>1</rank><factory>FAB9</factory>
  <code type='vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.EntryPoint, DDSCore'/>
  <module><code_base>./</code_base><launcher><assembly_name>(read-by-app)</assembly_name><arguments>-app:{sApp} -run-mode:bare {sApp}.ear</arguments></launcher></module>
</application></dds_core>");
            return new DDSConfiguration(new XMLReaderHelper(sPath, null));
        }

        /// <summary>Writes bundles/&lt;sApp&gt;.ear: the manifest, Lib_DDSCommon.dll at the root (the child domain creates its resolver from it), and the given entries.</summary>
        internal static void bundle(string sApp, string sLibPath, string sAssembly, Action<ZipFile> fill)
        {
            Directory.CreateDirectory("bundles");
            using (var zf = new ZipFile()) {
                zf.AddEntry("META-INF/MANIFEST.MF", $"Manifest-Version: 1.0\nDDS-Library-Path: {sLibPath}\nDDS-Assembly-Name: {sAssembly}\nDDS-Assembly-ConfigFile: {sAssembly}.exe.config\n");
                zf.AddFile("Lib_DDSCommon.dll", "");
                fill(zf);
                zf.Save($"bundles/{sApp}.ear");
            }
        }

        internal static void waitFor(Func<bool> IsDone)
        {
            var sw = Stopwatch.StartNew();
            while (!IsDone() && sw.Elapsed.TotalSeconds < 60) Thread.Sleep(100);
        }

        [Fact]
        public void Platform_runs_a_DDSCore_bundle_in_its_own_AppDomain_until_stopped()
        {
            // DDSCore itself from the bundle's bin/, Stubs from its lib/, the rest from the library path (bin/)
            bundle("t_child", "../..", "DDSCore", zf => {
                zf.AddFile("DDSCore.exe", "bin");
                zf.AddFile("Stubs.dll", "lib");
                zf.AddFile("DDSCore.exe.config", "");
                zf.AddFile("conf/dds_objects.xml", "conf");
                zf.AddEntry("conf/dds_core_t_child.xml", "<dds_core><application><name>t_child</name><rank>2</rank><factory>FAB9</factory>" +
                    "<code type='vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.EntryPoint, DDSCore'/></application></dds_core>");
            });

            Platform ep = null;
            // constructed and run on a thread of its own, as the program does
            new Thread(() => { ep = new Platform(config("t_child"), new NullLog()); ep.start(); }).Start();
            waitFor(() => ep != null && ep.LoadedChildrenCount == 1);
            Assert.NotNull(ep.getRegisteredTask("t_child"));
            waitFor(() => Output.Contains("received status change: status = STARTING"));   // printed after the constructor is woken
            Assert.Contains("received status change: status = STARTING", Output);

            ep.stop();
            waitFor(() => Output.Contains("[OK] children APD is unloaded."));
            Assert.Contains("-app:t_child)------------> 2.2, [OK] children APD is unloaded.", Output);
            Assert.Equal(0, ep.LoadedChildrenCount);
        }

        [Theory]
        [InlineData("t_bad")]    // its assembly is no .NET image
        [InlineData("t_none")]   // the assembly its manifest names is not in it
        public void Platform_reports_FAILED_for_a_bundle_whose_assembly_does_not_run(string sApp)
        {
            bundle(sApp, "", sApp, zf => { if (sApp == "t_bad") zf.AddEntry("bin/t_bad.exe", "MZ but no program"); });

            // .NET throws the child's exception from the constructor; Mono drops it (a ContextBoundObject)
            Record.Exception(() => new Platform(config(sApp), new NullLog()));
            waitFor(() => Output.Contains("received status change: status = FAILED"));
            Assert.Contains("received status change: status = FAILED", Output);
            waitFor(() => Output.Contains("[OK] children APD is unloaded."));
            Assert.Contains($"-app:{sApp})------------> 2.2, [OK] children APD is unloaded.", Output);
        }
    }
}
