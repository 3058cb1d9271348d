/*
 * Keeps a heartbeat row for this application instance in C_DDS_STATUS and decides whether this
 * instance is the active one among peers with the same factory, application name and equipment
 * type. start runs runTask on a new thread, which calls updateStatus every m_PoolDelaySec seconds
 * until IsStopped is set and then signals Down. updateStatus first lets OnUpdated subscribers veto
 * the round. In one transaction it then refreshes or inserts this rank's row and, once election is
 * enabled, compares its own rank with the lowest rank among recently refreshed rows.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Net;
using System.Data;
using Spring.Context;
using Spring.Objects.Factory;
using Spring.Objects;
using Spring.Context.Support;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.impl
{
    public class DDSStatusManager : DCITaskBase, vs.com.dalbero.evdalor.telrerel.dci.ped.itf.IDCIStatusManager
    {
        /// <summary>
        /// Stays false until the first election query has run, then holds the last result; a failed
        /// round leaves it unchanged.
        /// </summary>
        private bool m_IsActive = false;

        public bool IsActive
        {
            get { return m_IsActive; }
        }

        public void setStatus(string sStatus)
        {
            m_sStatus = sStatus;
        }

        public bool updateStatus(bool IsStatusUpdating)
        {
            // With several subscribers, Invoke returns only the last one's result; false skips the
            // database round and returns false, which runTask does not inspect.
            if (m_dcismeh != null)
            {
                bool bResult = m_dcismeh.Invoke(this);
                if (!bResult) return false;
            }

            try
            {
                m_idcidba.beginTX();
                m_idcidba.clearParameters();
                m_idcidba.addParameter("AP_FACTORY", DbType.String, m_sFactory);
                m_idcidba.addParameter("AP_NAME", DbType.String, m_APName);
                // An empty or null equipment type is stored as "-" so the update, insert and
                // select all match the same key.
                m_idcidba.addParameter("AP_EQTYPE", DbType.String, string.IsNullOrEmpty(m_sEQType) ? "-" : m_sEQType); 
                m_idcidba.addParameter("AP_RANK", DbType.Int16, m_Rank);
                m_idcidba.addParameter("EDIT_EMP", DbType.String, "#SM#");
                int nAffectedRow = m_idcidba.executeUpdate(@"
UPDATE C_DDS_STATUS SET AP_LAST_UPDATE=sysdate, EDIT_TIME=sysdate, EDIT_EMP=:EDIT_EMP 
WHERE AP_FACTORY=:AP_FACTORY AND AP_NAME=:AP_NAME AND AP_EQTYPE=:AP_EQTYPE AND AP_RANK=:AP_RANK", null);

                // No row was updated, so this key has no row yet; the insert reuses the five
                // parameters already bound and adds the remaining ones.
                if (nAffectedRow == 0)
                {
                    m_idcidba.addParameter("AP_IP_ADDRESS", DbType.String, m_IPAddress);
                    m_idcidba.addParameter("AP_DESC", DbType.String, "");
                    m_idcidba.addParameter("AP_HOSTNAME", DbType.String, m_Hostname);
                    m_idcidba.addParameter("AP_PID", DbType.Int16, m_PID);
                    m_idcidba.addParameter("AP_TIME_SPAN", DbType.Int16, m_PoolDelaySec);

                    m_idcidba.executeUpdate(@"
INSERT INTO C_DDS_STATUS (AP_RANK, AP_NAME, AP_DESC, AP_LAST_UPDATE, AP_TIME_SPAN, 
AP_IP_ADDRESS, AP_FACTORY, AP_PID, AP_HOSTNAME, AP_EQTYPE, EDIT_EMP, EDIT_TIME) VALUES 
(:AP_RANK, :AP_NAME, :AP_DESC, sysdate, :AP_TIME_SPAN, :AP_IP_ADDRESS, :AP_FACTORY, :AP_PID, :AP_HOSTNAME, :AP_EQTYPE, 
:EDIT_EMP, sysdate)", null);
                }

                if (IsStatusUpdating) 
                {
                    m_idcidba.clearParameters();
                    m_idcidba.addParameter("AP_FACTORY", DbType.String, m_sFactory);
                    m_idcidba.addParameter("AP_NAME", DbType.String, m_APName);
                    m_idcidba.addParameter("AP_EQTYPE", DbType.String, string.IsNullOrEmpty(m_sEQType) ? "-" : m_sEQType);

                    // The window is m_PoolDelaySec plus m_TolerenceDelaySec seconds, divided by
                    // 86400 because a date difference counts in days: with 30 and 2 only rows
                    // refreshed within the last 32 seconds count. Ordering by rank makes the
                    // scalar the lowest live rank.
                    object oResult = m_idcidba.executeScalar(string.Format(@"
SELECT AP_RANK, AP_IP_ADDRESS||'%'||AP_PID, AP_LAST_UPDATE FROM C_DDS_STATUS 
WHERE AP_FACTORY=:AP_FACTORY AND AP_NAME=:AP_NAME AND AP_EQTYPE=:AP_EQTYPE AND sysdate-AP_LAST_UPDATE<={0}/86400 
ORDER BY AP_RANK", m_PoolDelaySec + m_TolerenceDelaySec), null); 
                    // With live ranks 1 and 2, only the rank 1 instance becomes active; when no
                    // row is live the result is null and this instance is inactive.
                    if (oResult != null && m_Rank == int.Parse(oResult.ToString())) m_IsActive = true;
                    else m_IsActive = false;
                }

                m_idcidba.commit();
            }
            catch (Exception)
            {
                // Database errors go on to the caller, which logs them; IsActive keeps its value.
                m_idcidba.rollback();
                throw;
            }
            finally
            {
                // Runs after both commit and rollback, so the connection is released on every
                // path.
                m_idcidba.release();
            }
            return true;
        }

        public override bool init()
        {
            return true;
        }

        public override bool start()
        {
            Thread thdRun = new Thread(new ThreadStart(runTask));
            // Stored before the thread starts so that the base stop() joins this worker instead of
            // the constructing thread.
            m_thdRun = thdRun;
            thdRun.Start();
            return true;
        }            

        public DDSStatusManager(vs.com.dalbero.evdalor.telrerel.dci.ped.itf.IDCIApplication imdciaParent, string sEQType)
            : base(imdciaParent)
        {
            m_Rank = imdciaParent.ConfigInfo.Rank;
            m_APName = imdciaParent.ConfigInfo.ApplicationName;
            m_sEQType = sEQType;
            m_Hostname = Dns.GetHostName();
            // Uses whichever address the resolver lists first for the host name.
            m_IPAddress = Dns.GetHostAddresses(m_Hostname)[0].ToString();
            m_sFactory = imdciaParent.ConfigInfo.Factory;
            m_PID = Process.GetCurrentProcess().Id;

            vs.com.dalbero.evdalor.telrerel.dci.ped.util.DCIDBConnInfo dcidbci = imdciaParent.ConfigInfo.DBConnInfoMap["StatusManager"];

            IApplicationContext ctx = ContextRegistry.GetContext();
            m_idcidba = ctx.GetObject("IDCIDBAccess", new object[] {dcidbci}) as vs.com.dalbero.evdalor.telrerel.dci.ped.itf.IDCIDBAccess;

            try
            {
                // If getParameter throws, the catch below leaves the field at its initial 5; if
                // the value is missing or unparsable, TryParse writes 0, and the next line then
                // turns it into 30.
                int.TryParse(dcidbci.getParameter("RefreshSec") as string, out m_PoolDelaySec);
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
                // nevermind, go down;
            }
            if (m_PoolDelaySec == 0) m_PoolDelaySec = 30;
        }

        public event vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIStatusMonitorEventHandler OnUpdated
        {
            add { m_dcismeh += value; }
            remove { m_dcismeh -= value; }
        }

        #region *** Private Member Variables Declaration **********************

        vs.com.dalbero.evdalor.telrerel.dci.ped.itf.IDCIDBAccess m_idcidba = null;

        string m_sStatus = null;
        int m_Rank = 0;
        int m_PID = 0;
        string m_APName = null;
        string m_Hostname = null;
        string m_IPAddress = null;
        string m_sFactory = null;
        string m_sEQType = null;
        DateTime m_dtStartup = DateTime.Now;
        /// <summary>
        /// Extra seconds of slack added to the refresh period when judging whether a peer's row is
        /// still live.
        /// </summary>
        int m_TolerenceDelaySec = 2;
        int m_PoolDelaySec = 5;

        #endregion

        private void runTask()
        {
            // Election stays off for the first 2 * m_PoolDelaySec seconds after construction. With
            // a 30 second period, rounds only write the heartbeat until 60 seconds have passed, so
            // peers' rows are present before ranks are compared.
            bool IsStatusUpdating = false;
            while (!IsStopped)
            {
                try
                {
                    updateStatus(IsStatusUpdating);
                    if (!IsStatusUpdating && DateTime.Now.Subtract(m_dtStartup).TotalSeconds >= 2 * m_PoolDelaySec) IsStatusUpdating = true;
                }
                catch (Exception ex)
                {
                    // A failing round is logged at level 2 and the loop carries on after the usual
                    // sleep, so the connection is retried every period.
                    ParentApplication.log(2, "StatusReport task connecting to DB is failed (retry after few secconds)\n" + ex.ToString());
                }

                System.Console.WriteLine("DCIStatusManager.runTask(): datetime = {0}", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                // A stop request is noticed only after this sleep ends; the base stop() joins in
                // four 10 second attempts before aborting, so periods above about 40 seconds can
                // end in an abort.
                System.Threading.Thread.Sleep(m_PoolDelaySec * 1000);
            }

            // This releases waitFor when the loop ends normally; the base stop() sets Down itself
            // only when it had to join this thread from another one.
            Down = true;
            ParentApplication.log(3, "DCIStatusManager.runTask(): down.");
        }

        private event vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIStatusMonitorEventHandler m_dcismeh = null;
    }
}
