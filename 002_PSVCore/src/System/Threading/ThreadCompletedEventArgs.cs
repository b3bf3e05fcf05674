/*
 * Read-only outcome of a background operation: the returned object, any exception, and whether the
 * operation was cancelled, all fixed in the constructor.
 */
using System;

namespace System.Threading
{
    public class ThreadCompletedEventArgs : EventArgs
    {
        private object _Result;
        private Exception _Error;
        private bool _Cancelled;

        public ThreadCompletedEventArgs(object result, Exception error, bool cancelled)
        {
            this._Result = result;
            this._Error = error;
            this._Cancelled = cancelled;
        }
        public object Result
        {
            get { return _Result; }
        }
        public Exception Error
        {
            get { return _Error; }
        }
        public bool Cancelled
        {
            get { return _Cancelled; }
        }
    }
}
