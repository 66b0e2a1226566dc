/*
 * Accumulates the milliseconds in which engine speed exceeds 100 rpm and wheel speed exceeds 3,
 * and reports them as seconds. Engine speed samples drive the timing; vehicle speed is only read
 * as its latest value through the signal abstraction. Timing uses the same signed _lastTickCount
 * scheme as the other duration records.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    /// <summary>
    /// Represents a total Engine time type VPR
    /// </summary>
    public class TotalEngineTimeOnYesMovingVpr : VprEngine
    {
        public TotalEngineTimeOnYesMovingVpr(Dictionary<string, object> calibrationParams) :
            base(calibrationParams)
        {
            _signalAbstraction.UseSignal("EEC1.engine_speed", 50, OnSignalReceived);
            // Registered without a callback so that its latest value can be fetched inside
            // OnSignalReceived.
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed");
            _attributes["um"] = "sec";

            _vprType = typeof(Int64);
        }

        // Specific for TotalEngineTimeOnVpr
        protected override void ReInitThresholds()
        {
        }



        public override string Value
        {
            get
            {
                string retVal;
                lock (this)
                {
                    // Despite its name, ms holds whole seconds: 65432 ms gives 65.
                    long ms = _vprValue.lValue / 1000;
                    retVal = ms.ToString();
                }
                return retVal;
            }

            set
            {
                base.Value = value;
                lock (this)
                {
                    // Input is in seconds; base.Value parses it, and it is then scaled to
                    // milliseconds.
                    _vprValue.lValue = _vprValue.lValue * 1000;
                }
            }
        }


        public override void OnSignalReceived(SignalVal obj)
        {
            base.OnSignalReceived(obj);
            int now = System.Environment.TickCount & int.MaxValue;

            SignalVal speed = _signalAbstraction.GetSignalValue("CCVS.wheel_vehicle_speed");					
			if (speed == null)
			{
				// A missing or out-of-range speed returns before _lastTickCount changes. The gap
				// measured at the next accepted sample therefore spans these skipped ones.
				return; 
			}
			if((int)speed < 0 || (int)speed>200)
			{
			    return;
			}
		
            if ((int)obj > 100 && (int)speed >3)
            {
                if (_lastTickCount != 0)
                {
                    int delta = (now - Math.Abs(_lastTickCount)) & int.MaxValue;

                    lock (this)
                    {
                        _vprValue.lValue += delta;
                    }
                }
                _lastTickCount = now;
            }
            else
            {
                _lastTickCount = -now;
            }
            // check to see if we must flush the vpr
            CheckForOverflow();
        }

    }
}
