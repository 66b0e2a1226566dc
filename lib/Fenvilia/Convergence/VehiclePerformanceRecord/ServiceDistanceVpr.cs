/*
 * Mirrors the service distance signal as a rounded whole number. An empty string is reported until
 * a reading within ±100000 arrives, and again after a signal timeout.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class ServiceDistanceVpr : VprEngine
    {
        /// <summary>
        /// Separates "no reading yet" from a real reading of zero.
        /// </summary>
        private bool _isValid = false;
        public ServiceDistanceVpr(Dictionary<string, Object> calibrationParams)
            : base(calibrationParams)
        {
            _isValid = false;
            _signalAbstraction.UseSignal("Service.ServiceDistance",1,OnSignalReceived);
            _attributes["um"] = "Km";
            _vprType = typeof(long);
        }
        protected override void ReInitThresholds()
        {
        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);
            double value = (double)e;
            // Out-of-range readings keep both the previous value and its validity.
            if (value < -100000 || value > 100000) return;
            _isValid = true;
            // Math.Round defaults to rounding halves to even: 1234.5 becomes 1234 and 1235.5
            // becomes 1236.
            _vprValue.lValue = (long)Math.Round(value); 
        }

        public override string Value
        {
            get { 
                if (_isValid)
                    return _vprValue.lValue.ToString();
                else return "";
            }
        }

        public override void SignalTimeout()
        {
            base.SignalTimeout();
            _isValid = false;
        }

    }
}
