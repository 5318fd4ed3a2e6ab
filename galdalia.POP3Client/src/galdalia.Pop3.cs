/*
 * Wraps a POP3 mailbox so a caller can walk its messages one at a time. OpenInbox connects,
 * authenticates and resets the cursor; each NextEmail advances it and loads that message's size
 * and headers, after which GetMessage downloads the raw message, keeps its bytes and parses it.
 * From, To, Subject, Body and MultipartEnumerator read the parsed message and so need GetMessage
 * first, while MessageId reads only the headers NextEmail loaded. DeleteEmail marks the current
 * message and CloseConnection ends the session.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using MailKit.Security;
using MimeKit;

namespace galdalia.Pop3
{
	/// <summary>
	/// One POP3 mailbox: the dialogue goes through MailKit, the message is parsed by MimeKit.
	/// </summary>
	public class Pop3Client
	{
		public string Host;
		public string Login;
		/// <summary>
		/// Set by NextEmail to the current message's size in bytes, as text; empty before the first
		/// message.
		/// </summary>
		public string size = "";
		private string Password;
		private int Port;
		private MailKit.Net.Pop3.Pop3Client client = null;
		/// <summary>
		/// Cursor into the mailbox; -1 before the first NextEmail, so the first call moves it to 0.
		/// </summary>
		private int index = -1;
		private MimeMessage message = null;
		private HeaderList headers = null;
		private byte[] body = null;

		public Pop3Client(string login, string password, string host, int port)
		{
			Login = login;
			Password = password;
			Host = host;
			Port = port;
		}

		public bool OpenInbox()
		{
			client = new MailKit.Net.Pop3.Pop3Client();
			try
			{
				// SecureSocketOptions.None keeps the session on a plain connection without TLS.
				client.Connect(Host, Port, SecureSocketOptions.None);
				client.Authenticate(Login, Password);
			}
			catch
			{
				// The caller only closes a mailbox that opened.
				client.Dispose();
				// Rethrowing keeps the original error for the caller once the client is released.
				throw;
			}
			index = -1;
			// Authentication failures already threw above, so this reports the session state after
			// success.
			return client.IsAuthenticated;
		}

		public bool NextEmail()
		{
			// Pre-increment: with 3 messages the calls return indexes 0, 1 and 2, and the fourth
			// call reaches 3 and gives false, leaving index at Count.
			if (++index >= client.Count) return false;
			size = client.GetMessageSize(index).ToString();
			headers = client.GetMessageHeaders(index);
			return true;
		}

		public void GetMessage()
		{
			// The raw stream is copied first so Body holds the message exactly as the server sent
			// it; the same buffer is then rewound and parsed.
			MemoryStream ms = new MemoryStream();
			using (Stream s = client.GetStream(index))
				s.CopyTo(ms);
			body = ms.ToArray();
			ms.Position = 0;
			message = MimeMessage.Load(ms);
		}

		public string From { get { return message.Headers[HeaderId.From]; } }
		public string To { get { return message.Headers[HeaderId.To]; } }
		public string Subject { get { return message.Headers[HeaderId.Subject]; } }
		/// <summary>
		/// Reads the headers loaded by NextEmail, so it works without downloading the full message.
		/// </summary>
		public string MessageId { get { return headers[HeaderId.MessageId]; } }
		public byte[] Body { get { return body; } }

		public IEnumerator MultipartEnumerator
		{
			// Each part that MimeKit's BodyParts yields is wrapped in a Pop3Component; the list is
			// built anew on every get.
			get { return message.BodyParts.Select(part => new Pop3Component(part)).ToList().GetEnumerator(); }
		}

		public void DeleteEmail()
		{
			// Only marks the current message; the POP3 server removes it when the session ends
			// with QUIT.
			client.DeleteMessage(index);
		}

		public void CloseConnection()
		{
			// Passing true sends QUIT, which commits the deletions marked by DeleteEmail.
			client.Disconnect(true);
			client.Dispose();
		}
	}

	/// <summary>
	/// One leaf MIME part of a message.
	/// </summary>
	public class Pop3Component
	{
		private MimeEntity entity;

		public Pop3Component(MimeEntity part)
		{
			entity = part;
		}

		public string ContentType { get { return entity.ContentType.MimeType; } }
		public string CharSet { get { return entity.ContentType.Charset; } }
		public string ContentTransferEncoding { get { return entity.Headers[HeaderId.ContentTransferEncoding]; } }
		public string ContentDescription { get { return entity.Headers[HeaderId.ContentDescription]; } }
		public string ContentLocation { get { return entity.Headers[HeaderId.ContentLocation]; } }
		/// <summary>
		/// A part without a Content-Disposition header gives null here, while Name and Filename
		/// fall back to empty strings.
		/// </summary>
		public string ContentDisposition { get { return entity.ContentDisposition == null ? null : entity.ContentDisposition.Disposition; } }
		public string Name { get { return entity.ContentType.Name ?? ""; } }
		public string Filename { get { return (entity.ContentDisposition == null ? null : entity.ContentDisposition.FileName) ?? ""; } }

		/// <summary>
		/// An attachment, or any part that is not text.
		/// </summary>
		public bool IsFile { get { return entity.IsAttachment || !(entity is TextPart); } }

		public string GetDecodeDataAsString()
		{
			TextPart text = entity as TextPart;
			// Text gives the content decoded with its charset; a non-text part gives an empty
			// string.
			return text != null ? text.Text : "";
		}

		public byte[] GetDecodeDataAsByte()
		{
			MemoryStream ms = new MemoryStream();
			// A MIME part's content is decoded from its transfer encoding, an embedded message is
			// written out whole, and anything else gives an empty array.
			if (entity is MimePart && ((MimePart)entity).Content != null)
				((MimePart)entity).Content.DecodeTo(ms);
			else if (entity is MessagePart)
				((MessagePart)entity).Message.WriteTo(ms);
			return ms.ToArray();
		}
	}
}
