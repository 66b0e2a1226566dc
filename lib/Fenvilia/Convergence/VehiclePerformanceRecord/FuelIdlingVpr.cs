/*
 * Accumulates the fuel used while the vehicle idles. It samples the fuel rate on each signal and
 * reads the latest vehicle and engine speed. When the vehicle is nearly stopped with the engine
 * running, it adds rate times elapsed milliseconds to a double total.
 */
using System;
using System.Collections.Generic;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class FuelIdlingVpr : VprEngine
    {
        #region Constructors
        public FuelIdlingVpr(Dictionary<string,object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("FUELE.t_fuel_rate", 2, new SignalEntity.SignalAbstractionEventHandler(OnSignalReceived));
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed");
            _signalAbstraction.UseSignal("EEC1.engine_speed");
            _attributes["um"] = "dl";
            _vprType = typeof(double);
        }
        #endregion

        #region VprEngine overrides

        public override string Value
        {
            get
            {
                long result = 0;
                lock (this)
                {
                    // Casting to long drops the fraction, so a total of 0.9 reads as "0".
                    result = (long)_vprValue.dValue;
                }
                return result.ToString();
            }
        }

        protected override void ReInitThresholds()
        {
        }

        #endregion

        #region Signal calculation

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);
            // Readings above 3000 return before the tick is stored, so the next accepted sample's
            // interval also covers the skipped time.
            if ((double)e > 3000)
                return;

            int cur = Environment.TickCount;

            SignalVal speed = _signalAbstraction.GetSignalValue("CCVS.wheel_vehicle_speed");
            SignalVal engineSpeed = _signalAbstraction.GetSignalValue("EEC1.engine_speed");
            if (speed==null ||engineSpeed==null)
                return;
            // These early returns also leave the previous tick in place.
            if((int)speed<0 || (int)speed>200)
                return;


            // Idling means speed at most 4 and engine speed above 200; outside that, only the tick
            // advances, so moving time is never counted.
            if ((int)speed <= 4 && (int)engineSpeed > 200)
            {
                double fuelRate = (double)e;
                // The first sample has no previous tick and only records the time.
                if (_lastTickCount != 0)
                {
                    int deltaTime = cur - _lastTickCount;
                    lock (this)
                    {
                        // Example: a rate of 36 over 1000 ms adds 36 * 1000 / 360000 = 0.1.
                        _vprValue.dValue += fuelRate * deltaTime / 360000.0;
                    }
                }
            }
            _lastTickCount = cur;
            base.CheckForOverflow();
        }


        #endregion
    }
}
