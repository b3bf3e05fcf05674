#if !NFUCONSOLE
using System;
using System.Collections.Generic;
using System.Linq;
using OBTAVEL.Common.Accounting;
using PSVCore;
#else
using System;
using System.Collections.Generic;
using PSVCore;
#endif

namespace OBTAVEL.Common.Accounting
{
    public class DirUserUsage
    {
        public enum DirUserUsageStatus { OK = 0, Recalc = 1, Invalid = 2 };   // Here, "OK" implies acceptable value

        public const string TableName = "DirUserUsage";
        public static DbField dfDirUserID = new DbField("DirUserID", DType.Int, 4, false);
        public static DbField dfFrom = new DbField("From", DType.DTim, 8, false);
        public static DbField dfTo = new DbField("To", DType.DTim, 8, false);
        public static DbField dfColor = new DbField("Color", DType.Int, 4, false);
        public static DbField dfMono = new DbField("Mono", DType.Int, 4, false);
        public static DbField dfScan = new DbField("Scan", DType.Int, 4, true);
        public static DbField dfUpdated = new DbField("Updated", DType.DTim, 8, false);
        public static DbField dfStatus = new DbField("Status", DType.Int, 4, false);

        public static DbField[] AllFields = new DbField[] { dfDirUserID, dfFrom, dfTo, dfColor, dfMono, dfScan, dfUpdated, dfStatus };
        public static DbField[] PKFields = new DbField[] { dfDirUserID, dfFrom, dfTo };

        public int DirUserID;
        public DateTime From;
        public DateTime To;
        public DateTime Updated;
        public int Color;
        public int Mono;
        public int Scan;
        public DirUserUsageStatus Status;       // Invalid means needs to be recalculated from primary table

        private const int DAY_DELIMITER_HOUR = 6;

        static bool bCaching = false;
        static SortedDictionary<string, DirUserUsage> dCache = null;

        public static void Add2Schema(DbSchema dbs, PSVDBType dbtype)
        {
            DbSchema.Add2Schema(dbs, dbtype, TableName, AllFields, PKFields);
        }

        public DirUserUsage(int DirUserID, DateTime From, DateTime To)
        {
            this.DirUserID = DirUserID;
            this.From = From;
            this.To = To;
        }

        private static DirUserUsage LoadFromDb(PsvDatabase pdb, int DirUserID, int Year, int Month)
        {
            DateTime dtFrom = new DateTime(Year, Month, 1);
            DateTime dtTo = dtFrom.AddMonths(1);
            return LoadFromDb(pdb, DirUserID, dtFrom, dtTo);
        }

        private static DirUserUsage LoadFromDb(PsvDatabase pdb, int DirUserID, DateTime From, DateTime To)
        {
            pdb.DotSql.Select.Fld(dfColor).CM.Fld(dfMono).CM.Fld(dfScan).CM.Fld(dfStatus).From.Tbl(TableName)
                .Where.Fld(dfDirUserID).EQ.Int(DirUserID).And
                .Fld(dfFrom).EQ.Val(From).And.Fld(dfTo).EQ.Val(To).GetReader();
            if (!pdb.Read()) return null;
            return new DirUserUsage(DirUserID, From, To)
            {
                Mono = pdb.ReadInt0(dfMono),
                Color = pdb.ReadInt0(dfColor),
                Scan = pdb.ReadInt0(dfScan),
                Status = pdb.ReadInt0(dfStatus) == (int)DirUserUsageStatus.OK ? DirUserUsageStatus.OK : DirUserUsageStatus.Invalid    // Make sure we haven't added a status that we can't read
            };
        }

        private void SaveToDb(PsvDatabase pdb, bool bInsert)
        {
            if (bInsert)
                pdb.Insert(TableName, new object[] { 
                    dfDirUserID, DirUserID, 
                    dfFrom, From, dfTo, To,
                    dfColor, Color, dfMono, Mono, dfScan, Scan,  
                    dfStatus, Status, dfUpdated, DateTime.Now 
                }).Exec(0);
            else
                pdb.Update(TableName, new object[] { 
                    dfColor, Color, dfMono, Mono, dfScan, Scan,
                    dfStatus, Status, dfUpdated, DateTime.Now 
                }).Where.Fld(dfDirUserID).EQ.Int(DirUserID).And.Fld(dfFrom).EQ.Val(From).And.Fld(dfTo).EQ.Val(To).Exec(0);
        }



        private static string CacheKey(int DirUserID, int Year, int Month)
        {
            return DirUserID + ":" + Year + ":" + Month;
        }

        private static DirUserUsage LoadFromCache(PsvDatabase pdb, int DirUserID, int Year, int Month)
        {
            if (dCache == null) dCache = new SortedDictionary<string, DirUserUsage>();
            string k = CacheKey(DirUserID, Year, Month);
            if (!dCache.ContainsKey(k)) dCache[k] = LoadFromDb(pdb, DirUserID, Year, Month);
            return dCache[k];
        }

        private static DirUserUsage Load(PsvDatabase pdb, int DirUserID, int Year, int Month, bool recalcIfCacheNotSaved, out bool recalculated)
        {
            DirUserUsage o = bCaching ? LoadFromCache(pdb, DirUserID, Year, Month) : LoadFromDb(pdb, DirUserID, Year, Month);
            recalculated = false;

            // If not in cache OR if Status.Invalid OR (Status.Recalc AND recalcIfCacheNotSaved) ==> recalculate from main JobLogEnd table
            // Overview:  If cache isn't used, recalc since either not in database or marked invalid
            //            If cache IN USE, recalc not yet in database or recalc and recalcIfCacheNotSaved
            if (o == null || o.Status == DirUserUsageStatus.Invalid || (o.Status == DirUserUsageStatus.Recalc && recalcIfCacheNotSaved != false))
            {
                DateTime dtFrom = new DateTime(Year, Month, 1);
                DateTime dtTo = dtFrom.AddMonths(1);
                int nColor = 0, nMono = 0, nScan = 0;

                Calculate(pdb, DirUserID, dtFrom, dtTo, out nColor, out nMono, out nScan);

                bool bInsert = (o == null);
                if (o == null) o = new DirUserUsage(DirUserID, dtFrom, dtTo);
                o.Color = nColor;
                o.Mono = nMono;
                o.Scan = nScan;
                o.Status = DirUserUsageStatus.OK;
                o.SaveToDb(pdb, bInsert);

                if (bCaching) dCache[CacheKey(DirUserID, Year, Month)] = o;
                recalculated = true;
            }
            return o;
        }

        public static DirUserUsage Get(PsvDatabase pdb, int DirUserID, int Year, int Month)
        {
            bool recalculated;
            return Load(pdb, DirUserID, Year, Month, true, out recalculated);
        }

        public static DirUserUsage Get(PsvDatabase pdb, int DirUserID)
        {
            DateTime dt = DateTime.Now;
            return Get(pdb, DirUserID, dt.Year, dt.Month);
        }

        public static DateTime GetCountersDT(DateTime dtPrevious, DateTime dtCurrent)
        {
            if (dtCurrent.Date != dtPrevious.Date && dtCurrent.Hour < DAY_DELIMITER_HOUR)
                return dtCurrent.Date.AddDays(-1);
            else
                return dtCurrent.Date;
        }

        public static void Add(PsvDatabase pdb, int DirUserID, DateTime DT, int Color, int Mono, int Scan)
        {
            // Only add non-negative values and don't bother if everything is 0
            if (Color < 0 || Mono < 0 || Scan < 0 || (Color == 0 && Mono == 0 && Scan == 0)) return;

            DateTime dtFrom = new DateTime(DT.Year, DT.Month, 1);
            DateTime dtTo = dtFrom.AddMonths(1);

            bool bRecalc;
            DirUserUsage o = Load(pdb, DirUserID, DT.Year, DT.Month, false, out bRecalc);
            if (!bRecalc)
            {   // Just add to value since Mono should be valid
                o.Color += Color;
                o.Mono += Mono;
                o.Scan += Scan;
                if (!bCaching)
                    o.SaveToDb(pdb, false);
                else if (o.Status != DirUserUsageStatus.Recalc)
                {   // Mark cache status as Recalc if not currently - ONLY if not already recalc (don't keep resaving)
                    o.Status = DirUserUsageStatus.Recalc;
                    o.SaveToDb(pdb, false);
                }
            }
        }

        public static void SaveCache(PsvDatabase pdb)
        {
            if (PsvConfig.PsvVersion < "3.8") return;
            if (dCache == null) return;
            foreach (DirUserUsage o in dCache.Values) 
                if (o.Status != DirUserUsageStatus.OK)
                {
                    o.Status = DirUserUsageStatus.OK;
                    o.SaveToDb(pdb, false);
                }
        }

        private static void Calculate(PsvDatabase pdb, int dirUserId, DateTime from, DateTime to, out int color, out int mono, out int scan)
        {
            JobLogUsage jobLogUsage = new JobLogUsage(pdb);
            jobLogUsage.GetMonthlyUsageAll(dirUserId, out color, out mono, out scan);
        }


    }
}
