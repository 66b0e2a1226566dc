using System;

namespace POTRApp
{
    public unsafe partial struct DM1Message
    {
        /// <summary>
        /// Returns the SPN of the fault at the given index (0..9).
        /// </summary>
        public UInt32 GetSPN(uint index)
        {
            return _SPN[index];
        }

        /// <summary>
        /// Returns the FMI, OC or CM of the fault at the given index (0..9).
        /// </summary>
        public byte GetVal(uint index, ValType type)
        {
            switch (type)
            {
                case ValType.FMI:
                    return _FMI[index];
                case ValType.OC:
                    return _OC[index];
                default:
                    return _CM[index];
            }
        }
    }
}
