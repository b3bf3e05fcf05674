/*
 * Carries a result code, a message and an optional method name back to callers. Callers in this
 * code use "0" for success and "1" for failure. It derives from Exception, so an instance can also
 * be thrown. The global alias PSVReturn lets any file in the project refer to this type by that
 * name.
 */
global using PSVReturn = OBTAVEL.Common.OBTAVELReturn;
using System;

namespace OBTAVEL.Common
{
    public class OBTAVELReturn:Exception
    {
        #region Fields
        private string _message = String.Empty;
        private string _errorcode = String.Empty;
        private string _methodname = String.Empty;
        #endregion

        #region Constructors

        public OBTAVELReturn()
        {
	    _message = String.Empty;
	    _errorcode = String.Empty;
	    _methodname = String.Empty;
        }

        public OBTAVELReturn(string errorcode, string message)
        {
            _errorcode = errorcode;
            _message = message;
	    _methodname = String.Empty;
        }

        public OBTAVELReturn(string errorcode, string message, string methodname)
        {
	    _errorcode = errorcode;
	    _message = message;
	    _methodname = methodname; 
        }
        #endregion

        #region Properties
        /// <summary>
        /// Hides Exception.Message: reading Message through an Exception reference gives the base
        /// text, not this field.
        /// </summary>
        public string Message
        {
            get{ return _message; }
            set{ _message = value; }
        }

        public string ErrorCode
        {
            get{ return _errorcode; }
            set{ _errorcode = value; }
        }

        public string MethodName
        {
            get{ return _methodname; }
            set{ _methodname = value; }
        }
        #endregion
    }
}
