/*
 * Keeps the most recent engine speed, in RPM, as the record's long value. Each received sample
 * overwrites it under the instance lock, and a signal timeout clears it through the base Reset.
 */
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class CurrentEngineSpeedVpr : VprEngine
    {

        public CurrentEngineSpeedVpr(Dictionary<string, object> calibrationParams) : base(calibrationParams)
        { 
            // Init objects
            _signalAbstraction.UseSignal("EEC1.engine_speed", 50,
                                         new SignalEntity.SignalAbstractionEventHandler(
                                        OnSignalReceived));
            SerializationEnabled = false;
            _attributes["um"] = "RPM";
            _vprType = typeof(long);
        }

        protected override void ReInitThresholds()
        {
        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);
            lock (this)
            {
                // Overwrites rather than accumulates, so only the last sample is held.
                _vprValue.lValue = (long)e;
            }
        }

        public override void SignalTimeout()
        {
            Reset();
        }
    }
}
