/*
 * Reads printer rows from the Printer table through the PSVDB connection: one method copies the
 * columns of the row with a given P_ID into caller-supplied ref values, the other finds the
 * highest P_ID stored for an address.
 */
using System;


using PSVCore;


namespace OBTAVEL.Common
{
public class DBPrinter
{
  /// <summary>
  /// Returns false when no row matches or any step throws; on success the ref arguments hold
  /// Address, Status, RS_ID, RP_ID and the Active flag, and the reader is closed on every path.
  /// </summary>
  public static bool GetPrinterData(int iP_ID, PSVDB pdb, ref string Address,
    ref int dbStatus, ref int RS_ID, ref int RP_ID, ref bool pActive)
  {
    try {
      //first, retrieve collected data
      string strSelect = "SELECT * FROM ";
      string strFrom = "[Printer]";
      string strWhere = " WHERE [P_ID] = " + iP_ID + Engine.STATUS_CONDITION;
      string strSQL = strSelect + strFrom + strWhere;
      pdb.db.GetReader(strSQL) ;
      
      if (pdb.db.Read() == false)
        return false;

      Address	= pdb.db.ReadStrE("Address");
      dbStatus	= pdb.db.ReadInt0("Status");
      RS_ID			= pdb.db.ReadInt0("RS_ID");
      RP_ID			= pdb.db.ReadInt0("RP_ID");
      pActive   = Engine.SafeCBool(pdb.db.ReadStrE("Active"));
      
      pdb.db.CloseReader();
      return true;
    } catch
    {
      pdb.db.CloseReader();
      return false;
    } finally
    {
      pdb.db.CloseReader();
    }
  }

	public static bool GetAgentData(string strAddress, PSVDB pdb, ref int P_ID) {
		// P_ID stays -1 unless the scalar result is a non-empty string.
		P_ID = -1;
		string sRes = "-1";

		try {
			// Single quotes in the address are doubled so the value stays inside the SQL string
			// literal; a null address becomes an empty one.
			string strSQL = "SELECT MAX(P_ID) FROM [Printer] WHERE Address = '" + (strAddress ?? string.Empty).Replace("'", "''") + "'";
			sRes = pdb.db.ExecSqlScalar(strSQL).ToString();

			if (sRes == null)
				return false;

			if (sRes.Length > 0) {
				P_ID = Engine.SafeCInt(sRes);
			}

			return true;
		} catch {
			return false;
		}
	}


}
}
