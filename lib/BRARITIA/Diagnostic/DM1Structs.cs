/*
 * Declares plain data types and delegate signatures for the diagnostic code: a raw CAN frame
 * holder, a per-fault filtering record, handler signatures for CAN timeouts and DM1 changes, and a
 * language enumeration.
 */
using System;
using Fenvilia.Convergence.Logging;

namespace BRARITIA.Diagnostic
{
    public struct CANMessage{
        public UInt32 ID;
        public byte DLC;
        public UInt64 data;
    }

    public delegate void CANTimeOutEventHandler();

    #region DM1 DATA

    public struct DM1InfoForFiltering
    {
        public byte ECUAddress;
        public UInt32 SPN;
        public byte FMI;
        public int Timer;
        public bool StillActive;
        public bool TimerAppearActive;    

    }

    public delegate void DM1ChangeEventHandler( DM1DataStruct newDM1);

    #endregion

    public enum Languages { it = 0, en, de, es, fr, nl, pl, pt, cz, sk, none }

}//end of namespace
