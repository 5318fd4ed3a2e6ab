/*
 * Lets the user pick a SQL Server database, table, primary-key value and a large text or binary
 * column, then saves that one cell to a file. The constructor shows ConnectionDlg before the form
 * loads. Load either closes the form or opens the shared Sql connection and lists databases.
 * Selections then cascade: a database reconnects Sql and lists user tables. A table lists
 * candidate columns and key values through getPKKey. An Id shows the row's short columns in
 * RowInfo. Save As reads the chosen cell and writes its bytes, and Closed closes Sql.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.IO;
using dbHelper = DataAccess.dbHelper;



namespace GetBlobFromDB
{
	public class GetBlobDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.ComboBox comboDBName;
		private System.Windows.Forms.ComboBox comboTableName;
		private System.Windows.Forms.ComboBox comboFieldName;
		private System.Windows.Forms.ComboBox comboId;
		private System.Windows.Forms.TextBox RowInfo;
		private System.Windows.Forms.Button buttonSaveAs;
		private System.Windows.Forms.Label labelServer;

		private dbHelper.SQLServer Sql;

		private ConnectionDlg ConnDlg = null;
		private SQLConnectionCtrl.SqlConnectionString ConnStr = null;

		private System.ComponentModel.Container components = null;

		public GetBlobDlg()
		{
			//
			// Required for Windows Form Designer support
			//

            InitializeComponent();
			// Runs modally inside the constructor, before the form is shown. Load decides whether
			// to continue from ConnDlg.IsConnection, not from ConnStr.
			ConnDlg = new ConnectionDlg();
			ConnDlg.ShowDialog(this);
			ConnStr = ConnDlg.ConnStr;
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
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.comboDBName = new System.Windows.Forms.ComboBox();
            this.comboTableName = new System.Windows.Forms.ComboBox();
            this.comboFieldName = new System.Windows.Forms.ComboBox();
            this.comboId = new System.Windows.Forms.ComboBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.labelServer = new System.Windows.Forms.Label();
            this.RowInfo = new System.Windows.Forms.TextBox();
            this.buttonSaveAs = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(24, 112);
            this.label1.Name = "label1";
            this.label1.TabIndex = 0;
            this.label1.Text = "Data Base:";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(24, 160);
            this.label2.Name = "label2";
            this.label2.TabIndex = 1;
            this.label2.Text = "Table:";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(24, 256);
            this.label3.Name = "label3";
            this.label3.TabIndex = 3;
            this.label3.Text = "Field:";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(24, 208);
            this.label4.Name = "label4";
            this.label4.TabIndex = 2;
            this.label4.Text = "Id:";
            // 
            // comboDBName
            // 
            this.comboDBName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboDBName.Location = new System.Drawing.Point(144, 112);
            this.comboDBName.Name = "comboDBName";
            this.comboDBName.Size = new System.Drawing.Size(121, 21);
            this.comboDBName.TabIndex = 5;
            this.comboDBName.SelectedIndexChanged += new System.EventHandler(this.comboDBName_SelectedIndexChanged);
            // 
            // comboTableName
            // 
            this.comboTableName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboTableName.Location = new System.Drawing.Point(144, 160);
            this.comboTableName.Name = "comboTableName";
            this.comboTableName.Size = new System.Drawing.Size(121, 21);
            this.comboTableName.TabIndex = 6;
            this.comboTableName.SelectedIndexChanged += new System.EventHandler(this.comboTableName_SelectedIndexChanged);
            // 
            // comboFieldName
            // 
            this.comboFieldName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboFieldName.Location = new System.Drawing.Point(144, 256);
            this.comboFieldName.Name = "comboFieldName";
            this.comboFieldName.Size = new System.Drawing.Size(121, 21);
            this.comboFieldName.TabIndex = 8;
            // 
            // comboId
            // 
            this.comboId.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboId.Location = new System.Drawing.Point(144, 208);
            this.comboId.Name = "comboId";
            this.comboId.Size = new System.Drawing.Size(121, 21);
            this.comboId.TabIndex = 7;
            this.comboId.SelectedIndexChanged += new System.EventHandler(this.comboId_SelectedIndexChanged);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.labelServer);
            this.groupBox1.Location = new System.Drawing.Point(8, 8);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(272, 296);
            this.groupBox1.TabIndex = 9;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Date From";
            // 
            // labelServer
            // 
            this.labelServer.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (204)));
            this.labelServer.Location = new System.Drawing.Point(16, 24);
            this.labelServer.Name = "labelServer";
            this.labelServer.Size = new System.Drawing.Size(240, 64);
            this.labelServer.TabIndex = 0;
            this.labelServer.Text = "label5";
            this.labelServer.TextAlign = System.Drawing.ContentAlignment.BottomRight;
            // 
            // RowInfo
            // 
            this.RowInfo.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.RowInfo.Location = new System.Drawing.Point(296, 16);
            this.RowInfo.Multiline = true;
            this.RowInfo.Name = "RowInfo";
            this.RowInfo.ReadOnly = true;
            this.RowInfo.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.RowInfo.Size = new System.Drawing.Size(240, 320);
            this.RowInfo.TabIndex = 10;
            this.RowInfo.Text = "";
            // 
            // buttonSaveAs
            // 
            this.buttonSaveAs.Location = new System.Drawing.Point(192, 312);
            this.buttonSaveAs.Name = "buttonSaveAs";
            this.buttonSaveAs.TabIndex = 11;
            this.buttonSaveAs.Text = "Save As";
            this.buttonSaveAs.Click += new System.EventHandler(this.buttonSaveAs_Click);
            // 
            // GetBlobDlg
            // 
            this.AcceptButton = this.buttonSaveAs;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(544, 341);
            this.Controls.Add(this.buttonSaveAs);
            this.Controls.Add(this.RowInfo);
            this.Controls.Add(this.comboId);
            this.Controls.Add(this.comboFieldName);
            this.Controls.Add(this.comboTableName);
            this.Controls.Add(this.comboDBName);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "GetBlobDlg";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Save Blob";
            this.Load += new System.EventHandler(this.GetBlobDlg_Load);
            this.Closed += new System.EventHandler(this.GetBlobDlg_Closed);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

		}

		#endregion

		[STAThread]
		static void Main() 
		{
			Application.Run(new GetBlobDlg());
		}

		/// <summary>
		/// Brackets an identifier and doubles each closing bracket, e.g. "a]b" becomes "[a]]b]", so
		/// table, column and key names can be spliced into SQL text.
		/// </summary>
		private static string QuoteName(string name)
		{
			return "[" + name.Replace("]", "]]") + "]";
		}

		/// <summary>
		/// Quotes a string literal by doubling each single quote, e.g. "O'Neil" becomes
		/// "'O''Neil'".
		/// </summary>
		private static string QuoteLiteral(string value)
		{
			return "'" + value.Replace("'", "''") + "'";
		}

		private void GetBlobDlg_Load(object sender, System.EventArgs e)
		{
			// Returns before Sql is created, which is why the Closed handler also tests Sql for
			// null.
			if (ConnDlg.IsConnection == false)
			{
				this.Close();
				return;
			}

			Sql = new dbHelper.SQLServer(ConnStr.ConnectionString);
			Sql.Connection.Open();
			// заполняем список баз

			comboDBName.Items.Clear();

			foreach(string strDatabase in Sql.SqlAsArrayList("SELECT CATALOG_NAME FROM INFORMATION_SCHEMA.SCHEMATA", new SqlParameter[0]))
				comboDBName.Items.Add(strDatabase);


			// заполняем информацию о сервере
			labelServer.Text = ConnStr.Server;


			// Child combos stay disabled until their parent fills them. Setting index 0 fires
			// comboDBName_SelectedIndexChanged, which loads the first database's tables.
			comboTableName.Enabled = false;
			comboFieldName.Enabled = false;
			comboId.Enabled = false;
			if (comboDBName.Items.Count > 0) 
				comboDBName.SelectedIndex = 0;
		}

		private void GetBlobDlg_Closed(object sender, System.EventArgs e)
		{
			if ((ConnDlg.IsConnection == true) && (Sql != null))
			{
				Sql.Connection.Close();
				Sql.Connection = null;
			}
		}

		private void comboDBName_SelectedIndexChanged(object sender, System.EventArgs e)
		{
            // Writing Database onto the shared ConnStr makes every later @catalog parameter refer
            // to this choice. If the string is invalid, the handler returns and keeps the previous
            // Sql connection.
            ConnStr.Database = comboDBName.SelectedItem.ToString();
			if (ConnDlg.IsValidConnectionString(ConnStr.ConnectionString) == false) return;

			// Closes the old connection before replacing it, so switching databases does not leave
			// connections open.
			Sql.Connection.Close();
			Sql = new dbHelper.SQLServer(ConnStr.ConnectionString);
			Sql.Connection.Open();

			try
			{
				comboTableName.Items.Clear();
				// sysobjects rows with xtype 'U' are user tables. GROUP BY makes each name appear
				// once.
				foreach(string strTableName in Sql.SqlAsArrayList("SELECT name FROM sysobjects WHERE xtype = 'U' GROUP BY name", new SqlParameter[0]))
					comboTableName.Items.Add(strTableName);
			
				if (comboTableName.Items.Count > 0) 
					comboTableName.Enabled = true;
				else 
					comboTableName.Enabled = false;
			}
			catch
			{
				comboTableName.Enabled = false;
			}
		}

		private void comboTableName_SelectedIndexChanged(object sender, System.EventArgs e)
		{
            // список полей combo
            try
            {
                comboFieldName.Items.Clear();
                // Lists candidate columns for saving. Short varchar, nvarchar and binary columns
                // are filtered out by the length test, while image, text and ntext report large
                // maximum lengths and pass.
                foreach (string strColName in Sql.SqlAsArrayList(
                      "SELECT COLUMN_NAME\n"
                    + "FROM\tINFORMATION_SCHEMA.COLUMNS\n"
                    + "WHERE\t\ttable_name\t= @table\n"
                    + "\tAND\tTABLE_CATALOG\t= @catalog\n"
                    + "\tAND\tDATA_TYPE\t\tIN ('image', 'text', 'ntext', 'binary', 'varchar', 'nvarchar')\n"
                    + "\tAND\tCHARACTER_MAXIMUM_LENGTH > 254\n"
                    + "order by ORDINAL_POSITION",
                    new SqlParameter[] {
                        new SqlParameter("@table", comboTableName.SelectedItem.ToString()),
                        new SqlParameter("@catalog", ConnStr.Database) }))
                    comboFieldName.Items.Add(strColName);
            }

            catch
            {
                comboFieldName.Enabled = false;
            }


            // getPKKey returns an empty string unless it finds exactly one key row, and the
            // warning branch handles that case.
            if (getPKKey().Length > 0)
            {

                comboId.Items.Clear();
                try
                {
                    foreach (object objId in Sql.SqlAsArrayList(
                          "select " + QuoteName(getPKKey()) + " from " + QuoteName(comboTableName.SelectedItem.ToString()) + " order by " + QuoteName(getPKKey()),
                          new SqlParameter[0]))
                        comboId.Items.Add(objId.ToString());
                }
                catch { }

                if (comboId.Items.Count > 0) comboId.Enabled = true; else comboId.Enabled = false;
            }
            else
            {
                MessageBox.Show("Программа в этой версии не понимает более одного PK или их отсутствие", "Внимание", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Warning);
                comboId.Enabled = false; 
                comboFieldName.Enabled = false;
            }
            // Runs after either branch, so a non-empty field list re-enables the field combo and
            // selects its first entry.
            if (comboFieldName.Items.Count > 0) { comboFieldName.Enabled = true; comboFieldName.SelectedIndex = 0; }
            else comboFieldName.Enabled = false;
            return;
		
		}

        /// <summary>
        /// Reads sysindexes rows for the selected table whose status has bit 2048 set, within indid
        /// 1 to 254. For each, it takes the first key column through INDEX_COL. It returns that
        /// name only when exactly one row comes back, and returns an empty string for none,
        /// several, or any query error. The filegroup column is read but ignored.
        /// </summary>
        public string getPKKey()
        {

            try
            {
                ArrayList ar = Sql.SqlAsArrayList(
                      "select\tINDEX_COL(@table, indid, 1) as name,\n"
            + "\t(select groupname from sysfilegroups where groupid = s.groupid) type\n"
            + "from sysindexes s\n"
            + "where \t\tid = object_id(@table)\n"
            + "\tand\tindid > 0\n"
            + "\tand\tindid < 255\n"
            + "\tand\t (status & 2048) = 2048\n"
            + "order by indid\n",
                      new SqlParameter[] { new SqlParameter("@table", comboTableName.SelectedItem.ToString()) });
                if (ar.Count == 1) return ar[0].ToString();
            }
            catch { return ""; }
            return "";
        }

		private void comboId_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			string strRowInfo = "";
			
			string strCommand = "SELECT ";

			// Collects displayable columns: anything except image, text, ntext and binary, with a
			// length of at most 256 or no length (numbers, dates). E.g. Id int, Name varchar(50),
			// Body text gives "SELECT [Id], [Name], ".
			foreach(string strColumn in Sql.SqlAsArrayList(
							"SELECT COLUMN_NAME\n"
				+ "FROM\tINFORMATION_SCHEMA.COLUMNS\n"
				+ "WHERE\t\tTABLE_NAME\t= @table\n"
				+ "\tAND\tTABLE_CATALOG\t= @catalog\n"
				+ "\tAND\tDATA_TYPE\t\tNOT IN ('image', 'text', 'ntext', 'binary')\n"
				+ "\tAND(\tCHARACTER_MAXIMUM_LENGTH <= 256\n"
				+ "\tOR\tCHARACTER_MAXIMUM_LENGTH IS NULL)\n"
				+ "ORDER BY ORDINAL_POSITION",
				new SqlParameter[] {
					new SqlParameter("@table", comboTableName.SelectedItem.ToString()),
					new SqlParameter("@catalog", ConnStr.Database) }))

				strCommand += QuoteName(strColumn) + ", ";

			
			try
			{
				// Drops the trailing ", ". If no column matched, "SELECT " trims to "SELECT", the
				// query fails, the catch swallows it, and RowInfo is cleared.
				strCommand = strCommand.Substring(0, strCommand.Length - 2)	// убираем последнюю запятую с пробелом
					+ "\nFROM " + QuoteName(comboTableName.SelectedItem.ToString()) + "\n"
					+ "WHERE " + QuoteName(getPKKey()) + " = @id";

				// The key is sent as a string parameter. Each column of the matching row is
				// printed as "[name]= value" followed by a blank line.
				foreach(DataRow row in Sql.SqlAsDataTable(strCommand, new SqlParameter[] { new SqlParameter("@id", comboId.SelectedItem.ToString()) }).Rows)
					for(int i = 0; i < row.ItemArray.Length; i++)
					{
						strRowInfo += "[" + row.Table.Columns[i].ToString() + "]= " + row[i].ToString() + "\r\n\r\n";
					}
			}
			catch {}

            RowInfo.Text = strRowInfo;
		}

		private void buttonSaveAs_Click(object sender, System.EventArgs e)
		{
			Stream myStream;

			SaveFileDialog saveFileDialog1 = new SaveFileDialog();

			saveFileDialog1.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*" ;
			saveFileDialog1.FilterIndex = 1 ;
			saveFileDialog1.RestoreDirectory = true ;

			if(saveFileDialog1.ShowDialog() == DialogResult.OK)
			{
				if ((myStream = saveFileDialog1.OpenFile()) != null)
				{
					Byte[] bytes = null;
					try
					{
                        // Byte columns cast straight to byte[]. A string value makes the cast
                        // throw, and the catch runs the same query again. The key goes in as a
                        // quoted literal because SqlOne is called here with SQL text only.
                        bytes = (byte[])Sql.SqlOne("SELECT " + QuoteName(comboFieldName.SelectedItem.ToString()) + "\n"
                            + "FROM " + QuoteName(comboTableName.SelectedItem.ToString()) + "\n"
                            + "WHERE " + QuoteName(getPKKey()) + " = " + QuoteLiteral(comboId.SelectedItem.ToString()));
					}
					catch 
					{
						// Turns text values into bytes with Encoding.Default, the system ANSI code
						// page, so characters outside it are lost in the file.
						bytes = Encoding.Default.GetBytes((string)Sql.SqlOne("SELECT " + QuoteName(comboFieldName.SelectedItem.ToString()) + "\n"
                            + "FROM " + QuoteName(comboTableName.SelectedItem.ToString()) + "\n"
                            + "WHERE " + QuoteName(getPKKey()) + " = " + QuoteLiteral(comboId.SelectedItem.ToString())));


					}
					myStream.Write(bytes, 0, bytes.Length);
					myStream.Close();
				}
			}
		}
	}
}
