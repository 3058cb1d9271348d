/*
 * Checks the status manager and IDCIDBAccess against the database named by the StatusManager item.
 * Config writes a temporary dds_core file with two database items: StatusManager, refreshed every
 * second, and FACT, whose connection comes from Connect. DBAccess resolves an IDCIDBAccess from
 * the container for one of those items. StartApp deletes the rows of a factory before it inits and
 * starts a StatusApp, so rows left by earlier runs are not counted as peers. Each test uses its
 * own AP_FACTORY value, so the rows of different tests stay apart. WaitFor polls for conditions
 * that the status manager's refresh makes true over time.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Oracle.ManagedDataAccess.Client;
using Spring.Context;
using Spring.Context.Support;
using vs.com.dalbero.evdalor.telrerel.dci.ped;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;
using vs.com.dalbero.evdalor.telrerel.dci.ped.impl;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using Xunit;

namespace DDSCore.Tests
{
    /// <summary>A DDS app with a StatusManager database item; the status manager comes with it from the container.</summary>
    public class StatusApp : DCIApplicationBase
    {
        public StatusApp(IDCIConfiguration idcic, IDCILog idcil, string sEQType) : base(idcic, idcil)
        {
            // A null type is stored in AP_EQTYPE as "-", as the first status test asserts.
            m_sEQType = sEQType;
            m_thdRun = null;   // no worker thread of its own for stop() to join
        }

        public string Logged = "";
        /// <summary>
        /// Each message is appended with a newline and still passed to the base log, so tests can
        /// wait for logged text.
        /// </summary>
        public override void log(int Level, string sMsg) { Logged += sMsg + "\n"; base.log(Level, sMsg); }
    }

    /// <summary>The MariaDB of connection string "StatusManager" (conf/App.config), which .ci/run starts.</summary>
    public class StatusManagerTests
    {
        /// <summary>
        /// Used both as the StatusManager item's url and as the DSN param of item FACT.
        /// </summary>
        const string DSN = "Data Source=127.0.0.1:3306/dds;User Id=dds;Password=dds";

        /// <summary>A dds_core file with the StatusManager item (refreshed every second) and a factory-form item.</summary>
        static DDSConfiguration Config(string sFactory, int nRank)
        {
            // The file name is unique for each call, so configs built by different tests do not
            // overwrite one another.
            string sPath = Path.Combine(Path.GetTempPath(), $"dds_core_sm_{Guid.NewGuid():N}.xml");
            // The FACT item names this class and its Connect method as the factory; its params DSN
            // and IsNewForced match Connect's parameter names.
            File.WriteAllText(sPath, $@"<dds_core><application><name>EQ_sm</name><rank>{nRank}</rank><factory>{sFactory}</factory><log_level>5</log_level></application>
<database>
  <item><id>StatusManager</id><url>{DSN}</url><provider>Oracle.ManagedDataAccess.Client</provider><params><param action='add' key='RefreshSec' value='1'/></params></item>
  <item><id>FACT</id><factory type='DDSCore.Tests.StatusManagerTests, DDSCore.Tests' method='Connect'/>
    <params><param action='add' key='DSN' value='{DSN}'/><param action='add' key='IsNewForced' value='1'/></params></item>
</database></dds_core>");
            return new DDSConfiguration(new XMLReaderHelper(sPath, null));
        }

        /// <summary>The connection factory of item FACT.</summary>
        public static DbConnection Connect(object oDSN, bool IsNewForced)
        {
            // Returns a connection that is not yet open, built by the Oracle managed provider
            // factory, with the DSN as its connection string.
            DbConnection dbc = DbProviderFactories.GetFactory("Oracle.ManagedDataAccess.Client").CreateConnection();
            dbc.ConnectionString = (string)oDSN;
            return dbc;
        }

        static IApplicationContext Container() => TestContainer.Context;

        static IDCIDBAccess DBAccess(string sID = "StatusManager")
        {
            // A config for FAB9, rank 1, is built only to read the item's connection info; the
            // item itself does not depend on the factory or rank.
            return Container().GetObject("IDCIDBAccess", new object[] { Config("FAB9", 1).DBConnInfoMap[sID] }) as IDCIDBAccess;
        }

        static DbParameter Param(string sName, object oValue)
        {
            // Callers pass names with the ":" prefix that the SQL uses, such as ":F".
            DbParameter dbp = DbProviderFactories.GetFactory("Oracle.ManagedDataAccess.Client").CreateParameter();
            dbp.ParameterName = sName;
            dbp.Value = oValue;
            return dbp;
        }

        static StatusApp StartApp(string sFactory, int nRank, string sEQType)
        {
            DBAccess().executeUpdate("DELETE FROM C_DDS_STATUS WHERE AP_FACTORY=:F", Param(":F", sFactory));
            var app = new StatusApp(Config(sFactory, nRank), Container().GetObject("IDCILog") as IDCILog, sEQType);
            // init comes before start.
            app.init();
            app.start();
            return app;
        }

        /// <summary>
        /// Checks f every 100 ms until it returns true or nSec has passed; with nSec 10 that is
        /// about 100 checks.
        /// </summary>
        static bool WaitFor(Func<bool> f, int nSec)
        {
            for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < nSec; Thread.Sleep(100))
                if (f()) return true;
            return false;
        }

        [Fact]
        public void StatusManager_writes_its_heartbeat_and_turns_active_after_two_periods()
        {
            // Started before StartApp, so the elapsed time includes the start; at least 2 s means
            // two RefreshSec periods of 1 s.
            var sw = Stopwatch.StartNew();
            StatusApp app = StartApp("T_SM1", 1, null);
            try {
                Assert.False(app.IsActive);
                Assert.True(WaitFor(() => app.IsActive, 10));
                Assert.True(sw.Elapsed.TotalSeconds >= 2);

                IDCIDBAccess dba = DBAccess();
                // This kept parameter binds :AP_FACTORY in the queries below, because they pass no
                // parameter of their own.
                dba.addParameter("AP_FACTORY", DbType.String, "T_SM1");
                DataRow dr = dba.executeQuery("SELECT AP_NAME, AP_EQTYPE, AP_RANK, AP_LAST_UPDATE FROM C_DDS_STATUS WHERE AP_FACTORY=:AP_FACTORY", null).Tables[0].Rows[0];
                Assert.Equal("EQ_sm", dr["AP_NAME"]);
                Assert.Equal("-", dr["AP_EQTYPE"]);   // an empty equipment type
                Assert.Equal(1, Convert.ToInt32(dr["AP_RANK"]));
                // A later AP_LAST_UPDATE than the first read shows that the heartbeat rewrites the
                // row.
                Assert.True(WaitFor(() => (DateTime)dba.executeScalar("SELECT AP_LAST_UPDATE FROM C_DDS_STATUS WHERE AP_FACTORY=:AP_FACTORY", null) > (DateTime)dr["AP_LAST_UPDATE"], 5));
            } finally {
                app.stop();
            }
        }

        [Fact]
        public void StatusManager_is_active_only_with_the_lowest_live_rank_of_its_peers()
        {
            IDCIDBAccess dba = DBAccess();
            dba.executeUpdate("DELETE FROM C_DDS_STATUS WHERE AP_FACTORY=:F", Param(":F", "T_SM2"));
            Action<string, string, int, DateTime> peer = (sName, sEQType, nRank, dtLast) => dba.executeUpdate(
                "INSERT INTO C_DDS_STATUS (AP_FACTORY, AP_NAME, AP_EQTYPE, AP_RANK, AP_LAST_UPDATE) VALUES ('T_SM2', :N, :E, :R, :L)",
                Param(":N", sName), Param(":E", sEQType), Param(":R", nRank), Param(":L", dtLast));
            // lower ranks that do not count: a stale heartbeat, another equipment type, another name (the last two live)
            peer("EQ_sm", "EQ", 1, DateTime.Now.AddHours(-1));
            // The far-future timestamps keep these peers live for the whole test.
            peer("EQ_sm", "EQ2", 2, DateTime.Now.AddHours(1));
            peer("EQ_other", "EQ", 3, DateTime.Now.AddHours(1));

            // Rank 5 with type "EQ": none of the three rows counts, so this app is the lowest live
            // rank and turns active.
            StatusApp app = StartApp("T_SM2", 5, "EQ");
            try {
                Assert.True(WaitFor(() => app.IsActive, 10));
                // A live peer with the same name, the same type and rank 4 now ranks lower, so the
                // app must turn inactive.
                peer("EQ_sm", "EQ", 4, DateTime.Now.AddHours(1));
                Assert.True(WaitFor(() => !app.IsActive, 5));
            } finally {
                app.stop();
            }
        }

        [Fact]
        public void DBAccess_runs_Oracle_SQL_with_kept_or_given_parameters()
        {
            IDCIDBAccess dba = DBAccess();
            dba.addParameter("AP_FACTORY", DbType.String, "T_DBA");
            dba.executeUpdate("DELETE FROM C_DDS_STATUS WHERE AP_FACTORY=:AP_FACTORY", null);
            dba.addParameter("AP_NAME", DbType.String, "EQ_dba");
            dba.addParameter("AP_RANK", DbType.Int16, 3);
            // The kept parameters are added without ":", yet they bind :AP_FACTORY, :AP_NAME and
            // :AP_RANK.
            Assert.Equal(1, dba.executeUpdate("INSERT INTO C_DDS_STATUS (AP_FACTORY, AP_NAME, AP_EQTYPE, AP_RANK, AP_LAST_UPDATE) VALUES (:AP_FACTORY, :AP_NAME, '-', :AP_RANK, sysdate)", null));

            const string SQL = "SELECT AP_NAME||'%'||AP_RANK FROM C_DDS_STATUS WHERE AP_FACTORY=:AP_FACTORY";
            Assert.Equal("EQ_dba%3", dba.executeScalar(SQL, null));
            using (IDataReader idr = dba.executeReader(SQL, null)) {
                Assert.True(idr.Read());
                Assert.Equal("EQ_dba%3", idr.GetString(0));
                Assert.False(idr.Read());
            }
            Assert.Equal("EQ_dba%3", dba.executeQuery(SQL, null).Tables[0].Rows[0][0]);
            Assert.True(dba.isExisted(SQL, null));
            // A given parameter overrides the kept one for this call only: with "nobody" no row
            // matches.
            Assert.False(dba.isExisted(SQL, Param(":AP_FACTORY", "nobody")));
            // The kept value is still T_DBA after the call that overrode it.
            Assert.Equal("T_DBA", dba.getParameter(":AP_FACTORY").Value);

            // The command comes back with its connection closed, so the test opens and closes it
            // itself.
            DbCommand dbc = dba.prepareExecution(SQL, null);
            dbc.Connection.Open();
            try { Assert.Equal("EQ_dba%3", dbc.ExecuteScalar()); }
            finally { dbc.Connection.Close(); }

            // the transaction calls only keep flags: the delete stays
            dba.beginTX();
            dba.executeUpdate("DELETE FROM C_DDS_STATUS WHERE AP_FACTORY=:AP_FACTORY", null);
            dba.rollback();
            dba.release();
            // The row is gone, so the delete stayed in spite of rollback.
            Assert.False(dba.isExisted(SQL, null));

            dba.clearParameters();
            Assert.Null(dba.getParameter(":AP_FACTORY"));
            // Goes through item FACT, so the connection comes from Connect.
            Assert.Equal(1, Convert.ToInt32(DBAccess("FACT").executeScalar("SELECT 1 FROM DUAL")));
        }

        [Fact]
        public void DBAccess_executeFunction_binds_parameters_in_every_direction()
        {
            IDCIDBAccess dba = DBAccess();
            dba.executeUpdate("CREATE OR REPLACE PROCEDURE P_DDS_TEST(P_IN IN NUMBER, P_OUT OUT VARCHAR2, P_IO IN OUT NUMBER) AS BEGIN P_OUT := 'got ' || P_IN; P_IO := P_IO + P_IN; END;");
            dba.executeUpdate("CREATE OR REPLACE FUNCTION F_DDS_TEST(P_IN IN NUMBER) RETURN NUMBER AS BEGIN RETURN P_IN * 2; END;");

            dba.addParameter("P_IN", DbType.Int32, 2);
            dba.addParameter("P_OUT", DbType.String, ParameterDirection.Output, null);
            dba.addParameter("P_IO", DbType.Int32, ParameterDirection.InputOutput, 40);
            // With null, the kept parameters are bound: P_OUT gets "got 2" and P_IO becomes 40 + 2
            // = 42.
            dba.executeFunction("P_DDS_TEST", 0, 0, null);
            Assert.Equal("got 2", dba.getParameter(":P_OUT").Value);
            Assert.Equal(42, Convert.ToInt32(dba.getParameter(":P_IO").Value));

            dba.clearParameters();
            // The return-value parameter receives the function's result: 21 * 2 = 42.
            dba.addParameter("RET", DbType.Int32, ParameterDirection.ReturnValue, null);
            dba.addParameter("P_IN", DbType.Int32, 21);
            dba.executeFunction("F_DDS_TEST", 0, 0, null);
            Assert.Equal(42, Convert.ToInt32(dba.getParameter(":RET").Value));
            Assert.Throws<OracleException>(() => dba.executeFunction("F_NO_SUCH", 0, 0, null));
            // With a given parameter, executeFunction returns the function's value directly.
            Assert.Equal(42, Convert.ToInt32(dba.executeFunction("F_DDS_TEST", (int)DbType.Int32, 0, Param(":P_IN", 21))));
        }

        [Fact]
        public void DBAccess_retries_listed_errors_and_fails_the_others()
        {
            // The cast reaches IsRetrySuccess, IsTest and Enabled, which the interface lacks.
            var dba = (DCIDatabaseAccess_CommonLib)DBAccess();
            // every odd call fails with 12545, a listed code
            dba.executeUpdate("CREATE OR REPLACE SEQUENCE S_DDS_FLAKY");
            dba.executeUpdate("CREATE OR REPLACE FUNCTION F_DDS_FLAKY RETURN NUMBER AS BEGIN IF MOD(S_DDS_FLAKY.NEXTVAL, 2) = 1 THEN SIGNAL SQLSTATE '08000' SET MYSQL_ERRNO = 12545; END IF; RETURN 1; END;");
            const string FLAKY = "SELECT F_DDS_FLAKY() FROM DUAL";

            dba.IsRetrySuccess = true;
            // The first NEXTVAL, 1, fails with 12545 and is retried; the retry gets 2 and returns
            // 1.
            Assert.Equal(1, Convert.ToInt32(dba.executeScalar(FLAKY)));
            // 1146 is not a listed code, so it is thrown with no retry.
            Assert.Equal(1146, Assert.Throws<OracleException>(() => dba.executeQuery("SELECT * FROM NO_SUCH_TABLE")).ErrorCode);
            dba.IsRetrySuccess = false;
            // The next value is 3, which is odd, and with retry off its 12545 is thrown.
            Assert.Equal(12545, Assert.Throws<OracleException>(() => dba.executeScalar(FLAKY)).ErrorCode);

            // IsTest turns a failed update into 0, for one call only
            dba.IsTest = true;
            Assert.Equal(0, dba.executeUpdate("DELETE FROM NO_SUCH_TABLE"));
            Assert.Throws<OracleException>(() => dba.executeUpdate("DELETE FROM NO_SUCH_TABLE"));

            // Once disabled, each call returns null, 0 or false.
            dba.Enabled = false;
            Assert.Null(dba.executeScalar("SELECT 1 FROM DUAL"));
            Assert.Null(dba.executeReader("SELECT 1 FROM DUAL"));
            Assert.Null(dba.executeQuery("SELECT 1 FROM DUAL"));
            Assert.Equal(0, dba.executeUpdate("DELETE FROM NO_SUCH_TABLE"));
            Assert.False(dba.isExisted("SELECT 1 FROM DUAL"));
            Assert.Null(dba.prepareExecution("SELECT 1 FROM DUAL"));
        }

        [Fact]
        public void StatusManager_logs_database_errors()
        {
            StatusApp app = StartApp("T_SM3", 1, new string('E', 21));   // longer than AP_EQTYPE: its row is never found again
            try {
                // The status manager reports the failure through log, which StatusApp records in
                // Logged.
                Assert.True(WaitFor(() => app.Logged.Contains("connecting to DB is failed"), 5));
            } finally {
                app.stop();
            }
        }
    }
}
