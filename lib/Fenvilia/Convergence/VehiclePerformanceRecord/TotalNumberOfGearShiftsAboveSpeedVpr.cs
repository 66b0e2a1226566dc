/*
 * Counts gear changes made at or above a configurable wheel speed. Each current-gear sample that
 * is not 0 and differs from the previous one reads the last wheel speed. It adds one when that
 * speed is within 0..200 and at least the threshold.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalNumberOfGearShiftsAboveSpeedVpr : VprEngine
    {
        private long _lastGear = 0;
        /// <summary>
        /// Replaced by ThresholdSpeedRangeForGearShift, 10 by default, when ReInitThresholds runs.
        /// The constructor publishes the initial value first.
        /// </summary>
        private long _threshold = Int64.MaxValue;

        public TotalNumberOfGearShiftsAboveSpeedVpr(Dictionary<string, object> calibrationParams) : base(calibrationParams)
        {
            // Init objects
            _signalAbstraction.UseSignal("ETC2.curr_gear", 10,
                                         new SignalEntity.SignalAbstractionEventHandler(
                                        OnSignalReceived));
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed");
            _attributes["valueLimit"] = _threshold.ToString();
            _attributes["umLimit"] = "km/h";
            _vprType = typeof(long);
        }

        protected override void ReInitThresholds()
        {
            _threshold = GetThreshold("ThresholdSpeedRangeForGearShift", 10);
            _attributes["valueLimit"] = _threshold.ToString();
        }

        public override void SignalTimeout()
        {
            _lastGear = 0;
        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);
            long currGear = (long)e;
            // Gear 0 is never counted but still becomes _lastGear, so the sequence 3, 0, 3 counts
            // the return to 3.
            if (currGear != 0 && currGear != _lastGear)
            {
                SignalVal wvsSigVal = _signalAbstraction.GetSignalValue("CCVS.wheel_vehicle_speed");
                // These early returns skip updating _lastGear, so the same change can be counted
                // on a later sample.
                if (wvsSigVal == null) return;
                if ((int)wvsSigVal < 0 || (int)wvsSigVal > 200) return;
                if ((long)wvsSigVal >= _threshold)
                {
                    lock (this)
                    {
                        _vprValue.lValue++;
                    }
                }
            }
            _lastGear = currGear;
            CheckForOverflow();
        }
    }
}
