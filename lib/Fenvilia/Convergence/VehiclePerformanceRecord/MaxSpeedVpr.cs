/*
 * Keeps the highest vehicle speed seen in _vprValue.lValue, counting only samples from 0 to 200
 * inclusive.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    /// <summary>
    /// Represents a maximum speed type VPR
    /// </summary>
    public class MaxSpeedVpr : VprEngine
    {
        public MaxSpeedVpr(Dictionary<string, object> calibrationParams) :
            base(calibrationParams)
        {
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed", 10, OnSignalReceived);
            _attributes["um"] = "Km/h";

            _vprType = typeof(Int64);
        }

        // Specific for max speed vpr
        protected override void ReInitThresholds()
        {
        }


        public override void OnSignalReceived(SignalVal obj)
        {
            base.OnSignalReceived(obj);

            long val = (long)obj;
            // Readings outside 0..200 are dropped without touching the maximum. For example, 250
            // is ignored, while 200 can still become the new peak.
            if ( val >= 0 && val <= 200)
            {
               lock (this)
                {
                    if (val > _vprValue.lValue)
                        _vprValue.lValue = val;
                }
            }
		}

	}
}
