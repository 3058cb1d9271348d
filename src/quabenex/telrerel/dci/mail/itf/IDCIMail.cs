using vs.com.dalbero.evdalor.telrerel.dci.wse.SessionManage;

namespace vs.com.dalbero.quabenex.telrerel.dci.mail.itf
{
    /// <summary>The DCIMail service, found in the container by its application id.</summary>
    public interface IDCIMail
    {
        SessionEntity login(string sIP, string sAccount, string sPassword, SessionFactory sf);
        void logout(SessionEntity se, SessionFactory sf);
        /// <summary>1 when the mail is delivered.</summary>
        int sendMail(SessionEntity se, string sTo, string sSubject, string sBody);
    }
}
