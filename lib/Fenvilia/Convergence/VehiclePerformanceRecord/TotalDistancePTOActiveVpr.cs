/*
 * Accumulates kilometres driven while a PTO state signal is in an accepted range by summing
 * odometer differences. Each odometer sample reads the latest PTO state. An active sample adds its
 * gap from the stored reference and then becomes the new reference. An inactive sample stores its
 * reading negated. A zero reference, at start or after a timeout, means the next active sample
 * only sets the reference.
 */
using System;
using System.Collections.Generic;
using Microsoft.Automotive;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalDistancePTOActiveVpr : VprEngine
    {
        private double _lastOdometer = 0.0;

        // Contructor
        public TotalDistancePTOActiveVpr(Dictionary<string, object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("VDHR.TotalDistance", 1, OnSignalReceived);
            _signalAbstraction.UseSignal("CCVS.f_pto_state");

            // Add vpr attributes
            _attributes["um"] = "km";

            // VPR basic type (string, double or long)
            _vprType = typeof(double);           
        }

        // Reinitialize thresholds from calibration profile instance
        protected override void ReInitThresholds()
        {
        } 

        // Reset the odometer reference on signal timeout
        public override void SignalTimeout()
        {
            _lastOdometer = 0.0;
        }

        // send signal to process
        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);

            double currentTotalDistance = (double)e;

            SignalVal ptoState = _signalAbstraction.GetSignalValue("CCVS.f_pto_state");

            if (null == ptoState) 
                return;
               
            // States 1 to 13 count as active, except 3 and 4.
            if((int)ptoState > 0 && (int)ptoState <= 13  && (int)ptoState != 3 && (int)ptoState != 4)
            {
                // odometer recorded

                if (_lastOdometer != 0)
                {
                    lock (this)
                    {
                        // With a reference of 1200.5 and a sample of 1201.0, this adds 0.5 km. A
                        // negated reference of -1200.5 gives the same result, because Math.Abs
                        // restores it.
                        _vprValue.dValue += Math.Abs(currentTotalDistance - Math.Abs(_lastOdometer));
                    }
                }

                _lastOdometer = currentTotalDistance;
            }
            else
            {
                // reset odometer
                _lastOdometer = -currentTotalDistance;
            }

            CheckForOverflow();
        } 
    }
}
