using System;
using System.Collections.Generic;
using Microsoft.Automotive;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalTimeOverLowerOilTemperatureRangeVpr : VprEngine
    {
        protected long _threshold = long.MaxValue;

        private int _lastRawTickCount;

        // Contructor
        public TotalTimeOverLowerOilTemperatureRangeVpr(Dictionary<string, object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("ENG_TEMP.eng_oil_temp", 1, OnSignalReceived);

            // Add vpr attributes
            _attributes["um"] = "sec";
            _attributes["umLimit"] = "&#167;C";

            // VPR basic type (string, double or long)
            _vprType = typeof(long); 
        }

        // Reinitialize thresholds from calibration profile instance
        protected override void ReInitThresholds()
        {
            _threshold = GetThreshold("LowThresholdOilTemperatureRange", 40);
            _attributes["valueLimit"] = _threshold.ToString();
        }     

        // Get the vpr string representation
        // the value is recorded on miliseconds, for this get method divide it seconds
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

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);            

            int currentTickCount = Environment.TickCount;  
            
            if ((long)e > _threshold && (int)e < 1735)
            {
                // detection
                if (_lastTickCount != 0)
                {
                    lock (this)
                    {
                        _vprValue.lValue += unchecked((uint)(currentTickCount - _lastRawTickCount));
                    }
                }

                _lastTickCount = currentTickCount;
            }
            else
            {
                // reset timer
                _lastTickCount = -currentTickCount;
            }            

            _lastRawTickCount = currentTickCount;

            CheckForOverflow();
        }
        
    }
}
