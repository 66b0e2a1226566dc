/*
 * Exception that can carry a ClearReasonCodeEnum error code alongside the message. The
 * constructors that take a code chain down to the three-argument one, supplying an empty message
 * and no inner exception by default. The other constructors leave ErrorCode at the enum's default
 * value.
 */
using System;

namespace Fenvilia.DataCenter
{
    public class DataCenterException : Exception
    {
        private ClearReasonCodeEnum errorCode;

        public ClearReasonCodeEnum ErrorCode
        {
            get { return errorCode; }
        }

        public DataCenterException()
        {
        }

        public DataCenterException(string message)
            : base(message)
        {
        }

        public DataCenterException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public DataCenterException(ClearReasonCodeEnum errorCode)
            : this(errorCode, string.Empty)
        {
        }

        public DataCenterException(ClearReasonCodeEnum errorCode, string message)
            : this(errorCode, message, null)
        {
        }

        public DataCenterException(ClearReasonCodeEnum errorCode, string message, Exception innerException)
            : base(message, innerException)
        {
            this.errorCode = errorCode;
        }
    }
}
