/*
 * Accumulates the milliseconds during which CCVS.f_cc_active reads exactly 1, keeping them in
 * lValue and reporting them in seconds through Value. Each cruise-state update adds the time since
 * the previous sample when the state is active; otherwise it only stores the negated time in
 * _lastTickCount. The Value setter scales restored values back into milliseconds so they continue
 * the same count.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalTimeCruiseControlActiveVpr : VprEngine
    {
        #region Constructor...
        public TotalTimeCruiseControlActiveVpr(Dictionary<string, Object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("CCVS.f_cc_active", 10, new SignalEntity.SignalAbstractionEventHandler(OnSignalReceived));
            _attributes["um"] = "sec";
            _vprType = typeof(long);
        }
        #endregion

        #region Initialization...
        protected override void ReInitThresholds()
        {
        }
        #endregion

        #region Property...
        #region Value...
        public override string Value
        {
            get
            {
                long temp = 0;
                lock (this)
                {
                    // Integer division truncates, e.g. 5999 ms reads as "5".
                    temp = (_vprValue.lValue / 1000);
                    return temp.ToString();
                }
            }
            set
            {
				base.Value = value;
                lock (this)
                {
                    // This is the inverse of the getter's division and must run after base.Value
                    // has stored the incoming value; e.g. 12 becomes 12000 ms and reads back as
                    // "12".
                    _vprValue.lValue = (_vprValue.lValue * 1000);
                }
            }
        }
        #endregion
        #endregion

        #region Event handlers...

        #region OnSignalReceived...
        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);

            int enableTime = System.Environment.TickCount & Int32.MaxValue;
            if ((int)e == 1)
            {
                if (_lastTickCount != 0)
                {
                    lock (this)
                    {
                        // Only intervals ending at an active sample are added: the span from an
                        // inactive sample to the next active one counts, while the span from an
                        // active sample to an inactive one does not.
                        _vprValue.lValue += (enableTime - Math.Abs(_lastTickCount)) & Int32.MaxValue;
                    }
                }
                _lastTickCount = enableTime;
            }
            else
                _lastTickCount = -enableTime;
            CheckForOverflow();
            return;
        }
        #endregion
        #endregion
    }
}
