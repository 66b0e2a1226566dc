/*
 * Accumulates the milliseconds during which coolant temperature is above
 * LowThresholdTemperatureRange and below 210, keeping them in lValue and reporting seconds through
 * Value. Each ENG_TEMP.eng_cool_temp update adds the time since the previous sample when the
 * reading is in range; otherwise it records the negated time. The setter turns restored seconds
 * back into milliseconds.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalTimeOverLowerTemperatureRangeVpr : VprEngine
    {
		#region Members...
		/// <summary>
		/// long.MaxValue is also the GetThreshold default, so without a
		/// LowThresholdTemperatureRange setting nothing accumulates.
		/// </summary>
		private long _threshold = long.MaxValue;
		#endregion

		#region Constructor...
		public TotalTimeOverLowerTemperatureRangeVpr(Dictionary<string, Object> calibrationParams)
            : base (calibrationParams)
        {
            _signalAbstraction.UseSignal("ENG_TEMP.eng_cool_temp", 1, 
                new SignalEntity.SignalAbstractionEventHandler(OnSignalReceived));
            _attributes["um"] = "sec";
	    _attributes["valueLimit"] = _threshold.ToString();
	    _attributes["umLimit"] = "&#167;C"; // degree character for Celsius - not available in all Windows character sets -> use HTML UTF-8 code
            _vprType = typeof(long);
	}
	#endregion
		
        #region Initialization...
        protected override void ReInitThresholds()
	{
	    _threshold = GetThreshold("LowThresholdTemperatureRange", long.MaxValue);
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
                    // Integer division drops the partial second, e.g. 3999 ms reads as "3".
                    temp = (_vprValue.lValue / 1000);
                    return temp.ToString();
                }
            }
            set
            {
	        base.Value = value;
                lock (this)
                {
                    // Runs after base.Value and multiplies the stored value by 1000; e.g. 8
                    // becomes 8000 ms and reads back as "8".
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

            // Both bounds are strict and readings of 210 or more are excluded; e.g. with threshold
            // 40, 41 counts, while 40 and 210 do not.
            if ((long)e > _threshold && (int)e < 210)
            {
				
                if (_lastTickCount != 0)
                {
                    lock (this)
                    {
                        // Math.Abs recovers the previous time even after an out-of-range sample,
                        // so that step counts; the mask handles wrap, e.g. 5 after 2147483640
                        // gives 13 ms.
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
