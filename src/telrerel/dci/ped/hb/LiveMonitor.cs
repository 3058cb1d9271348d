/*
 * Runs a worker object in a child AppDomain on its own thread, and rebuilds it when it stops
 * sending heartbeats or reports that it has ended. start loops: runTask creates the domain, passes
 * the settings and this monitor to the worker, and starts it. The worker calls onHeartBeating,
 * which sets m_IsStatusUpdated, and onTerminated, which sets both events. start waits period by
 * period; once a period passes with no heartbeat, or an event wakes it, it stops the worker, waits
 * for the termination event, unloads the domain and starts over unless IsStopped is set. Because
 * this is a MarshalByRefObject with no lease, the child domain can call back into it for the whole
 * run.
 */
using System;
using System.Threading;
using System.IO;
using System.Security.Policy;
using System.Runtime.Remoting;
using System.Linq;
using System.Reflection;

using log4net;
using Spring.Context;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using vs.com.dalbero.quabenex.telrerel.dci.ped.helper;
using IApplicationContext = Spring.Context.IApplicationContext;


namespace vs.com.dalbero.evdalor.telrerel.dci.ped.hb
{
    /// <summary>
    /// 监视器：可以监视DDSCore的健康状态，在必要采取措施（如restart）
    /// 
    ///    LiveMonitor：MarshalByRefObject (在DDSCore线程的 IDCIApplication内部被调用）
    ///         +- DDSCore (AppDomain2)，雇员servant
    ///                 +- EntryPoint，雇员worker (update status)
    /// </summary>
    public class LiveMonitor : MarshalByRefObject, IDCIProcessLife
    {
        /// <summary>
        /// 静默开启
        /// 设为true时，取消清心跳消息的系统消息
        /// </summary>
        private bool m_IsBeatingSilent = false;

        /// <summary>
        /// Used in the thread and domain names and in heartbeat log lines.
        /// </summary>
        private string m_sAppName;

        private SystemTray m_st;

        bool m_IsRunAsService;
        string m_sRunMode;

        private MyCommonStartupArgs m_mcsa;

        public LiveMonitor(bool IsRunAsService, string sRunMode, SystemTray st, MyCommonStartupArgs mcsa)
        {
            m_IsRunAsService = IsRunAsService;
            m_sRunMode = sRunMode;
            m_st = st;

            m_sAppName = mcsa.AppName;

            m_mcsa = mcsa;
        }

        /// <summary>
        /// Log file writer; it stays null if the file cannot be created, and log then writes to the
        /// console only.
        /// </summary>
        System.IO.TextWriter m_tw;

        /// <summary>
        /// the operation will be kept under control
        /// </summary>
        IDCITask m_idcitDDSCore;

        /// <summary>
        /// Child domain created by runTask; start unloads it each round and nulls it before a
        /// restart.
        /// </summary>
        AppDomain m_adConsole;
        /// <summary>
        /// A new thread is made each round; start never joins it and relies on the events instead.
        /// </summary>
        Thread m_thdDDSCore;

        /// <summary>
        /// Only onTerminated(false) sets this; start reads it after the unload to decide whether to
        /// return.
        /// </summary>
        bool IsStopped = false;
        public void start()
        {
            try
            {
                // The file is named by start time in the ".\log" folder; if that folder is
                // missing, the exception is swallowed and m_tw stays null.
                FileStream fs = new FileStream(string.Format(".\\log\\{0}.txt", DateTime.Now.ToString("yyyyMMdd_HHmmss")), FileMode.Create);
                m_tw = TextWriter.Synchronized(new StreamWriter(fs));
            }
            catch (Exception) { }

            // Examples: "30" gives 30 s; an empty value keeps 60; "abc" fails TryParse, which sets
            // 0, and the assignment puts back 60.
            uint iPeriod = 60;
            // A value that is not a valid uint keeps the 60 s.
            if (DDSConfiguration.ExeConfigParamMap["PeriodOfMonitorInSec"] != null && DDSConfiguration.ExeConfigParamMap["PeriodOfMonitorInSec"].Value != "" && !uint.TryParse(DDSConfiguration.ExeConfigParamMap["PeriodOfMonitorInSec"].Value, out iPeriod)) iPeriod = 60;

            //按周期收集健康状态值
            do
            {
                // Reset before the worker starts, so that a worker which ends at once still
                // signals this round.
                m_areMonitor.Reset();
                m_areTerminated.Reset();

                // runTask runs on this thread and blocks there until the worker's start returns or
                // throws.
                m_thdDDSCore = new Thread(new ThreadStart(runTask));
                m_thdDDSCore.Name = "LM_" + m_sAppName;
                m_thdDDSCore.Start();

                Console.WriteLine("LiveMonitor.start(): thread_info={0}/{2}/{1}", m_thdDDSCore.GetApartmentState(), m_thdDDSCore.ManagedThreadId, m_thdDDSCore.Name);

                bool IsSignaled = false;
                DateTime dt;
                do
                {
                    // Cleared before each wait. A heartbeat during the wait sets it again, so the
                    // loop keeps going as long as at least one beat arrives per period. Example:
                    // with 60 s and beats every 20 s the loop continues; 60 s with no beat ends it
                    // with IsSignaled false.
                    m_IsStatusUpdated = false;

                    dt = DateTime.Now;

                    // Returns true as soon as stop or onTerminated sets m_areMonitor.
                    IsSignaled = m_areMonitor.WaitOne((int)iPeriod * 1000);
                    if (IsSignaled)
                    {
                        break; //收到通知，马上停止
                    }

                    //週期任务（足以bringing new events & status）
                    log("#", true);
                }
                while (m_IsStatusUpdated == true);

                //
                // 局部记录默认配置 for each receiver
                //
                IDCIConfiguration idcicDefault = m_idcitDDSCore == null ? null : m_idcitDDSCore.ConfigInfo;
                // Prefix for the log lines of this round.
                string sTag = idcicDefault == null ? "(unknown-app-name)" : idcicDefault.ApplicationName;


                log(sTag + ")------------> LM-1", true);
                // The worker is marked "Fail" whenever no heartbeat came since the last wait
                // began, even when an event rather than the timeout ended the wait. It is then
                // told to stop.
                if (m_idcitDDSCore != null)
                {
                    //task is probably stuck waiting for new task
                    if (!m_IsStatusUpdated)
                    {
                        ((EntryPoint)m_idcitDDSCore).changeClientStatus("Fail");
                    }

                    // break rx in task
                    m_idcitDDSCore.stop();
                }

                //
                // wait for termination-event from Task
                //
                int RetryNumber = 3;
                // Up to three waits of 30 s each, 90 s at most; an attempt that throws still
                // counts. The unload below runs either way.
                while (true)
                {
                    if (RetryNumber-- == 0)
                    {
                        log(sTag + ")------------> LM-1.3, [Failed] terminate-flag is NOT enabled. (retry time out!)", true);
                        break;
                    }

                    try
                    {
                        log(sTag + ")------------> LM-1.1. check terminate-flag to be set (waiting...)", true);
                        // Only onTerminated sets this event, so this waits for the worker to
                        // report its end.
                        if (m_areTerminated.WaitOne(30000))
                        {
                            log(sTag + ")------------> LM-1.2, [OK] terminate-flag is enabled.", true);
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        log(sTag + ")LiveMonitor.start(1): un-intended exception is thrown:\n" + ex, true);
                    }
                }

                log(sTag + ")------------> LM-2", true);

                //
                // unload current AD and new instance shall be initiated for restart.
                //
                RetryNumber = 3;
                // Up to three unload attempts. CannotUnloadAppDomainException triggers a
                // GC.Collect and a retry; any other exception leaves start.
                while (true)
                {
                    if (RetryNumber-- == 0)
                    {
                        break;
                    }

                    try
                    {
                        log(sTag + ")------------> LM-2.1, start to unload target APD (waiting...)", true);
                        if (m_adConsole != null) AppDomain.Unload(m_adConsole);
                        log(sTag + ")------------> LM-2.2, [OK] target APD is unloaded.", true);
                    }
                    catch (CannotUnloadAppDomainException ex)
                    {
                        System.GC.Collect(); ///version 1.0.598

                        log(sTag + ")LiveMonitor.start(2): un-intended exception is thrown:\n" + ex, true);

                        continue;
                    }

                    break;
                }

                log(sTag + ")------------> LM-3, IsStopped = " + IsStopped, true);

                //check stopped-flag to see if application is required to run 
                if (IsStopped)
                {
                    // The log file is closed only on this final exit, not on restarts.
                    if (m_tw != null) m_tw.Close();
                    return;
                }

                // Nulled only on restart, so the next runTask creates a new domain and worker, and
                // does not call into the unloaded one.
                m_adConsole = null;
                // Nulled only on restart, so a failure in the next runTask before the worker
                // exists takes the onTerminated(false) path.
                m_idcitDDSCore = null;
            } while (true);
        }

        /// <summary>
        /// Only wakes the monitor for the current round; start returns only if IsStopped is set,
        /// and only onTerminated(false) sets it.
        /// </summary>
        public void stop() { m_areMonitor.Set(); }

        /// <summary>
        /// 是否需要静默开启， 返回true时，禁止onHeartBeatin()输出日志
        /// </summary>
        public bool IsBeatingSilent
        {
            get { return m_IsBeatingSilent; }
            set { m_IsBeatingSilent = value; }
        }

        /// <summary>
        /// Time of the latest heartbeat.
        /// </summary>
        DateTime m_dtLastBeating = new DateTime();
        /// <summary>
        /// Volatile because the worker writes it through the callback while the monitor thread
        /// reads it.
        /// </summary>
        volatile bool m_IsStatusUpdated = false;
        /// <summary>
        /// Auto-reset: each Set releases one WaitOne and the event then becomes unsignaled again;
        /// start also resets both events before each new worker.
        /// </summary>
        AutoResetEvent m_areMonitor = new AutoResetEvent(false);
        AutoResetEvent m_areTerminated = new AutoResetEvent(false);
        public void onHeartBeating()
        {
            if (!IsBeatingSilent)
            {
                // In silent mode the heartbeat is still recorded, only this line is skipped.
                log(string.Format("LiveMonitor.onHeartBeating({0}/{1})", string.IsNullOrEmpty(m_sAppName) ? "." : m_sAppName, AppDomain.CurrentDomain.Id), true);
            }

            //
            // for WatchDogTask (ASYNC-MODE ONLY)
            //
            m_dtLastBeating = DateTime.Now;
            m_IsStatusUpdated = true;
        }

        public void onTerminated(bool IsRestartRequired)
        {
            log("LiveMonitor.onTerminated(): called.", true);

            // A restart request leaves IsStopped false, so start builds a new worker after the
            // unload.
            if (IsRestartRequired)
            {
            }
            else IsStopped = true;

            // The termination event stays signaled until start waits on it, even though the
            // monitor is woken after it.
            m_areTerminated.Set();
            m_areMonitor.Set();  //唤醒monitor，并退出本method        
        }

        private void runTask()
        {
            //initial config/init objects for AppDomain
            try
            {
                // The child domain shares this domain's base directory and configuration file.
                AppDomainSetup ads = new AppDomainSetup();
                ads.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
                ads.ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                m_adConsole = AppDomain.CreateDomain("LM_" + m_sAppName, null, ads);

                m_adConsole.AssemblyResolve += new ResolveEventHandler(m_adConsole_AssemblyResolve);

                // The Spring context, parent application and title are copied into the child under
                // the same names, so code in the child domain reads them as it would here. Values
                // sent across domains must be serializable or MarshalByRefObject.
                IApplicationContext ctxtApp = AppDomain.CurrentDomain.GetData("SpringParentContext") as IApplicationContext;
                m_adConsole.SetData("SpringParentContext", ctxtApp);

                IDCIApplication idcipApp = (IDCIApplication)AppDomain.CurrentDomain.GetData("DDSParentApp");
                m_adConsole.SetData("DDSParentApp", idcipApp);

                m_adConsole.SetData("ProgramTitle", AppDomain.CurrentDomain.GetData("ProgramTitle"));


                //
                //  绑定：不需要加载其他工程（只需要加载工程Lib_DDSCommon）
                //        就可以使得本对象内部加载的工程（ownedPlatformAssemblyResolver）为跨子AD共享：即，
                //       这些工程对DDSCore.exe是可见的。
                //
                //以下处理均让ownedPlatformAssemblyResolver在APD中可用
                //
                object oPA = AppDomain.CurrentDomain.GetData("ownedPlatformAssemblyResolver");
                if (oPA != null)
                {
                    //你不能在此当前DDSCore的AD中给Lib_DDSCommon动态传递参数Resolver，
                    //只能在此当前DDSCore的AD中访问它
                    var oOwnPlatformAsseblyResolver = (IAssemblyResolveHelper)(m_adConsole.CreateInstanceAndUnwrap("Lib_DDSCommon", "vs.com.dalbero.quabenex.telrerel.dci.ped.helper.AssemblyResolveHelper"));
                    oOwnPlatformAsseblyResolver.register((IAssemblyResolveHelper)oPA);

                    m_adConsole.SetData("ownedPlatformAssemblyResolver", oOwnPlatformAsseblyResolver);
                }
                //
                //  绑定 ends
                //

                m_idcitDDSCore = (IDCITask)m_adConsole.CreateInstanceAndUnwrap("DDSCore", "vs.com.dalbero.evdalor.telrerel.dci.ped.dds.EntryPoint");
                // The settings go in through the indexer before init; DCIProcessLife = this lets
                // the worker call back across the domain boundary.
                m_idcitDDSCore["MyCommonStartupArgs"] = m_mcsa;
                m_idcitDDSCore["StartMode"] = m_IsRunAsService;
                m_idcitDDSCore["RunMode"] = m_sRunMode;
                m_idcitDDSCore["SystemTray"] = m_st;
                m_idcitDDSCore["AppName"] = m_sAppName;

                m_idcitDDSCore.DCIProcessLife = this;
                // init runs before start; a throw in either one is handled by the catch below.
                m_idcitDDSCore.init();

                //用于加载自身（LiveMonitor）对应的AD（DDSCore）中的
                //指定Operation
                m_idcitDDSCore.start();
            }
            catch (Exception ex)
            {
                // If the worker exists, it is marked "Fail" and its previous status decides:
                // "Init" means restart, anything else means stop. If creating it failed,
                // onTerminated(false) ends start's loop.
                log("LiveMonitor.runTask(): un-intended exception is thrown.\n" + ex, true);

                // 若任务对象已经实例化，则将客户端状态标记为Fail，
                // 并按照之前的状态决定是否允许重启；
                // 否则，调用onTerminated(false)退出
                if (m_idcitDDSCore != null)
                {
                    // Onexit Alarm: the status should indicate "Fail" for Client side
                    string sPreValue = ((EntryPoint)m_idcitDDSCore).changeClientStatus("Fail");

                    //Restart-Alarm is sent only when the event happens after initialized.
                    onTerminated(sPreValue == "Init" ? true : false);
                }
                else
                    onTerminated(false); //可能是配置文件出错; 需要退出            
            }
        }



        static Assembly m_adConsole_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Always returns null, so an assembly the child cannot find still fails to load.
            return null;

        }


        /// <summary>
        /// Each line gets a millisecond timestamp and is flushed at once, so the file stays current
        /// if the process dies.
        /// </summary>
        private void log(string sMsg, bool IsConsoleShown)
        {
            string sTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff");

            //将LM的状态输出到console以便tracking
            if (IsConsoleShown)
            {
                Console.WriteLine(sTime + " " + sMsg);
            }

            //将LM的状态输出
            if (m_tw != null)
            {
                m_tw.WriteLine(sTime + " " + sMsg);

                m_tw.Flush();
            }
        }

        /// <summary>
        /// 初始化lifetime Service，以便其可以永久在线监视
        /// 
        /// Initializes a lifetime service object to control the lifetime policy for this instance.
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            // A null lease keeps this remote object alive as long as the child domain holds it.
            return null;
        }


    }
}
