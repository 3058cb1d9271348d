using System;
using System.IO;
using System.Reflection;
using Spring.Context;
using Spring.Context.Support;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;

namespace DDSCore.Tests
{
    /// <summary>
    /// The program's container as a running DDS app sees it: EntryPoint.start() has read its configuration,
    /// here a copy of tests/dds_core_tests.xml (set as start() sets it, since only DDSCore.exe runs start()).
    /// </summary>
    internal static class TestContainer
    {
        static readonly Lazy<IApplicationContext> s_ctx = new Lazy<IApplicationContext>(() => {
            string sPath = Path.Combine(Path.GetTempPath(), $"dds_core_tests_{Guid.NewGuid():N}.xml");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dds_core_tests.xml"), sPath);
            Type tEP = typeof(DDSConfiguration).Assembly.GetType("vs.com.dalbero.evdalor.telrerel.dci.ped.dds.EntryPoint");
            tEP.GetField("m_ddsc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tEP.GetProperty("EP").GetValue(null), new DDSConfiguration(new XMLReaderHelper(sPath, null)));
            return ContextRegistry.GetContext();
        });

        internal static IApplicationContext Context { get { return s_ctx.Value; } }
    }
}
