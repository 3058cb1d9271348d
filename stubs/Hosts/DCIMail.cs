// Stand-in for the in-house DCIMail service (an IDCIMail that is a DDS task, found in the container by its application id), written for DDSCore from its callers.
using System;
using System.Collections.Generic;
using System.IO;

using vs.com.dalbero.evdalor.telrerel.dci.ped.impl;
using vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage;
using vs.com.dalbero.quabenex.telrerel.dci.mail.itf;

namespace vs.com.dalbero.quabenex.telrerel.dci.mail
{
    /// <summary>The mail service: it runs once it is made, logs in an account that has a password, and delivers
    /// each mail of a logged-in session into maildrop/dcimail/ beside the program.</summary>
    public class DCIMailApp : DCITaskBase, IDCIMail
    {
        public static readonly string MAILDROP = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "maildrop", "dcimail");

        private readonly HashSet<string> m_hsSessionID = new HashSet<string>();

        public DCIMailApp()
        {
            init();
            start();
        }

        /// <summary>Init to Ctor.</summary>
        public override bool init() { return changeStatus(null); }

        /// <summary>Ctor to Run.</summary>
        public override bool start() { return changeStatus(null); }

        /// <summary>null when the account or the password is empty.</summary>
        public SessionEntity login(string sIP, string sAccount, string sPassword, SessionFactory sf)
        {
            if (string.IsNullOrEmpty(sAccount) || string.IsNullOrEmpty(sPassword)) return null;
            SessionEntity se = sf.createSession(sAccount);
            lock (m_hsSessionID) m_hsSessionID.Add(se.ID);
            return se;
        }

        public void logout(SessionEntity se, SessionFactory sf)
        {
            lock (m_hsSessionID) m_hsSessionID.Remove(se.ID);
        }

        /// <summary>0 when the session is not logged in or there is no recipient.</summary>
        public int sendMail(SessionEntity se, string sTo, string sSubject, string sBody)
        {
            lock (m_hsSessionID) if (se == null || !m_hsSessionID.Contains(se.ID)) return 0;
            if (string.IsNullOrEmpty(sTo)) return 0;

            Directory.CreateDirectory(MAILDROP);
            File.WriteAllText(Path.Combine(MAILDROP, string.Format("{0:yyyyMMddHHmmssfff}_{1}.txt", DateTime.Now, Guid.NewGuid().ToString("N").Substring(0, 8))),
                string.Format("From: {0}\r\nTo: {1}\r\nSubject: {2}\r\n\r\n{3}", se.Account, sTo, sSubject, sBody));
            return 1;
        }
    }
}
