using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Spring.Context.Support;
using StackExchange.Redis;
using vs.com.dalbero.evdalor.pdss.flnet.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using Xunit;

namespace DDSCore.Tests
{
    public class CacheTests
    {
        // the Redis that .ci/run starts
        const string DDS_CORE = @"<?xml version='1.0' encoding='utf-8'?>
<dds_core>
  <application><name>cache_test</name><factory>FAB9</factory></application>
  <global_params>
    <item action='add' key='cache.ServerAddress' value='127.0.0.1:6379'/>
    {0}
  </global_params>
</dds_core>";

        /// <summary>
        /// Each call writes a new file with a Guid in its name, so tests never read one another's
        /// configuration.
        /// </summary>
        static DDSConfiguration ReadConfiguration(string sMoreParams)
        {
            string sPath = Path.Combine(Path.GetTempPath(), $"dds_core_cache_{Guid.NewGuid():N}.xml");
            // The template is filled with Replace, not string.Format, so the extra XML goes in as
            // raw text and any braces in it are never read as format items.
            File.WriteAllText(sPath, DDS_CORE.Replace("{0}", sMoreParams));
            return new DDSConfiguration(new XMLReaderHelper(sPath, null));
        }

        static IDDSCache GetCache(params object[] aoArgs)
        {
            var ctx = TestContainer.Context;
            // With arguments, Spring uses them to create the object instead of the defaults in its
            // definition, so the DDSConfiguration given here decides root, admin and keep-alive
            // settings.
            return (IDDSCache)(aoArgs.Length == 0 ? ctx.GetObject("IDDSCache") : ctx.GetObject("IDDSCache", aoArgs));
        }

        /// <summary>
        /// allowAdmin=true is required by StackExchange.Redis before ClientList, an admin command,
        /// may be called.
        /// </summary>
        static ConnectionMultiplexer Redis() => ConnectionMultiplexer.Connect("127.0.0.1:6379,allowAdmin=true");

        /// <summary>
        /// Counts every connection open on the server, including this multiplexer's own, so callers
        /// compare counts rather than expecting zero.
        /// </summary>
        static int Clients(ConnectionMultiplexer cm) => cm.GetServer("127.0.0.1:6379").ClientList().Length;

        [Fact]
        public void A_DDS_app_sets_and_gets_hash_fields_under_DDS_and_Dispose_closes_the_connection()
        {
            using (var cm = Redis())
            {
                // Deleting the full key first makes the first HashSet a new field, which Redis
                // reports as true; the second write to "f" only updates, so it returns false.
                cm.GetDatabase().KeyDelete("DDS:t14:h");
                int nBefore = Clients(cm);
                using (IDDSCache idc = GetCache())
                {
                    Assert.True(idc.HashSet("t14:h", "f", "v1"));
                    Assert.False(idc.HashSet("t14:h", "f", "v2"));
                    Assert.Equal("v2", idc.HashGet("t14:h", "f"));
                    Assert.Null(idc.HashGet("t14:h", "other"));
                    // The cache's key "t14:h" is stored as "DDS:t14:h", so the default root prefix
                    // is "DDS:".
                    Assert.Equal("v2", (string)cm.GetDatabase().HashGet("DDS:t14:h", "f"));
                    Assert.True(Clients(cm) > nBefore);
                }
                // The server drops a closed client asynchronously, so this waits at most 50 × 100
                // ms = 5 s for the count to fall back before asserting.
                for (int i = 0; i < 50 && Clients(cm) > nBefore; i++) Thread.Sleep(100);
                Assert.Equal(nBefore, Clients(cm));
            }
        }

        [Fact]
        public void clear_removes_a_subtree_or_one_key_and_keeps_the_reset_marker()
        {
            using (IDDSCache idc = GetCache())
            using (var cm = Redis())
            {
                // "a:" covers "a:x" and "a:y:z" but not "ab", and "b" is an exact key that "ab"
                // does not match.
                foreach (string sKey in new[] { "a:x", "a:y:z", "ab", "b" }) idc.HashSet(sKey, "f", "1");
                idc.clear("a:");
                Assert.Null(idc.HashGet("a:x", "f"));
                Assert.Null(idc.HashGet("a:y:z", "f"));
                Assert.Equal("1", idc.HashGet("ab", "f"));
                idc.clear("b");
                Assert.Null(idc.HashGet("b", "f"));
                Assert.Equal("1", idc.HashGet("ab", "f"));
                idc.clear();
                Assert.Null(idc.HashGet("ab", "f"));
                // clear() with no argument empties the whole root but leaves DDS:LastResetTime in
                // place afterwards.
                Assert.True(cm.GetDatabase().KeyExists("DDS:LastResetTime"));
            }
        }

        [Fact]
        public void Changing_ServerAddress_reconnects_and_an_unreachable_server_throws()
        {
            using (IDDSCache idc = GetCache())
            {
                string sServer = idc.ServerAddress;
                idc.HashSet("t14:r", "f", "1");
                // Nothing is expected to listen on port 1, so the next call must fail to connect
                // instead of returning the earlier value.
                idc.ServerAddress = "127.0.0.1:1";
                Assert.Throws<RedisConnectionException>(() => idc.HashGet("t14:r", "f"));
                idc.ServerAddress = sServer;
                // Only the client's connection changed, so after switching back the field written
                // before is still on the server.
                Assert.Equal("1", idc.HashGet("t14:r", "f"));
            }
        }

        [Fact]
        public void Global_params_set_the_root_and_a_bad_KeepAlive_fails_the_creation()
        {
            // CacheRoot "T14:" replaces the "DDS:" prefix, and AllowAdmin "0" is read as false.
            var ddsc = ReadConfiguration("<item action='add' key='cache.CacheRoot' value='T14:'/><item action='add' key='cache.AllowAdmin' value='0'/>");
            using (IDDSCache idc = GetCache(ddsc))
            using (var cm = Redis())
            {
                Assert.False(idc.AllowAdmin);
                idc.HashSet("h", "f", "1");
                Assert.True(cm.GetDatabase().KeyExists("T14:h"));
                idc.clear();
                Assert.False(cm.GetDatabase().KeyExists("T14:h"));
            }
            // The map is read again each time a cache is created, so a non-numeric KeepAlive
            // changed after loading makes the next creation fail, and Spring reports it as
            // ObjectCreationException.
            ddsc.GlobalParamMap["cache.KeepAlive"] = "x";
            Assert.Throws<Spring.Objects.Factory.ObjectCreationException>(() => GetCache(ddsc));
        }
    }
}
