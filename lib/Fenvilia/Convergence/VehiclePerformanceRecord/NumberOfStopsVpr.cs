/*
 * Counts stops. Each wheel speed sample of exactly zero that follows a positive sample increments
 * _vprValue under the instance lock and logs a banner. SignalTimeout sets the last speed to zero,
 * so a zero arriving first after a timeout does not count as a stop.
 */
using System;
using System.Collections.Generic;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class NumberOfStopsVpr : VprEngine
    {

        /// <summary>
        /// Starting at zero means a vehicle that is already standing when tracking begins counts no
        /// stop until it has moved.
        /// </summary>
        private long _lastSpeed=0;

        public NumberOfStopsVpr(Dictionary<string, Object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed",10, OnSignalReceived);
           _vprType = typeof(long);
        }

        protected override void ReInitThresholds()
        {
        }

        public override void SignalTimeout()
        {
            base.SignalTimeout();
            _lastSpeed = 0;
        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);
            long speed = (long)e;
            // Example: samples 5, 0, 0, 3, 0 give two stops, because repeated zeros count once.
            if ((speed == 0) && (_lastSpeed > 0))
            {
                lock (this) { _vprValue.lValue++; }
                LogManager.WriteLine("[NumberOfStopsVpr::OnSignalReceived]  _____ _              ");
                LogManager.WriteLine("[NumberOfStopsVpr::OnSignalReceived] / ____| |             ");
                LogManager.WriteLine("[NumberOfStopsVpr::OnSignalReceived]| (___ | |_ ___  _ __  ");
                LogManager.WriteLine("[NumberOfStopsVpr::OnSignalReceived] \\___ \\| __/ _ \\| '_ \\ ");
                LogManager.WriteLine("[NumberOfStopsVpr::OnSignalReceived] ____) | || (_) | |_) |");
                LogManager.WriteLine("[NumberOfStopsVpr::OnSignalReceived]|_____/ \\__\\___/| .__/ ");
                LogManager.WriteLine("[NumberOfStopsVpr::OnSignalReceived]                | |    ");
                LogManager.WriteLine("[NumberOfStopsVpr::OnSignalReceived]                |_|    " );
            }
            // Negative samples are stored too and do not count as movement.
            _lastSpeed = speed;
        }
 
    }
}
