/*
 * Groups three integers (printer, key, value) with an integer time t, which is also readable as a
 * DateTime.
 */
using System;
using PSVCore;
namespace OBTAVEL.Common.Data
{
    public class VarLogInt
    {
        public int printer;
        public int key;
        public int value;
        public int t;
        /// <summary>
        /// Computed from t through DateTimeUtil.Secs2DT on every read, so it always reflects the
        /// current t.
        /// </summary>
        public DateTime datetime
        {
            get
            {
                return DateTimeUtil.Secs2DT(t);
            }
        }
    }
}
