/*
 * Value type holding trigger settings with no behaviour. Int64 thresholds decide when positions,
 * VPR records and sends are triggered, grouped by cause: time, distance, engine on or off, key on,
 * tacho change and driver activity or status change. Byte fields hold one value per individual
 * event.
 */
using System;

namespace BRARITIA.Utils
{
    public struct CalibTriggerSamplingParameters
    {
        public Int64 PositionTriggerTimeBased;							    //Expressed in seconds
        public Int64 PositionTriggerTachoChange; 
        public Int64 PositionTriggerEngineOn; 
        public Int64 PositionTriggerEngineOff;
        public Int64 PositionTriggerDistanceBased;							//Expressed in meters
        public Int64 PositionTriggerDriverActivityChange; 
        public byte WebRequestEvent; 
        public byte DriverSendEvent;
        public byte HelpRequestEvent;
        public byte GpsFaultEvent;
        public byte VPRTimeRecordingOverflow;
        public byte DriverAuthenticationEvent;
        public byte VehicleEnteredTargetArea;
        public byte VehicleLeavingTargetArea;
        public byte Input1On;

        /// <summary>
        /// Units differ between fields, even within one group, so each value must be read by its
        /// own noted unit rather than one unit per struct.
        /// </summary>
        public Int64 VPRTriggerEngineOn;		                            //Expressed in minutes
        public Int64 VPRTriggerEngineOff;		                            //Expressed in minutes
        public Int64 VPRTriggerDistanceBased;	                            //Expressed in minutes
        public Int64 VPRTriggerTachoChange;		                            //Expressed in seconds
        public Int64 VPRTriggerTimeBased;		                            //Expressed in minutes
        public Int64 VPRTriggerDriverActivityChange;
        public Int64 SendTriggerTimeBased;
        public Int64 SendTriggerTachoChange;
        public Int64 SendTriggerEngineOn;
        public Int64 SendTriggerEngineOff;
        public Int64 SendTriggerDistanceBased;
        public Int64 SendTriggerKeyOn;
        public Int64 SendTriggerDriverStatusChange; 
   
    }
}
