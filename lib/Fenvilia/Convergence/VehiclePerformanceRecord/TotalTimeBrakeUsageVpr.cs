/*
 * Accumulates, in milliseconds, the time the brake pedal is pressed and reports it in whole
 * seconds. The sign of _lastTickCount records the pedal state at the previous sample: positive for
 * pressed, negative for released. Its magnitude holds that sample's tick.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalTimeBrakeUsageVpr : VprEngine
    {
        public TotalTimeBrakeUsageVpr(Dictionary<string, object> calibrationParams) : base(calibrationParams)
        {
            // Init objects
            _signalAbstraction.UseSignal("EBC1.brake_ped_pos", 10,
                                         new SignalEntity.SignalAbstractionEventHandler(
                                        OnSignalReceived));
            _attributes["um"] = "sec";
            _vprType = typeof(long);
        }

        public override string Value
        {
            get
            {
                string sValue;
                long lValue;
                lock (this)
                {
                    // Integer division truncates, so 2999 ms is reported as 2 s.
                    lValue = _vprValue.lValue / 1000;
                }
                sValue = lValue.ToString();
                return sValue;
            }
            set
            {
                base.Value = value;
                lock (this)
                {
                    _vprValue.lValue *= 1000;
                }
            }
        }

        protected override void ReInitThresholds()
        {
        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);
            // Masking with int.MaxValue keeps the tick non-negative, which leaves its sign free to
            // carry the pedal state.
            int currTick = Environment.TickCount & int.MaxValue;
            double currBrakeState = (double)e;
            if (currBrakeState > 0)
            {
                if (_lastTickCount != 0)
                {
                    lock (this)
                    {
                        // Math.Abs drops the state sign, and the mask keeps a wrapped difference
                        // positive. For example, a previous sample at 1000 and this one at 1250
                        // adds 250 ms.
                        _vprValue.lValue += (currTick - Math.Abs(_lastTickCount)) & int.MaxValue;
                    }
                }
                _lastTickCount = currTick;
            }
            else
                _lastTickCount = -currTick;
            CheckForOverflow();
        }
    }
}
