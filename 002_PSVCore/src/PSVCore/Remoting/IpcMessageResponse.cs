using System;
namespace PSVCore.Remoting
{
    /// <summary>
    /// Represents a received response from the recipient.
    /// </summary>
    public class IpcMessageResponse : MarshalByRefObject
    {
        private string _Status;
        private string[] _Message;

        public static IpcMessageResponse Default
        {
            get { return new IpcMessageResponse("OK", null); }
        }

        /// <summary>
        /// Creates a new instance of the IpcMessageResponse class with the specified status and message.
        /// </summary>
        /// <param name="status">Status of the response, usually either OK, Error or Ack.</param>
        /// <param name="message">Message associated with the status, if any.</param>
        public IpcMessageResponse(string status, string[] message)
        {
            _Status = status;
            _Message = message;
        }

        /// <summary>
        /// Status of the response, usually either OK, Error or Ack.
        /// </summary>
        public string Status
        {
            get { return _Status; }
        }

        /// <summary>
        /// Message associated with the status, if any.
        /// </summary>
        public string[] Message
        {
            get { return _Message; }
        }

        public override bool Equals(object obj)
        {
            IpcMessageResponse other = (obj as IpcMessageResponse);
            if ((other == null) || (other.Status != Status) || ((other.Message == null && Message != null) || (other.Message != null && Message == null)))
                return false;

            if (Message == null)
                return true;
            if (other.Message.Length != Message.Length)
                return false;

            for ( int i = 0; i < Message.Length; i++)
            {
                if (other.Message[i] != Message[i])
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
