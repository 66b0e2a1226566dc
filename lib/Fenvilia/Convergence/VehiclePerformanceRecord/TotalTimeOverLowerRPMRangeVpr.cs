/*
 * Accumulates the milliseconds in which engine speed is above a calibrated low threshold, and
 * reports them as seconds. Until ReInitThresholds runs, the threshold is Int64.MaxValue and
 * nothing counts. ReInitThresholds loads it with 0 as the default and copies it to the valueLimit
 * attribute.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
	/// <summary>
	/// Represents a total Engine time type VPR
	/// </summary>
	public class TotalTimeOverLowerRPMRangeVpr : VprEngine
	{
		private long _threshold = Int64.MaxValue;

		public TotalTimeOverLowerRPMRangeVpr(Dictionary<string,object> calibrationParams) :
			base(calibrationParams)
		{
			_signalAbstraction.UseSignal("EEC1.engine_speed", 50, OnSignalReceived);
			_attributes["um"] = "sec";
			_attributes["valueLimit"] = _threshold.ToString();
			_attributes["umLimit"] = "rpm";

			_vprType = typeof (Int64);
		}

		// Specific for TotalTimeOverLowerRPMRangeVpr
		protected override void ReInitThresholds()
		{
			_threshold = GetThreshold("LowThresholdGreenZone", 0);
			_attributes["valueLimit"] = _threshold.ToString();
		}



		public override string Value
		{
			get
			{
				string retVal;
				lock (this)
				{
					long ms = _vprValue.lValue/1000;
					retVal = ms.ToString();
				}
				return retVal;
			}

			set
			{
				base.Value = value;
				lock (this)
				{
					_vprValue.lValue = _vprValue.lValue*1000;
				}
			}
		}


		public override void OnSignalReceived(SignalVal obj)
		{
			base.OnSignalReceived(obj);
			int now = Environment.TickCount & int.MaxValue;

			long rpm = (long)obj;

			// Strictly greater: with the default 0, any positive rpm counts, and a zero sample
			// marks the engine as out of range.
			if (rpm > _threshold)
			{
				if (_lastTickCount != 0)
				{
					lock (this)
					{
						// The gap since the previous sample is added whether that sample was in or
						// out of range. The mask keeps the difference non-negative across
						// tick-count wrap.
						_vprValue.lValue += (now - Math.Abs(_lastTickCount)) & int.MaxValue;
					}
				}
				_lastTickCount = now;
			}
			else
			{
				_lastTickCount = -now;
			}
			// check to see if we must flush the vpr
			CheckForOverflow();
		}

	}
}
