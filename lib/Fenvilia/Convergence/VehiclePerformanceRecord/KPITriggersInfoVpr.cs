/*
 * Converts odometer, wheel speed and service distance signals into events for subscribers, with
 * serialization turned off. Each odometer sample reads the current wheel speed and runs an
 * overspeeding state machine with a one km/h hysteresis band. It also raises SpeedEvent on every
 * second accepted sample and DistanceEvent with the odometer increase since the previous sample.
 * Service distance changes are handled separately. SignalTimeout and Reset return the machine to
 * BELOW without raising an end event.
 */
using System;
using System.Collections.Generic;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    // This VPR triggers speed, distance, overspeeding and service distance events
    public class KPITriggersInfoVpr : VprEngine
    {
        public delegate void SpeedEventHandler(KPITriggersInfoVpr sender, int speed);
        public delegate void DistanceEventHandler(KPITriggersInfoVpr sender, double Difference, double TotalDistance);
        public delegate void SignalTimeoutEventHandler(KPITriggersInfoVpr sender);
        public delegate void StartOfOverSpeedingEventHandler(KPITriggersInfoVpr sender, double Odometer);
        public delegate void EndOfOverSpeedingEventHandler(KPITriggersInfoVpr sender, int Duration, double Odometer);
        public delegate void ServiceDistanceEventHandler(KPITriggersInfoVpr sender, long Distance);

        public event SpeedEventHandler SpeedEvent;
        public event DistanceEventHandler DistanceEvent;
        public event SignalTimeoutEventHandler SignalTimeoutEvent;
        public event StartOfOverSpeedingEventHandler StartOfOverSpeedingEvent;
        public event EndOfOverSpeedingEventHandler EndOfOverSpeedingEvent;
        public event ServiceDistanceEventHandler ServiceDistanceEvent;
        private double _trip = 0;
        /// <summary>
        /// A value of 0 means there is no previous reading, so the first reading after Reset gives
        /// no DistanceEvent.
        /// </summary>
        private double _lastOdometer = 0;
        /// <summary>
        /// Counts accepted odometer samples; SpeedEvent is raised on even counts.
        /// </summary>
        private int _count = 0;
        private long _threshold = long.MaxValue;

        private enum hState { BELOW, HYSTERESIS, ABOVE };
        private hState _state = hState.BELOW;
        private hState _zone = hState.BELOW;

        /// <summary>
        /// Tick at the latest start of overspeeding. EndOfOverSpeedingEvent reports the
        /// milliseconds elapsed since then.
        /// </summary>
        private int _StartTickCount = 0;
        /// <summary>
        /// Starts at 0, so a first service distance of 0 raises no event.
        /// </summary>
        private long _lastServiceDistant = 0;

        public KPITriggersInfoVpr(Dictionary<string, Object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("VDHR.TotalDistance", 1, OnSignalReceived);
            // Service distance uses its own handler and never passes through OnSignalReceived.
            _signalAbstraction.UseSignal("Service.ServiceDistance", 1, OnServiceDistantReceived);
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed");
            SerializationEnabled = false;
            _vprType = typeof(long);
        }

        protected override void ReInitThresholds()
        {
            _threshold = GetThreshold("OverSpeedingThreshold", 90);
            _attributes["valueLimit"] = _threshold.ToString();
            _attributes["umLimit"] = "km/h";
        }

        public override void SignalTimeout()
        {
            base.SignalTimeout();
            if (SignalTimeoutEvent != null) SignalTimeoutEvent(this);
            // An overspeed in progress ends here without EndOfOverSpeedingEvent; subscribers see
            // only SignalTimeoutEvent.
            _state = hState.BELOW;
            _zone = hState.BELOW;
        }
        public override void Reset()
        {
            base.Reset();
            _trip = 0;
            _lastOdometer = 0;
            _StartTickCount = 0;
            _state = hState.BELOW;
            _zone = hState.BELOW;
        }
        public void OnServiceDistantReceived(SignalVal e)
        {
            long value = (long)e;
            // Values outside ±100000 are ignored and leave the stored distance unchanged.
            if (value < -100000 || value > 100000) return;
            if (value != _lastServiceDistant)
            {
                _lastServiceDistant = value;
                // Send event for every change
                if (ServiceDistanceEvent != null) ServiceDistanceEvent(this, _lastServiceDistant);
            }
        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);

            double odometer = (double)e;
            SignalVal vss = _signalAbstraction.GetSignalValue("CCVS.wheel_vehicle_speed");
            // Readings over 16000000 or under 0.1, or a missing wheel speed, return before any
            // state or event changes; only the under-0.1 case is logged.
            if (vss == null || odometer > 16000000 || odometer < 0.1)
            {
                // Bypass
                if (odometer < 0.1) // ODO is 0
                {
                    LogManager.WriteLine("[KPITriggersInfoVpr::OnSignalReceived]###################################");
                    LogManager.WriteLine("[KPITriggersInfoVpr::OnSignalReceived]OdometerFail: " + odometer);
                    LogManager.WriteLine("[KPITriggersInfoVpr::OnSignalReceived]###################################");
                }
                return;
            }
            // After this range check the zone is set. Example with a threshold of 90: 90 or more
            // is ABOVE, 89 is HYSTERESIS, and 88 or less is BELOW.
            if ((int)vss < 0 || (int)vss > 200) return;

            // Quit Hysteresis
            if ((long)vss >= _threshold) _zone = hState.ABOVE;
            else if ((long)vss < _threshold - 1) _zone = hState.BELOW;
            else _zone = hState.HYSTERESIS;
            // Internal FSM
            switch (_state)
            {
                // From BELOW, only a full ABOVE zone starts an episode; the band alone keeps the
                // state BELOW.
                case hState.BELOW:
                    if (_zone == hState.ABOVE)
                    {
                        _StartTickCount = Environment.TickCount;
                        if (StartOfOverSpeedingEvent != null) StartOfOverSpeedingEvent(this, odometer);
                        _state = hState.ABOVE;
                    }
                    break;
                // Returning to ABOVE from the band raises a new start event and restarts the
                // duration from that moment, while dropping to BELOW ends the episode.
                case hState.HYSTERESIS:
                    switch (_zone)
                    {
                        case hState.BELOW:
                            if (EndOfOverSpeedingEvent != null) EndOfOverSpeedingEvent(this, Environment.TickCount - _StartTickCount, odometer);
                            _state = hState.BELOW;
                            break;
                        case hState.ABOVE:
                            _StartTickCount = Environment.TickCount;
                            if (StartOfOverSpeedingEvent != null) StartOfOverSpeedingEvent(this, odometer);
                            _state = hState.ABOVE;
                            break;
                    }
                    break;
                // From ABOVE, entering the band moves to HYSTERESIS with no event.
                case hState.ABOVE:
                    switch (_zone)
                    {
                        case hState.HYSTERESIS:
                            _state = hState.HYSTERESIS;
                            break;
                        case hState.BELOW:
                            if (EndOfOverSpeedingEvent != null) EndOfOverSpeedingEvent(this, Environment.TickCount - _StartTickCount, odometer);
                            _state = hState.BELOW;
                            break;
                    }
                    break;
            }
            // The counter starts at 0, so SpeedEvent fires on the first, third, fifth accepted
            // sample and so on.
            if (_count % 2 == 0) if (SpeedEvent != null) SpeedEvent(this, (int)vss);
            _count++;
            // Update trip
            if (odometer > _lastOdometer && _lastOdometer != 0)
                _trip = odometer - _lastOdometer;
            else
                _trip = 0;
            _lastOdometer = odometer;
            // Example: a previous reading of 1000.0 and a current one of 1000.5 give a 0.5 trip. A
            // decrease, an equal reading or a first reading gives 0 and no event.
            if (DistanceEvent != null && _trip != 0) DistanceEvent(this, _trip, odometer);
        }
    }
}
