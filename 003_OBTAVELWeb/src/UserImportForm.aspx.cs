/*
 * Uploads a comma-separated text file of user accounts and inserts each valid row into the User
 * table. Page_Load sets the upload button and label text on the first request only.
 * Upload_ServerClick checks the file name, saves the file under the docs folder and hands the bare
 * name to UserImportSave. UserImportSave writes the result page around ImportUsersFromFile, which
 * reads the file line by line, validates and inserts rows, and reports counts through its return
 * value and ref parameters. ImportUsersFromFile deletes the file when it is done.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using OBTAVEL.Common;
using PSVCore;

namespace OBTAVEL.Web
{
	public class UserImportForm : PageBase4
	{
		protected System.Web.UI.HtmlControls.HtmlGenericControl divbody;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.HtmlControls.HtmlInputFile MyFile;
		protected System.Web.UI.HtmlControls.HtmlInputSubmit Upload;

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			base.OnInit(e);
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough]
		private void InitializeComponent()
		{    
		}
		#endregion

		protected void Page_Load(object sender, System.EventArgs e)
		{			
			// The button text, label text and page header are written only on the first GET; a
			// postback is handled by Upload_ServerClick, which writes its own output.
			if (!IsPostBack)
			{		
				Upload.Value = StringName(2007);
				Label1.Text = StringName(2015);
				w("<HTML>" + Environment.NewLine);
				PrintTextHead();
				w("<body bgcolor='white'>" + Environment.NewLine);
				ShowPageHeader1(2007, 2006);
				createLineSpace(5);
			}
		}

		protected void Upload_ServerClick(object sender, System.EventArgs e)
		{
			string filename = null;
			filename = MyFile.PostedFile.FileName ?? "";
			// Only names ending in "txt" pass, and the test is case-sensitive, so "users.TXT" gets
			// the error message from string 3512 and nothing is saved.
			if (string.IsNullOrEmpty(filename) || !filename.EndsWith("txt"))
			{
				ShowPageHeader1(2007, 2006);  //Import
				wError(StringName(3512));
				return;
			}
			if (filename.Length > 0)
			{
				filename = filename.Substring(filename.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
				// The file is stored in the application's docs folder, and UserImportSave rebuilds
				// the same path to read it.
				MyFile.PostedFile.SaveAs(Server.MapPath("docs") + "\\" + filename);
				UserImportSave(filename);
			}
			else
			{
				Response.Redirect("UserList.aspx");
			}
		}

		private void UserImportSave(string strFileName)
		{		
			string strFile = null;
			string strError = null;
			int iError = 0;	
			int iImported = 0;

			if (strFileName.Length == 0)
			{
				Response.Redirect("UserList.aspx");
				return;
			}
			w("<HTML>");
			PrintTextHead();
			w("</head><body bgcolor='white'>" + Environment.NewLine);
			CreatePageHeader("users.gif", StringName(695) + " > " + StringName(2006), "help", "userImport", true);
			createLineSpace(3);
			// The progress bar is written and the response flushed before the import starts, so
			// the browser can show the header while rows are processed; ProgBarHide removes the
			// bar after the results are written.
			OBTAVEL.Common.Engine.ProgBarSet("0", "center", true);
			Response.Flush();
			
			strFile = Server.MapPath("docs") + "\\" + strFileName;
			// iError comes back as the number of lines read, blank ones included. iImported is the
			// number of rows inserted, or -1 when reading failed.
			iImported = ImportUsersFromFile(strFile, ref strError, ref iError);
			w("<Form>");
			w("<input class='menubutton' type='button' value='" + StringName(1238) + "' onClick='document.location=\"UserList.aspx\";'>");    // Back to %obj%. 
			// ImportUsersFromFile always sets strError: to "" on success, otherwise to the
			// collected row messages or an exception text. A second Import button is therefore
			// offered only when something went wrong.
			if (strError != "")		//download error??
			{
				wButtonLink(StringName(2007), "UserImportForm.aspx");    // Import
			}
			w("</Form>");
			w("<P><TABLE>");
			// Lines read minus rows inserted: a 10-line file with 7 rows inserted shows 3, and
			// blank lines count toward this figure.
			w("<TR><TD>" + StringName(2011) + "</TD><TD>: " + (iError - iImported) + "</TD></TR>");   //Number of rows with problems
			w("<TR><TD>" + StringName(2012) + "</TD><TD>: " + iImported + "</TD></TR>");  // Number of rows imported
			w("</TABLE></P>");
			if (strError != "")
			{
				w("<P><TABLE>");
				w("<TR><TD><FONT COLOR=\"red\">" + StringName(1607) + "</FONT><BR>" + StringName(2014));   //Errors
				w(strError + "</TD></TR>");
				w("</TABLE></P>");
			}
			OBTAVEL.Common.Engine.ProgBarHide();
			w("</body></html>");			
		}

		/// <summary>
		/// Returns the number of rows inserted, or -1 if the file cannot be opened or any exception
		/// escapes. intLineCount is incremented once per line read, and strError collects one HTML
		/// message per rejected row.
		/// </summary>
		private int ImportUsersFromFile(string strFile, ref string strError, ref int intLineCount)
		{
			OBTAVEL.Common.PSVDB DB = null;
			string strLine = null;   //Rows
			string[] strFields = null;  //Row fields
			string sql = null;
			string strErrorRow = null;
			string strUsername = null;
			string strName = null;
			string strEmail = null;
			string strTel = null;
			string strPassword = null;
			int j = 0;
			int i = 0;
			int iError = 0;
			int iNewU_ID = 0;
			System.IO.StreamReader strRead = null;

			try
			{
				try
				{
					strRead = new System.IO.StreamReader(strFile);
				}
				catch (Exception ex)
				{
					strError = ex.Message;
					return -1;
				}
				strError = "";
				// Peek returns -1 at the end of the stream, so the loop runs once per line.
				while (strRead.Peek() >= 0)
				{
					intLineCount++;
					strLine = strRead.ReadLine();
					// Blank lines are skipped but have already been counted, so the row numbers in
					// error messages match the file's line numbers.
					if (strLine != "")
					{
						// Fields map by position to username, name, password, telephone and email;
						// extra fields are ignored and missing ones stay "". For "jdoe,John Doe"
						// only username and name are set, so a password is generated and Tel and
						// Email become Null.
						strFields = strLine.Split(',');
						j = 0;
						strUsername = "";
						strName = "";
						strTel = "";
                        strEmail = "";
                        strPassword = "";
						strErrorRow = "";
						foreach (string s1 in strFields)
						{
							j = j + 1;
							switch (j)
							{
								case 1:
									{
										//_username
										strUsername = s1;
										break;
									}

								case 2:
									{
										//_name
										strName = s1;
										break;
									}

								case 3:
									{
										//password
										strPassword = s1;
										break;
									}

								case 4:
									{
										//_tel
										strTel = s1;
										break;
									}

								case 5:
									{
										//_email
										strEmail = s1;
										break;
									}
							}
						}
						// Each failed check appends a <BR> line to strErrorRow, and a row is
						// inserted only if all three checks leave it empty.
						if (strUsername.Trim() == "")
						{
							strErrorRow = strErrorRow + "<BR>" + StringName(2009);    // Missing Username. 
						}
						if (strName.Trim() == "")
						{
							strErrorRow = strErrorRow + "<BR>" + StringName(2008);    // Missing Name. 
						}

						// A new PSVDB is opened for every non-blank line and disposed in the
						// finally block below.
						DB = NewPSVDB();
						try
						{
							// Rejects usernames already in the table. Each valid row is inserted
							// before the next line is read, so a username repeated later in the
							// same file is rejected here too.
							sql = "Select Username FROM [USER] WHERE Username='" + OBTAVEL.Common.Engine.EscapeSingleQuote(strUsername) + "'";
							DB.db.GetReader(sql);
							if (DB.db.Read())
							{
								strErrorRow = strErrorRow + "<BR>" + DataDict.GetString(2010, iLanguageId).Name + " \"" + HttpUtility.HtmlEncode(strUsername) + "\". " + DataDict.GetString(2010, iLanguageId).Desc;    // A user with this username already exists.
							}
							DB.db.CloseReader();

							if (strErrorRow != "")
							{
								strError += "<BR><BR>" + StringName(2013) + ": " + intLineCount + strErrorRow;    // Exception on row number xxx: 
							}
							else   //valid row
							{
								// Tel and Email become SQL literals. An empty value turns into the
								// unquoted word Null so the column gets a database NULL; otherwise
								// the value is escaped and wrapped in single quotes.
								if (strTel == "")
								{
									strTel = "Null";
								}
								else
								{
									strTel = "'" + OBTAVEL.Common.Engine.EscapeSingleQuote(strTel) + "'";
								}
								if (strEmail == "")
								{
									strEmail = "Null";
								}
								else
								{
									strEmail = "'" + OBTAVEL.Common.Engine.EscapeSingleQuote(strEmail) + "'";
								}
								if (strPassword == "")
								{
									strPassword = OBTAVEL.Common.Engine.GeneratePassword();    // no well-known password: the admin sets the user's own on UserForm
								}
								
								// The new key comes from Engine.GetNextID on the same connection
								// just before the insert. Type 0 marks an ordinary user, matching
								// UserList, which lists Type 0 as users and Type 1 as groups.
								iNewU_ID = OBTAVEL.Common.Engine.GetNextID(DB, "User", "U_ID");
								// Username and name are escaped here, Tel and Email were already
								// quoted above, and the password is stored as the output of
								// Engine.GetEncodedString, not as typed.
								sql = "INSERT INTO [User] ([U_ID],[Type],[Username],[Name],[Tel],[Email],[Password]) Values(" + iNewU_ID + ", 0, '" + OBTAVEL.Common.Engine.EscapeSingleQuote(strUsername) + "', '" + OBTAVEL.Common.Engine.EscapeSingleQuote(strName) + "', " + strTel + ", " + strEmail + ", '" + OBTAVEL.Common.Engine.GetEncodedString(strPassword) + "' )";
								DB.db.ExecSql(sql);
								iError++;   //Number of rows imported		
							}
						}
						finally
						{
							if (DB != null)
								DB.Dispose();
						}
					}
				}
				return iError;
			}
			catch (Exception ex)
			{
				// Any failure while reading or writing to the database discards the count and
				// returns -1 with the exception message.
				strError = ex.Message;
				return -1;
			}
			finally
			{
				if (strRead != null)
				{
					strRead.Close();
					strRead.Dispose();
				}
				// The uploaded file is deleted on every exit path, after the reader has been
				// closed so the file is no longer held open.
				System.IO.File.Delete(strFile);
			}
		}
	}
}
