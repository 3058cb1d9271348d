using System;
using System.Linq;
using System.Threading;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.gdsbg.telrerel.dci.ped.itf;
using vs.com.galretro.pam.util;

using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Text.RegularExpressions;
using Spring.Context;
using Spring.Objects.Factory;
using Spring.Objects;
using Spring.Context.Support;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.impl
{
    /// <summary>
    /// Common lifecycle for worker tasks: registration with a parent application, a configurable
    /// state machine, and a thread-join shutdown.
    /// </summary>
    public abstract class DCITaskBase : ContextBoundObject, ISponsor, IDCITask
    {
        protected DCITaskBase() { }

        protected DCITaskBase(IDCIApplication idciaParent) : this(idciaParent, null, null) { }
       
        protected DCITaskBase(IDCIApplication idciaParent, IDCIConfiguration idcic, IDCILog idcil)            
        {
            // Defaults to the constructing thread. Subclasses that start their own worker replace
            // it, so stop() joins the right thread; stop() called on this thread itself joins none.
            m_thdRun = Thread.CurrentThread;
            m_idcic = idcic;
            m_idcil = idcil;

            if (idcic != null)
            {
                TaskRegID = idcic.ApplicationName;
            }
            else TaskRegID = this.ToString();
            ParentApplication = idciaParent;
        }

        public bool IsTaskDisposing
        {
            get { return m_IsTaskDisposing; }
            set { m_IsTaskDisposing = value; }
        }
        private volatile bool m_IsTaskDisposing = false;
        protected volatile int m_IsTaskDisposed = 0;

        private IDCIApplication m_idciaParent = null;

        public IDCIApplication ParentApplication
        {
            get { return m_idciaParent; }
            set 
            {
                // Assigning null detaches the task: it removes the done event and unregisters from
                // the parent. When there is no parent, it does nothing.
                if (value == null)
                {
                    if (m_idciaParent == null) return;

                    m_idciaParent.removeDoneResetEvent(m_areDown);
                    if (m_idciaParent != null)
                    {
                        m_idciaParent.unregisterTask(this);
                        m_idciaParent = null; 
                    } else Console.WriteLine("DCITaskBase.ParentApplication: unexpected NULL (ignored): m_idciaParent.");
                    return;
                }

                // DCITask 納管於 App Domain, 一旦進入 App Domain 就延長壽命至無限
                // DCITask 脫離於 App Domain, 一旦脫離 App Domain 就準備死亡
                // The process-wide lease time may be set only once: a later task finds it set.
                if (LifetimeServices.LeaseTime != TimeSpan.Zero) LifetimeServices.LeaseTime = TimeSpan.Zero;

                if (m_idciaParent == null)
                {
                    m_idciaParent = value;
                    m_idciaParent.addDoneResetEvent(m_areDown);
                    m_idciaParent.registerTask(this);
                } else {
                    // Re-parenting detaches from the old parent before attaching to the new one,
                    // so the task is never registered with two parents.
                    m_idciaParent.removeDoneResetEvent(m_areDown);
                    m_idciaParent.unregisterTask(this);
                    m_idciaParent = value;
                    m_idciaParent.addDoneResetEvent(m_areDown);
                    m_idciaParent.registerTask(this);
                }
            }
        }

        protected bool m_IsConsoleMessageShown = false;

        /// <summary>
        /// 表示 DCITask 的某事件已經控制結束
        /// </summary>
        protected AutoResetEvent m_areDown = new AutoResetEvent(false);

        /// <summary>
        /// 用來控制 DCITask 狀態的狀態機, 格式為逗號分隔的 From[Event]2To(等待秒數)
        /// </summary>
        string m_sExecutionFlow = "Init2Ctor(0),Ctor2Run(0),RunDone2Stop(0),RunFail2Stop(0)";

        public string ExecutionFlow
        {
            get { return m_sExecutionFlow; }
            set { m_sExecutionFlow = value; }
        }

        protected Thread m_thdRun = null;
        protected volatile bool IsStopped = false;

        public string CurrentStatus { get; set; }

        /// <summary>
        /// Finds the transition "CurrentStatus + event + 2" in ExecutionFlow, moves to its target
        /// state, sleeps for the given seconds, and raises OnSelfAppStatusChanged. It returns false
        /// when no transition matches. For example, with status Run and event Done,
        /// "RunDone2Stop(0)" sets the status to Stop.
        /// </summary>
        public bool changeStatus(string sEvent)
        {
            if (ExecutionFlow == null) return true;

            DDSAppSelfResult dcisesr = DDSAppSelfResult.None;
            // A null event matches event-less entries such as "Init2Ctor". Event names and status
            // names must be DDSAppSelfResult and DDSAppSelfStatus members, or Enum.Parse throws.
            if (sEvent == null) sEvent = string.Empty;
            else dcisesr = (DDSAppSelfResult)Enum.Parse(typeof(DDSAppSelfResult), sEvent);

            DDSAppSelfStatus dcisfsNEW = DDSAppSelfStatus.Init;
            string sTemp = CurrentStatus;
            if (sTemp == null) sTemp = "Init";
            else dcisfsNEW = (DDSAppSelfStatus)Enum.Parse(typeof(DDSAppSelfStatus), sTemp);

            // D11 captures each entry up to its "(", and D12 captures the wait seconds up to ")".
            // Both sit in the same repetition, so index i pairs them.
            string sAllRegexPattern = @"(((?<D11>.*?\()(?<D12>.*?\))?,)|((?<D11>.*?\()(?<D12>.*?\))))*";
            Regex regFlow = new Regex(sAllRegexPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
            Match matchFlow = regFlow.Match(ExecutionFlow);
            // The scan runs from the last entry backwards, so a later entry with the same prefix
            // takes precedence over an earlier one.
            for (int i = matchFlow.Groups["D11"].Captures.Count - 1; i >= 0; --i)
            {
                string sVerb = matchFlow.Groups["D11"].Captures[i].Value;
                // Matching is by prefix, so the source state "Run" would also match an entry
                // written "RunDone…" when the event is "Done"; state and event names must not form
                // ambiguous concatenations.
                if (!sVerb.StartsWith(sTemp + sEvent + "2")) continue;

                sTemp = sVerb.Substring(sTemp.Length + sEvent.Length + 1).TrimEnd(new char[] { '(' });
                dcisfsNEW = (DDSAppSelfStatus)Enum.Parse(typeof(DDSAppSelfStatus), sTemp);
                CurrentStatus = sTemp;

                string[] asWaitSecsProp = matchFlow.Groups["D12"].Captures[i].Value.Split(new char[] { ',', ')' }, StringSplitOptions.RemoveEmptyEntries);
                if (asWaitSecsProp.Length >= 1)
                {
                    int nWaitSecs = 0;
                    Int32.TryParse(asWaitSecsProp[0], out nWaitSecs);
                    // The sleep blocks the calling thread before listeners are told of the new
                    // state.
                    Thread.Sleep(nWaitSecs * 1000);
                }

                if (OnSelfAppStatusChanged != null) OnSelfAppStatusChanged.Invoke(dcisesr, dcisfsNEW);
                return true;
            }
            return false;
        }

        public event DCIAppSelfEventHandler OnSelfAppStatusChanged = null;

        protected IDCIConfiguration m_idcic = null;
        protected IDCIProcessLife m_DCIProcessLife = null;

        public IDCIConfiguration ConfigInfo { get { return m_idcic; } }
       
        protected IDCILog m_idcil = null;

        public string TaskRegID
        {
            get;
            set;
        }

        public IPAMConsole IPAMConsole
        {
            get;
            set;
        }

        public IDCITask LoaderTask
        {
            get;
            set;
        }

        #region *** ISponsor Implementation ***

        /// <summary>
        /// 本物件的終生時間設定為無限
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            // 本物件會永久存在於 Container 之中
            return null;
        }

        /// <summary>
        /// 本物件的租賃每次延長兩分鐘
        /// </summary>
        /// <param name="lease"></param>
        /// <returns></returns>
        public TimeSpan Renewal(ILease lease)
        {
            // Each sponsor renewal extends the lease by two minutes.
            return TimeSpan.FromMinutes(2);
        }

        #endregion

        public virtual bool IsConsoleMessageShown
        {
            get { return m_IsConsoleMessageShown; }
            set { m_IsConsoleMessageShown = value; }
        }

        #region IDCITask

        public object this[string sKey]
        {
            get { throw new NotImplementedException("method is not implemented !"); }
            set { }
        }

        /// <summary>
        /// 配置 DCITask 的基本參數
        /// </summary>
        /// <returns></returns>
        public abstract bool init();

        /// <summary>
        /// 啟動 DCITask
        /// </summary>
        /// <returns></returns>
        public abstract bool start();

        /// <summary>
        /// 執行 DCITask 的工作
        /// </summary>
        /// <returns></returns>
        public virtual bool execute()
        {
            throw new Exception("method is not implemented !");
        }

        /// <summary>
        /// 暫停工作
        /// </summary>
        public virtual void suspend()
        {
            throw new Exception("method is not implemented !");
        }

        /// <summary>
        /// 恢復工作中執行
        /// </summary>
        public virtual void resume()
        {
            throw new Exception("method is not implemented !");
        }

        /// <summary>
        /// 停止執行
        /// </summary>
        public virtual void stop()
        {
            // 保證只被執行一次
            if (Interlocked.Exchange(ref m_IsTaskDisposed, 1) != 0) return;

            IDCIApplication idcia = this as IDCIApplication;
            if (idcia == null) idcia = ParentApplication;
            // A task without a parent (nor an application itself) stops without logging there.

            // 0. parent-task is stopped to terminate while-loop in runTask
            IsStopped = true;

            // check thread continuing to execute
            if (m_thdRun != null && m_thdRun.IsAlive && m_thdRun != Thread.CurrentThread)
            {
                if (idcia != null) idcia.log(5, "DCITaskBase.stop(): join(0): waiting for IDCITask-thread to be stopped...");
                Console.WriteLine("DCITaskBase.stop(): join(0): waiting for IDCITask-thread to be stopped...");

                // 檢查 thread 是否操作正常 (可能會 hang 住) -- every 10 secs wait thread, try 3 times
                int nTimeOutToJoin = 3;
                string sThdRunName = m_thdRun.Name; // [NOTE] unused

                // Waits in 10-second slices. The post-decrement allows four joins, up to about 40
                // seconds, before giving up.
                while (m_thdRun != null && !m_thdRun.Join(10 * 1000) && nTimeOutToJoin-- != 0)
                {
                }

                // message level = 5: trivial
                if (idcia != null) idcia.log(5, "DCITaskBase.stop(): join(1): IDCITask-thread is stopped successfully.");
                Console.WriteLine("DCITaskBase.stop(): join(1): IDCITask-thread is stopped successfully.");

                // 如果仍然沒有停止 thread, 就採用強制暫停
                if (m_thdRun != null && m_thdRun.IsAlive)
                {
                    // Thread.Abort raises ThreadAbortException inside the worker. The unbounded
                    // Join that follows can block if the worker's finally blocks hang.
                    m_thdRun.Abort();
                    if (idcia != null) idcia.log(5, "DCITaskBase.stop(): join(2): the IDCITask-thread is aborted.");
                    Console.WriteLine("DCITaskBase.stop(): join(2): the IDCITask-thread is aborted.");

                    // wait until the aborted thread has terminated
                    if (m_thdRun != null) m_thdRun.Join();
                    if (idcia != null) idcia.log(5, "DCITaskBase.stop(): join(3): joined successfully after the IDCITask-thread is aborted.");
                    Console.WriteLine("DCITaskBase.stop(): join(3): joined successfully after the IDCITask-thread is aborted.");
                }
                // Down is set here only when another thread was still alive. Otherwise the
                // worker's own exit path must set it, or waitFor blocks.
                Down = true;
            }

            /*======== reset *** local variables *** to prevent memory or resource leaking ========*/

            m_thdRun = null;

            // clear *** Framework reference *** to prevent memory leaking
            try
            {
                // This detaches from the parent. A remote parent that is already disconnected
                // raises a RemotingException, which is ignored.
                ParentApplication = null;
            }
            catch (System.Runtime.Remoting.RemotingException exRemoting)
            {
                Console.WriteLine("DCITaskBase.stop(): unexpected EXP (ignored):\n{0}", exRemoting);
            }
        }

        /// <summary>
        /// 等待直到 DCITask 所有動作完成, 觀察 Down-Flag 是否確實 is 'Down'<br/>
        /// If the work of task will be stopped by itself, then call method wait()
        /// to blocks in this method until task is stopped by itself
        /// </summary>
        public virtual void waitFor()
        {
            // [NOTE] IDCITask that owned by StatusManager (parent) is normally terminated
            WaitHandle.WaitAll(new WaitHandle[] { m_areDown });
        }

        /// <summary>
        /// 由外部程序來設定 DCITask 是否執行完成
        /// If the work of task will be stopped, then call method set()
        /// to tell that task thread called method waitFor()
        /// that the work of the task is done and be ready to 'stop'
        /// </summary>
        public bool Down
        {
            // The event is an AutoResetEvent, so one Set releases a single waitFor caller and then
            // resets itself.
            set
            {
                // 通常會控制程序可以繼續執行的 Signal
                if (value) m_areDown.Set();
                else m_areDown.Reset();
            }
        }

        #endregion

        public virtual IDCIProcessLife DCIProcessLife
        {
            get { return m_DCIProcessLife; }
            set { m_DCIProcessLife = value; }
        }
    }    
}
