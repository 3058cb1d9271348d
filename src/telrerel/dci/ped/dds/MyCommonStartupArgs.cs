/*
 * Holds the command-line options of the program. Each property carries a ComLib ArgAttribute
 * naming the option bound to it, with a description and further settings for that option.
 * DCIServiceWrapper receives one instance and hands it to EntryPoint.EP or LiveMonitor, depending
 * on the run mode.
 */
using System;
using vs.com.dalbero.quabenex.telrerel.dci.ped.util;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.dds
{
    #region MyCommonStartupArgs
    /// <summary>MyCommonStartupArgs</summary>
    [Serializable]
    public class MyCommonStartupArgs
    {
        /// <summary>AppSetting_MAEService_Disabled</summary>
        [ComLib.Arguments.ArgAttribute("appsetting-mae-disable", "AppSetting for MAE-service is disabled", typeof(Int32), false, "", "")]
        public Int32 AppSetting_MAEService_Disabled { get; set; }

        /// <summary>AppSetting_AdminConsole_Disabled</summary>
        [ComLib.Arguments.ArgAttribute("appsetting-admin-console-disable", "AppSetting for Admin-Console is disabled", typeof(Int32), false, "", "")]
        public Int32 AppSetting_AdminConsole_Disabled { get; set; }

        /// <summary>AppSetting_AutoKillPreInstance_Disabled</summary>
        [ComLib.Arguments.ArgAttribute("appsetting-auto-kill-pre-instance-disable", "AppSetting for AutoKillPreInstance is disabled", typeof(Int32), false, "", "")]
        public Int32 AppSetting_AutoKillPreInstance_Disabled { get; set; }

        /// <summary>
        /// In bare run mode this value is copied into EntryPoint.EP["AppName"].
        /// </summary>
        private string m_sAppName;
        /// <summary>AppName</summary>
        [ComLib.Arguments.ArgAttribute("app", "dds application is loaded", typeof(String), false, "", "")]
        public string AppName { get { return m_sAppName; } set { m_sAppName = value; } }

        /// <summary>
        /// DCIServiceWrapper acts only on "bare" or "monitored". Any other value makes the service
        /// start and stop without doing anything.
        /// </summary>
        private string m_sRunMode;
        /// <summary>RunMode</summary>
        [ComLib.Arguments.ArgAttribute("run-mode", "the program is monitored or standalone", typeof(String), false, "monitored", "monitored")]
        public string RunMode
        {
            get { return m_sRunMode; }
            set { m_sRunMode = value; }
        }   // end of Mode
        /// <summary>Envrionment</summary>
        string m_sEnvrionment;
        /// <summary>
        /// The property keeps the spelling Envrionment, so code that binds to it must use that
        /// name.
        /// </summary>
        [ComLib.Arguments.ArgAttribute("env", "Environment to run in", typeof(String), false, "prod", "dev", "dev | qa | prod | prod,qa,dev")]
        public string Envrionment
        {
            get { return m_sEnvrionment; }
            set { m_sEnvrionment = value; }
        }
        /// <summary>CommandLine of StartupConfig</summary>
        string m_sConfig;
        /// <summary>
        /// The path of the environment's configuration file, passed on unchanged.
        /// </summary>
        [ComLib.Arguments.ArgAttribute("config", "config file for environment", typeof(String), false, "Prod.xml", "dev.xml")]
        public string Config
        {
            get { return m_sConfig; }
            set { m_sConfig = value; }
        }

        /// <summary>CommandLine of StartupLogFile</summary>
        string m_sLogFile;
        /// <summary>
        /// Stored as given. This class does no placeholder substitution on the file name.
        /// </summary>
        [ComLib.Arguments.ArgAttribute("log", "Log file to write to", typeof(String), false, "log/{env}_<YYYYMMDD_HHmmss>.log", "app.log", "app.log | myapp.log")]
        public string LogFile
        {
            get { return m_sLogFile; }
            set { m_sLogFile = value; }
        }
    }   // end of class MyCommonStartupArgs
    #endregion
}
