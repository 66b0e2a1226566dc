/*
 * Mirrors the total distance signal into _vprValue.lValue as a rounded whole number, and raises up
 * to three distance-based events. Each event has its own calibrated threshold, loaded by
 * ReInitThresholds, and its own reference reading. An event fires when the reading passes its
 * reference by the threshold divided by 1000, and that reference then moves to the current
 * reading.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{   /// <summary>
    /// Represents a total vehicle distance type VPR
    /// </summary>
    public class TotalVehicleDistanceVpr : VprEngine
    {
        /// <summary>
        /// All thresholds stay 0, which disables every trigger, until ReInitThresholds loads them.
        /// </summary>
        long _PositionTriggerDistanceBased = 0;
        long _VPRTriggerDistanceBased = 0;
        long _SendTriggerDistanceBased = 0;
        double _dlPreviousDistanceVPRSample = 0;
        double _dlPreviousDistancePosSample = 0;
        double _dlPreviousDistanceSendTrigger = 0;
        double _dlPosDistanceBasedTriggerCounter = 0;

        public delegate void PositionTriggerDistanceBasedEventHandler();
        public delegate void VPRTriggerDistanceBasedEventHandler();
        public delegate void SendTriggerDistanceBasedEventHandler();

        public event PositionTriggerDistanceBasedEventHandler PositionTriggerDistanceBased;
        public event VPRTriggerDistanceBasedEventHandler VPRTriggerDistanceBased;
        public event SendTriggerDistanceBasedEventHandler SendTriggerDistanceBased;
        


        public TotalVehicleDistanceVpr(Dictionary<string, object> calibrationParams) :
            base(calibrationParams)
        {
            _signalAbstraction.UseSignal("VDHR.TotalDistance", 1, OnSignalReceived);
            _attributes["um"] = "km";

            _vprType = typeof(Int64);
        }

        protected override void ReInitThresholds()
        {
            _PositionTriggerDistanceBased = GetThreshold("PositionTriggerDistanceBased", 0);
            _VPRTriggerDistanceBased = GetThreshold("VPRTriggerDistanceBased", 0);
            _SendTriggerDistanceBased = GetThreshold("SendTriggerDistanceBased", 0);
        }

        public override void OnSignalReceived(SignalVal obj)
        {
            base.OnSignalReceived(obj);

            double value = (double) obj;

            // Trigger bookkeeping is skipped entirely while all three thresholds are 0.
            if (_PositionTriggerDistanceBased > 0 || _VPRTriggerDistanceBased > 0 || _SendTriggerDistanceBased > 0)
            {
                // A zero reference means no seed yet. All four references are then seeded from
                // this reading, and no event fires on it.
                if ( _dlPreviousDistanceVPRSample == 0 || _dlPreviousDistancePosSample == 0 || _dlPreviousDistanceSendTrigger == 0)
                {
                    _dlPreviousDistancePosSample = (double) obj;
                    _dlPreviousDistanceVPRSample = (double) obj;
                    _dlPreviousDistanceSendTrigger = (double)obj;
                    _dlPosDistanceBasedTriggerCounter = (double)obj;
                }
                else
                {
                    // Example: with reference 1000.2 and threshold 500, the event fires once the
                    // reading exceeds 1000.7. The reference then becomes the current reading, e.g.
                    // 1000.9, so any overshoot is not carried forward.
                    if (_PositionTriggerDistanceBased > 0 && (value > (_PositionTriggerDistanceBased/1000d + _dlPosDistanceBasedTriggerCounter)))
                    {
                        if (PositionTriggerDistanceBased != null)
                            PositionTriggerDistanceBased();
                        
                        // Events are raised inside OnSignalReceived without holding the lock.
                        _dlPosDistanceBasedTriggerCounter = (double)obj;
                    }
                    if (_VPRTriggerDistanceBased > 0 && (value > (_VPRTriggerDistanceBased/1000d + _dlPreviousDistanceVPRSample)) )
                    {
                        if (VPRTriggerDistanceBased != null)
                            VPRTriggerDistanceBased();

                        _dlPreviousDistanceVPRSample = (double)obj;
                    }
                    if (_SendTriggerDistanceBased > 0 && (value >(_SendTriggerDistanceBased/1000d + _dlPreviousDistanceSendTrigger)) )
                    {
                        if (SendTriggerDistanceBased != null)
                            SendTriggerDistanceBased();
                        
                        _dlPreviousDistanceSendTrigger = (double)obj;
                    }
                }
            }


            // Readings of 0.1 or less leave the stored value unchanged. Math.Round rounds halves
            // to even, so 1234.5 becomes 1234 and 1235.5 becomes 1236.
            if (value > 0.1)
            {
                lock (this)
                {
                    _vprValue.lValue = (long)  Math.Round(value);
                }
            }
        }



    }
}
