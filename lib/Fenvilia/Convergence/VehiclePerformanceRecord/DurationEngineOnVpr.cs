/*
 * Accumulates the milliseconds during which engine speed stays strictly between 100 and 10000 rpm,
 * and reports the total as seconds or rounded minutes. OnSignalReceived adds to _vprValue.lValue
 * under lock(this), while Value converts that same millisecond total to and from the unit chosen
 * through CurrentUM. The sign of _lastTickCount records whether the previous sample was in range,
 * and zero means no sample yet.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    /// <summary>
    /// Represents a duration type vpr, an accumulator for all the seconds it´s on
    /// The difference between this one and totalengineontimeonmotion is that this one
    /// it´s just measuring the engine on time, regardless of the vehicle speed
    /// </summary>
    public class DurationEngineOnVpr : VprEngine
    {
        private hUnitOfMeasurement _currentUM = hUnitOfMeasurement.SEC;

        public DurationEngineOnVpr(Dictionary<string, object> calibrationParams) :
            base(calibrationParams)
        {
            _signalAbstraction.UseSignal("EEC1.engine_speed", 50, OnSignalReceived);
            _attributes["um"] = "sec";

            _vprType = typeof(Int64);
        }

        // Specific for duration vpr
        protected override void ReInitThresholds()
        {
        }



        public virtual hUnitOfMeasurement CurrentUM
        {
            get { return _currentUM; }
            set
            {
                _currentUM = value;
                if (_currentUM == hUnitOfMeasurement.SEC)
                {
                    _attributes["um"] = "sec";
                }
                else
                {
                    _attributes["um"] = "min";
                }
            }
        }
        public override string Value
        {
            get
            {
                string retVal;
                lock (this)
                {
                    long  value   = _vprValue.lValue / 1000;
                    if (_currentUM == hUnitOfMeasurement.MIN)
                    {
                        
                          long mod     = value % 60;
                          long division = value / 60;    
                        
                        // Rounds to the nearest minute with an exact half going down: 95 s gives
                        // mod 35 and 2 minutes, while 90 s gives mod 30 and 1 minute.
                        if (mod > 30)
                        {
                            value = division + 1;
                        }
                        else
                        {
                            value = division ;
                        }
                    }
                    retVal = value.ToString();
                }
                return retVal;
            }

            set
            {
                lock (this)
                {
                    long parsed = 0;
                    try
                    {
                        parsed = Int64.Parse(value);
                    }
                    catch
                    {
                    }
                    // Unparsable input leaves parsed at 0 and so resets the total. Input is taken
                    // in the current unit, so "2" in MIN becomes 120000 ms.
                    _vprValue.lValue = parsed * 1000;
                    if (_currentUM == hUnitOfMeasurement.MIN)
                    {
                        _vprValue.lValue = _vprValue.lValue * 60;
                    }
                }
            }
        }

        public enum hUnitOfMeasurement
        {
            SEC,
            MIN,
            SECONDS = SEC
        }

        public override void OnSignalReceived(SignalVal obj)
        {
            base.OnSignalReceived(obj);
            int now = System.Environment.TickCount & int.MaxValue;

            if ((int)obj > 100 && (int)obj < 10000)
            {
                // Zero means there is no earlier sample, so the first in-range sample only starts
                // timing.
                if (_lastTickCount != 0)
                {
                    lock (this)
                    {
                        // Math.Abs recovers the last timestamp whatever its sign, so the gap
                        // ending at this sample is added even when the previous sample was out of
                        // range. The mask keeps the difference right across wrap: last 2147483640
                        // and now 5 give 13.
                        _vprValue.lValue += (now - Math.Abs(_lastTickCount)) & int.MaxValue;
                    }
                }
                _lastTickCount = now;
            }
            else
            {
                // Negated so that a later in-range sample still has the time of this one.
                _lastTickCount = -now;
            }
            // check to see if we must flush the vpr
            CheckForOverflow();
        }

    }
}
