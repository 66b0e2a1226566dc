using System;
using System.Collections.Generic;
using Fenvilia.Logging;
using Fenvilia.DiagnosticsUtilities;

namespace Fenvilia.DataCenter
{
    /// <summary>
    /// Class that stores RDTCO message data of a short length. 
    /// </summary>
	public class PatchSms
	{
        private byte _pid;
		private byte _seqNumber;
		private List<byte> _session;
		private RDTCOCmdEnum _cmd;
		private bool _more;
		private bool _first;
		private List<byte> _data;
		private byte _chk;
        private List<byte> _rawSmsData;

        /// <summary>
        /// Class constructor, allocates and clears the necessary data structures.
        /// </summary>
        public PatchSms()
        {
            _session = new System.Collections.Generic.List<byte>(16);
            _data = new System.Collections.Generic.List<byte>();
        }

        /// <summary>
        /// Allows the data content of the PatchSms object to be populated with a byte stream.
        /// </summary>
        /// <param name="payload">Byte array with the RDTCO message.</param>
        public void SetRawPayload(byte[] payload)
        {
            int tempPayloadSize = -1;

            try
            {
                // For debugging purposes
                tempPayloadSize = payload.Length;

                // Initial declarations
                _session = new System.Collections.Generic.List<byte>(16);
                _data = new System.Collections.Generic.List<byte>();
                _rawSmsData = new System.Collections.Generic.List<byte>();

                // Clear all member lists
                _session.Clear();
                _rawSmsData.Clear();
                _data.Clear();

                // Add the raw payload the the array holder (might be handy to have it later)
                _rawSmsData.AddRange(payload);

                // Extract the PID and sequence number from the first byte
                _pid = (byte)((payload[0] & 0xF0) >> 4);
                _seqNumber = (byte)((payload[0] & 0x0F));

                // Extract the session id from the byte stream
                for (int i = 0; i < 16; i++)
                    _session.Add(payload[i + 1]);

                // Get the enumerated command type
                _cmd = getCmdFromByte((byte)((payload[17]) & 0x0F));

                // Extract the more flag from byte 18
                if ((payload[17] & 0x80) == 0x80)
                    _more = true;
                else
                    _more = false;

                // Extract the first flag from byte 18
                if ((payload[17] & 0x40) == 0x40)
                    _first = true;
                else
                    _first = false;

                // Extract the data content of the message
                for (int i = 0; i < (payload.Length - 19); i++)
                    _data.Add(payload[i + 18]);

                // Finally extract the checksum (last byte in the message)
                _chk = payload[payload.Length - 1];
            }
            catch (Exception ex)
            {
                Logger.Write("SetRawPayload exception: " + ex.Message, Logging.TraceEventType.Error);
                Logger.Write("--> Payload size: " + tempPayloadSize, Logging.TraceEventType.Information);
                throw;
            }
        }

        /// <summary>
        /// Class constructor also allows a byte stream to be passed to the constructor.
        /// <seealso cref="SetRawPayload(byte[])">For more info on this method.</seealso> 
        /// </summary>
        /// <param name="payload">Raw RDTCO message.</param>
        public PatchSms(byte[] payload)
        {
            SetRawPayload(payload);
        }

        /// <summary>
        /// Gets the PID part of the RDTCO message.
        /// </summary>
        public byte Pid
        {
            get { return _pid; }
        }

        /// <summary>
        /// Gets the sequence number part of the RDTCO message.
        /// </summary>
        public byte SequenceNumber
        {
            get { return _seqNumber; }
        }

        /// <summary>
        /// Gets the session id part of the RDTCO message.
        /// </summary>
        public byte[] Session
        {
            get { return _session.ToArray(); }
        }

        /// <summary>
        /// Gets the Command part of the RDTCO message.
        /// </summary>
        public RDTCOCmdEnum Command
        {
            get { return _cmd; }
        }

        /// <summary>
        /// A flag to indicate if the message is a sub part of a larger split message.
        /// </summary>
        public bool IsMore
        {
            get { return _more; }
        }

        /// <summary>
        /// A flag to indicate if the message is the first part of split message.
        /// </summary>
        public bool IsFirst
        {
            get { return _first; }
        }

        /// <summary>
        /// Gets the data content of the RDTCO message.
        /// </summary>
        public byte[] Data
        {
            get { return _data.ToArray(); }
        }

        /// <summary>
        /// Gets the checksum part of the RDTCO message.
        /// </summary>
        public byte Checksum
        {
            get { return _chk; }
        }

        /// <summary>
        /// Method that verifies that the message is correct.
        /// </summary>
        /// <returns>A boolean holding value indicateing the result.</returns>
        public bool IsChecksumValid()
        {
            return Utils.verifyChecksum(_rawSmsData.GetRange(0, _rawSmsData.Count - 1).ToArray(), _chk);
        }

        /// <summary>
        /// A method that creates a RDTCOCmdEnum from a byte.
        /// The value of the byte will determine what enum is returned.
        /// </summary>
        /// <param name="inByte">A byte holding the value corresponding to the command.</param>
        /// <returns>The appropriate RDTCOCmdEnum.</returns>
        private RDTCOCmdEnum getCmdFromByte(byte inByte)
        {
            switch (inByte)
            {
                case (byte)0:
                    return RDTCOCmdEnum.CallR;

                case (byte)2:
                    return RDTCOCmdEnum.KeyR;

                case (byte)4:
                    return RDTCOCmdEnum.AuthenticatedC;

                case (byte)6:
                    return RDTCOCmdEnum.DownloadC;

                case (byte)7:
                    return RDTCOCmdEnum.ClearR;

                case (byte)8:
                    return RDTCOCmdEnum.ClearC;

                // Should not happen, unknown
                default:
                    return RDTCOCmdEnum.Unknown;
            }
        }
	}
}
