using System;
using System.Collections.Generic;
using Microsoft.Automotive;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalTimeEaseOffRPMLoadVpr : VprEngine
    {
        protected long _highThresholdRPMLoadMap = long.MaxValue;
        protected long _lowThresholdFuelRateLoadMap = long.MinValue;

        // Contructor
        public TotalTimeEaseOffRPMLoadVpr(Dictionary<string, object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("FUELE.t_fuel_rate");
            _signalAbstraction.UseSignal("EEC1.engine_speed", 50, OnSignalReceived);

            // Add vpr attributes
            _attributes["um"] = "sec";
            _attributes["valueLimitRPM"] = _highThresholdRPMLoadMap.ToString();
            _attributes["umLimit1"] = "rpm";
            _attributes["valueLimitFuelRate"] = _lowThresholdFuelRateLoadMap.ToString();
            _attributes["umLimit2"] = "l/h";

            // VPR basic type (string, double or long)
            _vprType = typeof(long);           
        }

        // Reinitialize thresholds from calibration profile instance
        protected override void ReInitThresholds()
        {
            _highThresholdRPMLoadMap = GetThreshold("HighThresholdRPMLoadMap", 2500);
            _lowThresholdFuelRateLoadMap = GetThreshold("LowThresholdFuelRateLoadMap", 6);

            _attributes["valueLimitRPM"] = _highThresholdRPMLoadMap.ToString();
            _attributes["valueLimitFuelRate"] = _lowThresholdFuelRateLoadMap.ToString();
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
        
        // send signal to process
        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);            

            int currentTickCount = Environment.TickCount;

            SignalVal signalFuelRate = _signalAbstraction.GetSignalValue("FUELE.t_fuel_rate");

            if (null == signalFuelRate)
                return;            

            long actualRPM = (long)e;

            // check
            if (actualRPM >= _highThresholdRPMLoadMap && (double)signalFuelRate < _lowThresholdFuelRateLoadMap)
            {
                // detection
                if (_lastTickCount != 0)
                {
                    lock (this)
                    {
                        _vprValue.lValue += unchecked(currentTickCount - _lastTickCount);
                    }
                }

                _lastTickCount = currentTickCount;
            }
            else
            {
                // reset timer
                _lastTickCount = currentTickCount;
            }

            // check overflow
            CheckForOverflow();
        }        
    }
}
