/*
 * Integrates fuel rate over time while the speed signal reads above 3 and CCVS.f_pto_state holds
 * an accepted value. Each FUELE.t_fuel_rate update reads both signals and adds rate times elapsed
 * milliseconds, divided by 3600000, to _vprValue. The sample time goes into _lastTickCount,
 * negated when the condition fails.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalFuelConsumptionYesMovingPTOActiveVpr : VprEngine
    {
        public TotalFuelConsumptionYesMovingPTOActiveVpr(Dictionary<string, Object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("FUELE.t_fuel_rate", 2, new SignalEntity.SignalAbstractionEventHandler(OnSignalReceived));
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed");
            _signalAbstraction.UseSignal("CCVS.f_pto_state");
            _attributes["um"] = "l";
            _vprType = typeof(double);
        }

        protected override void ReInitThresholds()
        {
        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);

            // The mask keeps the time non-negative, so negation can mark a failing sample.
            int enableTime = System.Environment.TickCount & int.MaxValue;
            SignalVal speedSignal = _signalAbstraction.GetSignalValue("CCVS.wheel_vehicle_speed");
            SignalVal ptoSignal = _signalAbstraction.GetSignalValue("CCVS.f_pto_state");

            if (speedSignal == null || ptoSignal == null)
            return;

            // Returning here leaves _lastTickCount alone, so the skipped time joins the next
            // interval.
            if ((int)speedSignal < 0 || (int)speedSignal > 200)
                return;

            // PTO values 1 to 13 except 3 and 4 pass; e.g. speed 50 with state 7 counts, while
            // speed 3 or state 4 does not.
            if (((int)speedSignal > 3) && ((int)ptoSignal > 0 && (int)ptoSignal <= 13 && (int)ptoSignal != 3 && (int)ptoSignal != 4))
            {
                double temp = (double)((double)e);
                if (_lastTickCount != 0)
                {
                    // Math.Abs recovers the previous time even after a failing sample, so the step
                    // into a passing sample counts; the mask handles TickCount wrap.
                    int currentTime = (enableTime - Math.Abs(_lastTickCount)) & int.MaxValue;
                    lock (this)
                    {
                        _vprValue.dValue += (temp * currentTime) / 3600000; // normalize and convert sec in l
                    }
                }
                _lastTickCount = enableTime;
            }
            else
                _lastTickCount = -enableTime;
            CheckForOverflow();
        }
    }
}
