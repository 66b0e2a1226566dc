/*
 * Adds up fuel burned during idling periods without PTO that end before the LongIdlingTime
 * threshold; it is the counterpart of the long-idling fuel record. The PTO state signal drives the
 * handler. While idling, the handler grows the period length and its fuel estimate from the last
 * fuel-rate value. When idling ends or the signal times out, the fuel is added only if the period
 * stayed below the threshold, then both totals are cleared.
 */
using System;
using System.Collections.Generic;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class FuelShortIdlingNoPTOVpr : VprEngine
    {
        /// <summary>
        /// Fuel of the period in progress, withheld until the period's length is known.
        /// </summary>
        private double _idlingFuel = 0;
        private long _idlingTime = 0;
        private long _longIdlingTime = Int64.MinValue;

        public FuelShortIdlingNoPTOVpr(Dictionary<string, object> calibrationParams) : base(calibrationParams)
        {
            // Init objects
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed");
            _signalAbstraction.UseSignal("CCVS.f_pto_state", 10,
                                         new SignalEntity.SignalAbstractionEventHandler(
                                        OnSignalReceived));
            _signalAbstraction.UseSignal("EEC1.engine_speed");
            _signalAbstraction.UseSignal("FUELE.t_fuel_rate");
            _attributes["um"] = "dl";
            _vprType = typeof(double);
        }

        protected override void ReInitThresholds()
        {
            // Upper bound in seconds, 300 by default; multiplied by 1000 for comparison with
            // _idlingTime in ms.
            _longIdlingTime = GetThreshold("LongIdlingTime", 300);
            _attributes["valueLimit"] = _longIdlingTime.ToString();
            _attributes["umLimit"] = "sec";
        }

        public override string Value
        {
            get
            {
                lock (this)
                {
                    return ((long)_vprValue.dValue).ToString(); ;
                }
            }
        }

        public override void SignalTimeout()
        {
            // An open period shorter than the threshold is counted at timeout rather than lost.
            if (_idlingTime < _longIdlingTime * 1000)
            {
                lock (this)
                {
                    _vprValue.dValue += _idlingFuel;
                }
            }
            base.SignalTimeout();
            _idlingFuel = 0;
            _idlingTime = 0;
        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);
            int currTick = Environment.TickCount;
            bool noIdling = false;
            SignalVal wvsSigVal = _signalAbstraction.GetSignalValue("CCVS.wheel_vehicle_speed");
            SignalVal esSigVal = _signalAbstraction.GetSignalValue("EEC1.engine_speed");
            if (wvsSigVal == null || esSigVal == null) return;
            if ((int)wvsSigVal < 0 || (int)wvsSigVal > 200) return;
            if ((int)wvsSigVal <= 4 && (int)esSigVal > 200)
            {
                long ptoState = (long)e;
                if (ptoState <= 0 || ptoState > 13 || ptoState == 3 || ptoState == 4)
                {
                    SignalVal fuelRateSigVal = _signalAbstraction.GetSignalValue("FUELE.t_fuel_rate");
                    // A missing fuel rate skips the sample without touching _lastTickCount or the
                    // pending period.
                    if (fuelRateSigVal == null) return;
                    if (_lastTickCount != 0)
                    {
                        long currIdlingTime = currTick - _lastTickCount;
                        _idlingTime += currIdlingTime;
                        _idlingFuel += (double)fuelRateSigVal * currIdlingTime / 360000;
                    }
                    else
                    {
                        // The first sample has no reference tick, so it closes any pending period
                        // instead of extending it.
                        noIdling = true;
                    }
                }
                else
                    noIdling = true;
            }
            else
                noIdling = true;
            if (noIdling)
            {
                // An empty period adds 0 fuel, so no extra check is made. With 300 s, 1.2 over
                // 60000 ms is added, and anything over 300000 ms is dropped.
                if (_idlingTime < _longIdlingTime * 1000)
                {
                    lock (this)
                    {
                        _vprValue.dValue += _idlingFuel;
                    }
                }
                _idlingFuel = 0;
                _idlingTime = 0;
            }
            _lastTickCount = currTick;
            CheckForOverflow();
        }
    }
}
