/*
 * Averages vehicle speed from the wheel speed signal, counting only samples at or above two below
 * the overspeeding threshold. OnSignalReceived adds each accepted sample to a running sum and
 * count while holding a lock on the instance. When accepted samples arrive more than Tmax
 * milliseconds apart, it fills the gap with interpolated values, one per 100 ms. The Value getter
 * divides the sum by the count and rounds. Reset and SignalTimeout clear both, while the Value
 * setter and Restore load a stored state.
 */
using System;
using System.Collections.Generic;
using Fenvilia.Convergence.Logging;
using System.Globalization;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class AverageSpeedVpr : VprEngine
    {
        /// <summary>
        /// Largest gap in milliseconds between accepted samples that still counts as a single
        /// sample; a longer gap is back-filled by interpolation.
        /// </summary>
        long Tmax = 200;
        // Implemenatiion attributes
        long _InitialTickCount = 0;
        long _SampleCount = 0;
        /// <summary>
        /// Tick of the previous accepted sample. The value -1 means none yet, so the first accepted
        /// sample sees a gap of zero and is added directly.
        /// </summary>
        long _TickCountPrec = -1;
        long _SpeedAccumulator = 0;
        long _threshold = long.MaxValue;
        /// <summary>
        /// Last in-range speed, including speeds below the threshold; it is the start point when a
        /// gap is interpolated.
        /// </summary>
        private long _previousValue = 0;

        /// <summary>
        ///  Constructor is called with a Dictionary as parameter
        /// </summary>
        public AverageSpeedVpr(Dictionary<string, Object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed", 1, OnSignalReceived);
            _attributes["um"] = "Km/h";
            _threshold = GetThreshold("OverSpeedingThreshold", 90);
            _vprType = typeof(long);
            // Get the first timetick
            _InitialTickCount = Environment.TickCount;
        }
       
        protected override void ReInitThresholds()
        {
            _threshold = GetThreshold("OverSpeedingThreshold", 90);
        }
        // Properties
        public override string Value
        {
            get
            {
                long spd, cont, Average;
                double dist;
                lock (this)
                {
                    spd = _SpeedAccumulator;
                    cont = _SampleCount;
                    Average = 0;
                    // Example: a sum of 450 over 5 samples gives 90, and 451 over 5 gives 90.2,
                    // which rounds to 90. With no samples an empty string is returned.
                    if (_SampleCount != 0)
                        Average = (long)Math.Round((double)spd / cont);
                    else
                        return ""; // We don't have data
                    // Milliseconds since the last reset times the average in km/h, divided by
                    // milliseconds per hour, gives km; the result is only logged.
                    dist = (Environment.TickCount - _InitialTickCount) * (double)Average / 3600000;
                    LogManager.WriteLine("[AverageSpeedVpr::Value]Distance calculated-> " + dist);
                    LogManager.WriteLine("[AverageSpeedVpr::Value]Average calculated-> " + Average);
                    return Average.ToString(CultureInfo.InvariantCulture);
                }
            }
            set
            {
                try
                {
                    // A stored average is loaded as a single sample, so the next getter returns it
                    // unchanged. Text that fails to parse leaves the state as it was.
                    long ts = long.Parse(value);
                    _SpeedAccumulator = ts;
                    _SampleCount = 1;
                }
                catch { }
            }
        }

        public override void Reset()
        {
            lock (this)
            {
                _SampleCount = 0;
                _TickCountPrec = -1;
                _SpeedAccumulator = 0;
                // Get the first timetick
                _InitialTickCount = Environment.TickCount;
            }
        }

        /// <summary>
        /// Sets sum and count directly, so Value afterwards returns their rounded quotient; the
        /// tick fields keep their current values.
        /// </summary>
        public void Restore(long sampleCount, long SpeedAccumulator)
        {
            _SampleCount = sampleCount;
            _SpeedAccumulator = SpeedAccumulator;
        }
        // Called internally every time there is a new sample
        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);
            long val = (long)e;
            lock (this)
            {
                // Speeds outside 0..200 are dropped without updating _previousValue.
                if ((val < 0) || (val > 200)) return;
                // Speeds under threshold minus 2 only move the interpolation start point and never
                // enter the average.
                if (val < (_threshold - 2))
                {
                    _previousValue = val;
                    return;
                }
                if (_TickCountPrec < 0)
                    _TickCountPrec = Environment.TickCount;
                long TicksDif = Environment.TickCount - _TickCountPrec;
                _TickCountPrec = Environment.TickCount;
                if (TicksDif <= Tmax)
                {
                    _SpeedAccumulator += val;
                    _SampleCount++;
                }
                else
                {
                    // Example: a 450 ms gap going from 88 to 92 gives 4 samples with a step of 1,
                    // so 88, 89, 90 and 91 are added. The new value itself is not added.
                    int samples = (int)(TicksDif / 100);
                    if (samples > 0)
                    {
                        float gr = (val - _previousValue) / samples;

                        for (int i = 0; i < samples; i++)
                        {
                            _SpeedAccumulator += _previousValue + (int)(i * gr);
                            _SampleCount++;
                        }
                    }
                }
                _previousValue = val;
            }
        }


        public override void SignalTimeout()
        {
            base.SignalTimeout();
            // A lost signal discards the whole accumulated average.
            this.Reset();
        }
    }
}
