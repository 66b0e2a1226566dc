/*
 * Event data holding a PatchMessage built afresh from the given message's fields; its raw data is
 * then regenerated with the supplied checksum flag, so the caller's message instance is not the
 * one exposed through Msg.
 */
using System;

namespace Fenvilia.DataCenter
{
    public class MessageAvailableEventArgs : EventArgs
    {
        private PatchMessage _theMsg;

        public PatchMessage Msg
        {
            get
            {
                return _theMsg;
            }
        }

        public MessageAvailableEventArgs(PatchMessage msg, bool checksumCorrect)
        {
            _theMsg = new PatchMessage();
            _theMsg.Pid = msg.Pid;
            _theMsg.SequenceNumber = msg.SequenceNumber;
            _theMsg.Session = msg.Session;
            _theMsg.Command = msg.Command;
            _theMsg.Data = msg.Data;
            _theMsg.NumberOfFragments = msg.NumberOfFragments;
            _theMsg.Direction = msg.Direction;
            _theMsg.CreateRawMessageData(checksumCorrect);
        }

    }
}
