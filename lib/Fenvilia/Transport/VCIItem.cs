/*
 * Value-type record of a numeric id plus name and type strings; as a struct it is copied on every
 * assignment, and by default the strings are null.
 */
using System;

namespace Fenvilia.Transport
{
    public struct VCIItem
    {
        private UInt32 _vciId;
        private string _vciName;
        private string _vciType;

        public UInt32 VciId
        {
            get { return _vciId; }
            set { _vciId = value; }
        }

        public string VciName
        {
            get { return _vciName; }
            set { _vciName = value; }
        }

        public string VciType
        {
            get { return _vciType; }
            set { _vciType = value; }
        }

    }
}
