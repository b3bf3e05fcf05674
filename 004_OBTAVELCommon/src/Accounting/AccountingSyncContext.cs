/*
 * Holds the state of one accounting sync run: the current step, accumulated error text, a
 * fatal-error flag and the start time, all initialised by the constructor.
 */
using System;
using System.Text;

namespace OBTAVEL.Common.Accounting
{
    public class AccountingSyncContext
    {
        public AccountingSyncContext()
        {
            this.SyncStep = OBTAVEL.Common.Accounting.AccountingSyncStep.CollectCounters;
            this.Errors = new StringBuilder();
            this.FatalErrorOccurred = false;
            // Records local clock time, not UTC.
            this.Started = DateTime.Now;
        }

        public Nullable<OBTAVEL.Common.Accounting.AccountingSyncStep> SyncStep { get; set; }

        public StringBuilder Errors { get; set; }

        public bool FatalErrorOccurred { get; set; }

        public DateTime Started { get; set; }
    }
}
