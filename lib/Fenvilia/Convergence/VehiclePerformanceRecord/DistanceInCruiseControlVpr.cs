/*
 * Sums the odometer distance covered while cruise control is reported active. Each
 * VDHR.TotalDistance update runs OnSignalReceived, which reads the latest CCVS.f_cc_active value
 * and adds the gap from the previous odometer reading to _vprValue under lock. Value reads that
 * same total under the same lock.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class DistanceInCruiseControlVpr : VprEngine
    {
		#region Members...
		/// <summary>
		/// Previous odometer reading; 0 means there is no baseline yet, so the first nonzero
		/// reading only seeds it.
		/// </summary>
		private double _lastOdometer = 0;
		#endregion
        #region Constructor...
        public DistanceInCruiseControlVpr(Dictionary<string, Object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("VDHR.TotalDistance", 1, new SignalEntity.SignalAbstractionEventHandler(OnSignalReceived));
            _signalAbstraction.UseSignal("CCVS.f_cc_active");
            _attributes["um"] = "km";
	    _vprType = typeof(double);
        }
        #endregion

	#region Property...
	#region Value...
        public override string Value
        {
            get
            {
                lock (this)
                {
                    // The long cast truncates to whole kilometres, e.g. 123.9 reads as "123".
                    return ((long)_vprValue.dValue).ToString();
                }
            }
        }
        #endregion
        #endregion

        #region Initialization...
        protected override void ReInitThresholds()
		{

        }
        #endregion

        #region Event handlers...

        #region OnSignalReceived...
        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);

            double odometer = (double)e;
            // A zero reading is dropped without touching the baseline, so the next gap is still
            // measured from the last good reading.
            if (odometer == 0) 
                return;

            SignalVal inCruise = _signalAbstraction.GetSignalValue("CCVS.f_cc_active");
            if (inCruise == null)
                return;            
            // The baseline moves on every valid reading, cruise on or off, so distance driven with
            // cruise off is never added later; e.g. last 1000.4, now 1000.9 with cruise on adds
            // 0.5.
            if ((int)inCruise >= 1 && _lastOdometer != 0)
            {
                double delta = Math.Abs(odometer - _lastOdometer);
                lock (this)
                {
                    _vprValue.dValue += delta;
                }
            }
            _lastOdometer = odometer;
            CheckForOverflow();
        }
        #endregion
		#endregion
    }
}
