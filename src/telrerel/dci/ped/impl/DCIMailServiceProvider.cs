/*
 * Sends mail through a mail service object fetched by name from the Spring application context,
 * logging in with an account and password that global configuration can override. open fetches the
 * object, waits until it reports the Run status and logs in. send opens only when no session
 * exists, sends, and closes when asked; close logs out and drops the session token. Receiving and
 * attachments are not supported.
 */
using System;

using vs.com.dalbero.quabenex.telrerel.dci.mail.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.impl {
    class DCIMailServiceProvider : IDCIMessage{
        private string m_sDCIMailAppID;
        private string m_sAccount;
        private string m_sPassword;
        private vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage.SessionEntity m_seToken;
        private vs.com.dalbero.quabenex.telrerel.dci.mail.itf.IDCIMail m_idcim;
        private IDCIConfiguration m_idcic;

        /// <summary>
        /// Configured values win over the arguments, and the app ID falls back to a default name. A
        /// configured value that is not a string becomes null through as.
        /// </summary>
        private DCIMailServiceProvider(IDCIConfiguration idcic, string sAccount, string sPassword) {
            m_idcic = idcic;
            m_sDCIMailAppID = (m_idcic.GlobalParamMap.ContainsKey("dds.message.dcimail.appid") ? 
                                m_idcic.GlobalParamMap["dds.message.dcimail.appid"] as string : 
                                "DCIMailApp");
            m_sAccount = (m_idcic.GlobalParamMap.ContainsKey("dds.message.dcimail.account") ? 
                                m_idcic.GlobalParamMap["dds.message.dcimail.account"] as string :
                                sAccount);
            m_sPassword = (m_idcic.GlobalParamMap.ContainsKey("dds.message.dcimail.password") ? 
                                m_idcic.GlobalParamMap["dds.message.dcimail.password"] as string :
                                sPassword);
        }

        public bool send(bool IsClosedAfter) {
            open(false);
            // Only SentTo (joined with commas), Subject and Body reach sendMail. A result of 1
            // counts as success, and a null SentTo makes string.Join throw.
            bool IsSucceed = (m_idcim.sendMail(m_seToken, string.Join(",", this.SentTo), this.Subject, this.Body) == 1);
            if(IsClosedAfter) 
                close();
            return IsSucceed;
        }

        public string[] getAttachments(string sMailID, string[] sMIMEMatch) { throw new NotSupportedException("send-only DCIMail provider"); }

        public string[] receive(bool IsClosedAfter, params object[] aoFilterParam) {
            throw new Exception("The method or operation is not implemented.");
        }

        #region 连接管理
        /// <summary>
        /// 该方法一旦被调用，该Pattern的行为将
        /// 必须是open/close模式，即任何其他发送/接收过程都应该
        /// 使用相同的连接实例。
        /// </summary>
        public void open(bool IsForced) {
            // The session is reused while both the service and the token are set. close keeps
            // m_idcim but clears the token, so the next open reconnects.
            if(!IsForced && m_idcim != null && m_seToken != null)
                return;

            close();

            // Neither wait is bounded: a failed object creation is retried every second, and a
            // service that never reaches Run keeps this thread polling every second.
            while (true) {
                try {
                    Spring.Context.IApplicationContext ctx = Spring.Context.Support.ContextRegistry.GetContext();
                    m_idcim = ctx.GetObject(m_sDCIMailAppID) as vs.com.dalbero.quabenex.telrerel.dci.mail.itf.IDCIMail;
                    while (((IDCITask)m_idcim).CurrentStatus != "Run") {
                        System.Threading.Thread.Sleep(1000);
                    }
                } catch (Spring.Objects.Factory.ObjectCreationException) {
                    System.Threading.Thread.Sleep(1000);
                    continue;
                }
                break;
            }

            m_seToken = m_idcim.login("127.0.0.1", m_sAccount, m_sPassword, 
                                      vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage.SessionFactory.getInstance());
        }

        public void close() {
            // Without a token nothing happens, so a second close does nothing.
            if (m_idcim != null && m_seToken != null) {
                m_idcim.logout(m_seToken, vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage.SessionFactory.getInstance());
                m_seToken = null;
            }
        }
        #endregion

        #region 属性
        public string MailFrom { get; set; }

        public string[] SentTo { get; set; }

        public string[] CCTo { get; set; }

        public string[] BCCTo { get; set; }

        public string Subject { get; set; }

        public string Body{ get; set; }

        public string[] Attachments { get; set; }

        public int SyncConnectionTimeout { get; set; }
        #endregion

    }
}
