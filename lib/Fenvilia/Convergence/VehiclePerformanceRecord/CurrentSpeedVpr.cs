/*
 * Keeps the latest wheel-based speed as a long in km/h and raises up to three events when the
 * speed rises across calibrated thresholds. Each sample is compared with the stored previous value
 * before it overwrites it, so an event fires once per upward crossing and not on every sample
 * above the threshold. ReInitThresholds loads the thresholds, and a threshold of zero disables its
 * event. A timeout zeroes the stored speed.
 */
using System.Collections.Generic;
using Microsoft.Automotive;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class CurrentSpeedVpr : VprEngine
    {
        // Contructor
        public CurrentSpeedVpr(Dictionary<string, object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed", 10, OnSignalReceived);

            // VPR basic type (string, double or long)
            _vprType = typeof(long);

            // Add vpr attributes
            _attributes["um"] = "km/h";
        }

        public delegate void PositionTriggerTachoChangeEventHandler();
        public event PositionTriggerTachoChangeEventHandler PositionTriggerTachoChange;

        public delegate void VPRTriggerTachoChangeEventHandler();
        public event VPRTriggerTachoChangeEventHandler VPRTriggerTachoChange;

        public delegate void SendTriggerTachoChangeEventHandler();
        public event SendTriggerTachoChangeEventHandler SendTriggerTachoChange;

        /// <summary>
        /// All three thresholds start at 0, which keeps every event off until calibration supplies
        /// a positive value.
        /// </summary>
        private long _PositionTriggerTachoChange = 0;
        private long _VPRTriggerTachoChange = 0;
        private long _SendTriggerTachoChange = 0;
        

        // Reinitialize thresholds from calibration profile instance
        protected override void ReInitThresholds()
        {
            _PositionTriggerTachoChange = GetThreshold("PositionTriggerTachoChange", 0);
            _VPRTriggerTachoChange = GetThreshold("VPRTriggerTachoChange", 0);
            _SendTriggerTachoChange = GetThreshold("SendTriggerTachoChange", 0);
        }

        // Resset value on signal timeout
        public override void SignalTimeout()
        {
            // Because the previous speed becomes 0, the first sample after a timeout counts as a
            // rise from standstill: with a threshold of 50, a sample of 60 fires the event.
            _vprValue.lValue = 0;
        }

        // send signal to process
        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);

            long tmpValue = (long)e;

            lock (this)
            {
                // With a threshold of 50, going from 45 to 52 fires the event. Going from 52 to 55
                // does not, because the previous value is no longer below 50. Handlers run while
                // the lock is held.
                if(_PositionTriggerTachoChange > 0)
                    if(_vprValue.lValue < _PositionTriggerTachoChange && tmpValue >= _PositionTriggerTachoChange)
                        if (null != PositionTriggerTachoChange)
                            PositionTriggerTachoChange();

                if(_VPRTriggerTachoChange > 0)
                    if(_vprValue.lValue < _VPRTriggerTachoChange && tmpValue >= _VPRTriggerTachoChange)
                        if (null != VPRTriggerTachoChange)
                            VPRTriggerTachoChange();

                if(_SendTriggerTachoChange > 0)
                    if(_vprValue.lValue < _SendTriggerTachoChange && tmpValue >= _SendTriggerTachoChange)
                        if (null != SendTriggerTachoChange)
                            SendTriggerTachoChange();

                // set always the last value
                _vprValue.lValue = tmpValue;
            }
        } 
    }
}
