/*
 * Runs the mail service end to end against a local POP3 server and SQL Server, and checks MyFile's
 * file helpers. The service test drops raw messages into the server's maildir, writes the settings
 * file the service reads, starts the service through ServiceBase's protected OnStart, and polls
 * the Application event log to count timer passes. The service first points at an unreachable
 * database so a pass fails without stopping it, then at the real one. After OnStop the test checks
 * the stored mail rows, their MIME parts, the part files in the attachment folder, and that the
 * mailbox was emptied.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using DataAccess.dbHelper;
using galdalia.POP3Client;
using Xunit;

namespace Tests
{
	public class ServiceTests
	{
		// Maildir of the dovecot that stubs/dovecot/dovecot.conf sets up.
		private const string MailRoot = "/tmp/backend-dovecot/mail/";
		// The system directory, where the service reads its settings: under MONO_IOMAP=all, "\name" is "/name".
		private const string Settings = "/BC_POP3Client.xml";

		private static byte[] PutMail(string box, string name, string text)
		{
			// Line ends become CRLF before storing, so these bytes must equal what the service
			// later saves as Source.
			byte[] bytes = Encoding.ASCII.GetBytes(text.Replace("\n", "\r\n"));
			File.WriteAllBytes(MailRoot + box + "/new/" + name, bytes);
			return bytes;
		}

		/// <summary>
		/// OnStart and OnStop are protected on ServiceBase, so they are found by reflection on that
		/// type and invoked directly.
		/// </summary>
		private static void Call(System.ServiceProcess.ServiceBase service, string method, params object[] args)
		{
			typeof(System.ServiceProcess.ServiceBase).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
		}

		private static int Logged(DateTime start, string text)
		{
			// Without an Application log nothing counts, and the polling loops below just run to
			// their limit.
			if (!EventLog.Exists("Application")) return 0;
			return new EventLog("Application").Entries.Cast<EventLogEntry>()
				.Count(e => e.TimeWritten >= start && e.Message.Contains(text));
		}

		[Fact]
		public void TimerPassStoresMailAndPartsFilesThePartsDeletesMailAndLogsABadAccount()
		{
			string attach = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
			byte[] plain = PutMail("box1", "1.plain", "From: a@test\nTo: box1@test\nSubject: plain\nMessage-ID: <plain@test>\n\nJust text.\n");
			// Matches the plain message in length and differs only in Message-ID and file name.
			byte[] other = PutMail("box1", "3.other", "From: a@test\nTo: box1@test\nSubject: plain\nMessage-ID: <other@test>\n\nJust text.\n");
			// Encoded-word headers, a base64 text part in a non-default charset and a binary
			// attachment exercise header decoding and both kinds of part.
			byte[] multi = PutMail("box1", "2.multi", "From: =?koi8-r?B?6dfBzg==?= <ivan@test>\nTo: box1@test\n"
				+ "Subject: =?koi8-r?B?8NLJ18XU?=\nMessage-ID: <multi@test>\nMIME-Version: 1.0\n"
				+ "Content-Type: multipart/mixed; boundary=\"XX\"\n\n--XX\nContent-Type: text/plain; charset=koi8-r\n"
				+ "Content-Transfer-Encoding: base64\n\n1MXL09Q=\n--XX\nContent-Type: application/octet-stream; name=\"data.bin\"\n"
				+ "Content-Transfer-Encoding: base64\nContent-Disposition: attachment; filename=\"data.bin\"\n\nAAECAwQF/w==\n--XX--\n");
			string settings = "<BC_POP3Client><Interval>1</Interval><Pop3>"
				+ "<Account login=\"box1\" password=\"box1pass\" host=\"127.0.0.1\" port=\"11110\" />"
				+ "<Account login=\"box2\" password=\"wrong\" host=\"127.0.0.1\" port=\"11110\" /></Pop3>"
				+ "<sqlConnection>{0}</sqlConnection>"
				+ "<AttachFolder>" + attach + "</AttachFolder><DeleteMessage>yes</DeleteMessage></BC_POP3Client>";
			// The first settings use a port other than the test database's, with a one-second
			// timeout, so passes fail quickly.
			File.WriteAllText(Settings, string.Format(settings, "Server=127.0.0.1,14339;User ID=sa;Password=Secret#1;Connect Timeout=1"));
			// One second back so entries written in the same second as the start still count.
			DateTime start = DateTime.Now.AddSeconds(-1);

			Service service = new Service();
			Call(service, "OnStart", new object[] { new string[0] });
			// While the database cannot be reached, the passes fail and go on.
			for (int i = 0; i < 60 && Logged(start, "SqlException") < 1; i++)
				Thread.Sleep(500);
			// Rewritten while the service runs, so the later passes use the real database.
			File.WriteAllText(Settings, string.Format(settings, DbHelperTests.ConnectionString));
			// Each pass logs the account with the wrong password, so two entries mean two passes.
			for (int i = 0; i < 120 && Logged(start, "login: box2;") < 2; i++)
				Thread.Sleep(500);
			Call(service, "OnStop");
			File.Delete(Settings);

			SQLServer sql = new SQLServer(DbHelperTests.ConnectionString);
			sql.Connection.Open();
			DataTable mails = sql.SqlAsDataTable("SELECT id, [From], Subject, Source, MessageID FROM mail WHERE MessageID IN ('<plain@test>', '<multi@test>', '<other@test>') ORDER BY MessageID");
			// Ordered by MessageID, the rows come as multi, other, plain.
			Assert.Equal(3, mails.Rows.Count);
			Assert.Equal("Иван <ivan@test>", mails.Rows[0]["From"]);
			Assert.Equal("Привет", mails.Rows[0]["Subject"]);
			Assert.Equal(multi, mails.Rows[0]["Source"]);
			// Of the same size as plain, yet another message.
			Assert.Equal(other, mails.Rows[1]["Source"]);
			Assert.Equal(plain, mails.Rows[2]["Source"]);

			int id = (int)mails.Rows[0]["id"];
			DataTable parts = sql.SqlAsDataTable("SELECT id, tData, bData, FilePath FROM mail_attachment WHERE MailId = @id ORDER BY id", new System.Data.SqlClient.SqlParameter("@id", id));
			Assert.Equal(2, parts.Rows.Count);
			Assert.Equal("текст", parts.Rows[0]["tData"]);
			byte[] data = { 0, 1, 2, 3, 4, 5, 255 };
			Assert.Equal(data, parts.Rows[1]["bData"]);
			// The text part is written in code page 1251 to a .txt file inside a folder named by
			// the mail id.
			Assert.Equal(Encoding.GetEncoding(1251).GetBytes("текст"), File.ReadAllBytes(attach + id + "/" + parts.Rows[0]["id"] + ".txt"));
			Assert.Equal(data, File.ReadAllBytes(attach + id + "/" + parts.Rows[1]["id"] + ".bin"));
			// The stored FilePath has a backslash before the file name.
			Assert.Equal(attach + id + "\\" + parts.Rows[1]["id"] + ".bin", parts.Rows[1]["FilePath"]);

			// With DeleteMessage set to yes, no message is left in new or cur.
			Assert.Empty(Directory.GetFiles(MailRoot + "box1/new").Concat(Directory.GetFiles(MailRoot + "box1/cur")));
		}

		[Fact]
		public void MyFileWritesWindows1251TextAndBytesAppendingOrReplacing()
		{
			string path = Path.GetTempFileName();

			// The text is stored in code page 1251; with true the next call appends, with false it
			// replaces the file.
			Assert.True(MyFile.SetFileContent(path, "Привет"));
			Assert.True(MyFile.SetFileContent(path, " мир", true));
			Assert.Equal(Encoding.GetEncoding(1251).GetBytes("Привет мир"), File.ReadAllBytes(path));
			// GetFileContent ends the text it reads with a newline.
			Assert.Equal("Привет мир\n", MyFile.GetFileContent(path));
			Assert.True(MyFile.SetFileContent(path, "новый", false));
			Assert.Equal("новый\n", MyFile.GetFileContent(path));

			Assert.True(MyFile.SetFileContent(path, new byte[] { 1, 2, 3 }));
			// With count 1 only the first byte of { 9, 8 }, that is 9, is appended.
			Assert.True(MyFile.SetFileContent(path, new byte[] { 9, 8 }, FileMode.Append, 1));
			// Writing { 1, 2, 3 } did not truncate the file: it replaced the first three of the
			// five 1251 bytes of 'новый', so 'ый' remains, followed by the appended 9.
			Assert.Equal(new byte[] { 1, 2, 3 }.Concat(Encoding.GetEncoding(1251).GetBytes("ый")).Concat(new byte[] { 9 }), MyFile.GetFileAsBinary(path));
			File.Delete(path);
			// A missing file reads as null rather than throwing.
			Assert.Null(MyFile.GetFileAsBinary(path));
		}
	}
}
