/*
 * Runs as a Windows service that polls POP3 mailboxes on a timer and stores each new message and
 * its parts through stored procedures. It can also write the parts to disk and delete the server
 * copies. The timer's Elapsed handler calls Receive, which stops the timer and rereads the XML
 * settings into the clients, Sql, AttachFolder and isDeleteMessage fields through GetIniInfo.
 * Receive then walks each configured account and message, and restarts the timer only when the
 * pass ends. Each message is inserted in one transaction together with its parts, and MyFile
 * supplies the Windows-1251 file writes for part contents. The Installer class registers the
 * service under LocalSystem with automatic start and starts it right after installation.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Data;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography;
using System.Timers;

using DataAccess.dbHelper;
using galdalia.ReadXML;
using galdalia.Pop3;



namespace galdalia.POP3Client
{
	/// <summary>
	/// RunInstaller(true) lets the installer tool find this class and run its two installers: one
	/// sets the process account, the other registers the service and its automatic start type.
	/// </summary>
	[RunInstaller(true)]
	public class Installer : System.Configuration.Install.Installer
	{
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller serviceInstaller1;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Installer()
		{
			// This call is required by the Designer.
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
				{
					components.Dispose();
				}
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
			this.components = new System.ComponentModel.Container();
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller1
			//
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			// 
			// serviceInstaller1
			//			
			this.serviceInstaller1.DisplayName = "Jalnevia: получение писем";
			this.serviceInstaller1.ServiceName = "BC_POP3Client";
			this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// Installer
			//
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
																					  this.serviceProcessInstaller1,
																					  this.serviceInstaller1});
			this.AfterInstall += new InstallEventHandler(Installer_AfterInstall);
		}
		#endregion
		/// <summary>
		/// Runs after a successful install and scans all installed services for this name to start
		/// it, so the service runs without a manual start. The name is matched exactly and must
		/// stay equal to the ServiceName set in both InitializeComponent methods.
		/// </summary>
		private void Installer_AfterInstall(object sender, InstallEventArgs e) 
		{
			ServiceController[] services = ServiceController.GetServices();
			foreach (ServiceController s in services) 
			{
				if (s.ServiceName == "BC_POP3Client") 
				{
					s.Start();
				}
			}		
		}
	}
	/// <summary>
	/// Static file helpers that read and write text in the Windows-1251 code page; the constructor
	/// does nothing.
	/// </summary>
	public class MyFile
	{
		public MyFile()
		{
		}


		public static bool SetFileContent(string FileName, string strContent)
		{
			// Appends to an existing file rather than overwriting it.
			return SetFileContent(FileName, strContent, true);
		}
		public static bool SetFileContent(string FileName, byte[] byteContent)
		{
			// A length of -1 means the whole array; OpenOrCreate writes from the start of an
			// existing file without truncating it, so bytes of a longer old file past the written
			// length stay in place.
			return SetFileContent(FileName, byteContent, FileMode.OpenOrCreate, -1);
		}
		public static byte[] GetFileAsBinary(string FileName)
		{
			byte[] bArr = null;
			// Returns null when the file does not exist; otherwise the array is sized from the
			// file length before reading.
			if (File.Exists(FileName))
			{
				try	{ bArr = new byte[(new FileInfo(FileName)).Length];	}
				catch { return bArr; }
				BinaryReader BinReader = null;
				try
				{
					BinReader = new BinaryReader(File.OpenRead(FileName));
					// If opening or reading throws, the array allocated above is returned as it
					// stands.
					BinReader.Read(bArr, 0, bArr.Length);
				}
				catch { return bArr; }
				finally
				{
					if (BinReader != null) BinReader.Close();
				}
			}
			return bArr;
		}
		public static bool SetFileContent(string FileName, byte[] byteContent, FileMode fm, int length)
		{
			// Any negative length means write all of byteContent; a positive length writes only
			// that many leading bytes, e.g. 10 of a 100-byte array.
			if (length <=-1) length = byteContent.Length;
			BinaryWriter BinWriter = null;
			try
			{
				// The encoding only affects string writes; the raw bytes below are written
				// unchanged.
				BinWriter = new BinaryWriter(File.Open(FileName, fm), System.Text.Encoding.GetEncoding("Windows-1251"));
				BinWriter.Write(byteContent, 0, length);
				// Returns true after writing; any exception, such as a missing folder, yields
				// false without logging.
				return true;
			}
			catch { return false; }
			finally
			{
				if (BinWriter != null) BinWriter.Close();
			}
		}

		/// <summary>
		/// Writes the text in Windows-1251: append true adds to the end, false replaces the file,
		/// and a missing file is created in either case. Failures go to the event log and return
		/// false.
		/// </summary>
		public static bool SetFileContent(string FileName, string strContent, bool append)
		{
			StreamWriter sr = null;
			try
			{
				using (sr = new StreamWriter(FileName, append, System.Text.Encoding.GetEncoding("Windows-1251")))
				{
					sr.Write(strContent);
				}
				return true;
			}
			catch(Exception e)
			{
				EventLog.WriteEntry("Uncle Fucker", "MyFile::SetFileContent("+FileName+ ", "+ strContent + ")\n" + e.Source + ": " + e.Message + "\n" + e.StackTrace);
				return false;
			}
			finally
			{
				if (sr != null) sr.Close();
			}
		}
		public static string GetFileContent(string FileName)
		{
			string strContent = "";
			string sr_tmp     = "";
			StreamReader sr  = null;
			try
			{
				using(
					sr=new StreamReader(FileName, System.Text.Encoding.GetEncoding("Windows-1251")))
				{
					while ((sr_tmp = sr.ReadLine()) != null )
					{
						// Lines are rejoined with \n, so CRLF endings become LF and a final \n is
						// added even when the file lacked one; an empty file yields an empty
						// string.
						strContent = strContent + sr_tmp + "\n";
					}
				}
				return strContent;
			}
			catch(Exception e)
			{
				EventLog.WriteEntry("Uncle Fucker", "MyFile::SetFileContent("+FileName+ ", "+ strContent + ")\n" + e.Source + ": " + e.Message + "\n" + e.StackTrace);
				// Errors are logged and an empty string returned, so callers cannot tell a failure
				// from an empty file.
				return "";
			}
			finally
			{
				if (sr != null) sr.Close();
			}
		}
	}
	/// <summary>
	/// Windows service whose timer drives Receive; GetIniInfo refreshes the per-pass settings held
	/// in the fields below.
	/// </summary>
	public class Service : System.ServiceProcess.ServiceBase
	{
		/// <summary>
		/// Created in OnStart with a 3-second first interval; GetIniInfo replaces the interval on
		/// each pass.
		/// </summary>
		private System.Timers.Timer aTimer = null;
		/// <summary>
		/// One client per configured account, rebuilt on every pass; null when the Pop3 section is
		/// missing or empty, which makes Receive skip the pass.
		/// </summary>
		private Pop3Client[] clients       = null;
		/// <summary>
		/// Null when no sqlConnection node is configured, which also skips the pass.
		/// </summary>
		private SQLServer Sql              = null;
		private bool isDeleteMessage       = false;
		/// <summary>
		/// Prefixed verbatim to attachment paths, so it must end with a path separator, e.g.
		/// C:\Mail\ plus message 12 gives C:\Mail\12\.
		/// </summary>
		private string AttachFolder        = "";
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Service()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		// The main entry point for the process
		static void Main()
		{
			System.ServiceProcess.ServiceBase[] ServicesToRun;	
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new Service() };
			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}

		#region Component Designer generated code
		
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.ServiceName = "BC_POP3Client"; 
		}

		#endregion

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private String MD5(string Value)
		{
			MD5 md5 = new MD5CryptoServiceProvider();
			ASCIIEncoding encoding = new ASCIIEncoding();
			byte[] array = encoding.GetBytes(Value);
			array =md5.ComputeHash(array);
			return Convert.ToBase64String(array).Substring(0,22);
		}

		/// <summary>
		/// Reads the settings file from the Windows system directory. Interval is in seconds, e.g.
		/// 60 gives a 60000 ms timer. Sql, AttachFolder and isDeleteMessage are only updated when
		/// the Pop3 section has children, and AttachFolder keeps its previous value if its node is
		/// absent. A bad number or missing attribute throws to Receive, which logs it and waits for
		/// the next tick.
		/// </summary>
		private void GetIniInfo()
		{
			XMLReader xml = new XMLReader(Environment.SystemDirectory+"\\BC_POP3Client.xml");
			
			if (xml.Node("Interval").InnerText.Length > 0)
				aTimer.Interval = int.Parse(xml.Node("Interval").InnerText)*1000;

			clients = null;
			if (xml.Node("Pop3") != null && xml.Node("Pop3").ChildNodes.Count > 0)
			{
				clients = new Pop3Client[xml.Node("Pop3").ChildNodes.Count];
				for (int i=0; i<clients.Length; i++)
				{
					// Each client takes login, password, host and port from the Account node
					// fetched with index i under Pop3; a non-numeric port throws.
					clients[i] = new Pop3Client(xml.Node("Account", xml.Node("Pop3"),i).Attributes["login"].Value,
						xml.Node("Account", xml.Node("Pop3"),i).Attributes["password"].Value,
						xml.Node("Account", xml.Node("Pop3"),i).Attributes["host"].Value,
						int.Parse(xml.Node("Account", xml.Node("Pop3"),i).Attributes["port"].Value));
				}

				Sql = null;
				if (xml.Node("sqlConnection") != null)
				{
					Sql = new SQLServer(xml.Node("sqlConnection").InnerText);
				}

				if (xml.Node("AttachFolder") != null)
				{
					AttachFolder = xml.Node("AttachFolder").InnerText;
				}

				isDeleteMessage = false;
				if (xml.Node("DeleteMessage") != null)
				{
					// Only the text yes, in any letter case, turns deletion on.
					if (xml.Node("DeleteMessage").InnerText.ToLower() == "yes")
						isDeleteMessage = true;
				}

			}
		}

		/// <summary>
		/// Processes one full polling pass; stopping the timer first keeps another Elapsed event
		/// from starting a second pass while this one is still working.
		/// </summary>
		private void Receive()
		{
			aTimer.Stop();
			try
			{
				GetIniInfo();
			}
			catch(Exception e)
			{
				EventLog.WriteEntry(this.ServiceName, this.ServiceName + "::Receive() Не считать данные из BC_POP3Client.xml\n" + e.ToString());
				aTimer.Start();
				return;
			}
			if (Sql == null  || clients == null)
			{
				// clients is tested first in the message, so when both are null the log names
				// clients.
				EventLog.WriteEntry(this.ServiceName, this.ServiceName + "::Receive() Не могу найти объект " + (clients == null? "clients":"Sql") + "\n");
				aTimer.Start();
				return;
			}

			foreach(Pop3Client pop3 in clients)
			{
				bool isOpen = false;
				try
				{
					// A failing or false OpenInbox skips this account; the remaining accounts are
					// still polled.
					isOpen = pop3.OpenInbox();
				}
				catch(Exception e)
				{
					EventLog.WriteEntry(this.ServiceName, this.ServiceName + "::Receive() Не открыть ящик " + pop3.Host + "; login: " + pop3.Login + ";\n"+e.ToString());
					isOpen = false;
				}

				if (isOpen)
				{
					while (pop3.NextEmail())
					{
						// A message counts as already stored when the mail_exists procedure finds
						// one with the same size and Message-ID.
						if (Sql.ExecInt("mail_exists", Sql.Param("size", SqlDbType.VarChar, 50, pop3.size), Sql.Param("MessageID", SqlDbType.NVarChar, 255, pop3.MessageId)) <= 0)
						{ 
							try
							{
								// The full message is downloaded only after the existence check,
								// so already stored messages are not fetched again.
								pop3.GetMessage();

								// The connection is opened here and closed in the finally block,
								// so each message gets its own connection and transaction.
								Sql.Connection.Open();
								Sql.BeginTransaction();
								// m_id stays 0 if mail_add throws, which sends every part to the
								// else branch below.
								int m_id = 0; bool isStored = true;
								try
								{
									m_id = Sql.ExecInt(
										"mail_add",
										Sql.Param("From", SqlDbType.NVarChar, 255, pop3.From),
										Sql.Param("To", SqlDbType.NVarChar, 255, pop3.To),
										Sql.Param("Subject", SqlDbType.NVarChar, 255, pop3.Subject),
										Sql.Param("Source", SqlDbType.Image, pop3.Body.Length, pop3.Body),
										Sql.Param("MessageID", SqlDbType.NVarChar, 255, pop3.MessageId),
										Sql.Param("size", SqlDbType.VarChar, 50, pop3.size)
										);
								}
								catch(Exception e)
								{
									EventLog.WriteEntry(this.ServiceName, this.ServiceName + "::Receive()\n" + e.ToString() + " (" + e.Source + ": " + e.Message+")\n" +e.StackTrace + "\n" + e.ToString());
									isStored = false;
								}
								// A non-positive id from mail_add also counts as a failed insert.
								if (m_id <= 0)
									isStored = false; 

								IEnumerator partEnumerator = pop3.MultipartEnumerator;
								while (partEnumerator.MoveNext()) 
								{
									Pop3Component pop3Part = (Pop3Component)partEnumerator.Current;
									if (m_id > 0)
									{
										// File parts get an empty text column and only non-file
										// parts carry decoded text; bData gets the decoded bytes,
										// or an empty array when there are none.
										string szTextData = (! pop3Part.IsFile) ? pop3Part.GetDecodeDataAsString():"";
										byte[] bArr = (pop3Part.GetDecodeDataAsByte()!=null)? pop3Part.GetDecodeDataAsByte():new byte[] {};
										// FilePath is first built while m_att_id is still 0, with
										// the extension taken after the last dot of Filename, else
										// of Name, else txt: report.pdf in message 12 gives
										// AttachFolder + 12\0.pdf. A name without a dot is used
										// whole, e.g. README gives 12\0.README.
										int m_att_id = 0;
										try
										{
											m_att_id = Sql.ExecInt(
												"mail_attachment_add",
												Sql.Param("MailId", SqlDbType.Int, 255, m_id),
												Sql.Param("ContentTransferEncoding", SqlDbType.VarChar, 50, pop3Part.ContentTransferEncoding),
												Sql.Param("CharSet", SqlDbType.VarChar, 50, pop3Part.CharSet),
												Sql.Param("Name", SqlDbType.NVarChar, 255, pop3Part.Name),
												Sql.Param("FileName", SqlDbType.NVarChar, 255, pop3Part.Filename),
												Sql.Param("ContentDescription", SqlDbType.VarChar, 50, pop3Part.ContentDescription),
												Sql.Param("ContentLocation", SqlDbType.VarChar, 50, pop3Part.ContentLocation),
												Sql.Param("ContentType", SqlDbType.VarChar, 50, pop3Part.ContentType),
												Sql.Param("ContentDisposition", SqlDbType.VarChar, 50, pop3Part.ContentDisposition),
												Sql.Param("tData", SqlDbType.Text, szTextData.Length, szTextData),
												Sql.Param("bData", SqlDbType.Image, bArr.Length, bArr),
												Sql.Param("FilePath", SqlDbType.VarChar, 255, AttachFolder + m_id.ToString() + @"\" + m_att_id.ToString() + "." + ((pop3Part.Filename.Length >0)? Regex.Replace(pop3Part.Filename, ".*[\\.]([^\\.]+)$", "$1"):((pop3Part.Name.Length >0) ? Regex.Replace(pop3Part.Name, ".*[\\.]([^\\.]+)$", "$1"):"txt")))
												);

											// Files are written only when the part row exists and
											// a folder is configured; the real path, e.g. 12\5.pdf
											// for part id 5, replaces the one stored at insert.
											if (m_att_id>0 && AttachFolder.Length>0)
											{
												string FileName = AttachFolder + m_id.ToString() + @"\" + m_att_id.ToString() + "." + ((pop3Part.Filename.Length >0)? Regex.Replace(pop3Part.Filename, ".*[\\.]([^\\.]+)$", "$1"):((pop3Part.Name.Length >0) ? Regex.Replace(pop3Part.Name, ".*[\\.]([^\\.]+)$", "$1"):"txt"));
												// Creates the base folder and a subfolder named
												// after the message id.
												if(!Directory.Exists(AttachFolder))
													Directory.CreateDirectory( AttachFolder );
												if(!Directory.Exists(AttachFolder + m_id.ToString() ))
													Directory.CreateDirectory( AttachFolder + m_id.ToString() );

												// File parts are written as raw bytes, and text
												// parts as Windows-1251 text appended to any
												// existing file.
												if (pop3Part.IsFile)
													MyFile.SetFileContent(FileName, pop3Part.GetDecodeDataAsByte());
												else
													MyFile.SetFileContent(FileName, pop3Part.GetDecodeDataAsString());
												// FilePath was sent before the part's id was known.
												Sql.SqlVoid("UPDATE mail_attachment SET FilePath = @FilePath WHERE id = @id", Sql.Param("FilePath", SqlDbType.VarChar, 255, FileName), Sql.Param("id", SqlDbType.Int, 4, m_att_id));
											}

										}
										catch(Exception e)
										{
											EventLog.WriteEntry(this.ServiceName, this.ServiceName + "::Receive()\n" + e.ToString() + " (" + e.Source + ": " + e.Message+")\n" +e.StackTrace + "\n" + e.ToString());
											isStored = false;
										}

										if (m_att_id <=0)
											isStored = false;
									}
									else
										Sql.EndTransaction(false);
								}

								// Ends the transaction with the outcome gathered above; any failed
								// insert of the message or a part makes it false.
								Sql.EndTransaction(isStored);

								// The server copy is deleted only when the message row and every
								// part row were inserted without error and committed, so a partly
								// stored message stays on the server and is retried on a later pass.
								if (isStored && isDeleteMessage) pop3.DeleteEmail(); 
							}
							catch(Exception e)
							{
								// An exception from downloading or inserting also ends the
								// transaction as not stored, and the message stays on the server.
								Sql.EndTransaction(false);
								EventLog.WriteEntry(this.ServiceName, this.ServiceName + "::Receive()\n" + e.ToString() + " " + pop3.Host + " (" + e.Source + ": " + e.Message+")\n" +e.StackTrace + "\n" + e.ToString());
							}
							finally
							{
								Sql.Connection.Close();
							}
						}
					}
					// Closes each opened mailbox and pauses 5 seconds before the next account;
					// accounts that failed to open get no pause.
					pop3.CloseConnection();
					Thread.Sleep(5000);
				}
			}

			// Schedules the next pass after the interval read from the settings.
			aTimer.Start();
		}

		/// <summary>
		/// Starts polling with a 3-second first tick; AutoReset keeps the timer repeating, though
		/// Receive stops and restarts it around each pass.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			aTimer = new System.Timers.Timer(3000);
			aTimer.Elapsed+=new ElapsedEventHandler(aTimer_Elapsed);
			aTimer.AutoReset=true;
			aTimer.Enabled=true;
			aTimer.Start();
		}
 
		/// <summary>
		/// Stops and drops the timer; a new one is created on the next start.
		/// </summary>
		protected override void OnStop()
		{
			if (aTimer != null)
			{
				aTimer.Stop();
				aTimer = null;
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread for each tick and wraps Receive so errors thrown outside
		/// its own handlers are logged.
		/// </summary>
		private void aTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				this.Receive();
			}
			catch(Exception ex)
			{
				// An error while listing or checking a mailbox leaves Receive with the timer stopped.
				EventLog.WriteEntry(this.ServiceName, this.ServiceName + "::Receive()\n" + ex.ToString());
				aTimer.Start();
			}
		}
	}
}
