/*
 * Modal dialog that hosts a connection-settings control. Clicking the connect button asks the
 * control to check the connection. On success, it copies the control's connection string into the
 * public ConnStr field and closes. Callers read ConnStr after ShowDialog returns. IsConnection and
 * IsValidConnectionString pass straight through to the control.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data.SqlClient;


namespace GetBlobFromDB
{
	public class ConnectionDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button buttonConnect;
		/// <summary>
		/// Required designer variable.
		/// </summary>

		private SQLConnectionCtrl.SQLConnectionCtrl ConnCtrl;
		public SQLConnectionCtrl.SqlConnectionString ConnStr;
		private System.ComponentModel.Container components = null;

		public ConnectionDlg()
		{
			//
			// Required for Windows Form Designer support
			//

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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.buttonConnect = new System.Windows.Forms.Button();
			this.ConnCtrl = new SQLConnectionCtrl.SQLConnectionCtrl();
			this.SuspendLayout();
			// 
			// buttonConnect
			// 
			this.buttonConnect.Location = new System.Drawing.Point(272, 184);
			this.buttonConnect.Name = "buttonConnect";
			this.buttonConnect.Size = new System.Drawing.Size(88, 23);
			this.buttonConnect.TabIndex = 1;
			this.buttonConnect.Text = "Соединение";
			this.buttonConnect.Click += new System.EventHandler(this.buttonConnect_Click);
			// 
			// ConnCtrl
			// 
			this.ConnCtrl.Location = new System.Drawing.Point(24, 16);
			this.ConnCtrl.Name = "ConnCtrl";
			this.ConnCtrl.Size = new System.Drawing.Size(352, 160);
			this.ConnCtrl.TabIndex = 2;
			// 
			// ConnectionDlg
			// 
			this.AcceptButton = this.buttonConnect;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(392, 221);
			this.Controls.Add(this.ConnCtrl);
			this.Controls.Add(this.buttonConnect);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Name = "ConnectionDlg";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Соединение...";
			this.ResumeLayout(false);

		}
		#endregion

		public bool IsConnection
		{
			get{ return ConnCtrl.IsConnection(); }
		}

		public bool IsValidConnectionString(string strConn)
		{
			return ConnCtrl.IsValidConnectionString(strConn);
		}

		private void buttonConnect_Click(object sender, System.EventArgs e)
		{
			// ConnStr is set only when this check passes, so closing the window any other way
			// leaves it null.
			if (ConnCtrl.IsConnection(true) == true)
			{
				ConnStr = ConnCtrl.ConnectionString;
				this.Close();

			}
		}
	}
}
