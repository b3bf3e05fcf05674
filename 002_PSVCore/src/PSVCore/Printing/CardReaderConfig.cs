/*
 * Keeps the card-reader settings in the CardReader table. Add2Schema defines the table with ID as
 * primary key, and Save writes a row with ID 1, inserting it when the table is empty and updating
 * otherwise. Card2PrinterAddress looks up a printer address by COM name, and Read returns the
 * first row's values. Database errors are logged and swallowed, so callers see only null, false or
 * no effect.
 */
using System;
using System.Collections.Generic;

namespace PSVCore.Printing
{
    public class CardReaderConfig
    {
        public static string TableName = "CardReader";

        public static void Add2Schema(DbSchema dbs)
        {
            DbTable t = new DbTable(TableName);
            t.AddField("ID", DType.INT, 4, false);
            t.AddField("Type", DType.STRING, 100, false);
            t.AddField("ReaderId", DType.STRING, 100, false);
            t.AddField("ComName", DType.STRING, 100, false);
            t.AddField("PrinterAddress", DType.STRING, 100, false);
            t.AddPK("ID");
            dbs.AddTable(t);
        }

        public static void Save(string strComport, string strPrinterAddress, string Type, string ReaderId)
        {
            try
            {
                int iCount = 0;
                using (PsvDatabase db = EditionOption.NewPsvDatabase())
                {
                    // Counting the rows picks between insert and update; the count stays 0 when
                    // nothing is read.
                    db.DotSql.Select.Count.LP.All.RP.As.Fld("ComPortCount").From.Tbl(TableName).GetReader();
                    if (db.Read())
                        iCount = db.ReadInt0("ComPortCount");
                    List<string> lstInsert = new List<string>();
                    lstInsert.Add("ID");
                    // ID is always 1, so Save never writes a row with any other ID.
                    lstInsert.Add("1");
                    lstInsert.Add("ComName");
                    lstInsert.Add(strComport);
                    lstInsert.Add("PrinterAddress");
                    lstInsert.Add(strPrinterAddress);
                    lstInsert.Add("Type");
                    lstInsert.Add(Type);
                    lstInsert.Add("ReaderId");
                    lstInsert.Add(ReaderId);

                    if (iCount == 0) db.Insert(TableName, lstInsert.ToArray()).Exec();
                    else db.Update(TableName, lstInsert.ToArray()).Exec();

                }
            }
            catch (Exception ex) { TraceUtil.LogError(ex); }

        }

        public static string Card2PrinterAddress(string comName)
        {
            try
            {
                // Colons are stripped before the lookup, so "COM3:" is looked up as "COM3".
                comName = comName.Replace(":", "");
                using (PsvDatabase db = EditionOption.NewPsvDatabase())
                {
                    db.DotSql.Select.Fld("PrinterAddress").From.Tbl(TableName).Where.Fld("ComName").EQ.Val(comName).GetReader();
                    if (db.Read())
                        return db.ReadStrE("PrinterAddress");

                    // Null means no row matched; a failure also returns null after logging.
                    return null;
                }
            }
            catch (Exception ex) { TraceUtil.LogError(ex); return null; }

        }

        public static bool Read(out string comName, out string printerAddress)
        {
            comName = string.Empty;
            printerAddress = string.Empty;
            try
            {
                using (PsvDatabase db = EditionOption.NewPsvDatabase())
                {
                    // The select has no filter, so only the first row returned is read; with no
                    // row or on error both outputs stay empty and the result is false.
                    db.DotSql.Select.All.From.Tbl(TableName).GetReader();
                    if (db.Read())
                    {
                        comName = db.ReadStrE("ComName");
                        printerAddress = db.ReadStrE("printerAddress");
                        return true;
                    }
                }
            }
            catch (Exception ex) { TraceUtil.LogError(ex); }

            return false;


        }
    }
}
