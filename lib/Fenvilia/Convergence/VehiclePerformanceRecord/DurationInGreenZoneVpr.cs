/*
 * Accumulates, in milliseconds, the time during which engine speed lies between the low and high
 * green-zone calibrations, inclusive, while wheel speed is above zero, and reports it as rounded
 * minutes. Engine speed samples trigger each update, which credits the interval since the previous
 * sample to the zone of the current sample.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class DurationInGreenZoneVpr : VprEngine
    {
        private long _lowThreshold = long.MaxValue;
        /// <summary>
        /// Both bounds start at long.MaxValue, so until thresholds are set the range holds only
        /// that single value.
        /// </summary>
        private long _highThreshold = long.MaxValue;
        public DurationInGreenZoneVpr(Dictionary<string, Object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("EEC1.engine_speed", 50, OnSignalReceived);
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed");
            _attributes["um"] = "min";
            _vprType = typeof(long);
        }
        protected override void ReInitThresholds()
        {
            _lowThreshold = GetThreshold("LowThresholdGreenZone", 0);
            _highThreshold = GetThreshold("HighThresholdGreenZone", 5000);
            // The two limits are published as separately numbered attributes.
            _attributes["valueLimit1"] = _lowThreshold.ToString();
            _attributes["umLimit1"] = "rpm";
            _attributes["valueLimit2"] = _highThreshold.ToString();
            _attributes["umLimit2"] = "rpm";
        }

        public override string Value
        {
            get
            {
                string vs;
                long delta,centesimas,seconds;
                lock (this)
                {
                    delta = _vprValue.lValue;// in millisecs
                    delta /= 1000;          // in secs
                    // Example: 210000 ms is 210 s, that is 3 min 30 s, which stays 3.
                    centesimas = delta % 60;
                    seconds = delta / 60;
                    // Round the result (Add decimals over 0.5)
                    if (centesimas > 30) delta = seconds + 1;
                    else delta = seconds;
                    vs = delta.ToString();
                }
                return vs;
            }
            set
            {
                long v = 0;
                try { v = long.Parse(value); } catch { }
                lock (this)
                {
                    // Minutes are scaled to milliseconds; a parse failure stores zero.
                    _vprValue.lValue = v * 60000;  // Milliseconds
                }
            }
        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);
            int currentTickCount = Environment.TickCount;

            SignalVal vss = _signalAbstraction.GetSignalValue("CCVS.wheel_vehicle_speed");
            if (vss == null) return;
            if ((int)vss < 0 || (int)vss > 200) return;

            long speed = (long)e; // Current engine speed

            // Both bounds are inclusive: with limits of 800 and 1600, speeds of 800 and 1600 count
            // and 1601 does not.
            if ((speed >= _lowThreshold) && (speed <= _highThreshold) && ((int)vss > 0))
            if (_lastTickCount != 0)
            {
                lock (this) { _vprValue.lValue += (currentTickCount - _lastTickCount); }
            }
           _lastTickCount = currentTickCount;
            CheckForOverflow();
        }
    }
}
