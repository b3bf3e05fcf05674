/*
 * Returns the ID of the Subnet row that matches a protocol and address, inserting a new row when
 * none matches, and sets a subnet's P_ID group link. Any exception during lookup or insert is
 * logged, and 0 is returned in its place.
 */
using PSVCore;
using System;

namespace OBTAVEL.Common.Database.Tables
{
  public class Subnet
  {
    public static int AddSubnet(ObtavelDatabase pdb, string name, string protocol, string address, string address2)
    {
      try
      {
        // When address2 is empty, Address2 is left out of the filter, so any row with this
        // protocol and address matches, whatever its Address2 holds.
        DotSqlBuilder dotSql = pdb.DotSql.Select.Fld("ID").From.Tbl("Subnet").Where.Fld("protocol").EQ.Val(protocol).And.Fld("Address").EQ.Val(address);
        if (!string.IsNullOrEmpty(address2))
          dotSql = dotSql.And.Fld("Address2").EQ.Val(address2);
        dotSql.GetReader();
        if (pdb.Read())
        {
          int existingID = pdb.ReadInt0("ID");
          // A matching row whose ID reads as 0 counts as no match, so a new row is inserted.
          if (existingID != 0)
            return existingID;
        }
        // The insert arrays alternate column name and value; Address2 is written only when given,
        // matching the lookup above.
        int nextID = pdb.GetNextID("Subnet", "ID");
        object[] fields;
        if (!string.IsNullOrEmpty(address2))
          fields = new object[8]
          {
            "ID",
            nextID,
            "protocol",
            protocol,
            "Address",
            address,
            "Address2",
            address2
          };
        else
          fields = new object[6]
          {
            "ID",
            nextID,
            "protocol",
            protocol,
            "Address",
            address
          };
        pdb.Insert("Subnet", fields).Exec();
        return nextID;
      }
      catch (Exception ex)
      {
        TraceUtil.LogError(ex);
        return 0;
      }
    }

    public static void UpdateSubnetGroup(ObtavelDatabase pdb, int iSubnetID, int iGroupID)
    {
      pdb.DotSql.Update.Tbl("Subnet").Set.Fld("P_ID").EQ.Val(iGroupID).Where.Fld("ID").EQ.Val(iSubnetID).Exec();
    }
  }
}
