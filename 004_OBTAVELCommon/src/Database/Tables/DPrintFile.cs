/*
 * Keeps DPrintFile rows for file paths on disk, but only while ObtavelConfig.DPrintLogEnabled is
 * set. Rows with a null or 0 Status count as live, and DeleteFile sets Status to 1, so both
 * lookups skip a row once it has been deleted. Each method opens its own PSVDB and handles its own
 * exceptions.
 */
namespace OBTAVEL.Common.Database.Tables
{
	using System;

	public class DPrintFile
	{
		// The table name and the field names of DPrintFile and DPrintLog (Psv4Schema), as the log page reads them.
		public const string ntName = "DPrintFile";
		public const string dfID = "ID", dfName = "Name", dfSize = "Size", dfStatus = "Status";
		public const string dfPID = "P_ID", dfSendStarted = "SendStarted", dfSent = "Sent", dfProtocol = "Protocol", dfBytesSent = "BytesSent";

		/// <summary>
		/// Success and Failed are aliases sharing the values of SUCCESS and FAILURE.
		/// </summary>
		public enum DPrintStatus
		{
			SUCCESS = 1,
			FAILURE = 2,
			PRINT_STARTED = 3,
			Success = SUCCESS,
			Failed = FAILURE
		}

		/// <summary>
		/// Returns the ID of the live row whose Name equals the path, or inserts a new row and
		/// returns its new ID. Returns -1 when logging is off or anything throws, for example when
		/// FileInfo.Length cannot find the file.
		/// </summary>
		public static int GetFileIDFromDB(int iUserID, string strFilePath)
		{
			int iFileID = -1;
			try
			{
				if(!ObtavelConfig.DPrintLogEnabled)
				{
					return iFileID;
				}

				using (PSVDB pdb = new PSVDB())
				{
					if(pdb.db.DotSql.Select.Fld("ID").
						CM.Fld("Size").From.
						Tbl("DPrintFile").Where.
						Fld("Name").EQ.
						Val(strFilePath).And.
						LP.Fld("Status").Is.Null.Or.
						Fld("Status").EQ.Val(0).RP.
						Read())
					{
						iFileID = pdb.db.ReadInt0("ID");
						Object objSize = pdb.db.ReadObjN("Size");
						// Fills in a missing Size from the file on disk, stored as a double.
						if(objSize == null)
						{
							System.IO.FileInfo oDPrintFileInfo = new System.IO.FileInfo(strFilePath);
							double dFileSize = oDPrintFileInfo.Length;

							pdb.db.DotSql.Update.Tbl("DPrintFile").
								Set.Fld("Size").EQ.
								Val(dFileSize).Where.
								Fld("ID").EQ.Val(iFileID).Exec();
						}
					}
					else
					{
						System.IO.FileInfo oDPrintFileInfo = new System.IO.FileInfo(strFilePath);
						double dFileSize = oDPrintFileInfo.Length;

						// The new row records the upload time (DateTime.Now), the user and the
						// size, and leaves Status unset so it counts as live.
						iFileID = Engine.GetNextID(pdb, "DPrintFile", "ID");
						pdb.db.DotSql.Insert.Tbl("DPrintFile").
						LP.Fld("ID").CM.
						Fld("Name").CM.
						Fld("Uploaded").CM.
						Fld("User").CM.
						Fld("Size").RP.
						Values.LP.
						Val(iFileID).CM.
						Val(strFilePath).CM.
						Val(DateTime.Now).CM.
						Val(iUserID).CM.
						Val(dFileSize).RP.
						Exec();
					}
				}
			}
			catch (Exception)
			{
				return -1;
			}

			return iFileID;
		}

		/// <summary>
		/// Returns an empty string when logging is off, when no live row has this ID, or after an
		/// error, which is logged.
		/// </summary>
		public static string GetFileNameFromDB(int iFileID)
		{
			string strFileName = string.Empty;

			try
			{
				if (!ObtavelConfig.DPrintLogEnabled)
				{
					return strFileName;
				}

				using (PSVDB pdb = new PSVDB())
				{
					if (pdb.db.DotSql.Select.Fld("Name").From.Tbl("DPrintFile").
						Where.Fld("ID").EQ.Val(iFileID).And.LP.Fld("Status").Is.Null.Or.
						Fld("Status").EQ.Val(0).RP.Read())
					{
						strFileName = pdb.db.ReadStrE("Name");
					}
				}
			}
			catch (Exception Ex)
			{
				PSVCore.TraceUtil.LogError(Ex);
				strFileName = string.Empty;
			}

			return strFileName;
		}


		/// <summary>
		/// Deletes the file on disk and then marks its row with Status 1. The returned string is
		/// empty on every path.
		/// </summary>
		public static string DeleteFile(int iFileID)
		{
			string strFileName = string.Empty;

			try
			{
				if(!ObtavelConfig.DPrintLogEnabled)
				{
					return strFileName;
				}

				using (PSVDB pdb = new PSVDB())
				{
					string strFilePath = GetFileNameFromDB(iFileID);
					try
					{
						if(!string.IsNullOrEmpty(strFilePath))
						{
							System.IO.File.Delete(strFilePath);
						}
					}
					catch (Exception)
					{
					}

					// The row is marked only if the file is gone, so a failed delete leaves it
					// live. An empty path also passes here, because File.Exists returns false for
					// it.
					if(!System.IO.File.Exists(strFilePath))
					{
						pdb.db.DotSql.Update.Tbl("DPrintFile").
							Set.Fld("Status").EQ.Val(1).Where.
							Fld("ID").EQ.Val(iFileID).Exec();
					}
				}
			}
			catch (Exception Ex)
			{
				PSVCore.TraceUtil.LogError(Ex);
				strFileName = string.Empty;
			}

			return strFileName;
		}

	}
}
