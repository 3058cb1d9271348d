/*
 * Checks IDCIResourceBundle objects taken from the Spring test container: lookup by culture with
 * fallback to parent cultures, key order, append, setParent and the failure for an unknown
 * resource. Bundle gets a new bundle for a resource id and section, then sets its culture; the
 * tests trace which level answers each key.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Spring.Context;
using Spring.Context.Support;
using Spring.Objects.Factory;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using Xunit;

namespace DDSCore.Tests
{
    public class ResourceBundleTests
    {
        /// <summary>
        /// The container builds the bundle from the resource id and section passed as constructor
        /// arguments; setLocale then picks the culture chain.
        /// </summary>
        static IDCIResourceBundle Bundle(string sResourceID, string sSectionID, string sCulture)
        {
            var idcirb = (IDCIResourceBundle)TestContainer.Context.GetObject("IDCIResourceBundle", new object[] { sResourceID, sSectionID });
            idcirb.setLocale(CultureInfo.GetCultureInfo(sCulture));
            return idcirb;
        }

        [Fact]
        public void A_DDS_app_reads_the_demo_resource_by_culture()
        {
            IDCIResourceBundle idcirb = Bundle("demo", "main", "zh-TW");
            Assert.Equal("您好", idcirb.getObject("greeting"));
            Assert.Equal("Goodbye", idcirb.getObject("farewell"));
            // zh-TW's own key, then the empty levels of its parent cultures, then the neutral file's keys
            string[] asKeys = idcirb.Keys.Cast<string>().ToArray();
            Assert.Equal("greeting", asKeys[0]);
            // greeting appears twice: once from zh-TW's own level and once from the neutral file,
            // three keys in all.
            Assert.Equal(new[] { "farewell", "greeting" }, asKeys.Skip(1).OrderBy(s => s));

            // setLocale reloads, so greeting now comes from the en-US chain.
            idcirb.setLocale(CultureInfo.GetCultureInfo("en-US"));
            Assert.Equal("Hello", idcirb.getObject("greeting"));

            idcirb.append(Bundle("demo", "errors", "zh-TW"));
            Assert.Equal("設備沒有回應。", idcirb.getObject("E001"));
            // greeting still comes from the en-US chain, because the appended errors bundle is
            // asked only for keys this one lacks.
            Assert.Equal("Hello", idcirb.getObject("greeting"));
            Assert.Contains("E001", idcirb.Keys.Cast<string>());
        }

        [Fact]
        public void Append_and_parents_keep_their_order_and_a_missing_resource_fails()
        {
            // the appended bundle is asked only after every level of this one, and is left as it was
            IDCIResourceBundle idcirbTW = Bundle("demo", "main", "zh-TW");
            IDCIResourceBundle idcirb = Bundle("demo", "main", "en-US").append(idcirbTW);
            Assert.Equal("Hello", idcirb.getObject("greeting"));
            // Five keys: two from the en-US chain plus the three of the appended zh-TW bundle.
            Assert.Equal(5, idcirb.Keys.Cast<string>().Count());
            Assert.Equal(3, idcirbTW.Keys.Cast<string>().Count());
            // setLocale reloads, dropping what append added
            idcirb.setLocale(CultureInfo.GetCultureInfo("zh-TW"));
            Assert.Equal(3, idcirb.Keys.Cast<string>().Count());

            // getObject asks the parent set by setParent only for keys the bundle's own chain lacks
            IDCIResourceBundle idcirbErrors = Bundle("demo", "errors", "");
            idcirb.setParent(idcirbErrors);
            Assert.Equal("您好", idcirb.getObject("greeting"));
            Assert.Equal("The equipment does not answer.", idcirb.getObject("E001"));
            Assert.Null(idcirb.getObject("nothing"));

            // An unknown resource id fails at creation, and the exception wraps a
            // FileNotFoundException.
            var e = Assert.Throws<ObjectCreationException>(() => TestContainer.Context.GetObject("IDCIResourceBundle", new object[] { "nosuch", "main" }));
            Assert.IsType<FileNotFoundException>(e.InnerException);
        }
    }
}
