/*
 * Defines the ActionLog table's schema. GetTable builds a new DbTable on each call, with eight
 * fields and three single-column indexes, so each caller gets its own definition.
 */
using System;
using PSVCore;

namespace OBTAVEL.Common.Database
{
    public class ActionLog
    {
        public static DbTable GetTable()
        {
            DbTable t = new DbTable("ActionLog");
            // Each AddField call returns the table so the calls chain. The INT fields are given
            // size 4, the TIME fields size 8, and Message size 255.
            t
            .AddField("ID", DType.INT,  4, true)
            .AddField("Started",  DType.TIME,  8, true)
            .AddField("DateTime", DType.TIME,  8, true)
            .AddField("RS_ID",    DType.INT, 4, true)
            .AddField("SC_ID",    DType.INT, 4, true)
            .AddField("Type",     DType.INT,   4,   true)
            .AddField("Status",   DType.INT,   4,   true)
            .AddField("Message",  DType.STRING, 255, true);
            // Each index is named after its one column. Only ID, RS_ID and SC_ID are indexed; the
            // time, Type, Status and Message fields are not.
            t.AddIndex("ID", false, false, DbSchema.CSV2List("ID"));
            t.AddIndex("RS_ID", false, false, DbSchema.CSV2List("RS_ID"));
            t.AddIndex("SC_ID", false, false, DbSchema.CSV2List("SC_ID"));
            return t;
        }
    }
}
