/*
 * Counts engine starts as upward crossings of engine speed through 100. Each sample whose speed is
 * at least 100, after a previous sample below 100, adds one to the long record.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class TotalNumberOfCranksVpr : VprEngine
    {
        private int _limitOffOn = 100;
        /// <summary>
        /// Starts at int.MaxValue, and returns there on timeout, so the next sample can only set
        /// the reference. Readings 0 then 750 add one, but a single 750 after a timeout adds none.
        /// </summary>
        private int _lastEngineSpeed = int.MaxValue;

        public TotalNumberOfCranksVpr(Dictionary<string, object> calibrationParams) : base(calibrationParams)
        {
            // Init objects
            _signalAbstraction.UseSignal("EEC1.engine_speed", 50, 
                                         new SignalEntity.SignalAbstractionEventHandler(
                                        OnSignalReceived));
            
            // Set VprValue type
            _vprType = typeof(long);
        }

        protected override void ReInitThresholds()
        {
        }

        public override void SignalTimeout()
        {
            _lastEngineSpeed = Int32.MaxValue;
        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);
            int currEngineSpeed = (int)e;
            int currTickCount = Environment.TickCount;
            if (_lastEngineSpeed < _limitOffOn && currEngineSpeed >= _limitOffOn)
            {
                lock (this)
                {
                    _vprValue.lValue++;
                }
            }
            _lastEngineSpeed = currEngineSpeed;
            CheckForOverflow();
        }
    }
}
