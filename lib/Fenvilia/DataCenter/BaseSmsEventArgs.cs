/*
 * Carries a session ID, a one-byte sequence number and a payload for SMS-related events. The
 * arrays are stored and returned as given, and payload is protected so subclasses can set it.
 */
using System;

namespace Fenvilia.DataCenter
{
    public class BaseSmsEventArgs : EventArgs
    {
        private byte[] sessionId;
        private byte sequenceNumber;
        protected byte[] payload;

        public byte[] SessionId
        {
            get { return sessionId; }
        }

        public byte SequenceNumber
        {
            get { return sequenceNumber; }
        }

        public byte[] Payload
        {
            get { return payload; }
        }

        public BaseSmsEventArgs(byte[] sessionId, byte sequenceNumber, byte[] payload)
        {
            this.sessionId = sessionId;
            this.sequenceNumber = sequenceNumber;
            this.payload = payload;
        }

    }
}
