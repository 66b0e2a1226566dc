/*
 * Mirrors an absolute total-fuel signal into a long, scaled by ten. Each accepted reading replaces
 * the stored value rather than adding to it. Value returns an empty string until a reading is
 * accepted, and again after Reset.
 */
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalFuelUsedVpr : VprEngine
    {
        #region Fields


        /// <summary>
        /// Set by the first accepted reading; cleared by Reset.
        /// </summary>
        private bool _isValid = false;

        #endregion

        #region Constructors
        public TotalFuelUsedVpr(Dictionary<string,object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("Fuel_Consumption.TotalFuelUsed", 10, new SignalEntity.SignalAbstractionEventHandler(OnSignalReceived));
            _attributes["um"] = "dl";
            _vprType = typeof(long);
        }
        #endregion

        #region VprEngine overrides
        protected override void ReInitThresholds()
        {
        }

        public override string Value
        {
            get
            {
                if (_isValid)
                    return _vprValue.lValue.ToString();
                else
                    return "";
            }
        }
        #endregion

        #region Signal calculation

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);

            if (e == null)
                return;
            // Readings above 1e9 are ignored, which keeps the previous value and validity.
            if ((double)e > 1e+9)
                return;

            _isValid = true;

            // Scaling truncates toward zero: 1234.56 becomes 12345.
            long temp = (long)((double)e * 10);
            _vprValue.lValue= temp;
        }

        public override void SignalTimeout()
        {
            base.SignalTimeout();
        }

        public override void Reset()
        {
            base.Reset();
            _isValid = false;
        }
        #endregion
    }
}
