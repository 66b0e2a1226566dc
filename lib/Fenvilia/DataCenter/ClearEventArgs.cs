/*
 * Extends the SMS event data with a one-byte reason code. SmsManager fills it with the
 * WrongChecksum code when a decoded fragment fails its checksum.
 */
namespace Fenvilia.DataCenter
{
    public class ClearEventArgs : BaseSmsEventArgs
    {
        private byte _reasonCode;

        public byte ReasonCode
        {
            get { return _reasonCode; }
        }

        public ClearEventArgs(byte[] sessionId, byte reasonCode, byte sequenceNumber, byte[] payload)
            : base(sessionId, sequenceNumber, payload)
        {
            _reasonCode = reasonCode;
        }
    }

}
