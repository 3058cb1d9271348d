/*
 * Reads one application's settings from an XML document through an XMLReaderHelper and exposes
 * them as properties and lazily built, cached collections: modules, drives, database connections
 * and global parameters. The constructor calls doDSNInsertion. It builds DBConnInfoMap, then
 * writes each enabled database URL into the program configuration's connectionStrings section and
 * protects that section. In the XML it clears the password text while parsing. reload drops the
 * cached collections, so the next getter rebuilds them from the refreshed XML. save writes string
 * global parameters back into the XML first. The static createDBInfo and addParameter parse single
 * item nodes and can resolve references against a second IDCIConfiguration passed as the default.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Xml;
using System.Xml.XPath;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using vs.com.dalbero.quabenex.telrerel.dci.ped.helper;
using vs.com.dalbero.quabenex.telrerel.dci.ped.util;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO;
using System.Configuration;
using Spring.Core.IO;
using System.Text.RegularExpressions;
using Spring.Context;
using Spring.Context.Events;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.dds
{
    #region DDSConfiguration

    /// <summary>DDSConfiguration</summary>
    public class DDSConfiguration : MarshalByRefObject, IDCIConfiguration
    {
        /// <summary>XMLReaderHelper</summary>
        private XMLReaderHelper m_xmlrh;
        /// <summary>DBConnInfo - MAE Service</summary>
        private DCIDBConnInfo m_dcidbciMAE;
        /// <summary>List of DCIModule</summary>
        private List<DCIModule> m_ldcim;
        /// <summary>key = ID, value = DCIDriveInfo</summary>
        private Dictionary<String, DCIDriveInfo> m_DriveInfoMap;

        /// <summary>DBConnInfo-Map</summary>
        private DCIDBConnInfoDictionary m_DBConnInfoMap;
        /// <summary>globalParams</summary>
        private Dictionary<string, object> m_GlobalParamMap;
        /// <summary>exeConfigParams (settings in exe.config)</summary>
        private static KeyValueConfigurationCollection m_ExeConfigParamMap;

        /// <summary>Constructor</summary>
        /// <param name="xmlrh">XMLReaderHelper</param>
        public DDSConfiguration(XMLReaderHelper xmlrh)
        {
            // With a null helper the object is returned with m_xmlrh unset and without DSN
            // insertion. Every property that reads the XML needs m_xmlrh.
            if (xmlrh == null)
                return;
            // Must be assigned before doDSNInsertion, because that method reads DBConnInfoMap,
            // which reads the XML through m_xmlrh.
            m_xmlrh = xmlrh;

            //step 2. DSN-insertion
            doDSNInsertion();
        }   // end of Constructor

        /// <summary>Reset the content of ConnectionStrings</summary>
        public void reset()
        {
            // Removes every connection string from the program configuration, not only the ones
            // this XML supplied.
            Configuration cfgExeConfig = DCIConfigurationHelper.ProgramConfiguration;
            cfgExeConfig.ConnectionStrings.ConnectionStrings.Clear();
            // Mono writes an emptied section neither by a plain Save() nor encrypted: unprotected
            // and forced, it is left out of the file.
            DCIConfigurationHelper.encryptConfigValue(cfgExeConfig, "connectionStrings", true);
            // ConfigurationSaveMode.Modified with forceSaveAll true makes the save happen even
            // though only a removal was made.
            cfgExeConfig.Save(ConfigurationSaveMode.Modified, true);
        }   // end of reset

        /// <summary>inputAndsave</summary>
        public void save()
        {
            // Step 1. Save GlobalParams
            if (m_GlobalParamMap != null)
            {
                // Uses the m_GlobalParamMap field rather than the property, so save never triggers
                // a load. If the map was never built or reload cleared it, no value is written
                // back and the XML is saved unchanged.
                int iItemSize = m_xmlrh.getNumberOfSubTag("//dds_core/global_params/item");
                for (int idx = 0; idx < iItemSize; idx++)
                {
                    XmlNode xnItem;
                    xnItem = m_xmlrh.getXmlNode("//dds_core/global_params/item", idx);

                    // Items are expected to carry key and value attributes. A key that a later
                    // "delete" item removed from the map fails ContainsKey and keeps its XML
                    // value.
                    String sKey = xnItem.Attributes["key"].InnerText;
                    if (!m_GlobalParamMap.ContainsKey(sKey))
                        continue;

                    // Non-string values (such as deserialized JSON objects) keep their text in
                    // the XML.
                    String sValue = m_GlobalParamMap[sKey] as String;
                    // Only string values are written. For example, a value deserialized from a
                    // jason.DataTable item is skipped, so its JSON text stays in the XML.
                    if (sValue == null)
                        continue;
                    xnItem.Attributes["value"].InnerText = sValue;
                }
            }

            //Step 2. Save Database-Infomation
            m_xmlrh.save();
        }   // end of save

        /// <summary>reload DateBase information</summary>
        public void reload(Stream stmIn = null)
        {
            try
            {
                // Caches are cleared only when the helper reports success. Clearing them to null
                // makes DCIModuleList, DriveInfoMap, DBConnInfoMap and GlobalParamMap rebuild from
                // the new XML on their next access.
                if (m_xmlrh.reload(stmIn))
                {
                    // m_dcidbciMAE and the static m_ExeConfigParamMap are not cleared here. reload
                    // also does not run doDSNInsertion again, so exe.config connection strings are
                    // not re-synced.
                    if (m_ldcim != null)
                    {
                        m_ldcim = null;
                    }

                    if (m_DriveInfoMap != null)
                    {
                        m_DriveInfoMap = null;
                    }

                    if (m_DBConnInfoMap != null)
                    {
                        m_DBConnInfoMap = null;
                    }

                    if (m_GlobalParamMap != null)
                    {
                        m_GlobalParamMap = null;
                    }

                    Console.WriteLine("DDSConfiguration.reload(): data is refreshed.");
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and swallowed. The caches keep whatever state they had
                // when the exception was thrown.
                Console.WriteLine("DDSConfiguration.reload(): content is corruptive, please input again: EXP = {0}", e.Message);
            }
        }   // end of reload

        /// <summary>doDSNInsertion</summary>
        /// <remarks>
        /// Step1. Scan all dbcis
        ///        if (cfgExeConfig is not existed) {
        ///            configExeConfig = new ConnectionStringSettings(sName, sURL, sProvider); }
        ///        else {
        ///            configExeConfig = existed ConnectionStringSettings(sName); }
        ///            
        ///         if ((configExeConfig is new) || (password is set!)) {
        ///                 //remove first
        ///                 configExeConfig.remove(sName);
        ///                 //encrypt config.xml and save
        ///                 configExeConfig.encrypt();
        /// Step2. 　save config-exe.config if changed!                 
        /// </remarks>
        private void doDSNInsertion()
        {
            // The loop below reads and edits this one Configuration object, which is saved once at
            // the end if anything changed.
            Configuration cfgExeConfig = DCIConfigurationHelper.ProgramConfiguration;
            bool bNeedSaveProgramConfig = false;
            // Reading DBConnInfoMap builds the cache on first use. createDBInfo clears the
            // password text in the XML as a side effect.
            foreach (DCIDBConnInfo dcidb in this.DBConnInfoMap.Values)
            {
                Console.WriteLine("DDSConfiguration.doDSNInsertion(): ID = {0}, Provider = {1}, URL = {2}", dcidb.ID, dcidb.Provider, dcidb.URL);

                //scan exe.config
                ConnectionStringSettings configSettings = null;

                // A linear search matches an exe.config entry by name against the database item's
                // ID.
                foreach (ConnectionStringSettings css in cfgExeConfig.ConnectionStrings.ConnectionStrings)
                {
                    //如果已经有此项目，则直接取出
                    if (css.Name == dcidb.ID)
                    {
                        Console.WriteLine("DDSConfiguration.doDSNInsertion(): dbci-entry is already existed in exe.config.");
                        configSettings = css;
                        break;
                    }
                }

                // An entry is written when it is absent from exe.config, or when the XML item
                // carried a password (IsPasswordSet). An existing entry without a new password is
                // left untouched.
                try
                {
                    //沒有，或更新時
                    if (configSettings == null || dcidb.IsPasswordSet)
                    {
                        if (configSettings == null)
                            Console.WriteLine("DDSConfiguration.doDSNInsertion(): create new dbci-entry in exe.config.");
                        else
                            Console.WriteLine("DDSConfiguration.doDSNInsertion(): update password for existed dbci-entry in exe.config.");

                        // The stored connection string is the item's URL property as built by
                        // DCIDBConnInfo.
                        String sConn = dcidb.URL;

                        //強制更新
                        if (configSettings != null) cfgExeConfig.ConnectionStrings.ConnectionStrings.Remove(dcidb.ID);

                        // An empty URL skips the item. For an existing entry the removal above has
                        // already happened, and this path does not set bNeedSaveProgramConfig.
                        if (String.IsNullOrEmpty(sConn))
                        {
                            continue;
                        }

                        // The entry name is the item ID and the provider name is the item's
                        // Provider. An ArgumentException raised in this block is caught below, and
                        // only that item is skipped.
                        cfgExeConfig.ConnectionStrings.ConnectionStrings.Add(new
                            System.Configuration.ConnectionStringSettings(
                              dcidb.ID, sConn, dcidb.Provider));

                        // The section is protected after each added entry. Passing false here,
                        // unlike reset's true, leaves the section encrypted rather than
                        // unprotected.
                        DCIConfigurationHelper.encryptConfigValue(cfgExeConfig, "connectionStrings", false);

                        // One changed item is enough to make the whole configuration and the XML
                        // be saved.
                        bNeedSaveProgramConfig = true;
                    }
                }
                catch (System.ArgumentException)
                {
                    Console.WriteLine("DDSCore\\Configuration.doDSNInsertion(): dds_core.database.item is in mistake!: key={0} (skip!)", dcidb.ID);
                }
            }

            // Saves in this order: the program configuration, then the XML with its cleared
            // password text, then a refresh of the connectionStrings section. Nothing is written
            // when no entry was added.
            if (bNeedSaveProgramConfig)
            {
                Console.WriteLine("DDSConfiguration.doDSNInsertion(): DB records is updated to exe.config");
                cfgExeConfig.Save();
                m_xmlrh.save();
                DCIConfigurationHelper.refreshSection("connectionStrings");
            }
        }   // end of doDSNIinsert

        /// <summary>MAE_DBConfig</summary>
        public DCIDBConnInfo MAE_DBConfig
        {
            get
            {
                // The appSettings key is read on every call. If the key is absent the getter
                // returns null, even when an object was cached earlier.
                KeyValueConfigurationElement mae = DCIConfigurationHelper.ProgramConfiguration.AppSettings.Settings["MAEService.db"];
                //无配置，则是MAE-Service-Disabled
                if (mae == null)
                    return null;
                //如果已有，则不再联接DB
                else if (m_dcidbciMAE != null)
                    return m_dcidbciMAE;
                else
                {
                    // Built once and cached for later calls. The setting's value is used as the
                    // URL with the System.Data.SQLite provider, in the same argument order as the
                    // plain-item constructor in createDBInfo.
                    m_dcidbciMAE = new DCIDBConnInfo("_MAE_", null, null, mae.Value, "System.Data.SQLite", null);
                    return m_dcidbciMAE;
                }
            }
        }   // end of MAE_DBConfig

        /// <summary>ApplicationName</summary>
        public string ApplicationName
        {
            // Not cached: each call queries the XML again, so a reload is seen at once.
            get { return m_xmlrh.getSingleTagContent("//dds_core/application/name"); }
        }   // end of ApplicationName

        /// <summary>Rank</summary>
        public int Rank
        {
            // When the rank tag is missing, the current process ID is returned as the default.
            get { return m_xmlrh.getSingleIntegerValue("//dds_core/application/rank", null, Process.GetCurrentProcess().Id); }
        }   // end of Rank

        /// <summary>Factory</summary>
        public string Factory
        {
            get { return m_xmlrh.getSingleTagContent("//dds_core/application/factory"); }
        }   // end of Factory

        /// <summary>LogLevel</summary>
        public DCILogLevel LogLevel
        {
            // A missing log level defaults to WARN; any number is cast directly to DCILogLevel.
            get { return (DCILogLevel)m_xmlrh.getSingleIntegerValue("//dds_core/application/log_level", null, (int)DCILogLevel.WARN); }
        }   // end of LogLevel

        /// <summary>code-type</summary>
        internal string CodeType
        {
            // Returned as the raw attribute text, not parsed.
            get { return m_xmlrh.getSingleAttributeValue("//dds_core/application/code", "type"); }
        }   // end of CodeType

        /// <summary>code-is_singleton</summary>
        internal string CodeIsSingleton
        {
            // A raw string, not converted to bool. Callers must interpret it themselves.
            get { return m_xmlrh.getSingleAttributeValue("//dds_core/application/code", "is_singleton"); }
        }   // end of CodeIsSingleton

        /// <summary>code-properties</summary>
        public Dictionary<string, string> CodeProperties
        {
            get
            {
                // Builds a new dictionary on every call. Two properties with the same name
                // attribute make Add throw ArgumentException, and a missing name gives a null key,
                // which Add also rejects.
                int c = m_xmlrh.getNumberOfSubTag("//dds_core/application/code/property");
                Dictionary<string, string> dicssParamMap = new Dictionary<string, string>(c);
                for (int idx = 0; idx < c; idx++)
                {
                    string sKey = m_xmlrh.getSingleAttributeValue("//dds_core/application/code/property", idx, null, "name");
                    string sValue = m_xmlrh.getSingleAttributeValue("//dds_core/application/code/property", idx, null, "value");

                    dicssParamMap.Add(sKey, sValue);
                }
                return dicssParamMap;
            }
        }   // end of Code

        /// <returns>Property of EntryAssembly, List of DCIModule</returns>
        public List<DCIModule> DCIModuleList
        {
            get
            {
                // Cached until reload clears it. Each module node supplies code_base,
                // launcher/assembly_name and launcher/arguments.
                if (m_ldcim != null)
                    return m_ldcim;

                m_ldcim = new List<DCIModule>();
                int c = m_xmlrh.getNumberOfSubTag("//dds_core/application/module");
                for (int idx = 0; idx < c; idx++)
                {
                    string sCodeBase = m_xmlrh.getSingleTagContent("//dds_core/application/module", idx, "code_base");
                    string sAssemblyName = m_xmlrh.getSingleTagContent("//dds_core/application/module", idx, "launcher/assembly_name");
                    string sArguments = m_xmlrh.getSingleTagContent("//dds_core/application/module", idx, "launcher/arguments");
                    // The constructor takes the assembly name first and the code base last, which
                    // is not the order in which they are read.
                    m_ldcim.Add(new DCIModule(sAssemblyName, sArguments, sCodeBase));
                }
                return m_ldcim;
            }   // end of get
        }   // end of DCIModuleList

        /// <returns>Property of DriveInfoMap</returns>
        public Dictionary<string, DCIDriveInfo> DriveInfoMap
        {
            get
            {
                if (m_DriveInfoMap != null)
                    return m_DriveInfoMap;

                // Builds one DCIDriveInfo per drive node, keyed by its id. Each drive has get,
                // put, backup and error folders.
                int c = m_xmlrh.getNumberOfSubTag("//dds_core/file_access/drives/drive");
                m_DriveInfoMap = new Dictionary<string, DCIDriveInfo>(c);
                for (int idx = 0; idx < c; idx++)
                {

                    string sID = m_xmlrh.getSingleTagContent("//dds_core/file_access/drives/drive", idx, "id");

                    string wGetFolderPath = m_xmlrh.getSingleTagContent("//dds_core/file_access/drives/drive", idx, "folder/get");
                    string sIsEnabledForGet = m_xmlrh.getSingleAttributeValue("//dds_core/file_access/drives/drive", idx, "folder/get", "enabled");
                    string sFilePatternForGet = m_xmlrh.getSingleAttributeValue("//dds_core/file_access/drives/drive", idx, "folder/get", "file_pattern");

                    // batch_qty defaults to 1 and forced_sec to 0. A missing or non-numeric
                    // attribute makes Int32.Parse throw, and the empty catch keeps the default;
                    // for example, batch_qty="ten" gives 1.
                    int nBatchQty = 1;
                    int nForcedSec = 0;
                    try { nBatchQty = Int32.Parse(m_xmlrh.getSingleAttributeValue("//dds_core/file_access/drives/drive", idx, "folder/get", "batch_qty")); } catch (Exception) { }
                    nForcedSec = 0;
                    try { nForcedSec = Int32.Parse(m_xmlrh.getSingleAttributeValue("//dds_core/file_access/drives/drive", idx, "folder/get", "forced_sec")); } catch (Exception) { }
                    string bRecursiveForGet = m_xmlrh.getSingleAttributeValue("//dds_core/file_access/drives/drive", idx, "folder/get", "recursive");

                    String wPutFolderPath = m_xmlrh.getSingleTagContent("//dds_core/file_access/drives/drive", idx, "folder/put");
                    String sIsEnabledForPut = m_xmlrh.getSingleAttributeValue("//dds_core/file_access/drives/drive", idx, "folder/put", "enabled");
                    String sFilePatternForPut = m_xmlrh.getSingleAttributeValue("//dds_core/file_access/drives/drive", idx, "folder/put", "file_pattern");

                    String wBackupFolderPath = m_xmlrh.getSingleTagContent("//dds_core/file_access/drives/drive", idx, "folder/backup");
                    String sIsEnabledForBackup = m_xmlrh.getSingleAttributeValue("//dds_core/file_access/drives/drive", idx, "folder/backup", "enabled");
                    String sFilePatternForBackup = m_xmlrh.getSingleAttributeValue("//dds_core/file_access/drives/drive", idx, "folder/backup", "file_pattern");

                    String wErrorFolderPath = m_xmlrh.getSingleTagContent("//dds_core/file_access/drives/drive", idx, "folder/error");
                    String sIsEnabledForError = m_xmlrh.getSingleAttributeValue("//dds_core/file_access/drives/drive", idx, "folder/error", "enabled");
                    String sFilePatternForError = m_xmlrh.getSingleAttributeValue("//dds_core/file_access/drives/drive", idx, "folder/error", "file_pattern");

                    // A folder is enabled, or get is recursive, only when the attribute's first
                    // character is '1'. So "1" and "1yes" count as on, while "true", "yes", "" and
                    // a missing attribute count as off.
                    DCIDriveInfo dcidi = new DCIDriveInfo(
                        new DCIFolder(wGetFolderPath, (!String.IsNullOrEmpty(sIsEnabledForGet) && sIsEnabledForGet[0] == '1'), sFilePatternForGet),
                        new DCIFolder(wPutFolderPath, (!String.IsNullOrEmpty(sIsEnabledForPut) && sIsEnabledForPut[0] == '1'), sFilePatternForPut),
                        new DCIFolder(wBackupFolderPath, (!String.IsNullOrEmpty(sIsEnabledForBackup) && sIsEnabledForBackup[0] == '1'), sFilePatternForBackup),
                        new DCIFolder(wErrorFolderPath, (!String.IsNullOrEmpty(sIsEnabledForError) && sIsEnabledForError[0] == '1'), sFilePatternForError),
                        DCIDriveInfo.EventType.DCI_DRIVE_NOEVENT, nBatchQty, nForcedSec, (!String.IsNullOrEmpty(bRecursiveForGet) && bRecursiveForGet[0] == '1') ? true : false);

                    dcidi.ID = sID;

                    // Unlike DBConnInfoMap, a duplicate id is not caught here: the
                    // ArgumentException from Add leaves the getter.
                    m_DriveInfoMap.Add(sID, dcidi);
                }

                return m_DriveInfoMap;
            }
        }   // end of DCIDriveInfoMap

        /// <returns>DBConnInfoMap (dictionary of DBConnInfo)</returns>
        public DCIDBConnInfoDictionary DBConnInfoMap
        {
            get
            {
                if (m_DBConnInfoMap != null)
                    return m_DBConnInfoMap;

                // Items for which createDBInfo returns null are skipped. That includes disabled
                // items and every id_ref item, because no default configuration is passed here.
                int c = m_xmlrh.getNumberOfSubTag("//dds_core/database/item");
                m_DBConnInfoMap = new DCIDBConnInfoDictionary(c);
                for (int idx = 0; idx < c; idx++)
                {
                    try
                    {
                        DCIDBConnInfo dcidb = createDBInfo(m_xmlrh.getXmlNode("//dds_core/database/item", idx), null);
                        if (dcidb != null)
                            m_DBConnInfoMap.Add(dcidb.ID, dcidb);
                    }
                    catch (System.ArgumentException)
                    {
                        // A duplicate ID throws from Add and is logged, so the first item with
                        // that ID is kept and later ones are dropped.
                        Console.WriteLine("DDSCore\\DBConnInfoMap: item-name is duplicated!: index = " + idx);
                        continue;
                    }   //end of (try)-(catch)
                }
                return m_DBConnInfoMap;
            }
        }   // end of DBConnInfoMap

        /// <summary>createDBInfo</summary>
        /// <param name="xnItem">XmlNode of dcidb</param>
        /// <param name="idcicfDefault">IDCIConfiguration</param>
        /// <returns>DCIDBConnInfo</returns>
        public static DCIDBConnInfo createDBInfo(XmlNode xnItem, IDCIConfiguration idcicfDefault)
        {
            // Enabled ?
            String sEnabled = xnItem.Attributes["enabled"] != null ? xnItem.Attributes["enabled"].InnerText : null;
            // Only a value starting with '0' disables the item. For example, "0" and "0ff" disable
            // it, while "off", "" or no attribute leave it enabled.
            if (sEnabled != null && sEnabled.Length > 0 && sEnabled[0] == '0')
                return null;

            // is referring?
            String sID = xnItem.SelectSingleNode("id") != null ? xnItem.SelectSingleNode("id").InnerText : null;
            // An item without an id is a reference through id_ref. It is resolved only when a
            // default configuration is supplied, and returns null otherwise.
            if (sID == null)
            {
                sID = xnItem.SelectSingleNode("id_ref") != null ? xnItem.SelectSingleNode("id_ref").InnerText : null;
                if (sID == null || idcicfDefault == null)
                    return null;

                // Fetch referred DCIDBConnInfo
                DCIDBConnInfo dbciRef = null;
                // If the referred ID is not in the default's map, null is passed as the referred
                // info instead of raising an error.
                if (idcicfDefault.DBConnInfoMap.ContainsKey(sID))
                    dbciRef = idcicfDefault.DBConnInfoMap[sID];

                // final
                return new DCIDBConnInfo(sID, dbciRef, readParameters(xnItem.SelectSingleNode("params"), idcicfDefault));
            }

            // Factory?
            XmlNode xnFactory = xnItem.SelectSingleNode("factory");
            // A factory item needs both type and method attributes, and it keeps its own id.
            if (xnFactory != null)
            {
                String sFactoryType = xnFactory.Attributes["type"].InnerText;
                String sMethod = xnFactory.Attributes["method"].InnerText;

                return new DCIDBConnInfo(sID, sFactoryType, sMethod, readParameters(xnItem.SelectSingleNode("params"), idcicfDefault));
            }
            //others
            else
            {
                // The password is read first and then the node's text is emptied, so after parsing
                // the XML node no longer holds it.
                String sAccount = xnItem.SelectSingleNode("account") != null ? xnItem.SelectSingleNode("account").InnerText : null;
                String sPassword = xnItem.SelectSingleNode("password") != null ? xnItem.SelectSingleNode("password").InnerText : null;
                //clear password!
                if (xnItem.SelectSingleNode("password") != null)
                    xnItem.SelectSingleNode("password").InnerText = "";
                String sURL = xnItem.SelectSingleNode("url") != null ? xnItem.SelectSingleNode("url").InnerText : null;
                String sProvider = xnItem.SelectSingleNode("provider") != null ? xnItem.SelectSingleNode("provider").InnerText : null;
                // A plain item without a provider node defaults to System.Data.OracleClient.
                if (sProvider == null)
                    sProvider = "System.Data.OracleClient";

                return new DCIDBConnInfo(sID, sAccount, sPassword, sURL, sProvider, readParameters(xnItem.SelectSingleNode("params"), idcicfDefault));
            }
        }   // end of createDBInfo

        /// <summary>readParameters</summary>
        /// <param name="xnPG">XmlNode of params</param>
        /// <returns>dicsoParamMap</returns>
        private static Dictionary<string, object> readParameters(XmlNode xnPG, IDCIConfiguration idcicfDefault)
        {
            // A missing params node gives null, not an empty dictionary, so consumers see null
            // when no parameters were configured.
            if (xnPG == null)
                return null;

            Dictionary<string, object> dicsoParamMap = new Dictionary<string, object>();
            // Each child is handled by addParameter in document order, so a later "delete" can
            // remove what an earlier "add" put in.
            foreach (XmlNode xnParam in xnPG.ChildNodes)
                addParameter(xnParam, dicsoParamMap, idcicfDefault);
            return dicsoParamMap;
        }   // end of readParameters

        /// <summary>compareGlobalParam</summary>
        /// <returns>0 => EQUAL</returns>
        /// <returns>1 => EXP => If tComparedValue.CompareTo(ParamValue) is EXP according to IComparable Interface Specification</returns>
        /// <returns>Default => If key is missing</returns>
        public int compareGlobalParam<T>(string sKeyName, T tComparedValue, int DefaultRet) where T : IComparable
        {
            // A missing key or a null stored value returns DefaultRet.
            if (!GlobalParamMap.ContainsKey(sKeyName))
                return DefaultRet;

            object oInDD = GlobalParamMap[sKeyName];
            if (oInDD == null)
                return DefaultRet;

            // Converts the stored value to T, then compares the stored value against the argument.
            // For example, a stored "10" with T = int and an argument of 5 gives 10.CompareTo(5),
            // which is positive. A value that cannot convert, such as "abc" to int, makes
            // ChangeType throw.
            IComparable iComparable = Convert.ChangeType(oInDD, typeof(T)) as IComparable;
            return iComparable.CompareTo(tComparedValue);
        }   // end of compareGlobalParam

        /// <summary>GlobalParamMap</summary>
        public Dictionary<String, object> GlobalParamMap
        {
            // Synchronized locks on this instance, but only for this getter. save and reload read
            // and clear m_GlobalParamMap without that lock.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                //Factory Map as Cache
                if (m_GlobalParamMap != null)
                    return m_GlobalParamMap;

                int iItemSize = m_xmlrh.getNumberOfSubTag("//dds_core/global_params/item");
                m_GlobalParamMap = new Dictionary<string, object>(iItemSize);
                for (int idx = 0; idx < iItemSize; idx++)
                {
                    XmlNode xn;
                    xn = m_xmlrh.getXmlNode("//dds_core/global_params/item", idx);

                    // Global items are parsed with no default configuration, so
                    // global_params['...'] references in their values stay literal text.
                    addParameter(xn, m_GlobalParamMap, null);
                }
                return m_GlobalParamMap;
            }
        }   // end of GlobalParamMap

        /// <summary>addParameter</summary>
        /// <param name="xnParam">xnParam</param>
        /// <returns>true: added,false: ignored</returns>
        public static bool addParameter(System.Xml.XmlNode xnParam, Dictionary<string, object> dicsoParamMap, IDCIConfiguration idcicfDefault)
        {
            // The action, key and value attributes are expected to be present: the indexer returns
            // null for a missing attribute before InnerText is read.
            String sAction = xnParam.Attributes["action"].InnerText;
            String sKey = xnParam.Attributes["key"].InnerText;

            if (sAction == null || sKey == null) return false;

            // The value starts as the attribute's text. The steps below may replace it with a
            // referenced string or a deserialized object.
            object oValue = xnParam.Attributes["value"].InnerText;

            #region find "global_params['fail_record']/update_factor"

            String sType = null;
            if (xnParam.Attributes["type"] != null)
                sType = xnParam.Attributes["type"].InnerText;

            // With a default configuration, a value containing global_params['name'] is replaced
            // by that default's global parameter named name. If the key is missing or its value is
            // not a string, the result is null.
            if (idcicfDefault != null)
            {
                //sDiaplay's final output (if postfix is existed), global_params[\'.*\']/update:comId
                string sPattern = @"global_params\['(?<A1>.*)'\]";
                Regex myReg = new Regex(sPattern, RegexOptions.IgnoreCase
                    | RegexOptions.Compiled
                    | RegexOptions.IgnorePatternWhitespace
                    | RegexOptions.CultureInvariant);
                // The pattern is not anchored and .* is greedy. So "x global_params['a']" still
                // resolves "a", and the whole value is replaced.
                Match match1 = myReg.Match(oValue as string);

                if (match1.Success)
                {
                    String sKeyInDefault = match1.Groups[@"A1"].Captures[0].Value;
                    oValue = idcicfDefault.GlobalParamMap.ContainsKey(sKeyInDefault) ?
                                  idcicfDefault.GlobalParamMap[sKeyInDefault] as string : null;
                }
            }
            #endregion

            #region type to some object
            // Only the three jason.* types trigger JSON deserialization. Any other type value,
            // such as "int", leaves the value as a string.
            switch (sType)
            {
                case "jason.DataRow":
                    oValue = JsonHelper.getInstance().Deserialize(oValue as string, typeof(DataRow));
                    break;
                case "jason.DataTable":
                    oValue = JsonHelper.getInstance().Deserialize(oValue as string, typeof(DataTable));
                    break;
                case "jason.DataSet":
                    oValue = JsonHelper.getInstance().Deserialize(oValue as string, typeof(DataSet));
                    break;
            }
            #endregion

            #region Add dicsoParamMap
            // "add" throws ArgumentException when the key already exists, and "delete" ignores a
            // missing key. Any other action changes nothing, yet the method still returns true.
            switch (sAction)
            {
                case "add":
                    dicsoParamMap.Add(sKey, oValue);
                    break;
                case "delete":
                    dicsoParamMap.Remove(sKey);
                    break;
            }
            #endregion

            #region More Attributes as key+"."+name

            // Every other attribute, including type, is stored as a string under
            // key.attributeName. For example, action="add" key="timeout" value="30" type="int"
            // unit="s" adds timeout="30", timeout.type="int" and timeout.unit="s".
            XmlAttributeCollection xac = xnParam.Attributes;
            foreach (var attr in xac)
            {
                if (((XmlAttribute)attr).Name == @"action" ||
                    ((XmlAttribute)attr).Name == @"key" || ((XmlAttribute)attr).Name == @"value")
                    continue;

                switch (sAction)
                {
                    case "add":
                        dicsoParamMap.Add(sKey + "." + ((XmlAttribute)attr).Name, xnParam.Attributes[((XmlAttribute)attr).Name].InnerText);
                        break;
                    case "delete":
                        dicsoParamMap.Remove(sKey + "." + ((XmlAttribute)attr).Name);
                        break;
                }
            }
            #endregion
            return true;
        }   // end of addParameter

        /// <summary>compareExeConfigParam</summary>
        /// <returns>0 => EQUAL</returns>
        /// <returns>1 => EXP => If tComparedValue.CompareTo(ParamValue) is EXP according to IComparable Interface Specification</returns>
        /// <returns>Default => If key is missing</returns>
        public static int compareExeConfigParam<T>(string sKeyName, T tComparedValue, int DefaultRet) where T : IComparable
        {
            // The appSettings indexer gives null for a missing key. That case and an empty value
            // both return DefaultRet.
            KeyValueConfigurationElement kvce = ExeConfigParamMap[sKeyName];
            if (kvce == null || String.IsNullOrEmpty(kvce.Value)) return DefaultRet;

            // The setting's string is converted to T and compared against the argument, so the
            // sign follows stored.CompareTo(argument), as in compareGlobalParam.
            IComparable iComparable = Convert.ChangeType(kvce.Value, typeof(T)) as IComparable;
            return iComparable.CompareTo(tComparedValue);
        }   // end of compareExeConfigParam

        /// <summary>ExeConfigParamMap</summary>
        public static System.Configuration.KeyValueConfigurationCollection ExeConfigParamMap
        {
            // A static cache of the program configuration's appSettings, shared by all instances.
            // It is filled on first access and is not refreshed by reload.
            get
            {
                //Factory Map as Cache
                if (m_ExeConfigParamMap == null)
                {
                    Configuration cfgExeConfig = DCIConfigurationHelper.ProgramConfiguration;
                    m_ExeConfigParamMap = cfgExeConfig.AppSettings.Settings;
                }
                return m_ExeConfigParamMap;
            }
        }   // end of ExeConfigParamMap
        #region DCIModule

        /// <summary>DCIModule</summary>
        [Serializable]
        public class DCIModule
        {
            /// <summary>
            /// Set only by the constructor, so a module description does not change after it is
            /// built.
            /// </summary>
            private string m_sAssemblyName;
            private string m_sArguments;
            private string m_sCodeBase;

            /// <summary>AssemblyName</summary>
            /// <returns>Value of Property AssemblyName</returns>
            public string AssemblyName { get { return m_sAssemblyName; } }
            /// <summary>Arguments to main()</summary>
            /// <returns>Value of Property Arguments</returns>
            public string Arguments { get { return m_sArguments; } }
            /// <summary>CodeBase</summary>
            /// <returns>Value of Property CodeBase</returns>
            public string CodeBase { get { return m_sCodeBase; } }

            /// <summary>Constructor</summary>
            /// <param name="sAssemblyName">sAssemblyName</param>
            /// <param name="sArguments">Arguments to main()</param>
            /// <param name="sCodeBase">sCodeBase</param>
            public DCIModule(string sAssemblyName, string sArguments, string sCodeBase)
            {
                m_sAssemblyName = sAssemblyName;
                m_sArguments = sArguments;
                m_sCodeBase = sCodeBase;
            }   // end of Constructor
        }   // end of DCIModule

        #endregion
        /// <summary>IsConsoleMessageShown</summary>
        public bool IsConsoleMessageShown { get; set; }

        /// <summary>HandleApplicationEvent</summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void HandleApplicationEvent(object sender, ApplicationEventArgs e)
        {
            // The sender's display name is taken from the sender itself when it is a string, else
            // from an IApplicationContext's Name, else from an IDCIApplication's configured
            // application name. An empty application name becomes ".", and any other sender leaves
            // the name null.
            string sName = sender as String;

            if (sName == null)
            {
                IApplicationContext iac = sender as IApplicationContext;
                if (iac != null) sName = iac.Name;
                else if (sender is IDCIApplication)
                {
                    IDCIApplication app = sender as IDCIApplication;
                    sName = app.ConfigInfo.ApplicationName;
                    if (String.IsNullOrEmpty(sName)) sName = ".";
                }
            }

            // Output is written only when IsConsoleMessageShown is true. Spring context events are
            // logged as "notify", and everything else as "post" with the DCIEventArgs kind, or
            // "n/a" when e is not a DCIEventArgs.
            ContextEventArgs cea = e as ContextEventArgs;
            if (cea != null)
            {
                if (IsConsoleMessageShown)
                    Console.WriteLine("Spring Event: {0} notify {1}: value = {2}", sName, ApplicationName, cea.Event);
            }
            else
            {
                DCIEventArgs dcieaArgs = e as DCIEventArgs;
                if (IsConsoleMessageShown)
                    Console.WriteLine("Spring Event: {0} post {1}: value = {2}", sName, ApplicationName, (dcieaArgs != null) ? dcieaArgs.Event.ToString() : "n/a");
            }
        }	// end of HandleApplicationEvent

        #region DCIDBConnInfoDictionary
        /// <summary>DCIDBConnInfoDictionary</summary>
        public class DCIDBConnInfoDictionary : Dictionary<string, DCIDBConnInfo>
        {
            /// <summary>Constructor</summary>
            public DCIDBConnInfoDictionary(int capacity) : base(capacity) { }

            /// <summary>
            /// The new indexer hides Dictionary's one only when accessed through this type. A
            /// missing key throws KeyNotFoundException naming the key, and every set throws, while
            /// Add and Remove from the base remain usable.
            /// </summary>
            public new DCIDBConnInfo this[string sKey]
            {
                get
                {
                    if (!base.ContainsKey(sKey))
                        throw new KeyNotFoundException("DBConnInfo is missed: sKey = " + sKey);
                    return base[sKey];
                }
                set { throw new NotSupportedException("DBConnInfo can't be set !"); }
            }
        }
        #endregion
    }   // end of DDSConfiguration
    #endregion
}
