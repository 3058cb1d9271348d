/*
 * SessionFactory shares one instance, whose createSession wraps an account in a new SessionEntity.
 * Nothing is stored, so each call gives a fresh token.
 */
using System;

namespace vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage
{
    /// <summary>The token of a logged-in session.</summary>
    [Serializable]
    public class SessionEntity
    {
        public SessionEntity(string sAccount)
        {
            Account = sAccount;
            // Format "N" writes the GUID as 32 hex digits without hyphens.
            ID = Guid.NewGuid().ToString("N");
        }

        public string Account { get; private set; }
        public string ID { get; private set; }
    }

    /// <summary>Makes the session tokens.</summary>
    [Serializable]
    public class SessionFactory
    {
        private static readonly SessionFactory m_sf = new SessionFactory();

        public static SessionFactory getInstance()
        {
            return m_sf;
        }

        public SessionEntity createSession(string sAccount)
        {
            return new SessionEntity(sAccount);
        }
    }
}
