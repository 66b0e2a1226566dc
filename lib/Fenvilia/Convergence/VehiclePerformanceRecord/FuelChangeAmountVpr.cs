/*
 * Reports the change between the filtered fuel level and a reference level, in litres. Each fuel
 * percentage is scaled by tank capacity into tenths of a litre, run through FilterValue and stored
 * in _vprValue. Example: 50 % of a 400 l tank gives 50*400/10 = 2000, that is 200.0 l.
 * _previousLevel follows the filtered level until _counter reaches MAXTANKV and then stays fixed
 * as the reference. Value subtracts the reference and rounds to litres.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class FuelChangeAmountVpr : VprEngine
    {
        protected long _FuelTankCapacity = long.MinValue;
        protected long _MinFuelChangeLimit = long.MinValue;
        // The FilterValue
        private ulong _counter = 0;
        /// <summary>
        /// History of the most recent samples, newest at the last index. Zero entries count as not
        /// yet filled.
        /// </summary>
        private long[] dbArray = new long[MAXTANKV];
        /// <summary>
        /// Running filter output from the previous call, which the slew limit starts from.
        /// </summary>
        private long _lastAverage = 0;
        /// <summary>
        /// Negative bound below the previous sample, in tenths of a litre; set in ReInitThresholds.
        /// </summary>
        private long _DifDrain = 0;
        /// <summary>
        /// Positive bound above the previous sample, in tenths of a litre.
        /// </summary>
        private long _DifFill = 0;
        private long _previousLevel = -1;
        private const int MAXFDIF = 4; // Spec. say 0.4 litres
        private const int MAXREGRV = 15;
        private const int MAXTANKV = 20;
        public FuelChangeAmountVpr(Dictionary<string, Object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("DASH_DISPLAY.FuelLevel", 1, OnSignalReceived);
            _attributes["um"] = "l";
            _vprType = typeof(long);

        }

        protected override void ReInitThresholds()
        {
            _FuelTankCapacity = GetThreshold("FuelTankCapacity", 0);
            _attributes["valueLimit1"] = _FuelTankCapacity.ToString();
            _attributes["umLimit1"] = "l";
            _MinFuelChangeLimit = GetThreshold("MinFuelChangeLimit", 0);
            _attributes["valueLimit2"] = _MinFuelChangeLimit.ToString();
            _attributes["umLimit2"] = "l";
            // Both differences are added to the previous stored sample to clamp the next one.
            _DifFill = GetThreshold("FuelFilldif", MAXFDIF * 50);
            _DifDrain = GetThreshold("FuelDraindif", -1*MAXFDIF * 50);
        }

        public override string Value
        {
            get
            {
                string v = "0";
                // With zero capacity every level scales to zero, so "0" is returned at once.
                if (_FuelTankCapacity == 0) return v;
                lock (this)
                {
                    if ((_vprValue.lValue >= 0) && (_previousLevel >= 0))
                    {
                        long variation = (long)Math.Round((_vprValue.lValue - _previousLevel) / 10.0);
                        // Example: a filtered level of 2150 against a reference of 2000 gives 15
                        // l. Results smaller in size than _MinFuelChangeLimit report "0".
                        if (Math.Abs(variation) >= _MinFuelChangeLimit) // Avoid too small values
                        {
                            v = variation.ToString();
                        }
                    }
                }
                return v;
            }
        }

        // methods
        // Initial value
        public override void Reset()
        {
            lock (this)
            {
                base.Reset();
                _lastAverage = 0;
                // Clearing the history restarts the filter warm-up. long.MinValue in both level
                // fields makes Value return "0" and makes the next sample the new reference.
                dbArray = new long[MAXTANKV];
                _vprValue.lValue = long.MinValue;
                _counter = 0;
                _previousLevel = long.MinValue;
            }
        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);
            long FuelLevelRaw = (long)e;  // note: This value is in range 0-100 (%)
            long FuelLevel;
            lock (this)
            {
                // Levels above 100 are dropped; the lock is released on return.
                if (FuelLevelRaw > 100) return; // Invalid value
                FuelLevel = 0;
                FuelLevel = (long)Math.Round(((double)FuelLevelRaw) * _FuelTankCapacity / 10.0);

                _vprValue.lValue = FilterValue(FuelLevel);
                // Don't compute change amount until second sample is received to avoid long initial amount
                if ((_counter < MAXTANKV) || (_previousLevel < 0))
                {
                    if (_previousLevel >= 0)
                        _counter++;
                    _previousLevel = _vprValue.lValue;
                }
            } // lock
        }

        /// <summary>
        /// Filters one level given in tenths of a litre. The first five calls pass samples straight
        /// through. The sixth call fills indices MAXREGRV to MAXTANKV-2 with the average of the new
        /// sample and the three newest stored ones, and later calls move the running output toward
        /// the sample by at most MAXFDIF. With nonzero samples, from the eighth call on, the result
        /// is the stored entry at MAXREGRV-1, five samples behind the newest, rather than the
        /// running output.
        /// </summary>
        private long FilterValue(long newVal)
        {
            long regledFuel;
            long sample = newVal;
            long DifLevel;
            long dif;
            int count;

            // Shift db with new sample
            for (count = 0; count < (MAXTANKV - 1); count++)
            {
                dbArray[count] = dbArray[count + 1];
            }
            if (dbArray[MAXREGRV] == 0)
            {
                regledFuel = sample;
            }
            else
            {
                if (dbArray[(MAXREGRV - 1)] == 0)
                {   // fill in the average
                    dif = newVal;
                    for (count = (MAXREGRV + 1); count < (MAXTANKV - 1); count++) dif += dbArray[count];
                    regledFuel = dif / MAXFDIF;
                    for (count = MAXREGRV; count < (MAXTANKV - 1); count++) dbArray[count] = regledFuel; // Initialize First MAXFDIF values
                }
                else
                {
                    regledFuel = _lastAverage;
                }
                // DifLevel starts as the previous stored sample; the edge branches below may
                // replace it.
                DifLevel = dbArray[(MAXTANKV - 2)];

                // When the previous sample sat below the running output and the new one is higher,
                // trailing entries below the smaller of the sample and the output are raised to
                // that level. The walk goes back from the newest entry and stops at the first one
                // already at or above that level. The next branch is the mirror case.
                if ((DifLevel < regledFuel) && (sample > DifLevel))
                {
                    // Descending edge
                    if ((DifLevel = sample) > regledFuel) DifLevel = regledFuel;
                    for (count = MAXTANKV; count > 0; )
                    {
                        count--;
                        if (dbArray[count] >= DifLevel) break;
                        dbArray[count] = DifLevel;
                    }
                }
                else if ((DifLevel > regledFuel) && (sample < DifLevel))
                {
                    // Ascending edge
                    if ((DifLevel = sample) < regledFuel) DifLevel = regledFuel;
                    for (count = MAXTANKV; count > 0; )
                    {
                        count--;
                        if (dbArray[count] <= DifLevel) break;
                        dbArray[count] = DifLevel;
                    }
                }

                //SP15 difference limits
                if (sample > (DifLevel + _DifFill)) sample = DifLevel + _DifFill;                //max trim
                else if (sample < (DifLevel + _DifDrain)) sample = DifLevel + _DifDrain;      // min trim

                // Filtering
                if (sample > (regledFuel + MAXFDIF)) regledFuel += MAXFDIF;
                else if (sample < (regledFuel - MAXFDIF)) regledFuel -= MAXFDIF;
                else regledFuel = sample;      //Tracks to match value
            }
            // Example of the slew step: an output of 2000 with a sample of 2010 moves to 2004, and
            // a sample of 2002 is taken as is.
            _lastAverage = regledFuel;
            // The clamped sample is stored, so later calls compare against the limited value.
            dbArray[MAXTANKV - 1] = sample;

            if (dbArray[(MAXREGRV - 2)] == 0) return _lastAverage; else return dbArray[(MAXREGRV - 1)];

        }
    }
}
