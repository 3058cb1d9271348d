// Stand-in for the SuperNotes IMAP client (SNClient_Mail) and the LumiSoft MIME types it returns, written for DDSCore from its callers.
using System;

namespace LumiSoft.Net.MIME
{
    public class MIME_h_ContentType { public string TypeWithSubtype { get; set; } }
    public class MIME_h_ContentDisposition { public string Param_FileName { get; set; } }
    public class MIME_b { }
    public class MIME_b_SinglepartBase : MIME_b { public byte[] Data { get; set; } }

    public class MIME_Entity
    {
        public MIME_h_ContentType ContentType { get; set; }
        public MIME_h_ContentDisposition ContentDisposition { get; set; }
        public MIME_b Body { get; set; }
    }

    public class MIME_Message
    {
        public MIME_Entity[] GetAttachments(bool IsInlineIncluded, bool IsEmbeddedIncluded) { throw new NotImplementedException("Messaging providers (IDCIMessage): SMTP, DCIMail, SMS, Notes, SuperNotes"); }
    }
}

namespace LumiSoft.Net.IMAP.Client
{
    public class IMAP_Client : IDisposable
    {
        public void Dispose() { }
    }
}

namespace SNClient_Mail.Entity
{
    public class MailHeaderAndBody
    {
        public LumiSoft.Net.MIME.MIME_Message Mime { get; set; }
        public string Received { get; set; }
        public string Sub { get; set; }
        public string BodyText { get; set; }
    }
}

namespace SNClient_Mail.Business
{
    public static class MacManager
    {
        public static string GenFilePath(int nMailID, int idx, string sFileName) { throw new NotImplementedException("Messaging providers (IDCIMessage): SMTP, DCIMail, SMS, Notes, SuperNotes"); }
    }
}

namespace SNClient_Mail.Core.NetWork
{
    public class ImapCommand
    {
        public LumiSoft.Net.IMAP.Client.IMAP_Client IMAP_Client { get; private set; }
        public void CmdConnect(string sHost, int nPort) { throw new NotImplementedException("Messaging providers (IDCIMessage): SMTP, DCIMail, SMS, Notes, SuperNotes"); }
        public bool CmdLogOn(string sAccount, string sPassword) { throw new NotImplementedException(); }
        public void CmdDisconnect() { throw new NotImplementedException(); }
        public int[] CmdMailSearch(string sMailBox, string[] asSearchParam) { throw new NotImplementedException(); }
        public void CmdSetMailSeenStatus(string sMailID, bool IsSeen) { throw new NotImplementedException(); }
        public SNClient_Mail.Entity.MailHeaderAndBody GetMailBodySingel(string sMailID) { throw new NotImplementedException(); }
    }
}
