// Stand-in for the Lotus Notes COM classes (namespace Domino), written for DDSCore from its callers.
using System;

namespace Domino
{
    public enum EMBED_TYPE { EMBED_ATTACHMENT = 1454 }

    public class NotesSessionClass
    {
        public void Initialize(string sIdPassword) { throw new NotImplementedException("Messaging providers (IDCIMessage): SMTP, DCIMail, SMS, Notes, SuperNotes"); }
        public string UserName { get { throw new NotImplementedException(); } }
        public NotesDbDirectory GetDbDirectory(string sServer) { throw new NotImplementedException(); }
    }

    public class NotesDbDirectory
    {
        public NotesDatabase OpenMailDatabase() { throw new NotImplementedException(); }
    }

    public class NotesDatabase
    {
        public NotesDocument CreateDocument() { throw new NotImplementedException(); }
    }

    public class NotesDocument
    {
        public object AppendItemValue(string sItem, object oValue) { throw new NotImplementedException(); }
        public NotesRichTextItem CreateRichTextItem(string sName) { throw new NotImplementedException(); }
        public void Send(object oAttachForm, ref object oRecipients) { throw new NotImplementedException(); }
    }

    public class NotesRichTextItem
    {
        public void AppendText(string sText) { throw new NotImplementedException(); }
        public object EmbedObject(EMBED_TYPE et, string sClass, string sSource, string sName) { throw new NotImplementedException(); }
    }
}
