/*
 * A VPR that subscribes to no signal and has no thresholds. The constructor marks it as supported
 * and string-typed, and it ignores incoming signals, so its value changes only through members
 * inherited from VprEngine.
 */
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class ApplicationCustomizedVpr : VprEngine
    {
        public ApplicationCustomizedVpr(Dictionary<string, object> calibrationParams)
            : base(calibrationParams)
        {            
            _bVPRSupported = true;

            // so all values are send in string format
            _vprType = typeof(string);           
        }

        protected override void ReInitThresholds()
        {
        }

        public override void OnSignalReceived(SignalVal e)
        {   
            //Do Nothing            
        }
    }
}
