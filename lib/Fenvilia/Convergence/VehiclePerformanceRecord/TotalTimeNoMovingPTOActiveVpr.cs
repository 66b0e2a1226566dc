using System;
using System.Collections.Generic;
using Microsoft.Automotive;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalTimeNoMovingPTOActiveVpr : VprEngine
    {
        // Contructor
        public TotalTimeNoMovingPTOActiveVpr(Dictionary<string, object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed");
            _signalAbstraction.UseSignal("CCVS.f_pto_state", 10, OnSignalReceived);

            // Add vpr attributes
            _attributes["um"] = "sec";

            // VPR basic type (string, double or long)
            _vprType = typeof(long);           
        }

        // Reinitialize thresholds from calibration profile instance
        protected override void ReInitThresholds()
        {
        } 
               
        // Get the vpr string representation
        public override string Value
        {
            get
            {
                long tmp;
                lock (this)
                {
                    // User expects time in seconds
                    tmp = _vprValue.lValue / 1000;
                }
                return tmp.ToString();
            }
            set
            {
                // Set will contain vpr attributes on it format.
                base.Value = value;

                // Use _vprValue to separate in parts vpr
                lock (this)
                {
                    // store value in miliseconds
                    _vprValue.lValue *= 1000;
                }
            }
        }
        
        // send signal to process
        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);

            // Get Actual Time
            int currentTickCount = Environment.TickCount & int.MaxValue;

            SignalVal wheelVehicleSpeed = _signalAbstraction.GetSignalValue("CCVS.wheel_vehicle_speed");

            if (null == wheelVehicleSpeed)
                return;

            // Avoid VPR's acumulation in case of error in Vehicle Speed signal
            if ((int)wheelVehicleSpeed < 0 || (int)wheelVehicleSpeed > 200)
                return;

            // Check that the vehicle is not moving
            if ((int)wheelVehicleSpeed <= 3)
            {
                long tmpvalue = (long)e;  // PTO value

                if ( tmpvalue > 0 && tmpvalue <=13 && tmpvalue !=3 && tmpvalue !=4)
                {
                    // detection
                    if (_lastTickCount != 0)
                    {
                        {
                            // With range of 32 bits this adition is overflows in 24,9 days. For this reason each time is checked
                            lock (this)
                            {
                                _vprValue.lValue += ((currentTickCount - Math.Abs(_lastTickCount)) & int.MaxValue);
                            }
                        }
                    }

                    _lastTickCount = currentTickCount;
                }
                else
                {
                    // reset timer
                    _lastTickCount = -currentTickCount;
                }
            }
            else
            {
                // reset timer
                _lastTickCount = -currentTickCount;
            }

            // check overflow
            CheckForOverflow();
        }        
    }
}
