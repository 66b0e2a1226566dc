/*
 * Counts harsh braking events from the wheel speed signal. OnSignalReceived samples speed at most
 * once per second of TickCount, converts km/h to m/s and compares the speed drop per second with
 * the _deceleration threshold that ReInitThresholds derives from calibration. A counted event
 * opens a 4000 ms window in _idlingTime during which no further event counts. SignalTimeout clears
 * the previous speed and that window.
 */
using System;
using System.Collections.Generic;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class NumberOfHarshBrakingsVpr : VprEngine
    {
		#region Members...
        /// <summary>
        /// Threshold in m/s^2; at Double.MaxValue no event can count until ReInitThresholds sets
        /// it.
        /// </summary>
        private double _deceleration = Double.MaxValue;
        /// <summary>
        /// Seeded with double.MinValue so the first measured interval gives a hugely negative
        /// deceleration and never counts.
        /// </summary>
        private double _lastSpeed = double.MinValue;
        /// <summary>
        /// TickCount when the last event was counted, or 0 while no window is open.
        /// </summary>
        private Int64 _idlingTime = 0;
        #endregion

        #region Constructor...
        public NumberOfHarshBrakingsVpr(Dictionary<string, Object> calibrationParams)
            : base (calibrationParams)
        {
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed", 10, new SignalEntity.SignalAbstractionEventHandler(OnSignalReceived));
            _vprType = typeof(Int64);
        }
        #endregion
		
        #region Initialization...
        protected override void ReInitThresholds()
        {
            long deceleration = GetThreshold("DecelerationThresholdEmergencyBrake", Int64.MaxValue);

            // Int64.MaxValue is the sentinel for a missing DecelerationThresholdEmergencyBrake;
            // the fallback derives the limit from a speed drop over an interval.
            if (deceleration != Int64.MaxValue)
            {
                // Dividing by 3.6 turns the km/h-per-second setting into m/s^2.
                _deceleration = deceleration / 3.6;
            }
            else
            {
                // With the defaults: 34 / 2 = 17 km/h per second, / 3.6 = 4.72 m/s^2, reported as
                // valueLimit "4.7".
                long speed = GetThreshold("SpeedThresholdEmergencyBrake", 34);
                long interval = GetThreshold("IntervalThresholdEmergencyBrake", 2);

                /* 34km/h / 2s expressed in decelereation in km*s^2 m/3.6km */
                _deceleration = (((double)(speed) / (double)interval)) / 3.6;
            }

            _attributes["valueLimit"] = Math.Round(_deceleration, 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            _attributes["umLimit"] = "m/s^2";
        }
        #endregion

        #region Methods...
		#region SignalTimeout...
        override public void SignalTimeout()
		{
			base.SignalTimeout();
            // With _lastSpeed at 0, the speed difference over the next interval is zero or
            // negative, so the first reading after a timeout cannot count as braking.
            _lastSpeed = 0;
            _idlingTime = 0;
        }
        #endregion
		#endregion

		#region Event handlers...

		#region OnSignalReceived...
        public override void OnSignalReceived(SignalVal e)
		{
            base.OnSignalReceived(e);

            int currentTickCount = Environment.TickCount;
            double deltaTime = 0;

            // The first call only records the start time; deltaTime stays 0 and the sample is
            // dropped below.
            if (_lastTickCount != 0)
                deltaTime = currentTickCount - _lastTickCount;
            else
            {
                _lastTickCount = currentTickCount;
                deltaTime = 0;
            }

            // Within 4000 ms of the last counted event only a log line is written; after that the
            // window closes.
            if ((_idlingTime != 0) && ((currentTickCount - _idlingTime) < 4000))
            {
                LogManager.WriteLine("[NumberOfHarshBrakingsVpr::OnSignalReceived] Idling...");
            }
            else
                _idlingTime = 0;
            // Samples less than a second apart are skipped without moving _lastTickCount, so the
            // interval keeps growing until it reaches a second.
            if (deltaTime < 1000) 
                return;

            double speed = (double)(((double)e) / 3.6);
            deltaTime = deltaTime / 1000;
            double deltaSpeed = _lastSpeed - speed;
            // Example: 60 km/h (16.67 m/s), then 36 km/h (10 m/s) 1.2 s later, gives 6.67 / 1.2 =
            // 5.56 m/s^2, above the 4.72 default.
            double deceleration = deltaSpeed / deltaTime;
            _lastSpeed = speed;
            
            if (_idlingTime == 0 && (deceleration >= _deceleration)) 
            {
                lock (this)
                {
                    _vprValue.lValue += 1;
                }
                LogManager.WriteLine(@"[NumberOfHarshBrakingsVpr::OnSignalReceived]  _                    _     _               _        ");
                LogManager.WriteLine(@"[NumberOfHarshBrakingsVpr::OnSignalReceived] | |                  | |   | |             | |       ");
                LogManager.WriteLine(@"[NumberOfHarshBrakingsVpr::OnSignalReceived] | |__   __ _ _ __ ___| |__ | |__  _ __ __ _| | _____ ");
                LogManager.WriteLine(@"[NumberOfHarshBrakingsVpr::OnSignalReceived] | '_ \ / _` | '__/ __| '_ \| '_ \| '__/ _` | |/ / _ \");
                LogManager.WriteLine(@"[NumberOfHarshBrakingsVpr::OnSignalReceived] | | | | (_| | |  \__ \ | | | |_) | | | (_| |   <  __/");
                LogManager.WriteLine(@"[NumberOfHarshBrakingsVpr::OnSignalReceived] |_| |_|\__,_|_|  |___/_| |_|_.__/|_|  \__,_|_|\_\___|");
                LogManager.WriteLine("[NumberOfHarshBrakingsVpr::OnSignalReceived] dec:" + deceleration + "m/s*2;decthr:" + _deceleration + "m/s^2;deltaSpeed:" + deltaSpeed.ToString() + ";deltaTime:" + deltaTime.ToString());
                // Opens the 4000 ms window that blocks further counts.
                _idlingTime = currentTickCount;
            }
            _lastTickCount = currentTickCount;
        }
        #endregion
		#endregion
    }
}
