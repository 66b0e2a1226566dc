using System;
using System.Collections.Generic;
using Microsoft.Automotive;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    /*
        Vehicle weight (kg) per axle
        Up to 10 axle weights are shown:
            Separator between axles ";"
            Separator between axle and weight ":"
            Example: 0:7325;1:5730;2:6730;3:8000;

        When the client disconnects and a new one connects, he begins immediately to show new updated information.    	

    */

    public class SummaryAxleWeightInstantInfoVpr : VprEngine
    {
        /// <summary>
        /// Indexed by axle, 0 to 9. Slots start at 0, and only Reset fills them with -1, the marker
        /// Value skips.
        /// </summary>
        private double[] _axlesWeights = new double[10]; // store each weight        
        /// <summary>
        /// Axle seen first since the last reset. Seeing it again means every axle has reported.
        /// </summary>
        private int _firstAxle = -1; // tipically index 0
        private bool _valid = false;

        // Contructor
        public SummaryAxleWeightInstantInfoVpr(Dictionary<string, object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("Vehicleweight.axle_location", 1, OnSignalReceived);
            _signalAbstraction.UseSignal("Vehicleweight.axle_weight");

            // Add vpr attributes
            _attributes["um"] = "Kg";

            // VPR basic type (string, double or long)
            _vprType = typeof(long);
        }

        // Get the string value from attribute
        // returs a valid value only the axles weights are 
        // complete.
        public override string Value
        {
            get
            {
                string ret;

                lock (this) // mutex to avoid concurrency data access
                {
                    ret = string.Empty;

                    // Empty until a full round of axles is seen. For example, weights 7325.9 and
                    // 5730 give "0:7325;1:5730;", because the int cast drops the fraction.
                    if (_valid) // weights are valid
                    {
                        for (int i = 0; i < _axlesWeights.Length; i++)
                        {
                            if (_axlesWeights[i] >= 0)
                            {
                                ret += i + ":" + (int)_axlesWeights[i] + ";";
                            }
                        }
                    }
                }

                return ret;
            }
        }

        // When not signal received is detected, change the value.
        public override void SignalTimeout()
        {
            // The value stays empty until a full round of axles arrives again.
            Reset();
        }

        // Restaure all attributes to same state as reference
        public override void Reset()
        {
            lock (this)
            {
                for (int i = 0; i < _axlesWeights.Length; i++)
                {
                    _axlesWeights[i] = -1;
                }

                _firstAxle = -1;

                _valid = false;
            }
        }

        // Reinitialize thresholds from calibration profile instance
        protected override void ReInitThresholds()
        {
        }

        // send signal to process
        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);

            try
            {
                // The low four bits are dropped. For example, raw 35 gives axle 2.
                int axle_location = (int)e >> 4; // Interpreted as axle index

                SignalVal weight = _signalAbstraction.GetSignalValue("Vehicleweight.axle_weight");

                // If the stored location differs from the one that triggered this call, the sample
                // is dropped. This avoids storing the weight under another axle.
                SignalVal location = _signalAbstraction.GetSignalValue("Vehicleweight.axle_location");
                int locationTmp = (int)location >>  4;

                // To avoid problems. Only when the new signal arrive is took
                if (axle_location != locationTmp)
                {
                    return;
                }

                // Check Weight if is correct
                if(axle_location < 0 || axle_location >= 10 || (int)weight < 0 || (int)weight > 29999)
                    return;

                // Reaching here means the axle is 0 to 9, a valid index, and the weight is 0 to
                // 29999.
                lock (this)
                {
                    // Calculate first Axle
                    if (_firstAxle == axle_location)
                        _valid = true;

                    // This runs after the equality test, so the first sample cannot match itself
                    // and set _valid at once.
                    if (_firstAxle == -1)
                        _firstAxle = axle_location;

                    _axlesWeights[axle_location] = (double)weight;
                }
            }
            catch (Exception ex)
            {
                // A failed cast or lookup drops only this sample.
                LogManager.WriteLine("[SummaryAxleWeightInstantInfoVpr::OnSignalReceived]  Exception: " + ex.Message);
            }                
        }
    }
}
