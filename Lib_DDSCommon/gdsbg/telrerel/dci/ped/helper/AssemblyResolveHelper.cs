/*
 * Lets an AppDomain load assemblies it cannot find by itself, as raw images taken from a zip
 * bundle, library directories or other resolvers chained to this one. Each register overload
 * records a source and hooks the domain's AssemblyResolve event once. The handler asks
 * findAssembly for the simple name and loads the bytes it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;

namespace vs.com.dalbero.gdsbg.telrerel.dci.ped.helper
{
    /// <summary>
    /// Created inside a child AppDomain: once registered, that domain loads the assemblies it cannot
    /// find from the bundle's bin/ and lib/ entries, then from the library paths, then from the
    /// resolvers it is chained to.
    /// </summary>
    public class AssemblyResolveHelper : MarshalByRefObject, IAssemblyResolveHelper
    {
        private string m_sBundleArchivePath;
        /// <summary>
        /// Library directories, already combined with the domain's base directory; empty until the
        /// first register call.
        /// </summary>
        private string[] m_asLibPaths = new string[0];
        private readonly List<IAssemblyResolveHelper> m_liarhOthers = new List<IAssemblyResolveHelper>();
        /// <summary>
        /// Keeps hook from adding the handler twice when register is called more than once.
        /// </summary>
        private bool m_IsHooked;

        public void register(string sBundleArchivePath, string[] asLibPaths)
        {
            // A relative bundle path resolves against the current directory at registration time.
            m_sBundleArchivePath = Path.GetFullPath(sBundleArchivePath);
            m_asLibPaths = (asLibPaths ?? new string[0]).Where(s => !string.IsNullOrEmpty(s))
                .Select(s => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, s)).ToArray();
            hook();
        }

        public void register(IAssemblyResolveHelper iarhOther)
        {
            m_liarhOthers.Add(iarhOther);
            hook();
        }

        public byte[] findAssembly(string sName)
        {
            // For "Foo" the candidates are Foo.dll, then Foo.exe, and both are tried in a source
            // before the next source.
            string[] asFiles = { sName + ".dll", sName + ".exe" };
            if (m_sBundleArchivePath != null && File.Exists(m_sBundleArchivePath)) {
                // The archive is opened anew on every lookup, so it is not held open between
                // resolutions.
                using (ZipArchive za = ZipFile.OpenRead(m_sBundleArchivePath)) {
                    foreach (string sDir in new[] { "bin/", "lib/" })
                        foreach (string sFile in asFiles) {
                            ZipArchiveEntry zae = za.GetEntry(sDir + sFile);
                            if (zae == null) continue;
                            using (Stream stm = zae.Open())
                            using (var ms = new MemoryStream()) {
                                stm.CopyTo(ms);
                                return ms.ToArray();
                            }
                        }
                }
            }
            foreach (string sDir in m_asLibPaths)
                foreach (string sFile in asFiles)
                    if (File.Exists(Path.Combine(sDir, sFile))) return File.ReadAllBytes(Path.Combine(sDir, sFile));
            // Chained resolvers are asked in the order they were registered; the first non-null
            // image wins.
            foreach (IAssemblyResolveHelper iarh in m_liarhOthers) {
                byte[] ab = iarh.findAssembly(sName);
                if (ab != null) return ab;
            }
            return null;
        }

        private void hook()
        {
            if (m_IsHooked) return;
            m_IsHooked = true;
            AppDomain.CurrentDomain.AssemblyResolve += (object sender, ResolveEventArgs e) => {
                byte[] ab = findAssembly(new AssemblyName(e.Name).Name);
                return ab == null ? null : Assembly.Load(ab);
            };
        }

        /// <summary>
        /// A null lease keeps this remoted object alive for the life of its domain.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
