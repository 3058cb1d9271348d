// Stand-in for the Lotus Notes COM classes (namespace Domino), written for DDSCore from its callers; the user's mail database delivers into a local mail-drop folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Domino
{
    public enum EMBED_TYPE { EMBED_ATTACHMENT = 1454 }

    public class NotesSessionClass
    {
        private string m_sUserName;

        /// <summary>Opens the session with the password of the user's ID; an empty one is refused.</summary>
        public void Initialize(string sIdPassword)
        {
            if (string.IsNullOrEmpty(sIdPassword)) throw new COMException("Notes error: Wrong Password. (Passwords are case sensitive - be sure to use correct upper and lower case.)");
            m_sUserName = "CN=" + Environment.UserName + "/O=DDS";
        }

        public string UserName { get { return m_sUserName ?? throw new COMException("Notes error: the session is not initialized"); } }

        public NotesDbDirectory GetDbDirectory(string sServer) { return new NotesDbDirectory(); }
    }

    public class NotesDbDirectory
    {
        public NotesDatabase OpenMailDatabase() { return new NotesDatabase(); }
    }

    /// <summary>The user's mail database: documents sent from it go to maildrop/notes/ beside the program.</summary>
    public class NotesDatabase
    {
        public static readonly string MAILDROP = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "maildrop", "notes");

        public NotesDocument CreateDocument() { return new NotesDocument(); }
    }

    public class NotesDocument
    {
        private readonly List<KeyValuePair<string, string[]>> m_lItems = new List<KeyValuePair<string, string[]>>();
        private readonly List<NotesRichTextItem> m_lRichText = new List<NotesRichTextItem>();

        /// <summary>The value is a string or a string array.</summary>
        public object AppendItemValue(string sItem, object oValue)
        {
            string[] asValue = oValue as string[] ?? new[] { Convert.ToString(oValue) };
            m_lItems.Add(new KeyValuePair<string, string[]>(sItem, asValue));
            return asValue;
        }

        public NotesRichTextItem CreateRichTextItem(string sName)
        {
            NotesRichTextItem nrti = new NotesRichTextItem(sName);
            m_lRichText.Add(nrti);
            return nrti;
        }

        /// <summary>Delivers the document: a folder in the mail drop with mail.txt (the items as "Name: v1, v2",
        /// then each rich-text item after an empty line) and the embedded files. The recipients are those given,
        /// else the SendTo item.</summary>
        public void Send(object oAttachForm, ref object oRecipients)
        {
            string[] asTo = oRecipients as string[] ?? (string.IsNullOrEmpty(oRecipients as string) ? null : new[] { (string)oRecipients });
            if (asTo == null) asTo = m_lItems.Where(kv => kv.Key.Equals("SendTo", StringComparison.OrdinalIgnoreCase)).SelectMany(kv => kv.Value).ToArray();
            if (asTo.Length == 0) throw new COMException("Notes error: No names found to send mail to");

            string sFolder = Path.Combine(NotesDatabase.MAILDROP, string.Format("{0:yyyyMMddHHmmssfff}_{1}", DateTime.Now, Guid.NewGuid().ToString("N").Substring(0, 8)));
            Directory.CreateDirectory(sFolder);
            StringBuilder sb = new StringBuilder();
            foreach (var kv in m_lItems) sb.AppendFormat("{0}: {1}\r\n", kv.Key, string.Join(", ", kv.Value));
            foreach (NotesRichTextItem nrti in m_lRichText)
            {
                sb.AppendFormat("\r\n{0}", nrti.Text);
                foreach (var kv in nrti.Files) File.WriteAllBytes(Path.Combine(sFolder, kv.Key), kv.Value);
            }
            File.WriteAllText(Path.Combine(sFolder, "mail.txt"), sb.ToString());
        }
    }

    public class NotesRichTextItem
    {
        internal NotesRichTextItem(string sName) { Name = sName; }

        internal string Name { get; private set; }
        internal string Text { get; private set; } = "";
        internal readonly List<KeyValuePair<string, byte[]>> Files = new List<KeyValuePair<string, byte[]>>();

        public void AppendText(string sText) { Text += sText; }

        /// <summary>Reads the file now, as Notes does; it is kept under its own file name.</summary>
        public object EmbedObject(EMBED_TYPE et, string sClass, string sSource, string sName)
        {
            Files.Add(new KeyValuePair<string, byte[]>(Path.GetFileName(sSource), File.ReadAllBytes(sSource)));
            return this;
        }
    }
}
