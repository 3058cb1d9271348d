// Stand-in for the SMS gateway client (dotnetSMSInterface), written for DDSCore from its callers.
using System;

namespace dotnetSMSInterface
{
    public class SMSClass
    {
        public SMSClass(string sAccount, string sPassword)
        {
            throw new NotImplementedException("Messaging providers (IDCIMessage): SMTP, DCIMail, SMS, Notes, SuperNotes");
        }

        public bool isLogin { get; private set; }
        public string login() { throw new NotImplementedException(); }
        public string SendSMS(string sTo, string sText) { throw new NotImplementedException(); }
        public void close() { throw new NotImplementedException(); }
    }
}
