/*
 * Accumulates idling time. Wheel speed samples drive the updates, and each interval is credited
 * when wheel speed is at most 4 and engine speed is above 200. Time is stored in milliseconds and
 * reported as rounded minutes.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class DurationIdlingVpr : VprEngine
    {     
        public DurationIdlingVpr(Dictionary<string, Object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed", 10, OnSignalReceived);
            _signalAbstraction.UseSignal("EEC1.engine_speed");
            _attributes["um"] = "min";
            _vprType = typeof(long);
        }

        /// <summary>
        /// No calibration thresholds are used; the idle limits are fixed in OnSignalReceived.
        /// </summary>
        protected override void ReInitThresholds()
        {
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
                    // Example: 90000 ms is 90 s, that is 1 min 30 s, which gives 1.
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
                // The base setter runs first, and the stored value is then multiplied by 60000 to
                // turn minutes into milliseconds.
                base.Value = value;
                lock (this)
                {
                    _vprValue.lValue *= 60000;  // Milliseconds
                }
            }
        }
       
        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);
            int currentTickCount = Environment.TickCount;
            SignalVal vss = e;
            SignalVal rpm = _signalAbstraction.GetSignalValue("EEC1.engine_speed");
            // A missing value on either signal returns before _lastTickCount moves, so the
            // following interval includes the gap.
            if (vss == null || rpm == null) return;
              // Example: a wheel speed of 3 with an engine speed of 700 counts, while 5 with 700,
              // or 3 with 150, does not.
              if ((int)vss <= 4 && (int)rpm > 200)
                if (_lastTickCount != 0)
                {
                    lock (this) { _vprValue.lValue += (currentTickCount - _lastTickCount); }
                }
            _lastTickCount = currentTickCount;
            CheckForOverflow();
        }
    }
}
