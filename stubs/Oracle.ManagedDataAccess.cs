// Stand-in for Oracle's managed ADO.NET client (Oracle.ManagedDataAccess.Client), written for DDSCore from its callers: it runs Oracle SQL on MariaDB in sql_mode=ORACLE through MySqlConnector.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>A database error; Number (and here ErrorCode too) is the database's error number.</summary>
    [Serializable]
    public class OracleException : Exception
    {
        /// <summary>
        /// Oracle's OracleException derives from DbException, but this one derives straight from
        /// Exception, so code that catches DbException does not catch it.
        /// </summary>
        private readonly int m_nErrorCode;

        public OracleException(int nErrorCode, string sMessage, Exception exInner) : base(sMessage, exInner)
        {
            m_nErrorCode = nErrorCode;
        }

        protected OracleException(SerializationInfo si, StreamingContext sc) : base(si, sc)
        {
            m_nErrorCode = si.GetInt32("ErrorCode");
        }

        public override void GetObjectData(SerializationInfo si, StreamingContext sc)
        {
            base.GetObjectData(si, sc);
            si.AddValue("ErrorCode", m_nErrorCode);
        }

        public int ErrorCode { get { return m_nErrorCode; } }
        public int Number { get { return m_nErrorCode; } }

        /// <summary>Runs f; a MariaDB error comes out as an OracleException with the database's error number.</summary>
        internal static T Raise<T>(Func<T> f)
        {
            try { return f(); }
            catch (MySqlException ex) { throw new OracleException(ex.Number, ex.Message, ex); }
        }
    }

    /// <summary>The provider factory, registered as invariant "Oracle.ManagedDataAccess.Client" in system.data/DbProviderFactories.</summary>
    public sealed class OracleClientFactory : DbProviderFactory
    {
        public static readonly OracleClientFactory Instance = new OracleClientFactory();

        public override DbConnection CreateConnection() { return new OracleConnection(); }
        public override DbCommand CreateCommand() { return new OracleCommand(); }
        public override DbParameter CreateParameter() { return new OracleParameter(); }
        public override DbDataAdapter CreateDataAdapter() { return new OracleDataAdapter(); }
    }

    /// <summary>A MariaDB connection whose sessions run in sql_mode=ORACLE (sysdate, ||, DUAL, PL/SQL).</summary>
    public sealed class OracleConnection : DbConnection
    {
        private readonly MySqlConnection m_conn = new MySqlConnection();
        private string m_sConnectionString = string.Empty;

        public OracleConnection() { }

        internal MySqlConnection Inner { get { return m_conn; } }

        /// <summary>Oracle's "Data Source=host[:port]/service" names MariaDB's server, port and database; other keys go to MySqlConnector as they are.</summary>
        public override string ConnectionString
        {
            get { return m_sConnectionString; }
            set {
                m_sConnectionString = value ?? string.Empty;
                var dbcsb = new DbConnectionStringBuilder { ConnectionString = m_sConnectionString };
                Match m = dbcsb.TryGetValue("Data Source", out object oDS) ? Regex.Match(oDS.ToString(), @"^([^:/]+)(?::(\d+))?/(.+)$") : Match.Empty;
                if (m.Success) {
                    dbcsb.Remove("Data Source");
                    dbcsb["Server"] = m.Groups[1].Value;
                    if (m.Groups[2].Success) dbcsb["Port"] = m.Groups[2].Value;
                    dbcsb["Database"] = m.Groups[3].Value;
                }
                m_conn.ConnectionString = dbcsb.ConnectionString;
            }
        }

        public override string Database { get { return m_conn.Database; } }
        public override string DataSource { get { return m_conn.DataSource; } }
        public override string ServerVersion { get { return m_conn.ServerVersion; } }
        public override ConnectionState State { get { return m_conn.State; } }
        public override void ChangeDatabase(string sDatabase) { m_conn.ChangeDatabase(sDatabase); }
        public override void Close() { m_conn.Close(); }

        public override void Open()
        {
            OracleException.Raise(() => {
                m_conn.Open();
                using (var cmd = new MySqlCommand("SET SESSION sql_mode=ORACLE", m_conn))
                    return cmd.ExecuteNonQuery();
            });
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel il) { return OracleException.Raise(() => m_conn.BeginTransaction(il)); }
        protected override DbCommand CreateDbCommand() { return new OracleCommand { Connection = this }; }
        protected override DbProviderFactory DbProviderFactory { get { return OracleClientFactory.Instance; } }

        protected override void Dispose(bool disposing)
        {
            if (disposing) m_conn.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A command whose ":NAME" placeholders are bound by name. Each execution hands MySqlConnector a
    /// command with the text's ":NAME" as "@NAME" and the parameters under those names, then copies
    /// output, in-out and return values back into this command's parameters.
    /// </summary>
    public sealed class OracleCommand : DbCommand
    {
        /// <summary>
        /// Placeholders are always bound by name here. Oracle's command binds by position unless
        /// BindByName is set to true, so a collection filled in an order other than the SQL's
        /// placeholders binds differently here than on Oracle.
        /// </summary>
        private readonly OracleParameterCollection m_opc = new OracleParameterCollection();

        public override string CommandText { get; set; } = string.Empty;
        /// <summary>
        /// Oracle's command starts at 0, which means no time limit. Here it starts at 30 seconds
        /// and is passed to MySqlConnector on each execution.
        /// </summary>
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return m_opc; } }
        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// This does nothing here, whereas Oracle's Cancel asks the server to stop the statement
        /// that is running.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new OracleParameter(); }

        public override int ExecuteNonQuery() { return Execute(cmd => cmd.ExecuteNonQuery()); }
        public override object ExecuteScalar() { return Execute(cmd => cmd.ExecuteScalar()); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior cb) { return Execute(cmd => cmd.ExecuteReader(cb)); }

        /// <summary>":NAME" outside quotes and comments becomes "@NAME" (":=" and "::" stay).</summary>
        internal static string BindByName(string sSQL)
        {
            return Regex.Replace(sSQL, @"'[^']*'|""[^""]*""|--[^\n]*|/\*.*?\*/|(?<![\w:]):([A-Za-z_]\w*)",
                m => m.Groups[1].Success ? "@" + m.Groups[1].Value : m.Value, RegexOptions.Singleline);
        }

        private T Execute<T>(Func<MySqlCommand, T> run)
        {
            var cmd = new MySqlCommand(CommandType == CommandType.Text ? BindByName(CommandText) : CommandText,
                                       (Connection as OracleConnection)?.Inner, Transaction as MySqlTransaction) {
                CommandType = CommandType, CommandTimeout = CommandTimeout
            };
            var ldbpPairs = new List<KeyValuePair<DbParameter, MySqlParameter>>();
            foreach (DbParameter dbp in m_opc) {
                var mp = new MySqlParameter { ParameterName = "@" + dbp.ParameterName.TrimStart(':'), DbType = dbp.DbType,
                                              Direction = dbp.Direction, Size = dbp.Size, Value = dbp.Value ?? DBNull.Value };
                cmd.Parameters.Add(mp);
                ldbpPairs.Add(new KeyValuePair<DbParameter, MySqlParameter>(dbp, mp));
            }
            T result = OracleException.Raise(() => run(cmd));
            foreach (var kv in ldbpPairs)
                if (kv.Key.Direction != ParameterDirection.Input) kv.Key.Value = kv.Value.Value;
            return result;
        }
    }

    public sealed class OracleParameter : DbParameter
    {
        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = string.Empty;
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = string.Empty;
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() { DbType = DbType.String; }
    }

    public sealed class OracleParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> m_ldbp = new List<DbParameter>();

        public override int Count { get { return m_ldbp.Count; } }
        public override object SyncRoot { get { return m_ldbp; } }

        public override int Add(object value) { m_ldbp.Add((DbParameter)value); return m_ldbp.Count - 1; }
        public override void AddRange(Array values) { foreach (object o in values) Add(o); }
        public override void Clear() { m_ldbp.Clear(); }
        public override bool Contains(object value) { return m_ldbp.Contains(value as DbParameter); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)m_ldbp).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return m_ldbp.GetEnumerator(); }
        public override int IndexOf(object value) { return m_ldbp.IndexOf(value as DbParameter); }
        public override int IndexOf(string parameterName) { return m_ldbp.FindIndex(dbp => dbp.ParameterName == parameterName); }
        public override void Insert(int index, object value) { m_ldbp.Insert(index, (DbParameter)value); }
        public override void Remove(object value) { m_ldbp.Remove(value as DbParameter); }
        public override void RemoveAt(int index) { m_ldbp.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { m_ldbp.RemoveAt(IndexOf(parameterName)); }
        protected override DbParameter GetParameter(int index) { return m_ldbp[index]; }
        protected override DbParameter GetParameter(string parameterName) { return m_ldbp[IndexOf(parameterName)]; }
        protected override void SetParameter(int index, DbParameter value) { m_ldbp[index] = value; }
        protected override void SetParameter(string parameterName, DbParameter value) { m_ldbp[IndexOf(parameterName)] = value; }
    }

    /// <summary>
    /// Only the parameterless constructor exists here. Oracle's adapter also has constructors that
    /// take a command, or SQL with a connection or connection string, so SelectCommand has to be
    /// set before Fill.
    /// </summary>
    public sealed class OracleDataAdapter : DbDataAdapter { }
}
