/*
 * Integrates fuel rate over time while the speed signal reads 10 or more. Each FUELE.t_fuel_rate
 * update reads the latest CCVS.wheel_vehicle_speed, multiplies the rate by the milliseconds since
 * the previous accepted sample and adds the result to _vprValue under lock.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalFuelConsumptionEngineOnYesMovingVpr : VprEngine
    {
        /// <summary>
        /// Raw TickCount of the previous accepted sample, moving or not; here _lastTickCount only
        /// flags whether such a sample exists.
        /// </summary>
        private int _lastEnableTime;

        public TotalFuelConsumptionEngineOnYesMovingVpr(Dictionary<string, Object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("FUELE.t_fuel_rate", 2, new SignalEntity.SignalAbstractionEventHandler(OnSignalReceived));
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed");
            _attributes["um"] = "l";
            _vprType = typeof(double);
        }

        protected override void ReInitThresholds()
        {
        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);

            int enableTime = System.Environment.TickCount;
            SignalVal speedSignal = _signalAbstraction.GetSignalValue("CCVS.wheel_vehicle_speed");
            if (speedSignal == null)
                return;

            // A speed outside 0..200, like a missing one, returns before either timestamp moves,
            // so the next accepted sample's interval spans the skipped time.
            if ((int)speedSignal < 0 || (int)speedSignal > 200)
                return;

            if ((int)speedSignal >= 10)
            {
                double temp = (double)((double)e); 
                if (_lastTickCount != 0)
                {
                    // The unchecked subtraction keeps the interval right across a TickCount wrap;
                    // e.g. 18 l/h over 2000 ms adds 18 * 2000 / 3600000 = 0.01 l.
                    int currentTime = unchecked(enableTime - _lastEnableTime);
                    lock (this)
                    {
                        _vprValue.dValue += (temp * currentTime) / 3600000; // normalize and convert sec in l
                    }
                }
                _lastTickCount = enableTime;
                _lastEnableTime = enableTime;
            }
            else
            {
                // Negated so the flag stays nonzero; _lastEnableTime still moves, so only the last
                // interval before moving again gets added, not the whole stop.
                _lastTickCount = unchecked(-enableTime);
                _lastEnableTime = enableTime;
            }
            CheckForOverflow();
        }
    }
}
