// Stand-in for Oracle's managed ADO.NET client (Oracle.ManagedDataAccess.Client), written for DDSCore from its callers.
using System;
using System.Runtime.Serialization;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>A database error; ErrorCode is the database's error number.</summary>
    [Serializable]
    public class OracleException : Exception
    {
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
    }
}
