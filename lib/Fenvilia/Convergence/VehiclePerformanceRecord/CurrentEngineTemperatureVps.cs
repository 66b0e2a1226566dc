using Microsoft.Automotive.VehicleNetworking.SignalService;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    /// <summary>
    /// Descendient of VPREngine for Vpr abstraction, 
    /// this child is a current engine temperature type vpr.
    /// </summary>
    public class CurrentEngineTemperatureVpr : VprEngine
    {
        /// <summary>
        /// Holds the latest coolant temperature, not a maximum. Serialization is turned off for
        /// this record.
        /// </summary>
        public CurrentEngineTemperatureVpr(Dictionary<string, object> calibrationParams) :
            base(calibrationParams)
        {
            // bind to CAN signal using the signal abstraction
            _signalAbstraction.UseSignal("ENG_TEMP.eng_cool_temp", 1, OnSignalReceived);
            SerializationEnabled = false;
            _attributes["um"] = "&#167;C";

            _vprType = typeof(double);
        }

        // Specific for current engine temperature vpr
        protected override void ReInitThresholds()
        {
        }

        public override void SignalTimeout()
        {
            // A timeout resets the value to 0.
            _vprValue.dValue = 0;
        }



        public override void OnSignalReceived(SignalVal obj)
        {
            base.OnSignalReceived(obj);

            double val = (double)obj;
            // Readings above 210 or below -40 are dropped, and the previous value stays.
            if (val > 210 || val < -40)
            {
                return;
            }
            lock (this)
            {
                _vprValue.dValue = val;
            }
        }

    }
}
