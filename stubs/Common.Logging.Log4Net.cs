// Stand-in for Common.Logging's bridge to log4net (no build of it for log4net 2.0.12 is served): Common.Logging loggers write to log4net.
using System;
using Common.Logging.Factory;
using CL = Common.Logging;

namespace Common.Logging.Log4NetBridge
{
    /// <summary>Named in the common/logging section; configures log4net from the log4net section of the configuration file.</summary>
    public class Log4NetFactoryAdapter : AbstractCachingLoggerFactoryAdapter
    {
        public Log4NetFactoryAdapter() : this(null) { }

        public Log4NetFactoryAdapter(CL.Configuration.NameValueCollection nvcProperties) : base(true)
        {
            log4net.Config.XmlConfigurator.Configure();
        }

        protected override CL.ILog CreateLogger(string sName)
        {
            return new Log4NetLogger(log4net.LogManager.GetLogger(sName).Logger);
        }
    }

    /// <summary>A Common.Logging logger that hands each line to a log4net logger at the matching level.</summary>
    internal class Log4NetLogger : AbstractLogger
    {
        private readonly log4net.Core.ILogger m_logger;

        public Log4NetLogger(log4net.Core.ILogger logger)
        {
            m_logger = logger;
        }

        private static log4net.Core.Level toLevel(CL.LogLevel ll)
        {
            switch (ll) {
                case CL.LogLevel.Trace: return log4net.Core.Level.Trace;
                case CL.LogLevel.Debug: return log4net.Core.Level.Debug;
                case CL.LogLevel.Info: return log4net.Core.Level.Info;
                case CL.LogLevel.Warn: return log4net.Core.Level.Warn;
                case CL.LogLevel.Error: return log4net.Core.Level.Error;
                default: return log4net.Core.Level.Fatal;
            }
        }

        protected override void WriteInternal(CL.LogLevel ll, object oMessage, Exception ex)
        {
            m_logger.Log(typeof(Log4NetLogger), toLevel(ll), oMessage, ex);
        }

        public override bool IsTraceEnabled { get { return m_logger.IsEnabledFor(log4net.Core.Level.Trace); } }
        public override bool IsDebugEnabled { get { return m_logger.IsEnabledFor(log4net.Core.Level.Debug); } }
        public override bool IsInfoEnabled { get { return m_logger.IsEnabledFor(log4net.Core.Level.Info); } }
        public override bool IsWarnEnabled { get { return m_logger.IsEnabledFor(log4net.Core.Level.Warn); } }
        public override bool IsErrorEnabled { get { return m_logger.IsEnabledFor(log4net.Core.Level.Error); } }
        public override bool IsFatalEnabled { get { return m_logger.IsEnabledFor(log4net.Core.Level.Fatal); } }
    }
}
