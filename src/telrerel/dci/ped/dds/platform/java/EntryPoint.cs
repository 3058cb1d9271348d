/*
 * Hosts Java modules for the platform. For each configured module marked "(read-by-app)", the
 * constructor takes the package file named by the module's last argument, unpacks an .ear into a
 * deploy folder, reads the class name from its manifest, and starts a thread that loads a JVM and
 * instantiates that class. The extraction folder name is kept in a field that the unpack step
 * writes and the thread arguments read, so each module's folder is captured before the next loop
 * pass changes it. After construction, start() blocks in a heartbeat loop until the task is
 * stopped, and stop() drops the JNI handle before the base shutdown runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using vs.com.dalbero.evdalor.telrerel.dci.ped.impl;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;
using vs.com.dalbero.gdsbg.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform;

using System.Text;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JNI;
using Microsoft.Win32;
using Ionic.Zip;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.java
{
    public class EntryPoint : DCIApplicationBase
    {
        String m_sBundleName;
        JavaNativeInterface m_jni;
        /// <summary>
        /// Name of the folder under the deploy directory that the latest .ear was unpacked into;
        /// prepareEnvironmentForEAR sets it and the constructor reads it right after.
        /// </summary>
        String m_sBundleExtractedDir;
        AutoResetEvent m_areSyncMod = new AutoResetEvent(false);

        /// <summary>
        /// JVM options shared by every runJavaExecutable call; only the class path entry is set
        /// here, and each call overwrites it.
        /// </summary>
        Dictionary<String, String> m_jvm_params = new Dictionary<String, String>();

        public EntryPoint(IDCIConfiguration idcic, IDCILog idcil)
            : base(idcic, idcil)
        {
            // Only modules whose assembly name is the literal "(read-by-app)" are handled; when
            // there are none, the constructor returns before binding events or unpacking anything.
            List<DDSConfiguration.DCIModule> ldcdl = idcic.DCIModuleList.FindAll(dcimEach => dcimEach.AssemblyName == "(read-by-app)");
            if (ldcdl.Count == 0) return;

            // bind events
            OnStatusCompleted += (IDCITask ipamtSender, DDSAppStatus ddsasSender) =>
            {
                Console.WriteLine("JAVA-PLATFORM> received status change: status = {0}", ddsasSender);
            };

            String sCurrentDir = Directory.GetCurrentDirectory();

            foreach (DDSConfiguration.DCIModule dcdlEach in ldcdl)
            { // create EAR related lib
                // The package file is the last space-separated token of the module arguments, so
                // "-x app.ear" gives "app.ear"; an empty Arguments string yields an empty token,
                // which falls through to the unknown-type exception.
                String[] asArguments = dcdlEach.Arguments.Split(' ');
                String sPackageName = asArguments[asArguments.Length - 1];
                Console.WriteLine("JAVA-PLATFORM> package-module name = {0}", sPackageName);

                String sAssemblyName = null;
                String sChildConfig = null;
                String[] asChildArguments = null;

                if (sPackageName.EndsWith(".ear"))
                {
                    // Unpacking must come first because it sets m_sBundleExtractedDir, which the
                    // thread arguments below read.
                    prepareEnvironmentForEAR(sPackageName);
                    using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(platform.EntryPoint.DIR_BUNDLES_FROM + sPackageName))
                    {
                        Ionic.Zip.ZipEntry zeManifest = zip["META-INF/MANIFEST.MF"];
                        MemoryStream stmManifest = new MemoryStream();
                        zeManifest.Extract(stmManifest);
                        Dictionary<String, Object> dicManifest = readManifestFile(stmManifest);
                        // The manifest's DDS-Assembly-Name entry names the Java class to
                        // instantiate; if it is absent, the dictionary indexer throws
                        // KeyNotFoundException and the constructor fails.
                        sAssemblyName = (String)dicManifest["DDS-Assembly-Name"];
                    }
                }
                else if (sPackageName.EndsWith(".war"))
                {
                    throw new Exception("not implemented!");
                }
                else if (sPackageName.EndsWith(".dar"))
                {
                    throw new Exception("not implemented!");
                }
                else
                {
                    throw new Exception("unknown type, not implemented!");
                }

                // Each module runs on its own thread; the array order here must match the indexes
                // that runModuleTask unpacks.
                Thread thr = new Thread(runModuleTask);
                thr.Start(new Object[] { platform.EntryPoint.DIR_BUNDLES_DEPLOY + m_sBundleExtractedDir + "/", sAssemblyName, sChildConfig, dcdlEach.Arguments, platform.EntryPoint.DIR_BUNDLES_FROM + sPackageName, asChildArguments });
            }

            Directory.SetCurrentDirectory(sCurrentDir);
        }

        /// <summary>
        /// Unpacks the argument array built by the constructor and builds the class path from the
        /// current directory, the module's deploy folder and the application name; for example, a
        /// base of "d/app.ear/" and a name of "A" give "&lt;current dir&gt;/d/app.ear/conf/A/".
        /// </summary>
        void runModuleTask(Object oParam)
        {
            Object[] aoParam = oParam as Object[];

            String sBaseDir = (String)aoParam[0];
            String sAssemblyName = (String)aoParam[1];
            String sChildConfig = (String)aoParam[2];
            String sArguments = (String)aoParam[3];
            String sPackagePath = (String)aoParam[4];
            String[] asChildArguments = (String[])aoParam[5];

            String[] asArguments = sArguments.Split(' ');

            // ready to run the binary
            String sExeDir = String.Format("{0}/{1}conf/{2}/", Directory.GetCurrentDirectory(), sBaseDir, ConfigInfo.ApplicationName);
            runJavaExecutable(sBaseDir, sExeDir, sAssemblyName);
        }

        /// <summary>
        /// Synchronized locks on this instance, so module threads load their VMs one at a time and
        /// do not race on the shared m_jvm_params and m_jni fields; m_jni ends up holding the
        /// interface of the last module loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        void runJavaExecutable(String sCodeBase, String sExeDir, String sClassName)
        {
            try
            {
                m_jni = new JavaNativeInterface();
                // Each module's VM gets its own class path.
                m_jvm_params["-Djava.class.path"] = sExeDir;
                m_jni.LoadVM(m_jvm_params, RegistryView.Default);

                // sClassName comes from the manifest's DDS-Assembly-Name, not from the module
                // configuration.
                m_jni.InstantiateJavaObject(sClassName);
            }
            finally { }
        }

        /// <summary>
        /// Creates the deploy root if needed and a folder named after the bundle. If that folder
        /// already exists, an underscore and the current time to the millisecond are appended, so
        /// the earlier deployment is left in place. Everything except the bin/, lib/ and META-INF/
        /// trees is then extracted, overwriting files without prompting.
        /// </summary>
        private void prepareEnvironmentForEAR(String sBundleName)
        {
            m_sBundleExtractedDir = sBundleName;
            if (!Directory.Exists(platform.EntryPoint.DIR_BUNDLES_DEPLOY)) Directory.CreateDirectory(platform.EntryPoint.DIR_BUNDLES_DEPLOY);
            if (!Directory.Exists(platform.EntryPoint.DIR_BUNDLES_DEPLOY + sBundleName))
            {
                Directory.CreateDirectory(platform.EntryPoint.DIR_BUNDLES_DEPLOY + sBundleName);
            }
            else
            {
                m_sBundleExtractedDir = m_sBundleExtractedDir + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                Directory.CreateDirectory(platform.EntryPoint.DIR_BUNDLES_DEPLOY + m_sBundleExtractedDir);
            }

            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(platform.EntryPoint.DIR_BUNDLES_FROM + sBundleName))
            {
                zip.ExtractSelectedEntries("name!=bin/* AND name!=lib/* AND name!=META-INF/*", null, platform.EntryPoint.DIR_BUNDLES_DEPLOY + m_sBundleExtractedDir, ExtractExistingFileAction.OverwriteSilently);
            }
        }

        /// <summary>
        /// Returns only the DDS- prefixed attributes of a manifest. Each line is split at its first
        /// colon, so a value may itself contain colons, and a line without a colon is logged and
        /// skipped. A repeated DDS- name makes Dictionary.Add throw ArgumentException.
        /// </summary>
        private Dictionary<String, Object> readManifestFile(Stream stmMF)
        {
            Dictionary<String, Object> dicRet = new Dictionary<string, object>();

            // The stream was just written to, so it is rewound before reading; a line that starts
            // with a space continues the line before it (long values are wrapped).
            stmMF.Seek(0, SeekOrigin.Begin);
            // Example: "DDS-Assembly-Name: com.ex" followed by the line " ample.Main" becomes
            // "DDS-Assembly-Name: com.example.Main".
            StringReader srReader = new StringReader(new StreamReader(stmMF, Encoding.ASCII).ReadToEnd().Replace("\r\n ", "").Replace("\n ", ""));
            while (srReader.Peek() != -1)
            {
                String sLine = srReader.ReadLine().Trim();
                if (String.IsNullOrEmpty(sLine)) continue;

                int iNameEndPos = sLine.IndexOf(":");
                if (iNameEndPos == -1) { Console.WriteLine("JAVA-PLATFORM> readManifestFile(): line format is incorrect: value = {0}", sLine); continue; }

                String sPropName = sLine.Substring(0, iNameEndPos).Trim();
                String sPropValue = sLine.Substring(iNameEndPos + 1).Trim();

                Console.Out.WriteLine("JAVA-PLATFORM> readManifestFile(): {0} => {1}", sPropName, sPropValue);

                if (sPropName.StartsWith("DDS-"))
                {
                    dicRet.Add(sPropName, sPropValue);
                }
            }

            return dicRet;
        }

        public override bool init()
        {
            base.init();

            Console.Out.WriteLine(System.Reflection.Assembly.GetExecutingAssembly().FullName + "_Platform: init() is called.");

            return true;
        }
        /// <summary>
        /// Blocks the calling thread until IsStopped is set, sending a heartbeat every 3 seconds; a
        /// failing heartbeat is logged at level 5 and the loop keeps going instead of ending
        /// start().
        /// </summary>
        public override bool start()
        {
            base.start();

            Console.Out.WriteLine(System.Reflection.Assembly.GetExecutingAssembly().FullName + "_Platform: start() is called.");
            while (!IsStopped)
            {
                try
                {
                    DCIProcessLife.onHeartBeating();

                    foreach (String sTaskKey in m_dicsaChildren.Keys)
                    {
                        if (IsConsoleMessageShown) Console.WriteLine("JAVA-PLATFORM> sTaskKey = {0}", sTaskKey);
                    }
                }
                catch (System.Exception ex)
                {
                    log(5, "JAVA-PLATFORM> start(): DCIProcessLife.onHeartBeating(): is failed.\n" + ex);
                }

                Thread.Sleep(3000);
            }

            Console.Out.WriteLine("JAVA-PLATFORM> start(): down.");
            return true;
        }

        public override void stop()
        {
            // The IsTaskDisposing flag makes later stop() calls return at once while it stays set,
            // so the teardown below runs only on the first call.
            if (IsTaskDisposing) return;
            IsTaskDisposing = true;

            if (m_jni != null)
            {
                m_jni = null;
            }

            base.stop();
        }
    }
}
