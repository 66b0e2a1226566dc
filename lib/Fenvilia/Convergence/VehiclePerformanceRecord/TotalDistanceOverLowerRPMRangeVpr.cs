/*
 * Accumulates the odometer distance covered while engine speed is at or above the
 * LowThresholdGreenZone rpm setting, 0 by default. On each VDHR.TotalDistance update it reads the
 * latest EEC1.engine_speed, adds the step from a previous in-band reading and records the new
 * reading, signed by its band. SignalTimeout drops the baseline.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalDistanceOverLowerRPMRangeVpr : VprEngine
    {
	#region Members...
        /// <summary>
        /// Last odometer reading: positive if taken at or above the threshold, negated if below it,
        /// 0 if there is none.
        /// </summary>
        private double _lastDistance = 0;
        /// <summary>
        /// Stays long.MaxValue until ReInitThresholds runs, so practically no reading passes the
        /// comparison before then.
        /// </summary>
        private long _threshold = long.MaxValue;		
	#endregion
        #region Constructor...
        public TotalDistanceOverLowerRPMRangeVpr(Dictionary<string, Object> calibrationParams)
            : base (calibrationParams)
        {
            _signalAbstraction.UseSignal("VDHR.TotalDistance", 1, new SignalEntity.SignalAbstractionEventHandler(OnSignalReceived));
            _signalAbstraction.UseSignal("EEC1.engine_speed");
            _attributes["um"] = "km";
	    _attributes["valueLimit"] = _threshold.ToString();
	    _attributes["umLimit"] = "rpm";
            _vprType = typeof(double);
        }
        #endregion

	#region Methods...
        #region SignalTimeout...
        override public void SignalTimeout()
        {
            lock (this)
            {
                _lastDistance = 0;
            }
        }
        #endregion
        #endregion
		
        #region Initialization...
        protected override void ReInitThresholds()
	    {
	        // With the default of 0, every non-negative engine speed counts as in band.
	        _threshold = GetThreshold("LowThresholdGreenZone", 0);
	        _attributes["valueLimit"] = _threshold.ToString();
        }
        #endregion

	#region Event handlers...

	#region OnSignalReceived...
        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);

            double distance = (double)e;

            SignalVal signal = _signalAbstraction.GetSignalValue("EEC1.engine_speed");
            if (signal == null)
                return;

            if ((long)signal >= (long)_threshold)
            {
                lock (this)
                {
                    // Only a positive baseline counts, so the step that bridges a below-threshold
                    // reading and this one is skipped; e.g. last -500.0, now 500.4 adds nothing
                    // and makes 500.4 the baseline.
                    if (_lastDistance > 0)
                        _vprValue.dValue += Math.Abs(distance - Math.Abs(_lastDistance));

                    _lastDistance = distance;
                }
            }
            else
                _lastDistance = -distance;
            CheckForOverflow();
        }
        #endregion
	#endregion
    }
}
