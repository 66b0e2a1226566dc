/*
 * Integrates fuel consumed while idling without PTO into the record's double, reported truncated
 * to whole units. Each fuel-rate sample triggers the handler, which reads PTO state, wheel speed
 * and engine speed as last known values. When idling, it multiplies the rate by the tick interval
 * since the previous sample. There is no threshold and no pending period.
 */
using System;
using System.Collections.Generic;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class FuelIdlingNoPTOVpr : VprEngine
    {
        public FuelIdlingNoPTOVpr(Dictionary<string, object> calibrationParams) : base(calibrationParams)
        {
            // Init objects
            _signalAbstraction.UseSignal("FUELE.t_fuel_rate", 2,
                                         new SignalEntity.SignalAbstractionEventHandler(
                                        OnSignalReceived));
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed");
            _signalAbstraction.UseSignal("CCVS.f_pto_state");
            _signalAbstraction.UseSignal("EEC1.engine_speed");
            _attributes["um"] = "dl";
            _vprType = typeof(double);
        }

        public override string Value
        {
            get
            {
                long value = 0;
                lock (this)
                {
                    // Truncates rather than rounds, so 12.9 is reported as 12.
                    value = (long)_vprValue.dValue;
                }
                return value.ToString();
            }
        }

        protected override void ReInitThresholds()
        {
        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);
            int currTick = Environment.TickCount;
            SignalVal ptoSigVal = _signalAbstraction.GetSignalValue("CCVS.f_pto_state");
            SignalVal wvsSigVal = _signalAbstraction.GetSignalValue("CCVS.wheel_vehicle_speed");
            SignalVal esSigVal = _signalAbstraction.GetSignalValue("EEC1.engine_speed");
            if (ptoSigVal == null || wvsSigVal == null || esSigVal == null) return;
            if ((int)wvsSigVal < 0 || (int)wvsSigVal > 200) return;
            // Idling here needs engine speed above 400, not 200 as in the other idling records.
            // Wheel speed must be at most 4, and the PTO state outside 1..13 or equal to 3 or 4.
            if ((int)wvsSigVal <= 4 && ((int)ptoSigVal <= 0 || (int)ptoSigVal > 13 ||
                                        (int)ptoSigVal == 3 || (int)ptoSigVal == 4)
                                     && (int)esSigVal > 400)
            {
                double fuelRate = (double)e;
                if (_lastTickCount != 0)
                {
                    int timeInterval = currTick - _lastTickCount;
                    lock (this)
                    {
                        // Rate times milliseconds divided by 360000: a rate of 36 for 1000 ms adds
                        // 0.1.
                        _vprValue.dValue += fuelRate * timeInterval / 360000;
                    }
                }
            }
            _lastTickCount = currTick;
            CheckForOverflow();
        }
    }
}
