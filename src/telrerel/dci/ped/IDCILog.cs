using System;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped
{
    /// <summary>Severity of a log line; lower numbers are more severe (see DCILog.write).</summary>
    public enum DCILogLevel { FATAL = 0, ERROR = 1, WARN = 2, INFO = 3, FRTE1 = 4, FRTE2 = 5, FRTE3 = 6, DEBUG = 7, TRACE = 8 }

    /// <summary>The framework logging service, resolved from the container as "IDCILog".</summary>
    public interface IDCILog
    {
        /// <summary>Lines above this level are dropped.</summary>
        DCILogLevel LogLevelMax { get; set; }
        Common.Logging.ILog ILogCommon { get; set; }
        void write(int LogLevel, string sMsg, object oValue);
    }
}
