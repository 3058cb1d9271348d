/*
 * Formats a leveled log message, optionally with an attached object or exception, and forwards it
 * to a Common.Logging logger picked by level. write drops levels above LogLevelMax, builds the
 * text, then maps the numeric level onto the logger's Fatal, Error, Warn, Info, Debug or Trace
 * call, with INFO and the three FRTE levels all going to Info. The synchronized attribute
 * serializes write calls on one instance.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;


using Oracle.ManagedDataAccess.Client;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.impl {
    /// <summary>
    /// DCI framework-level logging service.
    /// </summary>
    internal class DCILog : IDCILog {
        Common.Logging.ILog m_ilog;

        /// <summary>Default value is 8</summary>
        private DCILogLevel m_LogLevelMax = DCILogLevel.TRACE;

        public DCILog(Common.Logging.ILog ilog) {
            m_ilog = ilog;
        }
        public DCILogLevel LogLevelMax { get { return m_LogLevelMax; } set { m_LogLevelMax = value; } }
        /// <summary>
        /// The setter ignores null, so the logger given to the constructor stays in use until
        /// another non-null logger replaces it.
        /// </summary>
        public Common.Logging.ILog ILogCommon { get { return m_ilog; } set { if (null != value) m_ilog = value; } }

        private object m_syncRoot = new object();

        /// <summary>
        /// Logging Interface 3 depth 2. (0), (1) ~ (4)*, (5)*, (6) ~ (8)
        /// </summary>
        /// <remarks>
        /// (0)			: Error on Runtime: 사용자 변수 설정 파일이 없는 등 중대한 오류.
        /// (1)			: Occurred Unexception.
        /// (2)			: Warning Message: Mostly not stopping runtime process but requiring contacting for help.
        /// (3) ~ (4)*	: 일반적인 업무 process의 log
        /// (5)*		: Control Agent sent file transfering message
        /// (6) ~ (8)	: For debug
        /// </remarks>
        /// 
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void write(int LogLevel, string sMsg, object oValue) {
            // The raw int is compared with the enum's numeric value, so any level number greater
            // than LogLevelMax returns here before any text is built.
            if (LogLevel > (int)LogLevelMax) return;

            StringBuilder sb = new StringBuilder();
            sb.Append(LogLevel);
            sb.Append(")");
            sb.Append(sMsg);

            // A non-exception value is appended through ToString; an exception is expanded into
            // its message, stack trace and inner exception.
            if (null != oValue) {
                sb.Append("\n>>>>>>>>>>>>>>>>>>>>\n");
                Exception exp = oValue as Exception;
                if (null == exp) sb.Append(oValue.ToString());
                else {
                    // Stays -1 unless the exception is an OracleException, whose ErrorCode is then
                    // logged as the ORA code.
                    int nORACode = -1;
                    OracleException ooe = exp as OracleException;
                    if (null != ooe) nORACode = ooe.ErrorCode;

                    sb.AppendLine("[ Exception ]");
                    sb.AppendLine(string.Format("> Summary : {0}, ORA_Code = {1}", exp.Message, nORACode));
                    sb.AppendLine("> StackTrace " + exp.StackTrace);
                    sb.AppendLine("> InnerException " + (null == exp.InnerException ? "(null)" : exp.InnerException.ToString()));
                }
                sb.Append("\n<<<<<<<<<<<<<<<<<<<<");
            } // if ( oValue );

            // A level that passes the filter but matches none of these cases builds the text and
            // writes nothing.
            switch (LogLevel) {
                case (int)DCILogLevel.FATAL: m_ilog.Fatal(sb.ToString()); break;
                case (int)DCILogLevel.ERROR: m_ilog.Error(sb.ToString()); break;
                case (int)DCILogLevel.WARN: m_ilog.Warn(sb.ToString()); break;
                case (int)DCILogLevel.INFO:
                case (int)DCILogLevel.FRTE1:
                case (int)DCILogLevel.FRTE2:
                case (int)DCILogLevel.FRTE3: m_ilog.Info(sb.ToString()); break;
                case (int)DCILogLevel.DEBUG: m_ilog.Debug(sb.ToString()); break;
                case (int)DCILogLevel.TRACE: m_ilog.Trace(sb.ToString()); break;
            }
        }	// LogLevel.
    };
}
