/*
 * Declares a database helper built on ADO.NET types. Callers gather DbParameters with
 * clearParameters and addParameter, set the command type, run SQL through the execute methods or
 * prepareExecution, and group work with beginTX, commit or rollback, and endTX, whose flag says
 * whether to close afterwards.
 */
using System;
using System.Data;
using System.Data.Common;

using vs.com.dalbero.evdalor.telrerel.dci.ped.util;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.itf
{
    public interface IDCIDBAccess
    {
        void clearParameters();

        DbParameter getParameter(String sParamName);
        void addParameter(String sPName, DbType dbt, Object oValue);
        void addParameter(String sPName, DbType dbt, ParameterDirection pd, Object oValue);
        void addParameter(DbParameter dbp);
        
        CommandType CommandType { set; get; }
        
        bool IsTest { set; get; }
        bool IsStopped { set; get; }
        bool Enabled { set; get; }

        void beginTX();
        void commit();
        void rollback();
        void endTX(bool IsClosedAfter);
        
        void release();

        DCIDBConnInfo DBCI { set; get; }

        bool isExisted(String sSQL, params DbParameter[] adbp);

        /// <summary>
        /// Like the execute methods below, this takes extra DbParameters as a params array, so a
        /// call may pass none.
        /// </summary>
        DbCommand prepareExecution(String sSQL, params DbParameter[] adbp);
        Object executeFunction(String sSQL, int RetType, int SizeRet, params DbParameter[] adbp);

        Object executeScalar(String sSQL, params DbParameter[] adbp);
        IDataReader executeReader(String sSQL, params DbParameter[] adbp);
        DataSet executeQuery(String sSQL, params DbParameter[] adbp);
        Int32 executeUpdate(String sSQL, params DbParameter[] adbp);
    }
}
