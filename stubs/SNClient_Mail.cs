// Stand-in for the SuperNotes IMAP client (SNClient_Mail) and the LumiSoft MIME types it returns, written for DDSCore from its callers; MailKit/MimeKit do the work.
using System;
using System.IO;
using System.Linq;
using MailKit;
using MailKit.Search;
using MimeKit;

namespace LumiSoft.Net.MIME
{
    public class MIME_h_ContentType { public string TypeWithSubtype { get; set; } }
    public class MIME_h_ContentDisposition { public string Param_FileName { get; set; } }
    public class MIME_b { }
    public class MIME_b_SinglepartBase : MIME_b { public byte[] Data { get; set; } }

    public class MIME_Entity
    {
        internal MIME_Entity(MimePart mp)
        {
            MemoryStream ms = new MemoryStream();
            mp.Content.DecodeTo(ms);
            ContentType = new MIME_h_ContentType { TypeWithSubtype = mp.ContentType.MimeType };
            string sFileName; // as the mail gives it, path and all
            if (mp.ContentDisposition == null || !mp.ContentDisposition.Parameters.TryGetValue("filename", out sFileName)) sFileName = mp.FileName;
            ContentDisposition = new MIME_h_ContentDisposition { Param_FileName = sFileName };
            Body = new MIME_b_SinglepartBase { Data = ms.ToArray() };
        }

        public MIME_h_ContentType ContentType { get; set; }
        public MIME_h_ContentDisposition ContentDisposition { get; set; }
        public MIME_b Body { get; set; }
    }

    public class MIME_Message
    {
        private readonly MimeMessage m_mm;

        internal MIME_Message(MimeMessage mm) { m_mm = mm; }

        /// <summary>The parts marked as attachments; also the inline parts that have a file name, and the
        /// embedded ones (with a Content-ID) when asked.</summary>
        public MIME_Entity[] GetAttachments(bool IsInlineIncluded, bool IsEmbeddedIncluded)
        {
            return m_mm.BodyParts.OfType<MimePart>()
                .Where(mp => mp.IsAttachment || (IsInlineIncluded && mp.FileName != null) || (IsEmbeddedIncluded && mp.ContentId != null))
                .Select(mp => new MIME_Entity(mp)).ToArray();
        }
    }
}

namespace LumiSoft.Net.IMAP.Client
{
    public class IMAP_Client : IDisposable
    {
        internal readonly MailKit.Net.Imap.ImapClient m_ic = new MailKit.Net.Imap.ImapClient();

        public void Dispose() { m_ic.Dispose(); }
    }
}

namespace SNClient_Mail.Entity
{
    public class MailHeaderAndBody
    {
        public LumiSoft.Net.MIME.MIME_Message Mime { get; set; }
        /// <summary>The recipients.</summary>
        public string Received { get; set; }
        public string Sub { get; set; }
        public string BodyText { get; set; }
    }
}

namespace SNClient_Mail.Business
{
    public static class MacManager
    {
        /// <summary>The file name, relative to the target folder, of attachment idx of a mail.</summary>
        public static string GenFilePath(int nMailID, int idx, string sFileName) { return string.Format("{0}_{1}_{2}", nMailID, idx, sFileName); }
    }
}

namespace SNClient_Mail.Core.NetWork
{
    /// <summary>Mail IDs are the IMAP UIDs in the mailbox of the last search.</summary>
    public class ImapCommand
    {
        private IMailFolder m_mf;

        public ImapCommand() { IMAP_Client = new LumiSoft.Net.IMAP.Client.IMAP_Client(); }

        public LumiSoft.Net.IMAP.Client.IMAP_Client IMAP_Client { get; private set; }

        /// <summary>TLS on connect for port 993, else STARTTLS when the server offers it.</summary>
        public void CmdConnect(string sHost, int nPort) { IMAP_Client.m_ic.Connect(sHost, nPort, MailKit.Security.SecureSocketOptions.Auto); }

        public bool CmdLogOn(string sAccount, string sPassword)
        {
            try
            {
                IMAP_Client.m_ic.Authenticate(sAccount, sPassword);
                return true;
            }
            catch (MailKit.Security.AuthenticationException)
            {
                return false;
            }
        }

        public void CmdDisconnect() { IMAP_Client.m_ic.Disconnect(true); }

        /// <summary>asSearchParam: [0],[1] and [2],[3] are pairs of key (subject, from, to, keyword or null = unused)
        /// and text; [4],[5] the first and last day (yyyy-MM-dd); [6],[7] times of day (unused); [8] "I" finds the
        /// mails that match the keys, any other flag those that do not.</summary>
        public int[] CmdMailSearch(string sMailBox, string[] asSearchParam)
        {
            m_mf = IMAP_Client.m_ic.GetFolder(string.IsNullOrEmpty(sMailBox) ? "INBOX" : sMailBox);
            m_mf.Open(FolderAccess.ReadWrite);

            SearchQuery sqKeys = SearchQuery.All;
            for (int i = 0; i < 4; i += 2)
            {
                string sText = asSearchParam[i + 1];
                switch (asSearchParam[i] == null ? null : asSearchParam[i].ToLowerInvariant())
                {
                case null: continue;
                case "subject": sqKeys = sqKeys.And(SearchQuery.SubjectContains(sText)); break;
                case "from": sqKeys = sqKeys.And(SearchQuery.FromContains(sText)); break;
                case "to": sqKeys = sqKeys.And(SearchQuery.ToContains(sText)); break;
                case "keyword": sqKeys = sqKeys.And(SearchQuery.MessageContains(sText)); break;
                default: throw new ArgumentException("unknown search key: " + asSearchParam[i]);
                }
            }
            if (asSearchParam[8] != "I") sqKeys = SearchQuery.Not(sqKeys);

            DateTime dtFirst = DateTime.ParseExact(asSearchParam[4], "yyyy-MM-dd", null);
            DateTime dtLast = DateTime.ParseExact(asSearchParam[5], "yyyy-MM-dd", null);
            SearchQuery sq = sqKeys.And(SearchQuery.DeliveredAfter(dtFirst)).And(SearchQuery.DeliveredBefore(dtLast.AddDays(1)));
            return m_mf.Search(sq).Select(uid => (int)uid.Id).ToArray();
        }

        public void CmdSetMailSeenStatus(string sMailID, bool IsSeen)
        {
            UniqueId uid = new UniqueId(uint.Parse(sMailID));
            if (IsSeen) m_mf.AddFlags(uid, MessageFlags.Seen, true);
            else m_mf.RemoveFlags(uid, MessageFlags.Seen, true);
        }

        public SNClient_Mail.Entity.MailHeaderAndBody GetMailBodySingel(string sMailID)
        {
            MimeMessage mm = m_mf.GetMessage(new UniqueId(uint.Parse(sMailID)));
            return new SNClient_Mail.Entity.MailHeaderAndBody
            {
                Mime = new LumiSoft.Net.MIME.MIME_Message(mm),
                Received = mm.To.ToString(),
                Sub = mm.Subject,
                BodyText = mm.TextBody,
            };
        }
    }
}
