using System;
namespace PSVCore.Remoting
{
    /// <summary>
    /// Represents a received response from the recipient.
    /// </summary>
    public class HttpMessageResponse : MarshalByRefObject
    {
        private string _Status;
        private string[] _Message;
        
        /// <summary>
        /// Creates a new instance of the HttpMessageResponse class with the specified status and message.
        /// </summary>
        /// <param name="status">Status of the response, usually either OK, Error or Ack.</param>
        /// <param name="message">Message associated with the status, if any.</param>
        public HttpMessageResponse(string status, string[] message)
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
    }
}
