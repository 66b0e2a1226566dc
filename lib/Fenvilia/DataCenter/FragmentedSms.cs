/*
 * Reads the header fields of a decoded binary SMS fragment from fixed byte positions, computing
 * each value anew on every property access.
 */
using System;

namespace Fenvilia.DataCenter
{
    public class FragmentedSms
    {
        private byte[] _rawSmsdata;

        /// <summary>
        /// This contructor expects a base64 decoded byte array !!!
        /// </summary>
        public FragmentedSms(byte[] sms)
        {
            // Cloned so that later changes to the caller's array don't alter the fields; input
            // under 19 bytes is rejected.
            _rawSmsdata = (byte[])sms.Clone();

            if (_rawSmsdata.Length < 19)
                throw new Exception("Wrong incoming Sms");
        }


        public byte SequenceNumber
        {
            get
            {
                // For byte 0 = 0x3A, SequenceNumber is 10 and Pid is 3.
                byte s = (byte)(_rawSmsdata[0] & 0x0F);
                return s;
            }
        }

        public byte Pid
        {
            get
            {
                byte p = (byte)((_rawSmsdata[0] & 0xF0) >> 4);
                return p;
            }
        }

        public byte[] SessionId
        {
            get
            {
                byte[] sid = new byte[16];
                Array.Copy(_rawSmsdata, 1, sid, 0, 16);
                return sid;
            }
        }

        public byte[] Payload
        {
            get
            {
                // Starts at byte 18 and leaves out the last byte: 25 bytes give 6 (indices 18 to
                // 23), and the 19-byte minimum gives none.
                byte[] payloader = new byte[_rawSmsdata.Length - 18 - 1];
                Array.Copy(_rawSmsdata, 18, payloader, 0, _rawSmsdata.Length - 18 - 1);
                return payloader;
            }
        }

        public int PayloadLength
        {
            get { return _rawSmsdata.Length - 18 - 1; }
        }

        public bool IsLastOne
        {
            get
            {
                // For byte 17 = 0x85 the high bit is set, so IsLastOne is false and CommandType is
                // 5.
                byte teletype = (byte)(_rawSmsdata[17] & 0x80);

                if (teletype == 0x80)
                    return false;
                else
                    return true;
            }
        }

        public byte CommandType
        {
            get
            {
                byte t = (byte)(_rawSmsdata[17] & 0x0F);
                return t;
            }
        }

    }
}
