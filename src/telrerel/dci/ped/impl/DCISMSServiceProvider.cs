/*
 * Sends the Subject text as an SMS to each number in SentTo through a dotnetSMSInterface.SMSClass
 * client held in m_smsc. The account and password come from the configuration's global parameter
 * map when the keys are present, and otherwise from the constructor arguments. send first calls
 * open, which reuses a logged-in client or creates one and logs in. It then maps each textual
 * SendSMS result onto DCIMessageSendResult and throws on any listed error. close logs out and
 * drops the client. Receiving and attachment lookup throw, and of the message properties only
 * SentTo and Subject are read.
 */
using System;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.impl
{
    internal class DCISMSServiceProvider : vs.com.dalbero.evdalor.telrerel.dci.ped.itf.IDCIMessage
    {

        #region IDCIMessage 成员

        /// <summary>
        /// Null until open creates a client, and set back to null by close only when the client
        /// reports being logged in.
        /// </summary>
        private dotnetSMSInterface.SMSClass m_smsc = null;
        private string m_sAccount = null;
        private string m_sPassword = null;
        vs.com.dalbero.evdalor.telrerel.dci.ped.itf.IDCIConfiguration m_idcic = null;

        private DCISMSServiceProvider(vs.com.dalbero.evdalor.telrerel.dci.ped.itf.IDCIConfiguration idcic, string sAccount, string sPassword)
        {
            m_idcic = idcic;
            // When the key exists but its value is not a string, the as cast yields null and the
            // constructor argument is ignored; the password line behaves the same way.
            m_sAccount = m_idcic.GlobalParamMap.ContainsKey("dds.message.sms.gncs.account") ? m_idcic.GlobalParamMap["dds.message.sms.gncs.account"] as string : sAccount;
            m_sPassword = m_idcic.GlobalParamMap.ContainsKey("dds.message.sms.gncs.password") ? m_idcic.GlobalParamMap["dds.message.sms.gncs.password"] as string : sPassword;
        }

        public bool send(bool IsClosedAfter)
        {
            // A login failure throws here, before any recipient is sent to.
            open(false);

            // SentTo must be set before calling send, since foreach over a null array throws.
            foreach (string sSendTo in SentTo)
            {
                string sResult = m_smsc.SendSMS(sSendTo, Subject);
                // Enum.Parse needs the returned string to match a member name exactly; any other
                // text raises an ArgumentException, which leaves send at that recipient.
                vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageSendResult dcimsr = (vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageSendResult)Enum.Parse(typeof(vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageSendResult), sResult);

                switch(dcimsr)
                {
                case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageSendResult.OK_SENT:
                case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageSendResult.OK_SIGN:
                    break;
                case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageSendResult.ERR_WORD:
                case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageSendResult.ERR_QUOTA_MONTH:
                case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageSendResult.ERR_QUOTA_DAY:
                case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageSendResult.ERR_EXIST:
                case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageSendResult.ERR_DB:
                case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageSendResult.ERR_LOGIN:
                case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageSendResult.ERR_UNKNOWN:
                case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageSendResult.ERR_FORMAT:
                case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageSendResult.ERR_NA:
                    // The first failing recipient aborts the loop, so later recipients get nothing;
                    // the session is closed first when IsClosedAfter is true.
                    if (IsClosedAfter) close();
                    throw new Exception("DCISMSServiceProvider: send(): SendSMS() is failed: result = " + dcimsr.ToString());
                }
            }

            // With IsClosedAfter false the logged-in client is kept, so the next send's
            // open(false) reuses it instead of logging in again.
            if (IsClosedAfter) close();
            return true;
        }

        public string[] receive(bool IsClosedAfter, params object[] aoFilterParam)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public string[] getAttachments(string sMailID, string[] sMIMEMatch)
        {
            throw new NotImplementedException();
        }

        public void open(bool IsForced)
        {
            // An unforced call keeps a live session; a forced call always replaces the client,
            // even one that is logged in.
            if (!IsForced && m_smsc != null && m_smsc.isLogin) return;
            // close does nothing unless the client reports being logged in, so a client that
            // exists but is not logged in is simply overwritten below.
            close();

            m_smsc = new dotnetSMSInterface.SMSClass(m_sAccount, m_sPassword);
            string sResult = m_smsc.login();
            vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageObjectStatus dcimos = (vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageObjectStatus)Enum.Parse(typeof(vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageObjectStatus), sResult);

            switch (dcimos)
            {
            case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageObjectStatus.OK_INIT:
            case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageObjectStatus.OK_LOGIN:
                break;
            case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageObjectStatus.ERR_PWD: 
            case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageObjectStatus.ERR_IP:
            case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageObjectStatus.ERR_DB:
            case vs.com.dalbero.evdalor.telrerel.dci.ped.itf.DCIMessageObjectStatus.ERR_SYS:
                // After a failed login the newly created client stays in m_smsc.
                throw new Exception("DCISMSServiceProvider: open(): login() is failed: result = " + dcimos.ToString());
            }
        }

        public void close()
        {
            // Both conditions guard the logout; with no client, or one not logged in, the call is
            // a no-op.
            if (m_smsc != null && m_smsc.isLogin)
            {
                m_smsc.close();
                // Dropping the reference makes the next open(false) build a fresh client and log
                // in.
                m_smsc = null;
            }
        }

        public string MailFrom
        {
            get;
            set;
        }

        public string[] SentTo
        {
            get;
            set;
        }

        public string[] CCTo
        {
            get;
            set;
        }

        public string[] BCCTo
        {
            get;
            set;
        }

        public string Subject
        {
            get;
            set;
        }

        public string Body
        {
            get;
            set;
        }

        public string[] Attachments
        {
            get;
            set;
        }

        public int SyncConnectionTimeout
        {
            get;
            set;
        }

        #endregion
    }
}
