/*
 * Gets each IDCIMessage provider from the container by name, with or without explicit constructor
 * arguments. Each test sets the provider's addresses, subject, body and attachments and checks
 * what it produced. SMTP mails are read back over IMAPS from the local test mailbox, and
 * SuperNotes reads a mail the test appends there. The DCIMail, SMS and Notes providers are checked
 * through the files that appear in their drop folders. The first use of the container also
 * installs a certificate check that accepts the local servers' own certificate.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using Spring.Context;
using Spring.Context.Support;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using Xunit;

namespace DDSCore.Tests
{
    /// <summary>The IDCIMessage providers as a DDS app gets them from the container. SMTP and SuperNotes use the
    /// postfix and dovecot that .ci/run starts on 127.0.0.1 with the test mailbox ddsmail.</summary>
    public class MessagingTests
    {
        const string HOST = "127.0.0.1", ACCOUNT = "ddsmail@localhost", PASSWORD = "ddsmail-pw";
        const string SERVER_CERT = "/etc/ssl/certs/ssl-cert-snakeoil.pem"; // the certificate of both servers

        /// <summary>The program's container (tests/dds_core_tests.xml holds the dds.message.* settings); the servers' own certificate is trusted.</summary>
        static readonly Lazy<IApplicationContext> s_ctx = new Lazy<IApplicationContext>(() =>
        {
            string sCertHash = new X509Certificate2(SERVER_CERT).GetCertHashString();
            // The callback is process-wide: every later connection that goes through
            // ServicePointManager accepts a certificate with no policy errors, or the servers' own
            // certificate matched by hash.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => e == SslPolicyErrors.None || c.GetCertHashString() == sCertHash;
            return TestContainer.Context;
        });

        /// <summary>
        /// Without arguments it passes null, leaving the container's own constructor arguments in
        /// place.
        /// </summary>
        static IDCIMessage GetMessage(string sName, params object[] aoArgs) => (IDCIMessage)s_ctx.Value.GetObject(sName, aoArgs.Length == 0 ? null : aoArgs);

        static string NewFile(string sName, string sText)
        {
            // A fresh folder for each file keeps the exact given name, such as "報表.pdf", free of
            // clashes.
            string sPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), sName);
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.WriteAllText(sPath, sText);
            return sPath;
        }

        static ImapClient OpenTestMailbox()
        {
            // Forces the lazy container, and with it the certificate callback, before the IMAP
            // connection is made.
            s_ctx.Value.ToString();
            ImapClient ic = new ImapClient();
            ic.Connect(HOST, 993, MailKit.Security.SecureSocketOptions.SslOnConnect);
            ic.Authenticate(ACCOUNT, PASSWORD);
            ic.Inbox.Open(FolderAccess.ReadWrite);
            return ic;
        }

        /// <summary>The mail with this subject once it has arrived in the test mailbox.</summary>
        static MimeMessage WaitForMail(string sSubject)
        {
            using (ImapClient ic = OpenTestMailbox())
            {
                // Tries up to 100 times, 100 ms apart (about 10 s), before giving up with a
                // TimeoutException.
                for (int i = 0; i < 100; i++, Thread.Sleep(100))
                {
                    // NoOp lets the server report mail that has arrived since the last search.
                    ic.NoOp();
                    var uids = ic.Inbox.Search(SearchQuery.SubjectContains(sSubject));
                    if (uids.Count > 0) return ic.Inbox.GetMessage(uids[0]);
                }
            }
            throw new TimeoutException("no mail arrived: " + sSubject);
        }

        /// <summary>The files that appear in a folder while the action runs.</summary>
        static string[] NewFiles(string sFolder, Action a)
        {
            Directory.CreateDirectory(sFolder);
            var before = Directory.GetFiles(sFolder, "*", SearchOption.AllDirectories);
            a();
            // Files that existed before the action are excluded, so only new ones come back;
            // subfolders are searched too.
            return Directory.GetFiles(sFolder, "*", SearchOption.AllDirectories).Except(before).ToArray();
        }

        [Fact]
        public void SMTP_sends_a_mail_with_its_attachments_through_STARTTLS()
        {
            string sSubject = "smtp " + Guid.NewGuid();
            IDCIMessage idcim = GetMessage("SMTPServiceProvider");
            // Uses the "address,display name" form; the display name must show up as the From
            // name.
            idcim.MailFrom = ACCOUNT + ",DDS Sender";
            // The spaces around the address are expected to be trimmed.
            idcim.SentTo = new[] { " " + ACCOUNT + " " };
            idcim.Subject = sSubject;
            idcim.Body = "行 1";
            // The null entry and the path that doesn't exist are expected to be skipped, leaving
            // two attachments.
            idcim.Attachments = new[] { NewFile("報表.pdf", "%PDF-1.4 x"), null, "/nonexistent/skipped.txt", NewFile("README", "x") };
            Assert.True(idcim.send(true));

            MimeMessage mm = WaitForMail(sSubject);
            Assert.Equal("DDS Sender", ((MailboxAddress)mm.From[0]).Name);
            Assert.Equal(ACCOUNT, ((MailboxAddress)mm.To.Single()).Address);
            Assert.Equal("行 1", mm.TextBody.Trim('\uFEFF', '\r', '\n')); // Mono writes a BOM before the body
            // Content types follow the extension: ".pdf" gives application/pdf, and a name without
            // an extension gives application/octet-stream.
            Assert.Equal(new[] { "報表.pdf application/pdf", "README application/octet-stream" }, mm.Attachments.Select(a => a.ContentDisposition.FileName + " " + a.ContentType.MimeType));
        }

        [Fact]
        public void SMTP_sends_asynchronously_when_made_so()
        {
            string sSubject = "smtp async " + Guid.NewGuid();
            // Built with explicit constructor arguments ending in true, instead of the container's
            // defaults used by the test above.
            IDCIMessage idcim = GetMessage("SMTPServiceProvider", s_ctx.Value.GetObject("IDCIConfiguration"), "", "", "", true);
            idcim.SentTo = new[] { ACCOUNT };
            idcim.Subject = sSubject;
            idcim.Attachments = new[] { NewFile("data.csv", "a,b\r\n1,2") };
            Assert.True(idcim.send(false));

            Assert.Equal("data.csv", WaitForMail(sSubject).Attachments.Single().ContentDisposition.FileName);
            idcim.close();
        }

        [Fact]
        public void SMTP_async_send_that_closes_after_still_delivers()
        {
            string sSubject = "smtp async close " + Guid.NewGuid();
            IDCIMessage idcim = GetMessage("SMTPServiceProvider", s_ctx.Value.GetObject("IDCIConfiguration"), "", "", "", true);
            idcim.SentTo = new[] { ACCOUNT };
            idcim.Subject = sSubject;
            // Unlike the previous test, close() is never called afterwards; the mail must arrive
            // anyway.
            Assert.True(idcim.send(true));
            WaitForMail(sSubject);
        }

        [Fact]
        public void SMTP_sends_to_CC_and_BCC_recipients()
        {
            foreach (bool IsBCC in new[] { false, true })
            {
                string sSubject = "smtp cc " + Guid.NewGuid();
                IDCIMessage idcim = GetMessage("SMTPServiceProvider");
                // SentTo is empty, so the only recipient is the CC or BCC one.
                idcim.SentTo = new string[0];
                if (IsBCC) idcim.BCCTo = new[] { ACCOUNT }; else idcim.CCTo = new[] { ACCOUNT };
                idcim.Subject = sSubject;
                Assert.True(idcim.send(true));
                // Both rounds must deliver; a CC recipient is listed in the Cc header, a BCC
                // recipient is not.
                Assert.Equal(IsBCC ? 0 : 1, WaitForMail(sSubject).Cc.Count);
            }
        }

        [Fact]
        public void DCIMail_delivers_through_the_DCIMail_service()
        {
            IDCIMessage idcim = GetMessage("DCIMailServiceProvider");
            idcim.SentTo = new[] { "op1@fab", "op2@fab" };
            idcim.Subject = "dcimail";
            idcim.Body = "body";
            string[] asNew = NewFiles(vs.com.dalbero.quabenex.telrerel.dci.mail.DCIMailApp.MAILDROP, () => Assert.True(idcim.send(true)));
            // The drop file holds a plain header block: the sender is "dds" and recipients are
            // joined by commas with no space.
            Assert.Equal("From: dds\r\nTo: op1@fab,op2@fab\r\nSubject: dcimail\r\n\r\nbody", File.ReadAllText(asNew.Single()));
        }

        [Fact]
        public void SMS_sends_the_subject_to_each_number_and_stops_at_a_failed_one()
        {
            IDCIMessage idcim = GetMessage("DCISMSServiceProvider");
            idcim.SentTo = new[] { "0912345678", "+886987654321" };
            idcim.Subject = "line down";
            // One outbox file per number, with the number between underscores in the file name.
            string[] asNew = NewFiles(dotnetSMSInterface.SMSClass.OUTBOX, () => Assert.True(idcim.send(false)));
            Assert.Equal(2, asNew.Length);
            Assert.EndsWith("To: +886987654321\r\n\r\nline down", File.ReadAllText(asNew.Single(s => s.Contains("_+886987654321_"))));

            idcim.SentTo = new[] { "09-12", "0912345678" };
            Exception ex = null;
            // "09-12" fails the format check first, and sending stops there: it throws and writes
            // no file, even for the valid number after it.
            asNew = NewFiles(dotnetSMSInterface.SMSClass.OUTBOX, () => ex = Record.Exception(() => idcim.send(true)));
            Assert.Contains("result = ERR_FORMAT", ex.Message);
            Assert.Empty(asNew);
        }

        [Fact]
        public void Notes_sends_a_document_with_its_recipients_and_attachments()
        {
            IDCIMessage idcim = GetMessage("DominoNotesServiceProvider");
            idcim.MailFrom = "dds@fab,DDS";
            idcim.SentTo = new[] { "a@fab", "b@fab" };
            idcim.CCTo = new[] { "c@fab" };
            idcim.BCCTo = new[] { "d@fab" };
            idcim.Subject = "notes";
            idcim.Body = "body";
            idcim.Attachments = new[] { NewFile("log.txt", "log") };
            string[] asNew = NewFiles(Domino.NotesDatabase.MAILDROP, () => Assert.True(idcim.send(true)));

            // The sender's display name is dropped, recipients are joined by ", ", and the
            // attachment is copied beside mail.txt.
            Assert.Equal("From: dds@fab\r\nSendTo: a@fab, b@fab\r\nCopyTo: c@fab\r\nBlindCopyTo: d@fab\r\nsubject: notes\r\n\r\nbody",
                File.ReadAllText(asNew.Single(s => s.EndsWith("mail.txt"))));
            Assert.Equal("log", File.ReadAllText(asNew.Single(s => s.EndsWith("log.txt"))));
        }

        [Fact]
        public void SuperNotes_finds_a_mail_and_saves_its_attachments_of_the_listed_types()
        {
            string sSubject = "supernotes " + Guid.NewGuid();
            BodyBuilder bb = new BodyBuilder { TextBody = "see attached" };
            bb.Attachments.Add("result.pdf", new byte[] { 1, 2, 3 }, new ContentType("application", "pdf"));
            bb.Attachments.Add("note.txt", new byte[] { 4 }, new ContentType("text", "plain"));
            // Its file name climbs out of the save folder; the assertions below expect it not to
            // be among the saved files.
            bb.Attachments.Add("outside.pdf", new byte[] { 5 }, new ContentType("application", "pdf")).ContentDisposition.FileName = "../../../outside.pdf";
            MimeMessage mm = new MimeMessage(new[] { new MailboxAddress("Line", "line@fab") }, new[] { new MailboxAddress("", ACCOUNT) }, sSubject, bb.ToMessageBody());
            using (ImapClient ic = OpenTestMailbox()) ic.Inbox.Append(mm, MessageFlags.Seen);

            IDCIMessage idcim = GetMessage("SuperNotesServiceProvider");
            idcim.open(false);
            DateTime dt = DateTime.Today;
            // A sender that doesn't match gives no result; the right sender with a range from
            // yesterday to today gives exactly one id.
            Assert.Empty(idcim.receive(false, "INBOX", "subject", sSubject, "from", "nobody@fab", dt, dt, null, null, "I"));
            string sID = idcim.receive(false, "INBOX", "subject", sSubject, "from", "line@fab", dt.AddDays(-1), dt, null, null, "I").Single();
            // With "D" in place of "I" as the last argument, the same search must not return that
            // id.
            Assert.DoesNotContain(sID, idcim.receive(false, "INBOX", "subject", sSubject, null, null, dt, dt, null, null, "D"));

            // Only application/pdf attachments are asked for: note.txt is left out, and by the
            // Single below, outside.pdf is too.
            string[] asSaved = idcim.getAttachments(sID, new[] { "application/pdf" });
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(asSaved.Single()));
            // A saved name is the message id, the attachment's index and its name, as in
            // "<id>_1_result.pdf".
            Assert.EndsWith("/" + sID + "_1_result.pdf", asSaved[0]);
            File.Delete(asSaved[0]);
            // After getAttachments, Subject and Body hold the fetched mail's values.
            Assert.Equal(sSubject, idcim.Subject);
            Assert.Equal("see attached", idcim.Body.TrimEnd());
            idcim.close();
        }

        [Fact]
        public void SuperNotes_open_fails_on_a_rejected_logon()
        {
            IDCIMessage idcim = GetMessage("SuperNotesServiceProvider", s_ctx.Value.GetObject("IDCIConfiguration"), "", ACCOUNT, "wrong-pw");
            // The ?. turns a missing exception into a null message, so the assertion fails instead
            // of throwing NullReferenceException.
            Assert.Contains("CmdLogOn() is failed", Record.Exception(() => idcim.open(false))?.Message);
        }

        [Fact]
        public void Send_without_SentTo_fails_as_each_provider_says()
        {
            IDCIMessage idcim = GetMessage("DominoNotesServiceProvider");
            idcim.Subject = "s";
            // Domino checks for recipients and throws ArgumentException, while SuperNotes rejects
            // send altogether.
            Assert.Contains("SentTo is null", Assert.Throws<ArgumentException>(() => idcim.send(true)).Message);
            Assert.Throws<NotSupportedException>(() => GetMessage("SuperNotesServiceProvider").send(true));
        }
    }
}
