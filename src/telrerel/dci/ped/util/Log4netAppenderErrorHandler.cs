/*
 * Log4net error handler that ignores most errors. It ends the process with exit code -1 when a log
 * file cannot be opened, but only when compareExeConfigParam for "IsSingleton" returns 0.
 */
using System;
using log4net.Core;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.util {
	class Log4netAppenderErrorHandler : IErrorHandler {
		public void Error(String message) {
		}
		public void Error(String message, Exception e) {
		}
		public void Error(String message, Exception e, ErrorCode errorCode) {
			if (DDSConfiguration.compareExeConfigParam("IsSingleton", 1, -1) == 0) {
				if (errorCode == ErrorCode.FileOpenFailure) {
					Console.WriteLine("Log4net logging output file is locked.");
					Environment.Exit(-1);
				}
			}
		}
	}
}
