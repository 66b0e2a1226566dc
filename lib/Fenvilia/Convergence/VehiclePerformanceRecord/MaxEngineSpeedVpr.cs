/*
 * Keeps the highest engine speed seen in _vprValue.lValue, updating it under lock(this) only when
 * a sample exceeds the stored value.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    /// <summary>
    /// Represents a maximum engine speed type VPR
    /// </summary>
    public class MaxEngineSpeedVpr : VprEngine
    {
        public MaxEngineSpeedVpr(Dictionary<string, object> calibrationParams) :
            base(calibrationParams)
        {
			_signalAbstraction.UseSignal("EEC1.engine_speed", 50, OnSignalReceived);
            _attributes["um"] = "RPM";
           
            _vprType = typeof(Int64);
        }

        // Specific for MaxEngineSpeedVpr
        protected override void ReInitThresholds()
        {
        }


        public override void OnSignalReceived(SignalVal obj)
        {
            base.OnSignalReceived(obj);

            long val = (long)obj;
                lock (this)
                {
                    // Every sample is compared with no range check, so a single large reading
                    // stays the maximum until the value is overwritten.
                    if (_vprValue.lValue<val)
                        _vprValue.lValue = val;
                }
        }
    }
}
