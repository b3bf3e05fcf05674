/*
 * Read-only progress notice holding a completion percentage, stored without a range check, and a
 * caller state object, both set once in the constructor.
 */
using System;

namespace System.Threading
{
    public class ThreadProgressEventArgs : EventArgs
    {
        private int _PercentageCompleted;
        private object _UserState;
        public ThreadProgressEventArgs(int percentageCompleted, object userState)
        {
            this._PercentageCompleted = percentageCompleted;
            this._UserState = userState;
        }

        public int PercentageCompleted
        {
            get { return _PercentageCompleted; }
        }
        public object UserState
        {
            get { return _UserState; }
        }
    }

}
