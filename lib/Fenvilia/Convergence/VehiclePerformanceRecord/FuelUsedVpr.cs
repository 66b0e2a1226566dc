/*
 * Integrates the fuel rate signal over time into litres held in _vprValue.dValue, and lets Value
 * read or write that total in litres or decilitres as chosen by CurrentUM. OnSignalReceived and
 * the decilitre paths of Value hold lock(this) around the shared total. The litre path defers to
 * the base Value.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    /// <summary>
    /// represents a fuel used type vpr
    /// </summary>
    public class FuelUsedVpr : VprEngine
    {
        private hUnitOfMeasurement _currentUM = hUnitOfMeasurement.L;

        public FuelUsedVpr(Dictionary<string, object> calibrationParams) :
            base(calibrationParams)
        {
            _signalAbstraction.UseSignal("FUELE.t_fuel_rate", 2, OnSignalReceived);
            _attributes["um"] = "l";

            _vprType = typeof(double);
        }

        public virtual hUnitOfMeasurement CurrentUM
        {
            get { return _currentUM; }
            set
            {
                _currentUM = value;
                // Any value other than L is labelled as decilitres.
                if (_currentUM == hUnitOfMeasurement.L)
                {
                    _attributes["um"] = "l";
                }
                else
                {
                    _attributes["um"] = "dl";
                }
            }
        }

        public override string Value
        {
            get
            {
                if (_currentUM == hUnitOfMeasurement.DL)
                {
                    lock (this)
                    {
                        // Truncates toward zero: 1.239 l becomes 12 dl.
                        return ((Int64)(_vprValue.dValue * 10)).ToString();
                    }
                }
                else
                {
                    return base.Value;
                }
            }

            set
            {
                lock (this)
                {
                    if (_currentUM == hUnitOfMeasurement.DL)
                    {
                        double parsed = 0;
                        try
                        {
                            parsed = double.Parse(value);
                        }
                        catch
                        {
                        }
                        // Unparsable text stores 0, and "12" dl stores 1.2 l.
                        _vprValue.dValue = parsed / 10;
                    }
                    else
                    {
                        base.Value = value;
                    }
                }
            }
        }

        protected override void ReInitThresholds()
        {
        }

        public override void OnSignalReceived(SignalVal obj)
        {
            base.OnSignalReceived(obj);

            int now = System.Environment.TickCount;

            // check if engine is running
            if ((int)obj > 0)
            {
                // _lastTickCount is refreshed on every sample, including zero-rate ones. So only
                // intervals ending in a positive-rate sample are added, and the first sample only
                // starts timing.
                if (_lastTickCount != 0)
                {
                    int interval = now - _lastTickCount;
                    lock (this)
                    {
                        // Rate times elapsed milliseconds, divided by 3600000 ms per hour: a rate
                        // of 36 over 100 ms adds 0.001.
                        _vprValue.dValue +=
                            (((double)obj) * interval) / (1000 * 60 * 60);
                    }
                }
            }

            _lastTickCount = now;

            // check to see if we must flush the vpr
            CheckForOverflow();
      }

        /// <summary>
        /// UM_INTERNAL names L, the unit the stored total is kept in.
        /// </summary>
        public enum hUnitOfMeasurement {L=0, DL=1, UM_INTERNAL=L};
    }
}
