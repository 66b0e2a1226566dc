/*
 * Totals, in milliseconds, only those idling periods without PTO that last at least a configurable
 * number of seconds, and reports the total in whole minutes. The PTO state signal drives the
 * handler. While the vehicle idles with PTO off, the interval since the last sample grows
 * _idlingTime. When idling ends or the signal times out, the period is added to the record only if
 * it reaches the threshold, and is discarded either way. Until ReInitThresholds runs,
 * _longIdlingTime keeps its initial Int64.MinValue.
 */
using System;
using System.Collections.Generic;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class DurationLongIdlingNoPTOVpr : VprEngine
    {
        /// <summary>
        /// Length in ms of the idling period in progress; it is not part of the record until
        /// flushed.
        /// </summary>
        private long _idlingTime = 0;
        private long _longIdlingTime = Int64.MinValue;

        public DurationLongIdlingNoPTOVpr(Dictionary<string, object> calibrationParams) : base(calibrationParams)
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
            // Threshold in seconds, 300 by default. Comparisons multiply it by 1000 to match
            // _idlingTime in milliseconds, so 300 becomes 300000 ms.
            _longIdlingTime = GetThreshold("LongIdlingTime", 300);
            _attributes["valueLimit"] = _longIdlingTime.ToString();
            _attributes["umLimit"] = "sec";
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
                    _vprValue.lValue *= 60000;
                }
            }
        }

        public override void SignalTimeout()
        {
            // A period still open at timeout is flushed by the same rule as the end of idling,
            // then dropped.
            if (_idlingTime >= _longIdlingTime * 1000)
            {
                lock (this)
                {
                    _vprValue.lValue += _idlingTime;
                }
            }
            base.SignalTimeout();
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
                // Here PTO counts as off for states 0 or below, above 13, or exactly 3 or 4, the
                // complement of the PTO duration record.
                if (ptoState <= 0 || ptoState > 13 || ptoState == 3 || ptoState == 4)
                {
                    if (_lastTickCount != 0)
                    {
                        long currIdlingTime = currTick - _lastTickCount;
                        _idlingTime += currIdlingTime;
                    }
                    else
                    {
                        // With no reference tick the interval is unknown, so this sample ends the
                        // period instead of extending it.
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
                // Example with the 300 s default: a 310000 ms period is added whole, while a
                // 290000 ms period is discarded and contributes nothing.
                if (_idlingTime >= _longIdlingTime * 1000)
                {
                    lock (this)
                    {
                        _vprValue.lValue += _idlingTime;
                    }
                    LogManager.WriteLine("[DurationLongIdlingNoPTOVpr::OnSignalReceived] Return from long idling (" +
                                         _idlingTime + "ms).");
                }
                _idlingTime = 0;
            }
            _lastTickCount = currTick;
            CheckForOverflow();
        }
    }
}
