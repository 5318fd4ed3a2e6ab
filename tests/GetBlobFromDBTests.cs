/*
 * Drives the GetBlobFromDB dialogs as a user would, reaching their private controls through
 * reflection. Connect starts a Windows Forms timer that answers the modal ConnectionDlg shown from
 * the GetBlobDlg constructor: it fills server, login and the next password, clicks Connect and
 * closes any connection-error box. Browse then picks database, table and row, and SaveAs answers
 * the Save As dialog with a temporary path and reads back the file. The tests check the retry
 * after a wrong password, which fields and ids are listed, and that saved fields match what
 * AddPart inserted.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using DataAccess.dbHelper;
using GetBlobFromDB;
using Xunit;

namespace Tests
{
	public class GetBlobFromDBTests
	{
		private static T Get<T>(object owner, string field)
		{
			// With these flags GetField finds private fields declared on the owner's own type
			// only, not on its base classes.
			return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		// Answers the modal dialogs: on each tick, step sees every open form.
		private static Timer Answer(Action<Form> step)
		{
			// A Windows Forms timer ticks through the message loop, so it keeps firing while a
			// modal dialog runs its own loop.
			Timer timer = new Timer();
			timer.Interval = 200;
			// OpenForms is copied first because step may close a form while the forms are walked.
			timer.Tick += delegate { foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) step(form); };
			timer.Start();
			return timer;
		}

		// Builds GetBlobDlg as Main does. Its constructor shows ConnectionDlg, where each password is
		// tried in turn; log tells what the user saw.
		private static GetBlobDlg Connect(List<string> log, params string[] passwords)
		{
			int tried = 0;
			// True while a click is queued, so later ticks do not refill the boxes before that
			// click has run.
			bool waiting = false;
			Timer timer = Answer(form => {
				ConnectionDlg dlg = form as ConnectionDlg;
				// Only a visible form with the connection-error caption counts, the box
				// IsConnection(true) shows on failure.
				if (dlg == null && form.Visible && form.Text == "Ошибка соединения")
				{
					log.Add("message");
					form.Close();
				}
				else if (dlg != null && !waiting && tried < passwords.Length)
				{
					// From the second password on, records whether the dialog reports a connection
					// after the previous failure.
					if (tried > 0) log.Add("still open, connected: " + dlg.IsConnection);
					SQLConnectionCtrl.SQLConnectionCtrl ctrl = Get<SQLConnectionCtrl.SQLConnectionCtrl>(dlg, "ConnCtrl");
					Get<TextBox>(ctrl, "textServer").Text = "127.0.0.1,14330";
					Get<TextBox>(ctrl, "textLogin").Text = "sa";
					Get<TextBox>(ctrl, "textPassword").Text = passwords[tried++];
					waiting = true;
					// The click runs later from the dialog's message queue rather than inside the
					// tick; waiting clears only once it returns, after any error box it opened has
					// been closed.
					dlg.BeginInvoke((MethodInvoker)delegate { Get<Button>(dlg, "buttonConnect").PerformClick(); waiting = false; });
				}
			});
			// The constructor returns once the connection dialog is done, so the timer can stop
			// right after.
			GetBlobDlg blob = new GetBlobDlg();
			timer.Stop();
			blob.Show();
			return blob;
		}

		private static GetBlobDlg Browse(int id)
		{
			GetBlobDlg blob = Connect(new List<string>(), "Secret#1");
			// Set in this order because the table and id lists are filled from the choice made
			// before them.
			Get<ComboBox>(blob, "comboDBName").SelectedItem = "dprt01";
			Get<ComboBox>(blob, "comboTableName").SelectedItem = "mail_attachment";
			Get<ComboBox>(blob, "comboId").SelectedItem = id.ToString();
			return blob;
		}

		private static int AddPart(string text, byte[] data)
		{
			SQLServer sql = new SQLServer(DbHelperTests.ConnectionString);
			sql.Connection.Open();
			sql.SqlVoid("INSERT INTO mail_attachment (MailId, ContentType, tData, bData) VALUES (0, 'text/plain', @text, @data)",
				new SqlParameter("@text", text), new SqlParameter("@data", data));
			// Read on the same connection right after the insert, giving this row's id.
			int id = sql.last_autoid();
			sql.Connection.Close();
			return id;
		}

		private static byte[] SaveAs(GetBlobDlg blob, string field)
		{
			Get<ComboBox>(blob, "comboFieldName").SelectedItem = field;
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
			bool saved = false;
			Timer timer = Answer(form => {
				// saved stops a later tick from filling the dialog again before it has closed.
				if (saved || form.Text != "Save As" || !form.Visible) return;
				// The editable combo box on the dialog takes the file name.
				form.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
				saved = true;
				form.Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
			});
			// PerformClick returns only after the modal Save As dialog has closed, so the file can
			// be read at once.
			Get<Button>(blob, "buttonSaveAs").PerformClick();
			timer.Stop();
			byte[] bytes = File.ReadAllBytes(path);
			File.Delete(path);
			return bytes;
		}

		[Fact]
		public void AWrongPasswordKeepsTheDialogOpenAndTheRightOneListsTheDatabases()
		{
			List<string> log = new List<string>();
			GetBlobDlg blob = Connect(log, "wrong", "Secret#1");

			// One error box for the wrong password, then the dialog still open and reporting no
			// connection before the second try.
			Assert.Equal(new[] { "message", "still open, connected: False" }, log);
			Assert.True(blob.Visible);
			Assert.Contains("dprt01", Get<ComboBox>(blob, "comboDBName").Items.Cast<string>());
			Assert.Equal("127.0.0.1,14330", Get<Label>(blob, "labelServer").Text);
			blob.Close();
		}

		[Fact]
		public void ChoosingTableAndIdListsLongFieldsIdsAndTheRowsShortFields()
		{
			int id = AddPart("текст", new byte[] { 1, 2 });
			// A table whose key is not named id.
			string note = "note_" + Guid.NewGuid().ToString("N");
			SQLServer sql = new SQLServer(DbHelperTests.ConnectionString);
			sql.Connection.Open();
			sql.SqlVoid("CREATE TABLE " + note + " ([code] varchar(10) PRIMARY KEY, [body] text)");
			sql.SqlVoid("INSERT INTO " + note + " VALUES ('n1', 'one')");
			sql.Connection.Close();
			GetBlobDlg blob = Browse(id);

			// The field list holds the long columns in table order, while RowInfo shows the short
			// ones as '[name]= value' lines without tData.
			Assert.Equal(new[] { "Name", "FileName", "tData", "bData", "FilePath" }, Get<ComboBox>(blob, "comboFieldName").Items.Cast<string>());
			Assert.Contains(id.ToString(), Get<ComboBox>(blob, "comboId").Items.Cast<string>());
			string row = Get<TextBox>(blob, "RowInfo").Text;
			Assert.Contains("[id]= " + id + "\r\n", row);
			Assert.Contains("[ContentType]= text/plain\r\n", row);
			Assert.DoesNotContain("tData", row);

			// A table keyed by code rather than id still gets its key values listed.
			Get<ComboBox>(blob, "comboTableName").SelectedItem = note;
			Assert.Equal(new[] { "n1" }, Get<ComboBox>(blob, "comboId").Items.Cast<string>());
			blob.Close();
		}

		[Fact]
		public void SaveAsWritesTheChosenFieldOfTheRow()
		{
			// Holds 0, 255 and CR LF, so any text conversion of bData would change the bytes.
			byte[] data = { 0, 1, 2, 255, 13, 10, 0 };
			GetBlobDlg blob = Browse(AddPart("текст", data));

			Assert.Equal(data, SaveAs(blob, "bData"));
			// tData comes back encoded with Encoding.Default.
			Assert.Equal(Encoding.Default.GetBytes("текст"), SaveAs(blob, "tData"));
			blob.Close();
		}
	}
}
