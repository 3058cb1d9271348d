using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.util
{
    /// <summary>
    /// One dds_core/database/item (plain, id_ref or factory form) with its params. The connection
    /// string is the one kept under the item's ID in the program's connectionStrings (where the
    /// password lives once the XML is blanked), else the URL with account and password.
    /// </summary>
    [Serializable]
    public class DCIDBConnInfo
    {
        private string m_sID, m_sAccount, m_sPassword, m_sURL, m_sProvider;
        private string m_sFactoryClassName, m_sFactoryAssemblyName, m_sFactoryMethodName;
        private Dictionary<string, object> m_dicsoParams;
        [NonSerialized]
        private DbProviderFactory m_dbpf;

        public DCIDBConnInfo(string sID, string sAccount, string sPassword, string sURL, string sProvider, Dictionary<string, object> dicsoParams)
        {
            m_sID = sID;
            m_sAccount = sAccount;
            m_sPassword = sPassword;
            m_sURL = sURL;
            m_sProvider = sProvider;
            m_dicsoParams = dicsoParams;
        }

        /// <summary>id_ref form: everything but the ID and params comes from the referred item, if any.</summary>
        public DCIDBConnInfo(string sID, DCIDBConnInfo dbciRef, Dictionary<string, object> dicsoParams)
            : this(sID, dbciRef?.m_sAccount, dbciRef?.m_sPassword, dbciRef?.m_sURL, dbciRef?.m_sProvider, dicsoParams)
        {
            if (dbciRef != null) {
                m_sFactoryClassName = dbciRef.m_sFactoryClassName;
                m_sFactoryAssemblyName = dbciRef.m_sFactoryAssemblyName;
                m_sFactoryMethodName = dbciRef.m_sFactoryMethodName;
            }
        }

        /// <summary>factory form: sFactoryType is "Class.Name, AssemblyName".</summary>
        public DCIDBConnInfo(string sID, string sFactoryType, string sFactoryMethod, Dictionary<string, object> dicsoParams)
            : this(sID, null, null, null, null, dicsoParams)
        {
            int idx = sFactoryType.IndexOf(',');
            m_sFactoryClassName = (idx < 0 ? sFactoryType : sFactoryType.Substring(0, idx)).Trim();
            m_sFactoryAssemblyName = idx < 0 ? null : sFactoryType.Substring(idx + 1).Trim();
            m_sFactoryMethodName = sFactoryMethod;
        }

        public string ID { get { return m_sID; } }
        public string Provider { get { return m_sProvider; } }
        public bool IsPasswordSet { get { return !string.IsNullOrEmpty(m_sPassword); } }
        public string FactoryClassName { get { return m_sFactoryClassName; } }
        public string FactoryAssemblyName { get { return m_sFactoryAssemblyName; } }
        public string FactoryMethodName { get { return m_sFactoryMethodName; } }

        /// <summary>The connection string: the URL, with the account and password when they are given.</summary>
        public string URL
        {
            get {
                if (string.IsNullOrEmpty(m_sURL)) return m_sURL;
                var dbcsb = new DbConnectionStringBuilder { ConnectionString = m_sURL };
                if (!string.IsNullOrEmpty(m_sAccount)) dbcsb["User Id"] = m_sAccount;
                if (IsPasswordSet) dbcsb["Password"] = m_sPassword;
                return dbcsb.ConnectionString;
            }
        }

        /// <summary>A missing key throws KeyNotFoundException.</summary>
        public object getParameter(string sKey)
        {
            if (m_dicsoParams == null) throw new KeyNotFoundException("DCIDBConnInfo has no params: key = " + sKey);
            return m_dicsoParams[sKey];
        }

        /// <summary>The provider factory of Provider, whose connections carry this item's connection string.</summary>
        public DbProviderFactory DB
        {
            get {
                if (m_dbpf == null) m_dbpf = new ConnectedFactory(DbProviderFactories.GetFactory(m_sProvider), this);
                return m_dbpf;
            }
        }

        private class ConnectedFactory : DbProviderFactory
        {
            private DbProviderFactory m_dbpf;
            private DCIDBConnInfo m_dbci;
            public ConnectedFactory(DbProviderFactory dbpf, DCIDBConnInfo dbci) { m_dbpf = dbpf; m_dbci = dbci; }

            public override DbConnection CreateConnection()
            {
                DbConnection dbc = m_dbpf.CreateConnection();
                ConnectionStringSettings css = ConfigurationManager.ConnectionStrings[m_dbci.ID];
                dbc.ConnectionString = css != null ? css.ConnectionString : m_dbci.URL;
                return dbc;
            }
            public override DbCommand CreateCommand() { return m_dbpf.CreateCommand(); }
            public override DbParameter CreateParameter() { return m_dbpf.CreateParameter(); }
            public override DbDataAdapter CreateDataAdapter() { return m_dbpf.CreateDataAdapter(); }
        }
    }
}
