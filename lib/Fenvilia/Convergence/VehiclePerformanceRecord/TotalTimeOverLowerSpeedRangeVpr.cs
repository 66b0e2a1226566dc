/*
 * Accumulates the milliseconds during which wheel speed is strictly above LowThresholdSpeedRange,
 * keeping them in lValue and reporting seconds through Value. Each CCVS.wheel_vehicle_speed update
 * adds the time since the previous sample while that holds; otherwise it stores the negated time
 * in _lastTickCount so that the next passing sample can still measure from it.
 */
using System;
using System.Collections.Generic; 
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalTimeOverLowerSpeedRangeVpr : VprEngine
    {
		#region Members...
            /// <summary>
            /// long.MaxValue is also the GetThreshold default, so without a LowThresholdSpeedRange
            /// setting nothing accumulates.
            /// </summary>
            private long _threshold = long.MaxValue;
        #endregion

        #region Constructor...
        public TotalTimeOverLowerSpeedRangeVpr(Dictionary<string, Object> calibrationParams)
            : base (calibrationParams)
        {
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed", 10, new SignalEntity.SignalAbstractionEventHandler(OnSignalReceived));
            _attributes["um"] = "sec";
	    _attributes["valueLimit"] = _threshold.ToString();
	    _attributes["umLimit"] = "km/h";
            _vprType = typeof(long);
        }
        #endregion
		
        #region Initialization...
        protected override void ReInitThresholds()
		{
	    	_threshold = GetThreshold("LowThresholdSpeedRange", long.MaxValue);
	    	_attributes["valueLimit"] = _threshold.ToString();
        }
        #endregion

        #region Property...
	#region Value...
	public override string Value
        {
            get
            {
                long temp = 0;
                lock (this)
                {
                    // Milliseconds truncate to whole seconds, e.g. 7400 reads as "7".
                    temp = (_vprValue.lValue / 1000);
                    return temp.ToString();
                }
            }
            set
            {
	        base.Value = value;
                lock (this)
                {
                    // Scales the value just stored by base.Value back to milliseconds; e.g. 20
                    // becomes 20000 and reads back as "20".
                    _vprValue.lValue = (_vprValue.lValue * 1000);
                }
            }
        }
	#endregion
	#endregion

	#region Event handlers...

	#region OnSignalReceived...
        public override void OnSignalReceived(SignalVal e)
		{
			base.OnSignalReceived(e);
            int enableTime = System.Environment.TickCount & int.MaxValue;

            // The comparison is strict: with threshold 20, a speed of 21 counts and 20 does not.
            if ((long)e > (long)_threshold)
            {
                if (_lastTickCount != 0)
                {
                    lock (this)
                    {
                        // The span from an out-of-range sample into an in-range one is added,
                        // because Math.Abs restores the negated time; the span from an in-range
                        // sample into an out-of-range one is not. The mask keeps the difference
                        // right across TickCount wrap.
                        _vprValue.lValue += (enableTime - Math.Abs(_lastTickCount)) & int.MaxValue;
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
