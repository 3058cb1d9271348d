/*
 * Runs the program as a Windows service named DCI_DDS_V3. OnStart starts a separate boot thread
 * and returns. That thread either configures and starts the EntryPoint.EP object ("bare") or
 * starts a LiveMonitor ("monitored"), and OnStop stops whichever the run mode selected.
 * ProjectInstaller only holds the service name as a constant.
 */
using System;
using System.ServiceProcess;
using vs.com.dalbero.evdalor.telrerel.dci.ped.hb;
using System.Threading;
using ComLib.Arguments;
using vs.com.dalbero.quabenex.telrerel.dci.ped.util;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Security.Permissions;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.dds
{
    #region DCIServiceWrapper

    /// <summary>
    /// Service host whose behaviour is chosen by the run-mode string passed to its constructor.
    /// </summary>
    public class DCIServiceWrapper : ServiceBase
    {
        MyCommonStartupArgs m_mcsa;
        string m_sRunMode;
        LiveMonitor m_lm;
        Thread m_thdBoot;
        public DCIServiceWrapper(string sRunMode, MyCommonStartupArgs mcsa)
        {
            // Logged because the rest of the program may resolve relative paths against this
            // directory.
            string sCWD = System.IO.Directory.GetCurrentDirectory();
            Console.WriteLine("DCIServiceWrapper\\GetCurrentDirectory = {0}", sCWD);

            m_sRunMode = sRunMode;
            // Must equal ProjectInstaller.SCM_NAME so the running service matches its installed
            // name.
            this.ServiceName = "DCI_DDS_V3";
            m_mcsa = mcsa;
        }

        protected override void OnStart(string[] args)
        {
            // The startup work runs on its own thread so that OnStart can return to the service
            // controller without waiting for it.
            m_thdBoot = new Thread(runTask);
            m_thdBoot.Start();
        }

        private void runTask()
        {
            if ("bare" == m_sRunMode)
            {
                // All EntryPoint.EP entries are set before init(), which is followed by start().
                EntryPoint.EP["MyCommonStartupArgs"] = m_mcsa;
                EntryPoint.EP["StartMode"] = true;
                EntryPoint.EP["RunMode"] = m_sRunMode;
                EntryPoint.EP["AppName"] = m_mcsa.AppName;
                EntryPoint.EP.init();

                EntryPoint.EP.start();
            }
            else if ("monitored" == m_sRunMode)
            {
                m_lm = new LiveMonitor(true, m_sRunMode, null, m_mcsa);
                m_lm.start();
            }

        }
        /// <summary>
        /// Stop mirrors the start mode. The monitored branch needs m_lm, which is assigned on the
        /// boot thread.
        /// </summary>
        protected override void OnStop()
        {
            if ("bare" == m_sRunMode)
            {
                EntryPoint.EP.stop();
            }
            else if ("monitored" == m_sRunMode)
            {
                m_lm.stop();
            }
        }

    }   // end of DCIServiceWrapper

    #endregion

    #region class ProjectInstaller

    [System.ComponentModel.RunInstallerAttribute(true)]
    public class ProjectInstaller
    {
        /// <summary>
        /// Same string as the ServiceName set in DCIServiceWrapper.
        /// </summary>
        public const string SCM_NAME = "DCI_DDS_V3";
    }

    #endregion
}
