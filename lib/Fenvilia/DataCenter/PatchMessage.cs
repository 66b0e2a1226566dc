using System;
using System.Collections.Generic;
using Fenvilia.DiagnosticsUtilities;

namespace Fenvilia.DataCenter
{
    /// <summary>
    /// A Class that holds data content of an RDTCO message.
    /// This is different from the PatchSms class that is used to hold sms :-)
    /// </summary>
    public class PatchMessage : ICloneable
    {
        private byte _pid;
        private byte _seqNumber;
        private List<byte> _session;
        private RDTCOCmdEnum _cmd;
        private List<byte> _data;
        private byte _chk;
        private List<byte> _rawMessageData;
        private int _numOfFragments;
        private RDTCOMsgDirection _msgDirection;

        /// <summary>
        /// Class constructor.
        /// </summary>
        public PatchMessage()
        {
            _session = new System.Collections.Generic.List<byte>(16);
            _data = new System.Collections.Generic.List<byte>();
            _data.Clear();
            _rawMessageData = new List<byte>();
            _rawMessageData.Clear();
            _numOfFragments = 0;
            _msgDirection = RDTCOMsgDirection.NotAvailable;
        }

        /// <summary>
        /// Creates a deep copy of object.
        /// </summary>
        /// <returns>The cloned object</returns>
        public virtual object Clone()
        {
            PatchMessage updatedMessage = new PatchMessage();
            updatedMessage.Pid = Pid;
            updatedMessage.SequenceNumber = SequenceNumber;
            updatedMessage.Session = (byte[])this.Session.Clone();
            updatedMessage.Command = Command;
            updatedMessage.Data = (byte[])Data.Clone();
            updatedMessage.Checksum = Checksum;
            updatedMessage.Direction = Direction;
            updatedMessage.NumberOfFragments = NumberOfFragments;
            updatedMessage._rawMessageData.AddRange(_rawMessageData);

            return updatedMessage;
        }

        /// <summary>
        /// Gets/sets the direction of the message, Mobile Terminating or Mobile Originating.
        /// </summary>
        public RDTCOMsgDirection Direction
        {
            get { return _msgDirection; }
            set { _msgDirection = value; }
        }

        /// <summary>
        /// Gets/sets the PID part of the RDTCO message.
        /// </summary>
        public byte Pid
        {
            get { return _pid; }
            set { _pid = value; }
        }

        /// <summary>
        /// Gets/sets the sequence number part of the RDTCO message.
        /// </summary>
        public byte SequenceNumber
        {
            get { return _seqNumber; }
            set { _seqNumber = value; }
        }

        /// <summary>
        /// Gets/sets the session id part of the RDTCO message.
        /// </summary>
        public byte[] Session
        {
            get { return _session.ToArray(); }
            set
            {
                _session.Clear();
                _session.AddRange(value);
            }
        }

        /// <summary>
        /// Gets/sets the Command part of the RDTCO message.
        /// </summary>
        public RDTCOCmdEnum Command
        {
            get { return _cmd; }
            set { _cmd = value; }
        }

        /// <summary>
        /// Gets/sets the data content of the RDTCO message.
        /// </summary>
        public byte[] Data
        {
            get { return _data.ToArray(); }
            set
            {
                _data.Clear();
                if(value != null)
                    _data.AddRange(value);
            }
        }

        /// <summary>
        /// Gets/sets the checksum part of the RDTCO message.
        /// </summary>
        public byte Checksum
        {
            get { return _chk; }
            set { _chk = value; }
        }

        /// <summary>
        /// A method that appends an array of bytes to the message data.
        /// </summary>
        /// <param name="dataToAdd">The byte[] to add to the data section.</param>
        public void AddData(byte[] dataToAdd)
        {
            _data.AddRange(dataToAdd);
        }

        /// <summary>
        /// Creates the raw RDTCO byte stream that can be sent over the fms from the data
        /// members in the class.
        /// </summary>
        public void CreateRawMessageData()
        {
            CreateRawMessageData(true);
        }

        /// <summary>
        /// Creates the raw RDTCO byte stream that can be sent over the fms from the data
        /// members in the class.
        /// </summary>
        /// <param name="checksumCorrect">If the generated checksum should be correct</param>
        public void CreateRawMessageData(bool checksumCorrect)
        {
            _rawMessageData.Clear();

            byte header = (byte)((byte)((_pid & 0x0F) << 4) | (byte)(_seqNumber & 0x0F));
            _rawMessageData.Add(header);

            _rawMessageData.AddRange(_session);

            _rawMessageData.Add((byte)_cmd);

            if(_data != null)
                _rawMessageData.AddRange(_data);

            SetChecksum(checksumCorrect);
        }

        /// <summary>
        /// Gets/sets the number of fragments for this message when it has been split to many messages.
        /// </summary>
        public byte NumberOfFragments
        {
            get { return (byte)_numOfFragments; }
            set { _numOfFragments = value; }
        }

        /// <summary>
        /// Gets the raw byte[] of the RDTCO message.
        /// </summary>
        public byte[] RawMessageData
        {
            get { return _rawMessageData.ToArray(); }
        }

        /// <summary>
        /// A method that creates a checksum of the existing message and sets the _chk data member accordingly.
        /// </summary>
        private void SetChecksum(bool checksumCorrect)
        {
            byte tempChk = Utils.calculateChecksum(_rawMessageData.ToArray());

            if (checksumCorrect) _chk = tempChk;
            else if (tempChk != 0) _chk = 0;
            else _chk = 0xFF;

            _rawMessageData.Add(_chk);
        }

        /// <summary>
        /// A method that verifies that the message is correct.
        /// </summary>
        /// <returns>A boolean holding value indicateing the result.</returns>
        public bool IsChecksumCorrect()
        {
            return Utils.verifyChecksum(_rawMessageData.GetRange(0, _rawMessageData.Count - 1).ToArray(), _rawMessageData[_rawMessageData.Count - 1]);
        }
    }
}
