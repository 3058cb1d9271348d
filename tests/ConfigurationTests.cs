/*
 * Checks how DDSConfiguration reads a dds_core XML file: application, drive, database and
 * global-param sections, including id_ref, disabled, delete and typed items. Other tests check
 * that database passwords leave the XML and go encrypted into the exe config, that save writes
 * changed globals back, and that reload keeps the old state when the new content is corrupt.
 * writeDDSCore puts XML on disk, a new temp file or a given path. consoleOf captures what an
 * action prints so messages can be asserted.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Text;
using vs.com.dalbero.evdalor.telrerel.dci.ped;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using vs.com.dalbero.quabenex.telrerel.dci.ped.helper;
using Xunit;

namespace DDSCore.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// One sample file covers every case: a code element with properties, a launcher module,
        /// one drive with all four folders, four database items (plain, id_ref, factory-based,
        /// disabled) and global params with add, delete, unit and a JSON table type.
        /// </summary>
        const string DDS_CORE = @"<?xml version='1.0' encoding='utf-8'?>
<dds_core>
  <application>
    <name>EQ_test</name>
    <rank>7</rank>
    <factory>FAB9</factory>
    <log_level>5</log_level>
    <code type='Some.App, SomeAsm' is_singleton='0'>
      <property name='Color' value='red'/>
      <property name='$IncludeChildren' value='a,b'/>
    </code>
    <module><code_base>./</code_base><launcher><assembly_name>DDSCore</assembly_name><arguments>-app:child1</arguments></launcher></module>
  </application>
  <file_access><drives><drive>
    <id>D1</id>
    <folder>
      <get enabled='1' file_pattern='xml' batch_qty='5' recursive='1'>in/</get>
      <put enabled='1'>out/</put>
      <backup enabled='1'>bak/</backup>
      <error enabled='1'>err/</error>
    </folder>
  </drive></drives></file_access>
  <database>
    <item><id>PLAIN</id><account>u</account><password></password><url>Server=127.0.0.1;Database=t</url><provider>System.Data.Odbc</provider><params><param action='add' key='RefreshSec' value='10'/></params></item>
    <item><id_ref>PLAIN</id_ref></item>
    <item><id>FACT</id><factory type='My.Factory, MyAsm' method='Create'/><params><param action='add' key='DSN' value='x'/></params></item>
    <item enabled='0'><id>OFF</id><url>Server=nowhere</url></item>
  </database>
  <global_params>
    <item action='add' key='retry' value='3' unit='times'/>
    <item action='add' key='gone' value='1'/>
    <item action='delete' key='gone' value=''/>
    <item action='add' key='table' value='[{""a"":1},{""a"":2}]' type='jason.DataTable'/>
  </global_params>
</dds_core>";

        static string writeDDSCore(string sXml, string sPath = null)
        {
            // Passing a path rewrites that same file; the second-start test uses this to change
            // the XML that a configuration was already read from.
            sPath = sPath ?? Path.Combine(Path.GetTempPath(), $"dds_core_test_{Guid.NewGuid():N}.xml");
            File.WriteAllText(sPath, sXml);
            return sPath;
        }

        static string consoleOf(Action a)
        {
            TextWriter twOld = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            // Console.Out is restored in finally, so an exception in the action does not leave
            // later output captured.
            try { a(); } finally { Console.SetOut(twOld); }
            return sw.ToString();
        }

        [Fact]
        public void DDSConfiguration_reads_a_dds_core_file()
        {
            var ddsc = new DDSConfiguration(new XMLReaderHelper(writeDDSCore(DDS_CORE), null));

            Assert.Equal("EQ_test", ddsc.ApplicationName);
            Assert.Equal(7, ddsc.Rank);
            Assert.Equal("FAB9", ddsc.Factory);
            Assert.Equal(DCILogLevel.FRTE2, ddsc.LogLevel);
            Assert.Equal("red", ddsc.CodeProperties["Color"]);
            // A property name starting with $ is kept as an ordinary CodeProperties entry.
            Assert.Equal("a,b", ddsc.CodeProperties["$IncludeChildren"]);
            Assert.Equal("-app:child1", ddsc.DCIModuleList[0].Arguments);
            Assert.Equal("DDSCore", ddsc.DCIModuleList[0].AssemblyName);

            DCIDriveInfo dcidi = ddsc.DriveInfoMap["D1"];
            Assert.Equal("in/", dcidi.NDI_Source.FolderPath);
            Assert.Equal("xml", dcidi.NDI_Source.FilePattern);
            Assert.Equal("out/", dcidi.NDI_Target.FolderPath);
            Assert.Equal("err/", dcidi.NDI_Error.FolderPath);
            Assert.Equal(5, dcidi.BatchQty);
            Assert.True(dcidi.IsRecursive);

            // the id_ref item has no default configuration to refer to, and the disabled one is left out
            Assert.Equal(new[] { "PLAIN", "FACT" }, ddsc.DBConnInfoMap.Keys);
            // The URL is built from the item: account "u" appears in it as "User Id=u".
            DCIDBConnInfo dbci = ddsc.DBConnInfoMap["PLAIN"];
            Assert.Equal("System.Data.Odbc", dbci.Provider);
            Assert.Contains("User Id=u", dbci.URL);
            Assert.Equal("10", dbci.getParameter("RefreshSec"));
            // A parameter the item does not define throws KeyNotFoundException rather than
            // returning null.
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => dbci.getParameter("IsNewForced"));
            DCIDBConnInfo dbciFactory = ddsc.DBConnInfoMap["FACT"];
            // The factory type "My.Factory, MyAsm" is split at the comma into class and assembly
            // names.
            Assert.Equal("My.Factory", dbciFactory.FactoryClassName);
            Assert.Equal("MyAsm", dbciFactory.FactoryAssemblyName);
            Assert.Equal("Create", dbciFactory.FactoryMethodName);

            // The unit attribute of "retry" is stored as its own entry under "retry.unit".
            Assert.Equal("times", ddsc.GlobalParamMap["retry.unit"]);
            // The delete item removes the value added by the earlier add item of the same key.
            Assert.False(ddsc.GlobalParamMap.ContainsKey("gone"));
            // type='jason.DataTable' turns the JSON array of two objects into a DataTable with two
            // rows.
            Assert.Equal(2, ((DataTable)ddsc.GlobalParamMap["table"]).Rows.Count);
            // retry is 3: against 3 the result is 0, against 2 it is 1 (stored value greater), and
            // a missing key returns the given default -9.
            Assert.Equal(0, ddsc.compareGlobalParam("retry", 3, -9));
            Assert.Equal(1, ddsc.compareGlobalParam("retry", 2, -9));
            Assert.Equal(-9, ddsc.compareGlobalParam("missing", 2, -9));
        }

        [Fact]
        public void DDSConfiguration_puts_database_items_encrypted_into_the_exe_config()
        {
            // the program reads its switches before the configuration, as EntryPoint does
            DDSConfiguration.compareExeConfigParam("StartMode", 1, -1);
            // Only PLAIN had an empty password element, so this gives that item the password
            // s3cret.
            string sPath = writeDDSCore(DDS_CORE.Replace("<password></password>", "<password>s3cret</password>"));
            new DDSConfiguration(new XMLReaderHelper(sPath, null));

            // The exe config checked is the test host's own configuration file, where the database
            // items are written.
            string sExeConfig = File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            Assert.Contains("configProtectionProvider=\"DCIProtectedConfigurationProvider\"", sExeConfig);
            Assert.DoesNotContain("s3cret", sExeConfig);
            Assert.Contains("key=\"StartMode\"", sExeConfig);
            // The file holds only ciphertext, yet ConfigurationManager decrypts the protected
            // section when read, so the connection string carries the password.
            Assert.Contains("Password=s3cret", ConfigurationManager.ConnectionStrings["PLAIN"].ConnectionString);
            Assert.Equal("System.Data.Odbc", ConfigurationManager.ConnectionStrings["PLAIN"].ProviderName);
            // The password is also taken out of the dds_core XML, which is written back without
            // it.
            Assert.DoesNotContain("s3cret", File.ReadAllText(sPath));

            // a second start finds the entry; a new password in the XML replaces it
            Assert.Contains("dbci-entry is already existed", consoleOf(() => new DDSConfiguration(new XMLReaderHelper(sPath, null))));
            // The rewritten XML has an empty, possibly whitespace-filled password element; the
            // regex refills it and the file is written to the same path, so this start sees a
            // changed password.
            var ddsc = new DDSConfiguration(new XMLReaderHelper(writeDDSCore(System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(sPath), @"<password>\s*</password>", "<password>n3w</password>"), sPath), null));
            Assert.Contains("Password=n3w", ConfigurationManager.ConnectionStrings["PLAIN"].ConnectionString);

            // reset removes the entry that reading added to the program configuration.
            ddsc.reset();
            Assert.Null(DCIConfigurationHelper.ProgramConfiguration.ConnectionStrings.ConnectionStrings["PLAIN"]);
        }

        [Fact]
        public void DDSConfiguration_save_writes_changed_global_params_back()
        {
            string sPath = writeDDSCore(DDS_CORE);
            var ddsc = new DDSConfiguration(new XMLReaderHelper(sPath, null));
            // Values set in GlobalParamMap after loading are what save writes to the file.
            ddsc.GlobalParamMap["retry"] = "5";
            ddsc.save();

            var ddscNew = new DDSConfiguration(new XMLReaderHelper(sPath, null));
            Assert.Equal("5", ddscNew.GlobalParamMap["retry"]);
            // The typed table still parses after save, so saving keeps the item's type attribute
            // and JSON value.
            Assert.Equal(2, ((DataTable)ddscNew.GlobalParamMap["table"]).Rows.Count);
        }

        [Fact]
        public void DDSConfiguration_reload_keeps_the_old_values_when_the_content_is_corrupt()
        {
            var ddsc = new DDSConfiguration(new XMLReaderHelper(writeDDSCore(DDS_CORE), null));
            Assert.Equal("3", ddsc.GlobalParamMap["retry"]);

            // The stream stops mid-element; reload prints the corruption message and leaves every
            // section, application name included, as it was.
            Assert.Contains("content is corruptive", consoleOf(() => ddsc.reload(new MemoryStream(Encoding.UTF8.GetBytes("<dds_core><global_")))));
            Assert.Equal("3", ddsc.GlobalParamMap["retry"]);
            Assert.Equal("EQ_test", ddsc.ApplicationName);

            // Only retry has value='3' in the sample, so this changes that one parameter.
            ddsc.reload(new MemoryStream(Encoding.UTF8.GetBytes(DDS_CORE.Replace("value='3'", "value='4'"))));
            Assert.Equal("4", ddsc.GlobalParamMap["retry"]);
        }
    }
}
