/*
 * Acts as an application node: it records process identity at construction, keeps a registry of
 * child tasks keyed by registration ID, and relays child status notifications to subscribers
 * through events. init() may create a status manager from the Spring context, and start() then
 * starts it. stop() runs once: it stops every registered child, then the status manager, then the
 * base task. Callers can collect wait handles and block until all of them are signalled, and log
 * output goes through the configured log object.
 */
using System.Threading;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Diagnostics;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.impl {
    
    public class DCIApplicationBase: DCITaskBase, IDCIApplication, IDCITask, IConsoleNode {

        /// <summary>
        /// Reads the configured module list, whereas LoadedChildren reflects the tasks actually
        /// registered here, so the two counts can differ.
        /// </summary>
        public IEnumerable ConfigedChildren {
            get {
                return LoaderTask.ConfigInfo.DCIModuleList;
            }
        }
        public int ConfigedChildrenCount {
            get {
                return LoaderTask.ConfigInfo.DCIModuleList.Count;
            }
        }
        public IEnumerable LoadedChildren {
            get {
                return m_dicsaChildren.Values;
            }
        }
        public int LoadedChildrenCount {
            get {
                return m_dicsaChildren.Count;
            }
        }

        /// <summary>
        /// Stays null when the configuration has no "StatusManager" connection entry or creation
        /// fails; IsActive and OnStatusUpdate then fall back to defaults.
        /// </summary>
        private IDCITask idcitSM; //status manager
        /// <summary>
        /// Keys are registration IDs, possibly with the "(n)" suffix added by registerTask.
        /// </summary>
        protected Dictionary<string,IDCITask> m_dicsaChildren = new Dictionary<string, IDCITask>();

        protected string m_sAppName;
        protected string m_sInstanceID;
        protected string m_sFilename;
        protected string m_sHostname;
        protected string m_sNetworkIP;
        protected string m_sFacility;
        protected string m_sProcessID;
        protected string m_sEQType;
        /// <summary>
        /// Written with Interlocked.Exchange so stop() runs its body once: 0 means not yet stopped,
        /// 1 means stopping or stopped.
        /// </summary>
        protected volatile int m_IsAppDisposed = 0;
        /// <summary>
        /// Gates status-manager creation in init(); the constructor clears it when the
        /// "StatusManager" connection entry is missing, and init() clears it when creation fails.
        /// </summary>
        public bool m_IsStatusUpdated = true;

        public string ShortID {
            get {
                return this.TaskRegID;
            }
        }

        /// <summary>
        /// 為ID.GET生成的, 目的是想讓Log容易看些. <br />
        /// CellPlatingDateDiff_ips1_[CU]XXXX_10.183.68.60_維修區11樓SMT
        /// </summary>
        public string ID {
            get {
                // CellPlatingDateDiff_ips1_[CU]XXXX_10.183.68.60_維修區11樓SMT
                return this.m_sAppName + "_" + this.m_sInstanceID + "_" + this.m_sEQType + "_" + this.m_sNetworkIP + "_" + this.m_sFacility;
            }
        }

        public bool IsAllConsoleMessageShown
        {
            // Console output and heartbeat are inverse: showing messages un-silences the beat,
            // hiding them silences it.
            set {
                this.IsConsoleMessageShown = value;
                if (this.DCIProcessLife != null)
                    this.DCIProcessLife.IsBeatingSilent = !value;
                if (this.ConfigInfo != null)
                    this.ConfigInfo.IsConsoleMessageShown = value;
                // Like stop(), a child may be a task (status manager, file manager): only applications take it; and
                // the children are copied first, under registerTask()'s lock, as a module starting meanwhile registers here.
                IDCITask[] aIndenpendedIdcit;
                lock (this) {
                    aIndenpendedIdcit = new IDCITask[m_dicsaChildren.Count];
                    m_dicsaChildren.Values.CopyTo(aIndenpendedIdcit,0);
                }
                foreach (IDCITask idcitChild in aIndenpendedIdcit) {
                    if (idcitChild is IDCIApplication) ((IDCIApplication)idcitChild).IsAllConsoleMessageShown = value;
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing for an unknown name; the name must be the registration
        /// ID as stored, including any "(n)" suffix.
        /// </summary>
        public IDCITask getRegisteredTask(string sTaskName) {
            if (!this.m_dicsaChildren.ContainsKey(sTaskName))
                return null;

            return m_dicsaChildren[sTaskName];
        }

        #region IDCIApplication
        /// <summary>
        /// Registration and removal are synchronized on this instance (a lock: Mono's MethodImplOptions.Synchronized
        /// does not lock a ContextBoundObject); getRegisteredTask and the count properties are not.
        /// </summary>
        public void registerTask(IDCITask idcit) {
            lock (this) {
                string sTaskRegID = idcit.TaskRegID;

                // Duplicate IDs get the first free numeric suffix: with "Mod" and "Mod(1)" taken,
                // the loop tries "Mod(1)" then "Mod(2)", so the task becomes "Mod(2)".
                if (m_dicsaChildren.ContainsKey(sTaskRegID)) {
                    int iSameTaskNo = 0;
                    while (m_dicsaChildren.ContainsKey(string.Format("{0}({1})",sTaskRegID,++iSameTaskNo))) { }
                    sTaskRegID = string.Format("{0}({1})",sTaskRegID,iSameTaskNo);
                }
                // The possibly suffixed ID is written back to the task, which lets unregisterTask
                // find it later by its own TaskRegID.
                idcit.TaskRegID = sTaskRegID;
                this.m_dicsaChildren.Add(sTaskRegID,idcit);
            }
        }

        /// <summary>
        /// Returns the removed task, or null for a null task or an ID not registered here.
        /// </summary>
        public IDCITask unregisterTask(IDCITask idcit) {
            lock (this) {
                if (idcit == null)
                    return null;

                string sTaskID = idcit.TaskRegID;
                if (!m_dicsaChildren.ContainsKey(sTaskID))
                    return null;

                IDCITask idcitResult = m_dicsaChildren[sTaskID];
                m_dicsaChildren.Remove(sTaskID);
                return idcitResult;
            }
        }

        /// <summary>
        /// 通知: Child/Self的狀態已經停留在某個狀態了. (譬如UIS...)
        /// </summary>
        /// <param name="idcitSender"></param>
        /// <param name="ddsasSender"></param>
        public void notifyStatusCompleted(IDCITask idcitSender,DDSAppStatus ddsasSender) {
            // With no subscribers the notification is dropped silently.
            if (OnStatusCompleted != null)
                OnStatusCompleted(idcitSender,ddsasSender);
        }
        public event PAMAppEventHandler OnStatusCompleted;


        /// <summary>
        /// 通知: 讓child能夠通知其父(If any)，其child的狀態以被改變了
        /// </summary>
        /// <param name="idcitChild"></param>
        /// <param name="ddsasChild"></param>
        public void notifyChildenStatusChanged(IDCITask idcitChild,DDSAppStatus ddsasChild) {
            if (OnChildrenAppStatusChanged != null)
                OnChildrenAppStatusChanged(idcitChild,ddsasChild);
        }
        public event DCIAppEventHandler OnChildrenAppStatusChanged;

        /// <summary>
        /// Handlers are forwarded to the status manager's OnUpdated event; with no status manager,
        /// add and remove discard the handler.
        /// </summary>
        protected event DCIStatusMonitorEventHandler OnStatusUpdate {
            add {
                if (idcitSM != null)
                    (idcitSM as IDCIStatusManager).OnUpdated += value;
            }
            remove {
                if (idcitSM != null)
                    (idcitSM as IDCIStatusManager).OnUpdated -= value;
            }
        }

        /// <summary>
        /// Filled by addDoneResetEvent and waited on by waitForAllChildren.
        /// </summary>
        private List<WaitHandle> m_lswhChildren = new List<WaitHandle>();

        public bool IsActive {
            get {
                // With no status manager the application counts as active.
                if (idcitSM == null)
                    return true;
                return (idcitSM as IDCIStatusManager).IsActive;
            }
        }

        /// <summary> for derived
        /// </summary>
        protected DCIApplicationBase()
            : base() {
        }

        protected DCIApplicationBase( IDCIConfiguration idcic,IDCILog idcil )
            : base( null,idcic,idcil ) {
            if (!idcic.DBConnInfoMap.ContainsKey("StatusManager")) { 
                this.m_IsStatusUpdated = false;
            }
            this.m_sAppName = m_idcic.ApplicationName;
            this.m_sInstanceID = m_idcic.Rank.ToString();

            m_sFilename = System.AppDomain.CurrentDomain.FriendlyName;

            m_sHostname = System.Net.Dns.GetHostName();
            // Uses the first address the resolver returns for the host name, in whatever order it
            // gives them.
            m_sNetworkIP = System.Net.Dns.GetHostAddresses( m_sHostname )[0].ToString();
            m_sFacility = m_idcic.Factory;
            m_sProcessID = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
        }
        #endregion

        #region IDCITask
        /// <summary> shouldn't be too different from start(). take care as most of inherited s_stopped flags are also set here.
        /// </summary>
        public override bool init() {
            // Applied first so that messages logged during status-manager creation already respect
            // the configured level.
            this.m_idcil.LogLevelMax = this.m_idcic.LogLevel;

            if (this.m_IsStatusUpdated) {
                Spring.Context.IApplicationContext objFactory = Spring.Context.Support.ContextRegistry.GetContext();
                try {
                    // The status manager is built by the Spring object named "IDCIStatusManager"
                    // with this application and the equipment type as arguments, and an empty
                    // string is passed in place of a null type.
                    idcitSM = objFactory.GetObject("IDCIStatusManager", new Object[] 
                { this, m_sEQType == null ? String.Empty : m_sEQType }
               ) as IDCITask;
                    idcitSM.init();
                }
                catch (Spring.Objects.Factory.ObjectCreationException) {
                    // Only an ObjectCreationException is absorbed: status updates are turned off,
                    // a level-2 message is logged, and init() still returns true.
                    this.m_IsStatusUpdated = false;
                    this.log(2, "DCIApplicationBase.init(): StatusManager isn't started !");
                }
            }
            return true;
        }
        /// <summary> shouldn't be too different from init(), take care as most of inherited s_stopped flags are also set here.
        /// </summary>
        /// <returns></returns>
        public override bool start() {
            // Returns true whether or not a status manager exists.
            if (idcitSM != null)
                idcitSM.start();

            return true;
        }
        public override void stop() {
            // The first caller swaps in 1 and continues; every later call sees 1 and returns at
            // once.
            if (Interlocked.Exchange( ref m_IsAppDisposed,1 ) != 0)
                return;

            if (m_dicsaChildren.Count > 0) {
                // Children are stopped from a copy, so a child leaving the dictionary during its
                // own stop does not disturb the loop.
                IDCITask[] aIndenpendedIdcit = new IDCITask[m_dicsaChildren.Count];
                m_dicsaChildren.Values.CopyTo(aIndenpendedIdcit,0);
                // for some unknown cause (may be caused by Remoting), 
                // System.Runtime.Remoting.RemotingException: Request for the permanent (SingleCall or Singleton) object failed.
                // sometimes try to eat exp here...
                foreach (IDCITask idcitChild in aIndenpendedIdcit) {
                    // Kept outside the try so the catch can report which child failed; it stays
                    // empty if reading TaskRegID itself threw.
                    String sChildrenID = "";
                    try {
                        sChildrenID = idcitChild.TaskRegID;
                        idcitChild.stop();
                    }
                    catch (Exception oEAX) {
                        Console.WriteLine("DCIApplicationBase.stop(): unexpected EXP (ignored): sChildrenID = {0}\n{1}",sChildrenID,oEAX);
                    }
                }
            }
            // Order matters: children first, then the status manager, then the "is down" log, and
            // base.stop() last.
            if (idcitSM != null)
                idcitSM.stop();

            this.log( 3,"DCIApplicationBase.stop(): Application " + this.ID + " is down." );
            base.stop();
        }
        #endregion

        public void addDoneResetEvent(AutoResetEvent are) {

            // No duplicate check is made, so a handle added twice is waited on twice and needs two
            // removals.
            m_lswhChildren.Add( are );
        }

        public void removeDoneResetEvent(AutoResetEvent are) {
            // Matches by reference and removes only the first occurrence.
            for (int i = 0; i < m_lswhChildren.Count; i++) {
                WaitHandle wh = m_lswhChildren[i];
                try {
                    if (wh == are) {
                        m_lswhChildren.RemoveAt( i );
                        break;
                    }
                } catch (AppDomainUnloadedException) {
                    Console.WriteLine( "DCIApplicationBase.removeDoneResetEvent: APD of children ARE is gone ! (forced to remove this ARE)" );
                    // The entry at this index is dropped even though the comparison could not
                    // complete.
                    m_lswhChildren.RemoveAt( i );
                    break;
                }
            }
        }
        public void waitForAllChildren() {
            // Blocks with no timeout until every handle is signalled; ToArray takes a snapshot, so
            // handles added during the wait are not included.
            WaitHandle.WaitAll( m_lswhChildren.ToArray() );
        }

        #region log
        /// <summary>
        /// 輸出日誌
        /// </summary>
        /// <param name="sMsg">訊息</param>
        public virtual void log(int Level,string sMsg) {
            // Passes null as the exception, so this overload logs the message alone.
            m_idcil.write(Level,sMsg,null);
        }
        /// <summary>
        /// 輸出日誌包含例外
        /// </summary>
        /// <param name="sMsg">訊息</param>
        /// <param name="oExpception">例外</param>
        public virtual void log(int Level,string sMsg,Object oExpception) {
            m_idcil.write(Level,sMsg,oExpception);
        }
        #endregion
    }
}
