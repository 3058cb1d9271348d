/*
 * Sends mail through a Domino Notes COM session. open initializes a session with the ID password
 * and opens the current user's mail database; send then creates a document, fills From, SendTo,
 * CopyTo, BlindCopyTo, subject and a rich-text body with embedded attachments, and sends it. The
 * password comes from the configuration's global parameter map when it holds the key, otherwise
 * from the constructor argument. close drops the COM references and forces a collection; receive
 * and getAttachments only throw.
 */
using System;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.impl
{
	using Domino;	// for COM+ Drom.

	using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;

	partial class DominoNotesServiceProvider : IDCIMessage
	{
		#region Notes

		private NotesDatabase m_ndb = null;
		private NotesDbDirectory m_ndd = null;
		private NotesSessionClass m_nsc = null;

		private string m_sIDPassword;

		#endregion

		#region Commons

		/// <summary> CAN-OPEN
		/// </summary>
		/// <remarks></remarks>
		private DominoNotesServiceProvider (IDCIConfiguration idcic, string sIDPassword)
		{
			m_idcic = idcic;
			// The configured value takes precedence; if that entry is not a string, the "as" cast
			// leaves the password null.
			m_sIDPassword = (m_idcic.GlobalParamMap.ContainsKey ("dds.message.notes.id_password")) ? m_idcic.GlobalParamMap["dds.message.notes.id_password"] as string : sIDPassword;
		}

		#endregion
		

		#region IDCIMessage Members

		private IDCIConfiguration m_idcic;
		
		public bool send (bool IsClosedAfter)
		{
			// With IsForced false an existing session is reused, so only the first call, or the
			// first after close, builds one.
			open (false);
			try
			{
				// When no mail database was opened, send returns false; the finally block still
				// runs and closes the session if asked.
				if (null == m_ndb) return false;

				NotesDocument nd = m_ndb.CreateDocument ();

                    if (null != MailFrom) {
                        // Only the text before the first comma becomes the sender, so "a,b" yields
                        // "a".
                        int iCommaLoc = MailFrom.IndexOf (',');
                        if (-1 != iCommaLoc) {
                            nd.AppendItemValue ("From", MailFrom.Substring (0, iCommaLoc));
                        } else {
                            nd.AppendItemValue ("From", MailFrom);
                        }
                    }
                    else
                        nd.AppendItemValue ("From", "dds.sender@mail.example");
				
					// SendTo and Subject are required: a null one throws ArgumentException after
					// the document is created, and nothing is sent.
					if (null != SentTo) nd.AppendItemValue ("SendTo", SentTo); else throw new ArgumentException ("DCINotesServiceProvider.send(): SentTo is null!");
					if (null != CCTo) nd.AppendItemValue ("CopyTo", CCTo);
					if (null != BCCTo) nd.AppendItemValue ("BlindCopyTo", BCCTo);
					if (null != Subject) nd.AppendItemValue ("subject", Subject); else throw new ArgumentException ("DCINotesServiceProvider.send(): Subject is null!");
					NotesRichTextItem nrti = nd.CreateRichTextItem ("body");
		
					// default:	텍스트	& MIME셋은 text/plain이 됨
					nrti.AppendText (Body);
		
					if (null != Attachments)
					{
						foreach (string s in Attachments)
						{
							// Null entries are skipped, so a sparse array still attaches every
							// non-null path.
							if (null == s) continue;
							// default:	에 첨부파일이 있었다 -_-; EMBED_OBJECT	& MIME셋은 multipart/mixed가 됨
							// Object attachment			[ default ]
							nrti.EmbedObject (EMBED_TYPE.EMBED_ATTACHMENT, "", s, "");
						} // if ( iAttach > 0 );
					}
		
					object oSaveOpt = "";

					nd.Send (false, ref oSaveOpt);	// shared ownership would be required at the top-most folder of 'conf'
					nd = null;
			} finally {
				// Runs after every send, successful or not, so the released COM objects are
				// collected.
				GC.Collect ();

				if (IsClosedAfter) close ();
			}

			return true;

		}

		public string[] getAttachments (string sMailID, string[] sMIMEMatch) { throw new NotSupportedException("send-only Notes provider"); }

		public string[] receive (bool IsClosedAfter, params object[] aoFilterParam)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public void open (bool IsForced)
		{
			// IsForced true replaces any current session with a new one.
			if (!IsForced && null != m_nsc) return;
			m_nsc = new NotesSessionClass ();
			m_nsc.Initialize (m_sIDPassword);
			m_ndd = m_nsc.GetDbDirectory (m_nsc.UserName);
			m_ndb = m_ndd.OpenMailDatabase ();
		}

		public void close ()
		{
			m_ndb = null;
			m_ndd = null;
			m_nsc = null;
			GC.Collect ();	// 내부에서 넘겨준 core library object들을 meaningfull하지 않게 날려버릴수 있음.
		                    // : OfficeServiceProvider만 사용하지 말구, NotesServiceProvider만 유일하게 사용한 dll이라면, 이 method 는 빼버려도 된다. 왜냐하면 만들어진 core object가 없는 경지니까..ㅋㅋ
		}

		public string MailFrom { get; set; }

		public string[] SentTo { get; set; }

		public string[] CCTo { get; set; }

		public string[] BCCTo { get; set; }

		public string Subject { get; set; }

		public string Body { get; set; }

		public string[] Attachments { get; set; }

		public int SyncConnectionTimeout { get; set; }

		#endregion

	}
}
