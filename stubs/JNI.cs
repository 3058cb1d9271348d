// Stand-in for the JNI bridge library (namespace JNI) that the Java platform uses, written for DDSCore from its callers; the JVM is Debian's, run as a child process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace JNI
{
    /// <summary>The JVM runs a small launcher that reads class names from its stdin and instantiates each through its
    /// no-argument constructor, answering on stdout after a \u0001 mark (nothing, or the Java exception). The classes'
    /// output is shown on this program's console; the JVM ends when this program closes its stdin, i.e. exits.</summary>
    public class JavaNativeInterface
    {
        const string LAUNCHER = @"public class DDSJavaLauncher { public static void main(String[] a) throws Exception {
  java.io.BufferedReader br = new java.io.BufferedReader(new java.io.InputStreamReader(System.in));
  for (String s; (s = br.readLine()) != null; ) {
    try { Class.forName(s).getDeclaredConstructor().newInstance(); System.out.println(""\u0001""); }
    catch (Throwable t) { System.out.println(""\u0001"" + (t.getCause() != null ? t.getCause() : t)); }
  }
  System.exit(0);
} }";

        private Process m_procVM;
        private string m_sReply;
        private readonly AutoResetEvent m_areReply = new AutoResetEvent(false);

        /// <summary>Starts the JVM with the options (name=value), found from JAVA_HOME or on the PATH where the Windows
        /// library reads the registry (of the given view).</summary>
        public void LoadVM(Dictionary<string, string> dicJvmOptions, Microsoft.Win32.RegistryView rv)
        {
            string sLauncher = Path.Combine(Path.GetTempPath(), "DDSJavaLauncher.java");
            File.WriteAllText(sLauncher, LAUNCHER);
            string sJavaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
            ProcessStartInfo psi = new ProcessStartInfo(String.IsNullOrEmpty(sJavaHome) ? "java" : Path.Combine(sJavaHome, "bin", "java"),
                String.Join(" ", dicJvmOptions.Select(kv => "\"" + kv.Key + "=" + kv.Value + "\"")) + " \"" + sLauncher + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            m_procVM = Process.Start(psi);
            m_procVM.OutputDataReceived += (o, e) =>
            {
                if (e.Data == null) { m_sReply = "the JVM has ended"; m_areReply.Set(); return; }
                int nMark = e.Data.IndexOf('\u0001');
                if (nMark != 0) Console.WriteLine(nMark == -1 ? e.Data : e.Data.Substring(0, nMark));
                if (nMark == -1) return;
                m_sReply = e.Data.Substring(nMark + 1);
                m_areReply.Set();
            };
            m_procVM.ErrorDataReceived += (o, e) => { if (e.Data != null) Console.Error.WriteLine(e.Data); };
            m_procVM.BeginOutputReadLine();
            m_procVM.BeginErrorReadLine();
        }

        /// <summary>Creates an instance of the class (on the VM's class path) through its no-argument constructor; throws
        /// with the Java exception when that fails.</summary>
        public void InstantiateJavaObject(string sClassName)
        {
            m_procVM.StandardInput.WriteLine(sClassName);
            m_procVM.StandardInput.Flush();
            m_areReply.WaitOne();
            if (m_sReply != "") throw new Exception(String.Format("JNI: InstantiateJavaObject({0}): {1}", sClassName, m_sReply));
        }
    }
}
