/*
 * Integrates fuel rate over time while engine speed is at or above HighThresholdGreenZone, 5000
 * rpm by default. Each FUELE.t_fuel_rate update reads the latest EEC1.engine_speed. In band, it
 * adds rate times the milliseconds since the previous sample, divided by 3600000, to _vprValue;
 * out of band, it only stores the negated time.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalFuelConsumptionOverHigherRPMRangeVpr : VprEngine
    {
		#region Members...
            /// <summary>
            /// Stays long.MaxValue until ReInitThresholds runs, which keeps practically every
            /// sample out of band before then.
            /// </summary>
            private long _threshold = long.MaxValue;
        #endregion

        #region Constructor...
        public TotalFuelConsumptionOverHigherRPMRangeVpr(Dictionary<string, Object> calibrationParams)
            : base (calibrationParams)
        {
	    _signalAbstraction.UseSignal("FUELE.t_fuel_rate", 2, new SignalEntity.SignalAbstractionEventHandler(OnSignalReceived));
            _signalAbstraction.UseSignal("EEC1.engine_speed");            
            _attributes["um"] = "l";
	    _attributes["valueLimit"] = _threshold.ToString();
	    _attributes["umLimit"] = "rpm";
            _vprType = typeof(double);
        }
        #endregion
		
        #region Initialization...
        protected override void ReInitThresholds()
	{
	    _threshold = GetThreshold("HighThresholdGreenZone", 5000);
	    _attributes["valueLimit"] = _threshold.ToString();
        }
        #endregion

        #region Event handlers...

        #region OnSignalReceived...
        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);
			
			// The mask keeps the time non-negative, so the sign of _lastTickCount can mark whether
			// the previous sample was in band.
			int enableTime = System.Environment.TickCount & int.MaxValue;
            SignalVal signal =_signalAbstraction.GetSignalValue("EEC1.engine_speed");
            // A missing engine speed returns before _lastTickCount moves, so that gap joins the
            // next interval.
            if (signal == null)
                return;

            if ((long)signal >= (long)_threshold)
	    {
                    double temp = (double)((double)e);
                    if (_lastTickCount != 0)
                    { 
                        // The previous time is recovered with Math.Abs, so the step from an
                        // out-of-band sample counts too; e.g. 30 l/h over 1500 ms adds 30 * 1500 /
                        // 3600000 = 0.0125 l.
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
        #endregion
	#endregion
    }
}
