// Stand-in for the SMS gateway client (dotnetSMSInterface), written for DDSCore from its callers; the gateway is a local outbox folder.
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace dotnetSMSInterface
{
    /// <summary>Results are the gateway's code names (OK_LOGIN, ERR_PWD, OK_SENT, ERR_LOGIN, ERR_FORMAT, ERR_WORD);
    /// each message sent goes to outbox/sms/ beside the program as a file named by time and number.</summary>
    public class SMSClass
    {
        public static readonly string OUTBOX = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "outbox", "sms");

        private readonly string m_sAccount;
        private readonly string m_sPassword;

        public SMSClass(string sAccount, string sPassword)
        {
            m_sAccount = sAccount;
            m_sPassword = sPassword;
        }

        public bool isLogin { get; private set; }

        public string login()
        {
            if (string.IsNullOrEmpty(m_sAccount) || string.IsNullOrEmpty(m_sPassword)) return "ERR_PWD";
            isLogin = true;
            return "OK_LOGIN";
        }

        public string SendSMS(string sTo, string sText)
        {
            if (!isLogin) return "ERR_LOGIN";
            if (sTo == null || !Regex.IsMatch(sTo, @"^\+?[0-9]{6,15}$")) return "ERR_FORMAT";
            if (string.IsNullOrEmpty(sText)) return "ERR_WORD";

            Directory.CreateDirectory(OUTBOX);
            File.WriteAllText(Path.Combine(OUTBOX, string.Format("{0:yyyyMMddHHmmssfff}_{1}_{2}.txt", DateTime.Now, sTo, Guid.NewGuid().ToString("N").Substring(0, 8))),
                string.Format("From: {0}\r\nTo: {1}\r\n\r\n{2}", m_sAccount, sTo, sText));
            return "OK_SENT";
        }

        public void close() { isLogin = false; }
    }
}
