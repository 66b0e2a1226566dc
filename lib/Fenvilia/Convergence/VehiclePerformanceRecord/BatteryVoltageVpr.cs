/*
 * Reports battery voltage by reading the latest "MUX_info.BatteryVoltageLevel" value each time
 * Value is read, not from a stored sample. No receive handler is registered, so OnSignalReceived
 * has nothing to do.
 */
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class BatteryVoltageVpr : VprEngine
    {
        public BatteryVoltageVpr(Dictionary<string, object> calibrationParams) : base(calibrationParams)
        {
            // Init objects
            _signalAbstraction.UseSignal("MUX_info.BatteryVoltageLevel");
            SerializationEnabled = false;
            _vprType = typeof(double);
        }

        public override string Value
        {
            get
            {
                SignalVal sigVal = _signalAbstraction.GetSignalValue("MUX_info.BatteryVoltageLevel");
                // Before any value has arrived the reading is reported as "0" rather than null.
                if (sigVal == null) return "0";
                return ((double)sigVal).ToString();
            }
        }

        protected override void ReInitThresholds()
        {
        }

        public override void SignalTimeout()
        {
            _vprValue.dValue = 0;
        }

        public override void OnSignalReceived(SignalVal e)
        {
        }
    }
}
