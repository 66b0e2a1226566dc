/*
 * Accumulates, in milliseconds, the time the vehicle spends idling with the PTO state in the
 * counted range, and reports it rounded to whole minutes. The PTO state signal drives the handler,
 * while wheel speed and engine speed are read as their last known values. A qualifying sample adds
 * the tick interval since the previous sample, so the interval before it is credited to that
 * sample.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class DurationIdlingPTOVpr : VprEngine
    {
        public DurationIdlingPTOVpr(Dictionary<string, object> calibrationParams) : base(calibrationParams)
        {
            // Init objects
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed");
            _signalAbstraction.UseSignal("CCVS.f_pto_state", 10,
                                         new SignalEntity.SignalAbstractionEventHandler(
                                        OnSignalReceived));
            _signalAbstraction.UseSignal("EEC1.engine_speed");
            _attributes["um"] = "min";
            _vprType = typeof(long);
        }

        protected override void ReInitThresholds()
        {
        }

        public override string Value
        {
            get
            {
                string sValue;
                long lValue;
                long sec;
                long min;
                lock (this)
                {
                    lValue = _vprValue.lValue;
                    // Converts milliseconds to minutes, rounding on the leftover seconds: 150000
                    // ms is 150 s, or 2 min 30 s, giving 2, while 151000 ms gives 3.
                    lValue /= 1000;
                    sec = lValue % 60;
                    min = lValue / 60;
                    if (sec > 30)
                        lValue = min + 1;
                    else
                        lValue = min;
                    sValue = lValue.ToString();
                }
                return sValue;
            }

            set
            {
                base.Value = value;
                lock (this)
                {
                    // The base setter's result is taken as minutes and scaled to milliseconds, the
                    // unit OnSignalReceived adds.
                    _vprValue.lValue *= 60000;
                }
            }
        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);
            int currTick = Environment.TickCount;
            SignalVal wvsSigVal = _signalAbstraction.GetSignalValue("CCVS.wheel_vehicle_speed");
            SignalVal esSigVal = _signalAbstraction.GetSignalValue("EEC1.engine_speed");
            if (wvsSigVal == null || esSigVal == null) return;
            // Wheel speeds outside 0..200 are ignored. Returning here leaves _lastTickCount
            // unchanged, so the next counted interval spans the skipped samples.
            if ((int)wvsSigVal < 0 || (int)wvsSigVal > 200) return;
            if ((int)wvsSigVal <= 4 && (int)esSigVal > 200)
            {
                long ptoState = (long)e;
                // States 1 to 13 count, except 3 and 4. While _lastTickCount is 0, a sample only
                // sets the reference tick.
                if (ptoState > 0 && ptoState <= 13 && ptoState != 3 && ptoState != 4)
                    if (_lastTickCount != 0)
                    {
                        lock (this)
                        {
                            _vprValue.lValue += currTick - _lastTickCount;
                        }
                    }
            }
            _lastTickCount = currTick;
            CheckForOverflow();
        }
    }
}
