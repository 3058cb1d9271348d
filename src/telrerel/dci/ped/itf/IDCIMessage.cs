/*
 * Declares a message channel whose kinds are listed in DCIMessageType. It can be opened, can send
 * or receive with an option to close afterwards, fetches attachments by mail ID and MIME match,
 * and takes addressees, subject, body and attachments through properties.
 */
using System;

using vs.com.dalbero.evdalor.telrerel.dci.ped.util;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.itf
{
    public enum DCIMessageType { NONE, NOTES, SMS, DCI_MAIL }
    public enum DCIMessageSendResult
    {
        OK_SENT, OK_SIGN, 
        /// <summary>
        /// ERR_DB = 8 restarts the numbering, so ERR_LOGIN is 9, ERR_UNKNOWN 10 and ERR_FORMAT 11;
        /// the members before it run from 0 to 5, which leaves 6 and 7 unassigned.
        /// </summary>
        ERR_WORD, ERR_QUOTA_MONTH, ERR_QUOTA_DAY, ERR_EXIST, ERR_DB = 8, ERR_LOGIN,
        ERR_UNKNOWN, ERR_FORMAT,
        ERR_NA = 20
    }

    public enum DCIMessageObjectStatus { OK_INIT = -1, OK_LOGIN = 0, ERR_PWD = 1, ERR_IP = 2, ERR_DB = 8, ERR_SYS = 9 };

    public interface IDCIMessage
    {
        void open(Boolean IsForced);
        void close();

        Boolean send(Boolean IsClosedAfter);
        String[] receive(Boolean IsClosedAfter, params Object[] aoFilterParam);

        String[] getAttachments(String sMailID, String[] sMIMEMatch);

        String MailFrom { set; get; }
        String[] SentTo { set; get; }
        String[] CCTo { set; get; }
        String[] BCCTo { set; get; }
        String Subject { set; get; }
        String Body { set; get; }
        String[] Attachments { set; get; }
        Int32 SyncConnectionTimeout { get; set; }
    }
}
