/*
 * Runs the Java platform on bundles built on the fly. bundle() compiles a one-class Java program
 * with javac and packs it into bundles/<name>.ear with a manifest naming the class. One test
 * starts the whole program and ends it with Ctrl-C. The others construct the platform directly
 * through runPlatform and read the console output to see which deploy folder each class was loaded
 * from.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Ionic.Zip;
using vs.com.dalbero.evdalor.telrerel.dci.ped;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using Xunit;
using JavaPlatform = vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.java.EntryPoint;

namespace DDSCore.Tests
{
    /// <summary>The Java platform instantiates the class a bundle's manifest names on Debian's JVM (stubs/JNI.cs).</summary>
    public class JavaPlatformTests
    {
        /// <summary>Writes bin/bundles/&lt;sBundle&gt;.ear: a manifest naming sClass, and sClass (compiled by javac) under
        /// conf/&lt;sApp&gt;/; its constructor prints sLine and its class path.</summary>
        static void bundle(string sBundle, string sApp, string sClass, string sLine)
        {
            string sDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDir);
            File.WriteAllText(Path.Combine(sDir, sClass + ".java"),
                $"public class {sClass} {{ public {sClass}() {{ System.out.println(\"{sLine} from \" + System.getProperty(\"java.class.path\")); }} }}");
            // Waits for javac to exit, so the class files exist before they are zipped.
            Process.Start(new ProcessStartInfo("javac", $"-d {sDir}/classes {sDir}/{sClass}.java") { UseShellExecute = false }).WaitForExit();
            string sBundles = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bundles");
            Directory.CreateDirectory(sBundles);
            using (var zf = new ZipFile()) {
                zf.AddEntry("META-INF/MANIFEST.MF", $"Manifest-Version: 1.0\nDDS-Assembly-Name: {sClass}\n");
                // The class files go under conf/<sApp>/, which is the folder the tests expect at
                // the end of the printed class path.
                zf.AddDirectory($"{sDir}/classes", $"conf/{sApp}");
                zf.Save(Path.Combine(sBundles, sBundle + ".ear"));
            }
        }

        [Fact]
        public void Demo_instantiates_the_bundled_class_on_a_JVM_and_beats_until_interrupted()
        {
            bundle("demo_java", "demo_java", "Hello", "Hello from Java");

            // after the class's line, one more beat, then Ctrl-C
            string sOut = StartTests.run("-app:demo_java -run-mode:bare", "Hello from Java", stop: s => {
                // 3.5 s leaves room for one more heartbeat after the class's line before Ctrl-C.
                Thread.Sleep(3500); StartTests.keys(s, "C-c", false); });

            // Group 2 is everything printed after the class's line; the deploy folder may carry
            // "_" and a 17-digit suffix.
            Match m = Regex.Match(sOut, @"JAVA-PLATFORM> package-module name = demo_java\.ear.*Hello from Java from " +
                Regex.Escape(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "deploy/")) + @"demo_java\.ear(_\d{17})?/conf/demo_java/\r?\n(.*)", RegexOptions.Singleline);
            Assert.True(m.Success, sOut);
            Assert.Contains("NonMonitor.onHeartBeating(demo_java/", m.Groups[2].Value);
            Assert.Contains("JAVA-PLATFORM> start(): down.", sOut);
        }

        /// <summary>Constructs the platform of app sApp with the given bundles as its modules, once for each line of
        /// asLine after fnBefore(line), and waits up to 30 s each time for the line (each of its '|'-parts); returns the console output.</summary>
        static string runPlatform(string sApp, string[] asBundle, string[] asLine, Action<string> fnBefore)
        {
            string sPath = Path.Combine(Path.GetTempPath(), $"dds_core_{Guid.NewGuid():N}.xml");
            // One module element per bundle, each launched with "<bundle>.ear" as its arguments.
            File.WriteAllText(sPath, $"<dds_core><application><name>{sApp}</name><rank>1</rank><factory>FAB9</factory>" + string.Concat(Array.ConvertAll(asBundle, s =>
                $"<module><code_base>./</code_base><launcher><assembly_name>(read-by-app)</assembly_name><arguments>{s}.ear</arguments></launcher></module>")) +
                "</application></dds_core>");
            var sw = new StringWriter();
            // A synchronized writer, because the platform's threads write to the console while
            // this loop reads it.
            TextWriter twOld = Console.Out, tw = TextWriter.Synchronized(sw);
            Console.SetOut(tw);
            // Reads under the lock of the synchronized writer, so a snapshot is not taken halfway
            // through a write.
            Func<string> Output = () => { lock (tw) return sw.ToString(); };
            try {
                foreach (string sLine in asLine) {
                    fnBefore(sLine);
                    // Construction alone loads the modules; the platform is never started or
                    // stopped here.
                    new JavaPlatform(new DDSConfiguration(new XMLReaderHelper(sPath, null)), (IDCILog)TestContainer.Context.GetObject("IDCILog"));
                    var swatch = Stopwatch.StartNew();
                    while (!sLine.Split('|').All(Output().Contains) && swatch.Elapsed.TotalSeconds < 30) Thread.Sleep(100);
                }
            }
            finally { Console.SetOut(twOld); }
            // Returns the output even when a line never appeared; the callers' assertions decide.
            return sw.ToString();
        }

        [Fact]
        public void A_bundle_deployed_again_runs_its_new_classes_from_a_fresh_deploy_folder()
        {
            // The bundle is rebuilt before the second construction. Its "new t_java" line must
            // come from a deploy folder with the 17-digit suffix.
            string sOut = runPlatform("t_java", new[] { "t_java" }, new[] { "old t_java", "new t_java" }, s => bundle("t_java", "t_java", "TJava", s));
            Assert.Matches(@"new t_java from .*/deploy/t_java\.ear_\d{17}/conf/t_java/", sOut);
        }

        [Fact]
        public void Each_module_runs_on_a_JVM_with_its_own_class_path()
        {
            bundle("t_java1", "t_javam", "TJavaOne", "one");
            bundle("t_java2", "t_javam", "TJavaTwo", "two");
            // Both modules belong to one app and share conf/t_javam/, so only the deploy folder in
            // each class path tells them apart.
            string sOut = runPlatform("t_javam", new[] { "t_java1", "t_java2" }, new[] { "one from|two from" }, s => { });
            Assert.Matches(@"one from .*/deploy/t_java1\.ear(_\d{17})?/conf/t_javam/", sOut);
            Assert.Matches(@"two from .*/deploy/t_java2\.ear(_\d{17})?/conf/t_javam/", sOut);
        }
    }
}
