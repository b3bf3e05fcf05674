// Part of the working replacement of the IPWorks components, written from their callers: the
// exception that the components throw, with the component's error code.
using System;

namespace nsoftware.IPWorks
{
    public class IPWorksException : Exception
    {
        public IPWorksException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; private set; }
    }
}
