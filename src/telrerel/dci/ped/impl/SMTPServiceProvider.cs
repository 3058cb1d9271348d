/*
 * Sends mail through System.Net.Mail.SmtpClient, as an IDCIMessage that cannot receive. The
 * constructor takes endpoint, account and password from its arguments, or from configuration keys
 * when they are empty, and sets a 100-second timeout. send opens the client if needed, builds a
 * MailMessage from the properties and sends it either synchronously or asynchronously. Which of
 * the two ends the message and the connection depends on the mode: the finally block or the
 * completion handler. open and close create and tear down the one SmtpClient held in m_sc.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;

using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.quabenex.telrerel.dci.ped.util;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.impl
{
    class SMTPServiceProvider : IDCIMessage
    {
        /// <summary>
        /// Selects SendAsync instead of the blocking Send.
        /// </summary>
        private bool m_IsAsync = false;
        private string m_sServerIP;
        private int m_ServerPort;
        private string m_sAccount;
        private string m_sPassword;
        private IDCIConfiguration m_idcic;

        private SmtpClient m_sc; //single instance is held during task is running
        private SMTPServiceProvider(IDCIConfiguration idcic, string sServerEndpoint, string sAccount, string sPassword, bool IsAsync)
        {
            m_idcic = idcic;

            //param: server_endpoint
            if (string.IsNullOrEmpty(sServerEndpoint)) sServerEndpoint = m_idcic.GlobalParamMap["dds.message.smtp.server_endpoint"] as string;

            // The endpoint needs a "host:port" form, e.g. "smtp.host:587" gives host "smtp.host"
            // and port 587.
            int idx = sServerEndpoint.IndexOf(':');

            m_ServerPort = int.Parse(sServerEndpoint.Substring(idx + 1));
            m_sServerIP = sServerEndpoint.Substring(0, idx);

            //param: account
            m_sAccount = sAccount;
            if (string.IsNullOrEmpty(m_sAccount)) m_sAccount = m_idcic.GlobalParamMap["dds.message.smtp.account"] as string;


            //param: password
            m_sPassword = sPassword;
            if (string.IsNullOrEmpty(m_sPassword)) m_sPassword = m_idcic.GlobalParamMap["dds.message.smtp.password"] as string;

            m_IsAsync = IsAsync;

            // In seconds; open multiplies it by 1000, giving 100000 ms. Changing it affects only
            // clients created later.
            SyncConnectionTimeout = 100 * 1;
        }

        public bool send(bool IsClosedAfter)
        {
            open(false);
            MailMessage message = null; // disposed at the end, or by the completion handler of an async send
            bool IsSendPending = false;
            try
            {
                // Specify the message sender.
                // Create the email sender.  
                // When MailFrom does not contain ',', it shall use MailFrom as email alias
                MailAddress sender = null;
                if (MailFrom != null)
                {
                    int idx = MailFrom.IndexOf(',');
                    if (idx != -1)
                    {
                        sender = new MailAddress(MailFrom.Substring(0, idx), MailFrom.Substring(idx + 1), Encoding.UTF8);
                    }
                    else
                    {
                        sender = new MailAddress(MailFrom, MailFrom, Encoding.UTF8);
                    }
                }
                else
                {
                    sender = new MailAddress(m_sAccount, m_sAccount, Encoding.UTF8);
                }

                // Create the email message.
                message = new MailMessage();

                message.From = sender;

                // SentTo must not be null. Each entry is trimmed, and MailAddressCollection.Add
                // also accepts a comma-separated list of addresses in one string.
                foreach (string each in SentTo)
                {
                    message.To.Add(each.Trim());
                }
                if (CCTo != null) foreach (string each in CCTo) message.CC.Add(each.Trim());
                if (BCCTo != null) foreach (string each in BCCTo) message.Bcc.Add(each.Trim());

                message.Subject = Subject;
                message.SubjectEncoding = Encoding.UTF8;

                message.Body = Body ?? ""; // Mono's SmtpClient fails on a null body with attachments
                message.BodyEncoding = Encoding.UTF8;

                // Attach a file...

                if (Attachments != null)
                {
                    foreach (string sAttach in Attachments)
                    {
                        // Null entries and paths that do not exist are skipped without any error.
                        if (sAttach == null) continue;

                        if (!File.Exists(sAttach))
                        {
                            continue;
                        }

                        //Lib=DCIMail中共优化的是UTF-8编码，
                        //对于attached file的bag保存为utf8-base64编码
                        FileInfo fileInfo = new FileInfo(sAttach);

                        // The file name is sent as a UTF-8 Base64 encoded word, "=?utf-8?B?…?=",
                        // so names with non-ASCII characters arrive intact.
                        string sTitle = Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetFileName(sAttach)));

                        Attachment attach = new Attachment(sAttach);
                        attach.ContentDisposition.FileName = string.Format("=?utf-8?B?{0}?=", sTitle);
                        attach.NameEncoding = Encoding.UTF8;

                        // The extension is passed without its dot, e.g. ".pdf" becomes "pdf".
                        attach.ContentType = new ContentType(MIMEType.getMIMEType(fileInfo.Extension.TrimStart('.')));

                        message.Attachments.Add(attach);
                    }
                }

                //Send the message.
                if (m_IsAsync)
                {
                    // Set the method that is called back when the send operation ends.
                    SendCompletedEventHandler onSendCompleted = null;
                    // Declared null first so the lambda can refer to itself and unsubscribe;
                    // otherwise handlers would pile up on the reused client and later completions
                    // would run them again.
                    onSendCompleted = (object objSender, AsyncCompletedEventArgs e) =>
                    {
                        ((SmtpClient)objSender).SendCompleted -= onSendCompleted; // called for this send only
                        message.Dispose();

                        // Get the unique identifier for this asynchronous operation.
                        string token = (string)e.UserState;

                        if (e.Cancelled)
                        {
                            Console.WriteLine("SMTP> [{0}] Send canceled.", token);
                        }
                        else if (e.Error != null)
                        {
                            Console.WriteLine("SMTP> [{0}] {1}", token, e.Error.ToString());
                        }
                        else
                        {
                            Console.WriteLine("SMTP> OK.");
                        }

                        if (IsClosedAfter) close();
                    };
                    m_sc.SendCompleted += onSendCompleted;

                    string userState = "xxx UserState xxx";
                    m_sc.SendAsync(message, userState);//this thread shall go onto sending...
                    // Set only after SendAsync returns; if SendAsync throws, the finally block
                    // disposes the message and closes instead.
                    IsSendPending = true; // the handler disposes the message and closes

                    Console.WriteLine("Message is assigned...");
                }
                else
                {
                    // Blocks for up to the Timeout set in open.
                    m_sc.Send(message);

                    Console.WriteLine("Message is sent.");
                }

            }
            finally
            {
                if (message != null && !IsSendPending) message.Dispose();
                // Runs after every send, synchronous or not.
                GC.Collect();//关闭所有的socket

                if (IsClosedAfter && !IsSendPending) close();
            }

            // Always true when nothing throws; an async failure shows up only in the handler's
            // console output.
            return true;
        }

        public void open(bool IsForced)
        {
            // A forced open always closes the old client first.
            if (!IsForced && m_sc != null) return;
            close();

            m_sc = new SmtpClient(m_sServerIP, m_ServerPort);
            m_sc.Timeout = SyncConnectionTimeout * 1000;
            m_sc.UseDefaultCredentials = false;
            m_sc.Credentials = new System.Net.NetworkCredential(m_sAccount, m_sPassword);
            // SSL is always on, with explicit credentials instead of the default ones.
            m_sc.EnableSsl = true;
        }

        public void close()
        {
            if (m_sc != null)
            {
                //close pending request & all in connection pool
                // Mono throws when no SendAsync is in progress, where .NET does nothing.
                try { m_sc.SendAsyncCancel(); } catch (InvalidOperationException) { }
                m_sc.Dispose();

                m_sc = null;
            }

            GC.Collect();//关闭所有的socket
        }

        public string[] receive(bool IsClosedAfter, params object[] aoFilterParam)
        {
            // Always throws; this provider only sends.
            throw new Exception("The method or operation is not implemented.");
        }

        public string[] getAttachments(string sMailID, string[] sMIMEMatch) { throw new NotSupportedException("send-only SMTP provider"); }

        public string MailFrom { get; set; }

        public string[] SentTo { get; set; }

        public string[] CCTo { get; set; }

        public string[] BCCTo { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public string[] Attachments { get; set; }

        public int SyncConnectionTimeout { get; set; }
    }
}
