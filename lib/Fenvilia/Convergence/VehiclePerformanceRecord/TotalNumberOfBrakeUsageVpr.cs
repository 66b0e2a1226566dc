/*
 * Counts brake applications by detecting rising edges of the brake pedal position. A positive
 * position after a non-positive one, or after a timeout, adds one to the long record.
 */
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalNumberOfBrakeUsageVpr : VprEngine
    {
        /// <summary>
        /// True while the pedal was pressed at the last sample, so a held pedal counts only once.
        /// </summary>
        private bool _lastBrakeState = false;

        public TotalNumberOfBrakeUsageVpr(Dictionary<string, object> calibrationParams) : base(calibrationParams)
        {
            // Init objects
            _signalAbstraction.UseSignal("EBC1.brake_ped_pos", 10,
                                         new SignalEntity.SignalAbstractionEventHandler(
                                        OnSignalReceived));
            _vprType = typeof(long);
        }

        protected override void ReInitThresholds()
        {
        }

        public override void SignalTimeout()
        {
            // Clearing the state means a pedal still pressed when samples resume is counted as a
            // new application.
            _lastBrakeState = false;
        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);
            double currBrakeState = (double)e;
            if (currBrakeState > 0)
            {
                if (!_lastBrakeState)
                {
                    lock (this)
                    {
                        _vprValue.lValue++;
                    }
                    _lastBrakeState = true;
                }
            }
            else
                _lastBrakeState = false;
            CheckForOverflow();
        }
    }
}
