/*
 * Runs SQL text, stored functions and prepared commands through a ComLib.Data.Database. Its
 * connections come either from a static factory method loaded by reflection or from the provider
 * factory in the connection info. Each execution method uses the kept parameter list when handed
 * null, returns an empty default while Enabled is false, and can loop on Oracle failures through
 * waitBeforeRetry, which backs off between attempts. IsTest is cleared in the finally block of
 * each retrying method, so it lasts for one call, and only executeUpdate reads it. The transaction
 * methods only track a flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Threading;

using Oracle.ManagedDataAccess.Client;

using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.impl {
    /// <summary>
    /// Wraps a ComLib.Data.Database and retries statements after the Oracle errors in
    /// m_aiOraExpRetryList. A parameter list kept between calls is used whenever null is passed
    /// instead of parameters.
    /// </summary>
    public class DCIDatabaseAccess_CommonLib : IDCIDBAccess {
        private DCIDBConnInfo m_dbci;
        private ComLib.Data.Database m_cldb;
        /// <summary>
        /// Retries happen only for these Oracle error numbers, and only when IsRetrySuccess is true
        /// and IsStopped is false.
        /// </summary>
        private int[] m_aiOraExpRetryList = new int[] { 12545, 12560, 12537, 12571 };
        private bool m_IsInTransaction = false;
        private bool m_IsConsoleMessageShown = true;
        private CommandType m_CommandType = CommandType.Text;
        /// <summary>
        /// Off by default, so listed errors are logged and rethrown rather than retried until
        /// IsRetrySuccess is set.
        /// </summary>
        private bool m_IsRetrySuccess = false;
        private bool m_IsStopped = false;
        private bool m_IsTest = false;
        /// <summary>
        /// When false, the execution methods return null, false or 0 without touching the database,
        /// while the parameter methods keep working.
        /// </summary>
        private bool m_IsEnabled = true;
        /// <summary>
        /// Every execution method uses this list when its parameter argument is null. Because that
        /// argument is a params array, a call with no parameters passes an empty array, not null,
        /// so only an explicit null selects this list.
        /// </summary>
        private List<DbParameter> m_ldbpKeep = new List<DbParameter>();

        public DCIDatabaseAccess_CommonLib(DCIDBConnInfo dbci) {
            DBCI = dbci;
            // Only the class and method names are checked. The factory method must be public and
            // static, take the DSN parameter and a flag that is true when the IsNewForced
            // parameter's text is 1, and return a DbConnection; any other type becomes null
            // through as.
            if (dbci.FactoryClassName != null && dbci.FactoryMethodName != null) {
                Assembly asmFactory = Assembly.Load(dbci.FactoryAssemblyName);
                Type tFactory = asmFactory.GetType(dbci.FactoryClassName);
                MethodInfo mi = tFactory.GetMethod(dbci.FactoryMethodName, BindingFlags.Static | BindingFlags.Public);
                m_cldb = new ComLib.Data.Database(() => 
                    mi.Invoke(null, new object[] { dbci.getParameter("DSN"), 
                                                   dbci.getParameter("IsNewForced").ToString() == "1" }) as DbConnection);
            } else {
                // Without a factory method, connections come from the provider factory held in the
                // connection info.
                m_cldb = new ComLib.Data.Database(() => dbci.DB.CreateConnection());
            }
        }

        #region 事务管理
        /// <summary>
        /// beginTX, commit and rollback change only m_IsInTransaction. A second beginTX while it is
        /// set does nothing, as does commit or rollback while it is clear, and all three do nothing
        /// while Enabled is false.
        /// </summary>
        public void beginTX() {
            if (!m_IsEnabled)
                return;
            if (IsInTransaction)
                return;
            m_IsInTransaction = true;
        }

        public void commit() {
            if (!m_IsEnabled)
                return;
            if (!IsInTransaction)
                return;
            m_IsInTransaction = false;
        }

        public void rollback() {
            if (!m_IsEnabled)
                return;
            if (!IsInTransaction)
                return;
            m_IsInTransaction = false;
        }

        public void endTX(bool IsClosedAfter) {
        }

        public void release() {
            endTX(true);
        }
        #endregion

        #region 执行
        /// <summary>
        /// Builds the command on ComLib's current connection but does not run it. This is the only
        /// place the CommandType property is applied, since the other methods call ComLib's Text or
        /// Proc variants.
        /// </summary>
        public DbCommand prepareExecution(string sSQL, params DbParameter[] adbp) {
            if (!m_IsEnabled)
                return null;
            DbCommand dbc = m_cldb.GetFactory().CreateCommand();
            dbc.Connection = m_cldb.Connection;
            dbc.CommandText = sSQL;
            dbc.CommandType = m_CommandType;
            dbc.Parameters.AddRange(adbp == null ? m_ldbpKeep.ToArray() : adbp);
            return dbc;
        }

        public bool isExisted(string sSQL, params DbParameter[] adbp) {
            if (!m_IsEnabled)
                return false;
            // There is no retry here. A null result, or one whose text is empty, counts as absent,
            // so a DBNull value (whose ToString is empty) gives false.
            object oRet = m_cldb.ExecuteScalarText(sSQL, adbp == null ? m_ldbpKeep.ToArray() : adbp);
            return oRet != null && oRet.ToString() != string.Empty;
        }

        public object executeFunction(string sSQL, int RetType, int SizeRet, params DbParameter[] adbp) {
            if (!m_IsEnabled)
                return null;
            // A RetType (DbType) or SizeRet other than 0 binds the function's return value in front
            // of its arguments, and that value is returned.
            List<DbParameter> ldbp = new List<DbParameter>(adbp == null ? m_ldbpKeep.ToArray() : adbp);
            DbParameter dbpRet = null;
            // With both values at 0, no return parameter is built and ComLib's scalar result is
            // returned instead.
            if (0 != RetType || 0 != SizeRet) {
                dbpRet = m_cldb.GetFactory().CreateParameter();
                dbpRet.ParameterName = m_cldb.Settings.ParamPrefix + "RET";
                dbpRet.DbType = (DbType)RetType;
                dbpRet.Size = SizeRet;
                dbpRet.Direction = ParameterDirection.ReturnValue;
                ldbp.Insert(0, dbpRet);
            }
            try {
                int iRetry = 0;
                while (true) {
                    try {
                        object oRet = m_cldb.ExecuteScalarProc(sSQL, ldbp.ToArray());
                        return dbpRet == null ? oRet : dbpRet.Value;
                    } catch (OracleException oe) {
                        Console.WriteLine(string.Format("DB_EXP: executeFunction(): DSN = {0}, Code = {1}", SafeDSN, oe.Number));
                        // A retry needs all three conditions: not stopped, a listed error number
                        // and IsRetrySuccess. The loop has no attempt limit, so a listed error
                        // that persists keeps it going until IsStopped is set.
                        if (!m_IsStopped && Array.IndexOf(m_aiOraExpRetryList, oe.Number) != -1 && m_IsRetrySuccess) {
                            iRetry = waitBeforeRetry(iRetry);
                            continue;
                        }
                        throw;
                    }
                }
            } finally {
                m_IsTest = false;
            }
        }

        public object executeScalar(string sSQL, params DbParameter[] adbp) {
            if (!m_IsEnabled)
                return null;
            try {
                int iRetry = 0;
                while (true) {
                    try {
                        return m_cldb.ExecuteScalarText(sSQL, adbp == null ? m_ldbpKeep.ToArray() : adbp);
                    } catch (OracleException oe) {
                        // A listed error is logged here and, when retries are off, logged again
                        // below before the rethrow.
                        if (!m_IsStopped && Array.IndexOf(m_aiOraExpRetryList, oe.Number) != -1) {
                            Console.WriteLine(string.Format("DB_EXP: executeScalar(): DSN = {0}, Code = {1}", SafeDSN, oe.Number));
                            if (m_IsRetrySuccess) {
                                iRetry = waitBeforeRetry(iRetry);
                                continue;
                            }
                        }
                        Console.WriteLine(string.Format("DB_EXP: executeScalar(): DSN = {0}, Code = {1}", SafeDSN, oe.Number));
                        throw;
                    }
                }
            } finally {
                m_IsTest = false;
            }
        }

        public IDataReader executeReader(string sSQL, params DbParameter[] adbp) {
            if (!m_IsEnabled)
                return null;
            try {
                int iRetry = 0;
                while (true) {
                    try {
                        IDataReader idrRet = null;
                        // The rows are copied inside the callback, as ComLib may close its reader
                        // and connection once ExecuteReaderText returns; a reader over the copy is returned.
                        m_cldb.ExecuteReaderText(sSQL, idr => { DataTable dt = new DataTable(); dt.Load(idr); idrRet = dt.CreateDataReader(); }, 
                                                 adbp == null ? m_ldbpKeep.ToArray() : adbp);
                        return idrRet;
                    } catch (OracleException oe) {
                        if (!m_IsStopped && Array.IndexOf(m_aiOraExpRetryList, oe.Number) != -1) {
                            Console.WriteLine(string.Format("DB_EXP: executeQuery(): DSN = {0}, Code = {1}", SafeDSN, oe.Number));
                            if (m_IsRetrySuccess) {
                                iRetry = waitBeforeRetry(iRetry);
                                continue;
                            }
                        }
                        Console.WriteLine(string.Format("DB_EXP: executeQuery(): DSN = {0}, Code = {1}", SafeDSN, oe.Number));
                        throw;
                    }
                }
            } finally {
                m_IsTest = false;
            }
        }

        public DataSet executeQuery(string sSQL, params DbParameter[] adbp) {
            if (!m_IsEnabled)
                return null;
            try {
                int iRetry = 0;
                while (true) {
                    try {
                        return m_cldb.ExecuteDataSetText(sSQL, adbp == null ? m_ldbpKeep.ToArray() : adbp);
                    } catch (OracleException oe) {
                        if (!m_IsStopped && Array.IndexOf(m_aiOraExpRetryList, oe.Number) != -1) {
                            Console.WriteLine(string.Format("DB_EXP: executeQuery(): DSN = {0}, Code = {1}", SafeDSN, oe.Number));
                            if (m_IsRetrySuccess) {
                                iRetry = waitBeforeRetry(iRetry);
                                continue;
                            }
                        }
                        Console.WriteLine(string.Format("DB_EXP: executeQuery(): DSN = {0}, Code = {1}", SafeDSN, oe.Number));
                        throw;
                    }
                }
            } finally {
                m_IsTest = false;
            }
        }

        public int executeUpdate(string sSQL, params DbParameter[] adbp) {
            if (!m_IsEnabled)
                return 0;
            try {
                int iRetry = 0;
                while (true) {
                    try {
                        // Each retry reruns the whole statement with the same parameters.
                        return m_cldb.ExecuteNonQueryText(sSQL, adbp == null ? m_ldbpKeep.ToArray() : adbp);
                    } catch (OracleException oe) {
                        if (!m_IsStopped && Array.IndexOf(m_aiOraExpRetryList, oe.Number) != -1) {
                            Console.WriteLine(string.Format("DB_EXP: executeUpdate(): DSN = {0}, Code = {1}", SafeDSN, oe.Number));
                            if (m_IsRetrySuccess) {
                                iRetry = waitBeforeRetry(iRetry);
                                continue;
                            }
                        }
                        // The inner catch only rethrows. Logging and the IsTest check happen in
                        // the outer catch, which sees the final failure after any retries.
                        throw;
                    }
                }
            } catch (OracleException oe) {
                // IsTest is read before the finally block clears it, so setting it just before the
                // call turns one failed update into a return of 0.
                if (m_IsTest)
                    return 0;
                Console.WriteLine(string.Format("DB_EXP: executeUpdate(): DSN = {0}, Code = {1}", SafeDSN, oe.Number));
                throw;
            } catch (FormatException) {
                if (m_IsTest)
                    return 0;
                Console.WriteLine(string.Format("DB_EXP: executeUpdate(): Format error: DSN = {0}", SafeDSN));
                throw;
            } finally {
                m_IsTest = false;
            }
        }

        /// <summary>
        /// Doubles the wait up to a cap. An iRetry of 0 becomes 1 and sleeps 2 s, then the waits
        /// are 4, 8, 16 and 32 s; after that iRetry stays 5 and every further wait is 32 s.
        /// </summary>
        private static int waitBeforeRetry(int iRetry) {
            if (iRetry != 5)
                iRetry++;
            Thread.Sleep((int)Math.Pow(2d, iRetry) * 1000);
            return iRetry;
        }

        /// <summary>
        /// Gives the connection string for log lines with the Password and PWD keys removed;
        /// DbConnectionStringBuilder matches keys case-insensitively. A string the builder cannot
        /// parse gives an empty value.
        /// </summary>
        private string SafeDSN {
            get {
                try {
                    DbConnectionStringBuilder dbcsb = new DbConnectionStringBuilder();
                    dbcsb.ConnectionString = m_cldb.Connection.ConnectionString;
                    dbcsb.Remove("Password");
                    dbcsb.Remove("PWD");
                    return dbcsb.ConnectionString;
                } catch (ArgumentException) {
                    return string.Empty;
                }
            }
        }
        #endregion

        #region 参数管理
        public void clearParameters() {
            m_ldbpKeep.Clear();
        }

        public DbParameter getParameter(string sParamName) {
            // Matches the stored name exactly and returns the first hit or null, so parameters
            // built here with ParamPrefix must be looked up with the prefix included.
            return m_ldbpKeep.Find(dpEach => dpEach.ParameterName == sParamName);
        }

        /// <summary>
        /// Names are not checked for duplicates; adding the same name twice keeps both entries.
        /// </summary>
        public void addParameter(DbParameter dbp) {
            m_ldbpKeep.Add(dbp);
        }

        public void addParameter(string sPName, DbType dbt, object oValue) {
            addParameter(sPName, dbt, ParameterDirection.Input, oValue);
        }

        /// <summary>
        /// Parameters are appended to the kept list and stay there until clearParameters(). Input
        /// and output parameters come from ComLib's builders. InputOutput and ReturnValue
        /// parameters get the ParamPrefix; a ReturnValue one gets no value.
        /// </summary>
        public void addParameter(string sPName, DbType dbt, ParameterDirection pd, object oValue) {
            DbParameter dbp = null;
            switch (pd) {
                case ParameterDirection.Input:
                    dbp = m_cldb.BuildInParam(sPName, dbt, oValue);
                    break;
                case ParameterDirection.Output:
                    dbp = m_cldb.BuildOutParam(sPName, dbt);
                    break;
                case ParameterDirection.InputOutput:
                    dbp = m_cldb.GetFactory().CreateParameter();
                    dbp.ParameterName = m_cldb.Settings.ParamPrefix + sPName;
                    dbp.DbType = dbt;
                    dbp.Direction = ParameterDirection.InputOutput;
                    dbp.Value = oValue;
                    break;
                case ParameterDirection.ReturnValue:
                    dbp = m_cldb.GetFactory().CreateParameter();
                    dbp.ParameterName = m_cldb.Settings.ParamPrefix + sPName;
                    dbp.DbType = dbt;
                    dbp.Direction = ParameterDirection.ReturnValue;
                    break;
            }
            m_ldbpKeep.Add(dbp);
        }
        #endregion

        #region 属性
        private bool IsInTransaction {
            get { return m_IsInTransaction; }
        }

        public bool IsConsoleMessageShown {
            get { return m_IsConsoleMessageShown; }
            set { m_IsConsoleMessageShown = value; }
        }

        public CommandType CommandType {
            get { return m_CommandType; }
            set { m_CommandType = value; }
        }

        public bool IsRetrySuccess {
            get { return m_IsRetrySuccess; }
            set { m_IsRetrySuccess = value; }
        }

        /// <summary>
        /// Setting this ends a retry loop at its next failure, since each loop checks it before
        /// retrying.
        /// </summary>
        public bool IsStopped {
            get { return m_IsStopped; }
            set { m_IsStopped = value; }
        }

        public bool IsTest {
            get { return m_IsTest; }
            set { m_IsTest = value; }
        }

        public bool Enabled {
            get { return m_IsEnabled; }
            set { m_IsEnabled = value; }
        }

        public DCIDBConnInfo DBCI {
            get { return m_dbci; }
            set { m_dbci = value; }
        }
        #endregion
    }
}
