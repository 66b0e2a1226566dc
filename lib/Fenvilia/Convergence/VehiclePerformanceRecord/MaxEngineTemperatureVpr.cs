using Microsoft.Automotive.VehicleNetworking.SignalService;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    /// <summary>
    /// Descendient of VPREngine for Vpr abstraction, 
    /// this child is a maximum engine temperature type vpr.
    /// </summary>
    public class MaxEngineTemperatureVpr : VprEngine
    {
        public MaxEngineTemperatureVpr(Dictionary<string, object> calibrationParams) :
            base(calibrationParams)
        {
            // bind to CAN signal using the signal abstraction
            _signalAbstraction.UseSignal("ENG_TEMP.eng_cool_temp", 1, OnSignalReceived);
            _attributes["um"] = "&#167;C";

            _vprType = typeof(double);
        }

        // Specific for max engine temperature vpr
        protected override void ReInitThresholds()
        {
        }


        public override void OnSignalReceived(SignalVal obj)
        {
            base.OnSignalReceived(obj);

            double val = (double)obj;
            // Uses the same -40 to 210 window as the current-temperature record, so an
            // out-of-range reading can never become the maximum.
            if(val > 210 || val < -40)
            {
            	return;
            }
            lock (this)
            {
                // The value only rises. Lower readings never replace it.
                if (_vprValue.dValue < val)
                    _vprValue.dValue = val;
            }
        }

    }
}
