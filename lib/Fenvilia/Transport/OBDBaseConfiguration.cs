/*
 * Mutable property bag of nine UInt32 values, one for each OBD connector line named by its
 * property. There is no validation, and no default beyond zero, so any line left unset reads 0.
 * IInputOutputControl holds one as its current configuration and takes one in multiplex.
 */
using System;

namespace Fenvilia.Transport
{
    /// <summary>
    /// Base Configuration of OBD Connector (defines base pinout for OBD multiplexing)
    /// </summary>
    public class OBDBaseConfiguration
    {
        /// <summary>
        /// Each backing field starts at 0, and every property copies values in and out unchanged.
        /// </summary>
        UInt32 _BusPlus;
        public UInt32 BusPlus
        {
            get { return _BusPlus; }
            set { _BusPlus = value; }
        }

        UInt32 _VehicleGround;
        public UInt32 VehicleGround
        {
            get { return _VehicleGround; }
            set { _VehicleGround = value; }
        }

        UInt32 _SignalGround;
        public UInt32 SignalGround
        {
            get { return _SignalGround; }
            set { _SignalGround = value; }
        }

        UInt32 _CanHigh;
        public UInt32 CanHigh
        {
            get { return _CanHigh; }
            set { _CanHigh = value; }
        }

        UInt32 _KLine;
        public UInt32 KLine
        {
            get { return _KLine; }
            set { _KLine = value; }
        }

        UInt32 _BusMinus;
        public UInt32 BusMinus
        {
            get { return _BusMinus; }
            set { _BusMinus = value; }
        }

        UInt32 _CanLow;
        public UInt32 CanLow
        {
            get { return _CanLow; }
            set { _CanLow = value; }
        }

        UInt32 _LLine;
        public UInt32 LLine
        {
            get { return _LLine; }
            set { _LLine = value; }
        }

        UInt32 _Battery;
        public UInt32 Battery
        {
            get { return _Battery; }
            set { _Battery = value; }
        }
    }
}
