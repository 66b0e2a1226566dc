/*
 * Integrates fuel rate over time while CCVS.f_cc_active reads exactly 1. Each FUELE.t_fuel_rate
 * update adds rate times the milliseconds since the previous sample, divided by 3600000, to
 * _vprValue. _lastTickCount holds the last sample time, negated when cruise was inactive.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalFuelCruiseControlActiveVpr : VprEngine
    {
        public TotalFuelCruiseControlActiveVpr(Dictionary<string, Object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("FUELE.t_fuel_rate", 2, new SignalEntity.SignalAbstractionEventHandler(OnSignalReceived));
            _signalAbstraction.UseSignal("CCVS.f_cc_active");
            _attributes["um"] = "l";
            _vprType = typeof(double);
        }
          
        protected override void ReInitThresholds()
		{

        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);

            int enableTime = System.Environment.TickCount & int.MaxValue;
            SignalVal cruiseActive = _signalAbstraction.GetSignalValue("CCVS.f_cc_active");
            // A missing cruise state returns before _lastTickCount moves, so that gap joins the
            // next interval.
            if (cruiseActive == null)
				return;

            // Only the value 1 counts; 0, 2 or anything else is handled as inactive.
            if ((int)cruiseActive == 1)
            {
                double temp = (double)((double)e);
                if (_lastTickCount != 0)
                {
                    // Example: 24 l/h over 3000 ms adds 24 * 3000 / 3600000 = 0.02 l; the mask
                    // keeps the difference right across TickCount wrap.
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
