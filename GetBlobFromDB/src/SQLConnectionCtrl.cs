/*
 * Lets a user enter a SQL Server address, login and password and checks them by opening a real
 * connection. IsConnection(true) builds a connection string from the three text boxes, opens and
 * closes a connection with it, and only on success stores it as a SqlConnectionString, which
 * ConnectionString then returns. IsConnection() just reports whether such a string has been
 * stored. IsValidConnectionString checks any given string the same way without touching the stored
 * one.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data.SqlClient;


namespace SQLConnectionCtrl
{
	/// <summary>
	/// A SQL Server connection string, held by its parts.
	/// </summary>
	public class SqlConnectionString
	{
		/// <summary>
		/// Holds every part of the parsed string; Server and Database read from it and
		/// ConnectionString rebuilds the whole text from it, so a changed Database shows up there.
		/// </summary>
		private SqlConnectionStringBuilder builder;

		public SqlConnectionString(string strConn)
		{
			// Parsing happens here, so a malformed string throws from the constructor rather than
			// later.
			builder = new SqlConnectionStringBuilder(strConn);
		}

		public string Server
		{
			get{ return builder.DataSource; }
		}

		public string Database
		{
			get{ return builder.InitialCatalog; }
			set{ builder.InitialCatalog = value; }
		}

		public string ConnectionString
		{
			get{ return builder.ConnectionString; }
		}
	}

	public class SQLConnectionCtrl : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.Label labelServer;
		private System.Windows.Forms.Label labelLogin;
		private System.Windows.Forms.Label labelPassword;
		private System.Windows.Forms.TextBox textServer;
		private System.Windows.Forms.TextBox textLogin;
		private System.Windows.Forms.TextBox textPassword;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Stays null until a connection attempt succeeds; it is the only state IsConnection()
		/// looks at.
		/// </summary>
		private SqlConnectionString m_ConnStr = null;

		public SQLConnectionCtrl()
		{
			// This call is required by the Windows.Forms Form Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.labelServer = new System.Windows.Forms.Label();
			this.labelLogin = new System.Windows.Forms.Label();
			this.labelPassword = new System.Windows.Forms.Label();
			this.textServer = new System.Windows.Forms.TextBox();
			this.textLogin = new System.Windows.Forms.TextBox();
			this.textPassword = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// labelServer
			// 
			this.labelServer.Location = new System.Drawing.Point(8, 24);
			this.labelServer.Name = "labelServer";
			this.labelServer.TabIndex = 0;
			this.labelServer.Text = "Сервер:";
			// 
			// labelLogin
			// 
			this.labelLogin.Location = new System.Drawing.Point(8, 64);
			this.labelLogin.Name = "labelLogin";
			this.labelLogin.TabIndex = 2;
			this.labelLogin.Text = "Логин:";
			// 
			// labelPassword
			// 
			this.labelPassword.Location = new System.Drawing.Point(8, 104);
			this.labelPassword.Name = "labelPassword";
			this.labelPassword.TabIndex = 4;
			this.labelPassword.Text = "Пароль:";
			// 
			// textServer
			// 
			this.textServer.Location = new System.Drawing.Point(120, 24);
			this.textServer.Name = "textServer";
			this.textServer.Size = new System.Drawing.Size(216, 20);
			this.textServer.TabIndex = 1;
			this.textServer.Text = "";
			// 
			// textLogin
			// 
			this.textLogin.Location = new System.Drawing.Point(120, 64);
			this.textLogin.Name = "textLogin";
			this.textLogin.Size = new System.Drawing.Size(216, 20);
			this.textLogin.TabIndex = 3;
			this.textLogin.Text = "";
			// 
			// textPassword
			// 
			this.textPassword.Location = new System.Drawing.Point(120, 104);
			this.textPassword.Name = "textPassword";
			this.textPassword.PasswordChar = '*';
			this.textPassword.Size = new System.Drawing.Size(216, 20);
			this.textPassword.TabIndex = 5;
			this.textPassword.Text = "";
			// 
			// SQLConnectionCtrl
			// 
			this.Controls.Add(this.textPassword);
			this.Controls.Add(this.textLogin);
			this.Controls.Add(this.textServer);
			this.Controls.Add(this.labelPassword);
			this.Controls.Add(this.labelLogin);
			this.Controls.Add(this.labelServer);
			this.Name = "SQLConnectionCtrl";
			this.Size = new System.Drawing.Size(352, 160);
			this.ResumeLayout(false);

		}
		#endregion

		public SqlConnectionString ConnectionString
		{
			get{ return m_ConnStr; }
		}

		public bool IsConnection()
		{
			return m_ConnStr != null;
		}

		/// <summary>
		/// With bTry the entered values are tried now; a failure is shown to the user.
		/// </summary>
		public bool IsConnection(bool bTry)
		{
			if (bTry)
			{
				// Only server, login and password are set, so the string names no database and
				// uses SQL Server authentication.
				SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
				builder.DataSource = textServer.Text;
				builder.UserID = textLogin.Text;
				builder.Password = textPassword.Text;
				try
				{
					// The connection is opened only as a test and closed at once by the using
					// block.
					using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
						conn.Open();
					// Reached only when Open did not throw, so a failed attempt leaves any earlier
					// m_ConnStr unchanged.
					m_ConnStr = new SqlConnectionString(builder.ConnectionString);
				}
				catch (Exception e)
				{
					MessageBox.Show(e.Message, "Ошибка соединения", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Error);
					// Returns false even when an earlier attempt had stored a string.
					return false;
				}
			}
			// Without bTry nothing is tried, and the answer rests on the last successful attempt.
			return IsConnection();
		}

		public bool IsValidConnectionString(string strConn)
		{
			try
			{
				using (SqlConnection conn = new SqlConnection(strConn))
					conn.Open();
				return true;
			}
			catch
			{
				// Any exception, including one from a malformed string, counts as invalid.
				return false;
			}
		}
	}
}
