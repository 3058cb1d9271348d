/*
 * Reads mail from an IMAP server through the ImapCommand wrapper, as an IDCIMessage that cannot
 * send. The private constructor takes endpoint, account and password from its arguments, or from
 * the configuration map when an argument is null or empty; an endpoint without ':' gets port 993.
 * open logs on and keeps one session in m_ic, which receive and getAttachments use, so open must
 * run before either of them; close disconnects the session and nulls it. getAttachments loads one
 * mail into m_mhabLast, and the SentTo, Subject and Body getters read from that mail, throwing
 * until one has been loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using log4net;
using LumiSoft.Net.IMAP.Client;
using LumiSoft.Net.MIME;
using SNClient_Mail.Entity;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
namespace vs.com.dalbero.evdalor.pdss.impl
{
    /// <summary>
    /// IDCIMessage provider for reading mails from a SuperNotes mail server.
    /// </summary>
    class SuperNotesServiceProvider : IDCIMessage
    {
        private string m_sServerIP;
        private int m_ServerPort;
        private string m_sAccount;
        private string m_sPassword;
        private IDCIConfiguration m_idcic;

        /// <summary>
        /// Mail loaded by the latest getAttachments call; it stays null until then, and the
        /// read-only properties below throw while it is null.
        /// </summary>
        private MailHeaderAndBody m_mhabLast = null;
        /// <summary>
        /// Live IMAP session, null before open and after close; receive and getAttachments use it
        /// without a null check.
        /// </summary>
        private SNClient_Mail.Core.NetWork.ImapCommand m_ic = null;

        private SuperNotesServiceProvider(IDCIConfiguration idcic, string sServerEndpoint, string sAccount, string sPassword)
        {
            m_idcic = idcic;

            //param: server_endpoint    
            if (string.IsNullOrEmpty(sServerEndpoint)) sServerEndpoint = m_idcic.GlobalParamMap["dds.message.supernotes.server_endpoint"] as string;

            // Example: "mail.host:143" splits at index 9 into host "mail.host" and port 143, while
            // "mail.host" alone keeps port 993.
            int idx = sServerEndpoint.IndexOf(':');
            if (idx == -1)
            {
                m_sServerIP = sServerEndpoint;
                m_ServerPort = 993;
            }
            else
            {
                m_sServerIP = sServerEndpoint.Substring(0, idx);
                // int.Parse throws a FormatException if the text after the first ':' is not a
                // whole number.
                m_ServerPort = int.Parse(sServerEndpoint.Substring(idx + 1));
            }

            //param: account
            if (string.IsNullOrEmpty(sAccount)) sAccount = m_idcic.GlobalParamMap["dds.message.supernotes.account"] as string;
            m_sAccount = sAccount;

            //param: password
            if (string.IsNullOrEmpty(sPassword)) sPassword = m_idcic.GlobalParamMap["dds.message.supernotes.password"] as string;
            m_sPassword = sPassword;
        }

        /// <summary>
        /// not supported = read-only SuperNotes provider
        /// </summary>
        /// <param name="IsClosedAfter"></param>
        /// <returns></returns>
        public bool send(bool IsClosedAfter) { throw new NotSupportedException("read-only SuperNotes provider"); }


        /// <summary>
        /// (1) filter调整時請注意調用其的代碼位置, 确保与filter的兼容性
        /// 
        /// (2) searching.keys-pattern-response输出 = "OBJECT_UID"列表
        /// </summary>
        /// <param name="IsClosedAfter"></param>
        /// <param name="aoParam"> [0]=sMailBox, [1][2][3][4]=search_key, [5][6]=search_date, [9]=flag</param>
        /// <returns></returns>
        public string[] receive(bool IsClosedAfter, params object[] aoParam)
        {
            //(2)
            string[] searchParam = new string[9];
            {
                // aoParam[1] to aoParam[4] become the four search keys; the casts throw on
                // non-string values, but null passes through. aoParam[7] and aoParam[8] are never
                // read, yet the array needs at least ten elements because [9] is read.
                searchParam[0] = (string)aoParam[1];
                searchParam[1] = (string)aoParam[2]; // 邮件主题, 可扩展的search_param值=from,to,keyword,null
                searchParam[2] = (string)aoParam[3];
                searchParam[3] = (string)aoParam[4];

                // aoParam[5] and aoParam[6] must be boxed DateTime values. Only the date part is
                // kept, so the time of day is dropped.
                searchParam[4] = ((DateTime)aoParam[5]).ToString("yyyy-MM-dd"); // 日期：查询起始日
                searchParam[5] = ((DateTime)aoParam[6]).ToString("yyyy-MM-dd"); // 日期：查询截止日

                // Start and end times are always "0", so the search is bounded by dates only.
                searchParam[6] = "0"; // 起始时间
                searchParam[7] = "0"; // 截止时间

                searchParam[8] = (string)aoParam[9]; // Flag: I=Include, D-eclude
            }

            // 搜索邮箱=sMailBox
            int[] aiMatchedMailIds = m_ic.CmdMailSearch(aoParam[0] as string, searchParam);

            //  处理邮件：标记为未读
            if (aiMatchedMailIds != null && aiMatchedMailIds.Length > 0)
            {
                // Each matched id gets its seen flag cleared on the server, with one command per
                // mail.
                foreach (int iMailID in aiMatchedMailIds)
                {
                    m_ic.CmdSetMailSeenStatus(iMailID.ToString(), false); //mark as unread
                }
            }

            if (IsClosedAfter) close();

            // A null search result becomes an empty array; otherwise the ids come back as decimal
            // strings, e.g. {12, 40} gives {"12", "40"}.
            return aiMatchedMailIds == null ? new string[0] : aiMatchedMailIds.Select(x => x.ToString()).ToArray();
        }

        public string[] getAttachments(string sMailID, string[] asMIMEMatch)
        {
            // m_mhabLast is replaced before any filtering, so SentTo, Subject and Body describe
            // this mail even when no attachment is saved.
            m_mhabLast = m_ic.GetMailBodySingel(sMailID);

            List<string> asSavedAttachmentPath = new List<string>();
            string sBaseFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "/";
            System.IO.Directory.CreateDirectory(sBaseFolder); // on Linux the desktop folder may be missing
            MIME_Entity[] ameAllAttachments = m_mhabLast.Mime.GetAttachments(true, true);
            // i numbers the saved files from 1 and only advances after a file is written, so
            // skipped attachments do not use up a number.
            int i = 1;
            foreach (MIME_Entity meEach in ameAllAttachments)
            {
                // The match is an exact, case-sensitive string comparison against the
                // type/subtype, e.g. "application/pdf". A null asMIMEMatch throws.
                if (asMIMEMatch.Where(each => each == meEach.ContentType.TypeWithSubtype).Count() == 0) continue; // only the listed MIME types are saved

                // sMailID must parse as an int; the file name comes from the attachment's
                // Content-Disposition filename parameter.
                string sFullPath = sBaseFolder + SNClient_Mail.Business.MacManager.GenFilePath(int.Parse(sMailID), i, meEach.ContentDisposition.Param_FileName);

                // A name whose ".." segments would resolve outside the desktop folder is skipped.
                if (!IsInsideFolder(sBaseFolder, sFullPath)) continue; // the saved file must stay inside the target folder

                // The attachment body is cast to a single-part body and its decoded bytes are
                // written; an existing file with the same path is overwritten.
                System.IO.File.WriteAllBytes(sFullPath, ((MIME_b_SinglepartBase)meEach.Body).Data);

                asSavedAttachmentPath.Add(sFullPath);
                i++;
            }

            return asSavedAttachmentPath.ToArray();
        }

        private static bool IsInsideFolder(string sBaseFolder, string sPath)
        {
            // Base and candidate are both made absolute, and the base gets a trailing separator,
            // so "…\Desktop2\x" is not taken as inside "…\Desktop". The length check also rejects
            // a path equal to the folder itself.
            string sBaseFull = System.IO.Path.GetFullPath(sBaseFolder);
            if (!sBaseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) sBaseFull += System.IO.Path.DirectorySeparatorChar;

            string sFull = System.IO.Path.GetFullPath(sPath);
            return sFull.StartsWith(sBaseFull, StringComparison.OrdinalIgnoreCase) && sFull.Length > sBaseFull.Length;
        }


        /// <summary>
        /// co-call with above methods
        /// </summary>
        /// <param name="IsForced"></param>
        public void open(bool IsForced)
        {
            // Without IsForced an existing session is reused; with it, a new session always
            // replaces the old one.
            if (!IsForced && m_ic != null) return;

            Console.WriteLine("登入郵件服務器");


            // Only the underlying client is disposed here, with no disconnect command, unlike in
            // close.
            if (m_ic != null) m_ic.IMAP_Client.Dispose(); // a forced open drops the previous connection
            m_ic = new SNClient_Mail.Core.NetWork.ImapCommand();

            m_ic.CmdConnect(m_sServerIP, m_ServerPort);

            // A failed logon closes the connection and throws, so no later call runs on a
            // connection that is not logged in.
            if (!m_ic.CmdLogOn(m_sAccount, m_sPassword))
            {
                Console.WriteLine("登入SN郵箱失敗: value = {0}", m_sAccount);
                // close nulls m_ic before the throw, so a later open(false) starts a new session.
                close();
                throw new Exception("SuperNotesServiceProvider: open(): CmdLogOn() is failed: account = " + m_sAccount);
            }
        }

        public void close()
        {
            if (m_ic != null)
            {
                m_ic.CmdDisconnect();
                m_ic.IMAP_Client.Dispose();

                m_ic = null;
            }
            // Runs even when there was no session.
            GC.Collect();
        }

        /// <summary>
        /// MailFrom, CCTo, BCCTo, Attachments and SyncConnectionTimeout only store values; nothing
        /// in this class reads them.
        /// </summary>
        public string MailFrom { get; set; }

        public string[] SentTo
        {
            get
            {
                if (m_mhabLast == null) throw new Exception("no mail is selected");

                // The Received field is returned as a one-element array; this setter, like those
                // of Subject and Body, ignores its value.
                return new string[] { m_mhabLast.Received };
            }
            set
            {
            }
        }
        public string[] CCTo { get; set; }

        public string[] BCCTo { get; set; }

        public string Subject
        {
            get
            {
                if (m_mhabLast == null) throw new Exception("no mail is selected");

                return m_mhabLast.Sub;
            }
            set
            {
            }
        }

        public string Body
        {
            get
            {
                if (m_mhabLast == null) throw new Exception("no mail is selected");

                return m_mhabLast.BodyText;
            }
            set
            {
            }
        }

        public string[] Attachments { get; set; }

        public int SyncConnectionTimeout { get; set; }
    }
}
