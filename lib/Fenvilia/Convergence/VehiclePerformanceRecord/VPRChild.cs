/*
 * Computes vehicle performance records from bus signals. Each VprEngine subclass registers its
 * signals with _signalAbstraction in the constructor and names one of them as the trigger whose
 * arrival calls OnSignalReceived; it reads the others as the latest cached values. Most handlers
 * update the shared _vprValue (dValue or lValue, chosen by _vprType) under lock(this), which the
 * Value getters also take, and then call CheckForOverflow. Durations and fuel volumes integrate
 * elapsed Environment.TickCount milliseconds kept in _lastTickCount, where 0 means no previous
 * sample. The over-speeding and over-revving records use a three-zone hysteresis state machine,
 * and the fuel level record smooths readings through a 20-slot window.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    #region Fuel Idle - PTO
    /// <summary>
    /// Accumulates fuel volume in decilitres while the PTO is engaged, the vehicle is near
    /// standstill and the engine is turning, integrating the FUELE fuel rate over the time between
    /// fuel rate samples.
    /// </summary>
    public class FuelIdlingPTOVpr : VprEngine
    {
        public FuelIdlingPTOVpr(Dictionary<string, object> calibrationParams): base(calibrationParams)
        {
            // Only the fuel rate triggers OnSignalReceived; the other three signals are read from
            // the cache when it arrives.
            _signalAbstraction.UseSignal("FUELE.t_fuel_rate", 2, OnSignalReceived);
            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed");
            _signalAbstraction.UseSignal("CCVS.f_pto_state");
            _signalAbstraction.UseSignal("EEC1.engine_speed");

            _attributes["um"] = "dl";
            _vprType = typeof(double);
        }

        public override string Value
        {
            get
            {
                Int64 aux = 0;
                lock (this)
                {
                    // The cast truncates toward zero, so 12.9 dl reads as "12".
                    aux = (Int64)_vprValue.dValue;
                }
                return aux.ToString();
            }
        }

        protected override void ReInitThresholds()
        {
        }

        /// <summary>
        /// PTO counts as engaged for states 1 to 13 other than 3 and 4; together with a speed of at
        /// most 4 and an engine speed above 200, this defines idling with PTO.
        /// </summary>
        public override void OnSignalReceived(SignalVal aSignalValue)
        {
            base.OnSignalReceived(aSignalValue);

            //acumula volume de combustivel com RPM acima de 200
            int curTickCount = Environment.TickCount;
            SignalVal f_pto_state = _signalAbstraction.GetSignalValue("CCVS.f_pto_state");
            SignalVal wheel_vehicle_speed = _signalAbstraction.GetSignalValue("CCVS.wheel_vehicle_speed");
            SignalVal engine_speed = _signalAbstraction.GetSignalValue("EEC1.engine_speed");

            // Returns before touching _lastTickCount, so when a signal is missing or the speed is
            // out of range, the next counted interval also spans that gap.
            if (f_pto_state == null || wheel_vehicle_speed == null || engine_speed == null)
                return;
            // Speeds outside 0..200 are rejected as implausible readings.
            if ((int)wheel_vehicle_speed < 0 || (int)wheel_vehicle_speed > 200)
                return;

            // Fuel Idle - PTO Conditions
            if (((int)wheel_vehicle_speed <= 4) &&
                ((int)f_pto_state > 0) && ((int)f_pto_state <= 13) && ((int)f_pto_state != 3) && ((int)f_pto_state != 4) &&
                ((int)engine_speed > 200))
            {
                // PTO Engaged && Engine > 200
                double fuel_rate = (double)aSignalValue;

                // With no previous sample, the first qualifying sample adds nothing. An interval
                // that ends in a qualifying sample is counted in full even if the previous sample
                // did not qualify.
                if (_lastTickCount != 0)
                {
                    // Keep VPR value up to date
                    int diffTime = ((int)curTickCount) - ((int)_lastTickCount); // ms

                    lock (this)
                    {
                        // Rate times milliseconds divided by 360000; a rate of 20 over 1000 ms
                        // adds 20*1000/360000 ≈ 0.056.
                        _vprValue.dValue += fuel_rate * (double)diffTime / (3600d * 100d); //dl
                    }
                }
            }
            
            // Stored whether or not the conditions held, so the next interval is measured from
            // this sample.
            _lastTickCount = curTickCount;
            CheckForOverflow();
        }
    }
        #endregion
    #region Duration - PTO (DurationPTOVpr)
    /// <summary>
    /// Accumulates milliseconds with the PTO engaged and reports whole minutes; the PTO state
    /// itself is the trigger signal.
    /// </summary>
    public class DurationPTOVpr : VprEngine
    {
        public DurationPTOVpr(Dictionary<string, object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("CCVS.f_pto_state", 10, OnSignalReceived);

            _attributes["um"] = "min";
            _vprType = typeof(Int64);
        }

        protected override void ReInitThresholds()
        {
        }

        public override string Value
        {
            get
            {
                string aux;
                lock (this)
                {
                    // Integer division truncates, so 119999 ms reads as 1 minute.
                    Int64 value = _vprValue.lValue / 60000;
                    aux = value.ToString();
                }
                return aux;
            }
           set
            {
                // The number stored by base.Value is treated as minutes and scaled by 60000 into
                // the milliseconds that OnSignalReceived accumulates and the getter divides back.
                base.Value = value;
                lock (this)
                {
                    _vprValue.lValue = _vprValue.lValue * 60000;
                }
            }
        }

        public override void OnSignalReceived(SignalVal aSignalValue)
        {
            base.OnSignalReceived(aSignalValue);

            // Acumula tempo em PTO
            int curTickCount = Environment.TickCount & int.MaxValue;
            Int64 f_pto_state = (Int64)aSignalValue;

            // States 1 to 13 other than 3 and 4 count as engaged, as in the other PTO records.
            if (f_pto_state > 0 && f_pto_state <= 13 && f_pto_state != 3 && f_pto_state != 4)
            {
                // PTO Engaged

                if (_lastTickCount != 0)
                {
                    lock (this)
                    {
                            // Masking the tick keeps it non-negative, so the sign of
                            // _lastTickCount can flag the PTO state, and Math.Abs recovers the
                            // tick either way. Masking the difference handles rollover: going from
                            // 2147483643 to 5 gives (5 - 2147483643) & int.MaxValue = 10 ms.
                            _vprValue.lValue += (curTickCount - Math.Abs(_lastTickCount)) & int.MaxValue;
                        }
                }

                // A stored tick of exactly 0 reads as no previous sample on the next call.
                _lastTickCount = curTickCount; // only stored when PTO is engaged!
            }
            else
            {
                // The negated tick keeps the time of this disengaged sample. States on at 1000, on
                // at 1100 (adds 100), off at 1200 (stores -1200), on at 1300 (adds 1300 - 1200 =
                // 100).
                _lastTickCount = -curTickCount;
            }

            CheckForOverflow();
        }
    }
    #endregion
    #region Fuel - PTO
    /// <summary>
    /// Accumulates fuel volume in decilitres whenever the PTO is engaged, regardless of speed or
    /// engine speed, and evaluates on each fuel rate sample.
    /// </summary>
    public class FuelPTOVpr : VprEngine
    {
        public FuelPTOVpr(Dictionary<string, object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("FUELE.t_fuel_rate", 2, OnSignalReceived);
            _signalAbstraction.UseSignal("CCVS.f_pto_state");

            _attributes["um"] = "dl";
            _vprType = typeof(double);
        }

        public override string Value
        {
            get
            {
                Int64 aux = 0;
                string s;
                lock (this)
                {
					aux = (Int64)_vprValue.dValue;
					}
                s = base.Value;
                return aux.ToString();
            }
        }

        protected override void ReInitThresholds()
        {
        }

        public override void OnSignalReceived(SignalVal aSignalValue)
        {
            base.OnSignalReceived(aSignalValue);

            // Uses the same signed-tick scheme as DurationPTOVpr: positive _lastTickCount after an
            // engaged sample, negated after a disengaged one.
            int curTickCount = Environment.TickCount & int.MaxValue;
            SignalVal f_pto_state = _signalAbstraction.GetSignalValue("CCVS.f_pto_state");

            // A missing PTO state returns without updating _lastTickCount, so the next interval
            // spans the gap.
            if (f_pto_state == null)
                return;

            if ((int)f_pto_state > 0 && (int)f_pto_state <= 13 && (int)f_pto_state != 3 && (int)f_pto_state != 4)
            {
                // PTO Engaged
                double fuel_rate = (double)aSignalValue;

                if (_lastTickCount != 0)
                {
                    // Keep VPR value up to date
                    int diffTime = (((int)curTickCount) - Math.Abs(((int)_lastTickCount))) & int.MaxValue;
                    lock (this)
                    {
						// fuel_rate is a double, so the product is computed in floating point; a
						// rate of 36 over 500 ms adds 36*500/360000 = 0.05.
						_vprValue.dValue += fuel_rate * diffTime / (3600 * 100); //dl
						}
                }

                _lastTickCount = curTickCount; // only stored when PTO is engaged!
            }
            else
            {
                _lastTickCount = -curTickCount;
            }

            CheckForOverflow();
        }
    }
        #endregion

    #region Number of over-speeding events
    /// <summary>
    /// Counts entries into over-speeding. A count is added only when the state goes from BELOW
    /// straight to ABOVE, so hovering near the threshold is not counted twice.
    /// </summary>
    public class NumberOfOverSpeedingEventsVpr : VprEngine
    {
        /// <summary>
        /// Zones against the threshold: ABOVE at or over it, HYSTERESIS in the 1 km/h band just
        /// under it, BELOW beneath that.
        /// </summary>
        private enum hState { BELOW, HYSTERESIS, ABOVE };

        /// <summary>
        /// Int64.MaxValue keeps every speed in BELOW until ReInitThresholds sets the calibrated
        /// value, which defaults to 90.
        /// </summary>
        private long _threshold = Int64.MaxValue; // VSS
        private hState _state = hState.BELOW;
		private hState _zone = hState.BELOW;

		public NumberOfOverSpeedingEventsVpr(Dictionary<string, object> calibrationParams)
			: base(calibrationParams)
		{
			_signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed", 10, OnSignalReceived);

			_vprType = typeof(Int64);
		}

		protected override void ReInitThresholds()
		{
			_threshold = GetThreshold("OverSpeedingThreshold", (Int64)90);

			_attributes["valueLimit"] = _threshold.ToString();
			_attributes["umLimit"] = "km/h";
		}

		public override void SignalTimeout()
		{
			base.SignalTimeout();
			// A timeout drops back to BELOW, so the first sample at or above the threshold after
			// the signal returns counts as a new event.
			_state = hState.BELOW;
			_zone = hState.BELOW;
		}

		public override void OnSignalReceived(SignalVal aSignalValue)
		{
			base.OnSignalReceived(aSignalValue);

			// With threshold 90, integer speeds of 90 and above are ABOVE, 89 is HYSTERESIS and 88
			// and below are BELOW.
			Int64 wheel_vehicle_speed = (Int64)aSignalValue;

			// VSS >= _threshold
			if (wheel_vehicle_speed >= _threshold) _zone = hState.ABOVE;
			// VSS < _threshold - 1
			else if (wheel_vehicle_speed < _threshold-1) _zone = hState.BELOW;
			else _zone = hState.HYSTERESIS;

			// With threshold 90, speeds 85 then 92 count one event. 89 moves to HYSTERESIS, 91
			// returns to ABOVE without counting, 80 goes BELOW and 95 counts a second. From BELOW,
			// a HYSTERESIS reading keeps BELOW.
			switch (_state)
			{
				case hState.BELOW:
					if (_zone == hState.ABOVE)
					{
						lock (this)
						{
							_vprValue.lValue++;
						}

						_state = hState.ABOVE;
					}
					break;
				case hState.HYSTERESIS:
					switch (_zone)
					{
						case hState.BELOW:
							_state = hState.BELOW;
							break;
						case hState.ABOVE:
							_state = hState.ABOVE;
							break;
					}
					break;
				case hState.ABOVE:
					switch (_zone)
					{
						case hState.HYSTERESIS:
							_state = hState.HYSTERESIS;
							break;
						case hState.BELOW:
							_state = hState.BELOW;
							break;
					}
					break;
			}

			CheckForOverflow();
		}
	}
	#endregion

	#region Duration of over-speeding condition
	/// <summary>
	/// Accumulates milliseconds spent over-speeding using the same hysteresis states, and reports
	/// whole minutes, rounded.
	/// </summary>
	public class DurationOfOverSpeedingConditionVpr : VprEngine
	{
		private enum hState { BELOW, HYSTERESIS, ABOVE } ;

		private long _threshold = Int64.MaxValue; // VSS
		private hState _state = hState.BELOW;
		private hState _zone = hState.BELOW;

		public DurationOfOverSpeedingConditionVpr(Dictionary<string, object> calibrationParams)
			: base(calibrationParams)
		{
			_signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed", 10, OnSignalReceived);

			_vprType = typeof(Int64);
			_attributes["um"] = "min";
		}

		public override string Value
		{
			get
			{
				string aux;
				lock (this)
				{
					Int64 value = _vprValue.lValue; //ms

					// rounding
					value /= 1000; // s
					Int64 seconds = value % 60;
					Int64 minutes = value / 60; // division without remainder
					// Rounds on whole seconds. 150500 ms gives 150 s, or 2 min 30 s, reported as
					// 2; 151000 ms gives 2 min 31 s, reported as 3.
					if (seconds > 30) value = minutes + 1;
					else value = minutes;


					aux = value.ToString();
				}
				return aux;
			}
			set
			{
				base.Value = value;
				lock (this)
				{
					// A value set in minutes is scaled to milliseconds for accumulation.
					_vprValue.lValue = _vprValue.lValue * 60000;
				}
			}
		}

		protected override void ReInitThresholds()
		{
			_threshold = GetThreshold("OverSpeedingThreshold", (Int64)90);

			_attributes["valueLimit"] = _threshold.ToString();
			_attributes["umLimit"] = "km/h";
		}

		public override void SignalTimeout()
		{
			base.SignalTimeout();
			// Leaves the state in BELOW, so no time is added until a sample reaches the threshold.
			_state = hState.BELOW;
			_zone = hState.BELOW;
		}

		public override void OnSignalReceived(SignalVal aSignalValue)
		{
			base.OnSignalReceived(aSignalValue);

			int curTickCount = Environment.TickCount;

			// computar overspeeding time - filtro histérese

			if (_state != hState.BELOW) if (_lastTickCount != 0)
			{
				lock (this)
				{
					// Time is added before the state is updated, so the interval since the
					// previous sample counts when the state at its start was ABOVE or HYSTERESIS.
					_vprValue.lValue += curTickCount - _lastTickCount;
				}
			}
			// Updated on every sample, so time spent in BELOW is never carried into a later
			// over-speeding interval.
			_lastTickCount = curTickCount;

			Int64 tacho = (Int64)aSignalValue;

			if (tacho >= _threshold) _zone = hState.ABOVE;
			else if (tacho < _threshold - 1) _zone = hState.BELOW;
			else _zone = hState.HYSTERESIS;

			// Unlike the counter, entering ABOVE adds nothing here; the following samples add the
			// time.
			switch (_state)
			{
				case hState.BELOW:
					if (_zone == hState.ABOVE) _state = hState.ABOVE;
					break;
				case hState.HYSTERESIS:
					switch (_zone)
					{
						case hState.BELOW:
							_state = hState.BELOW;
							break;
						case hState.ABOVE:
							_state = hState.ABOVE;
							break;
					}
					break;
				case hState.ABOVE:
					switch (_zone)
					{
						case hState.HYSTERESIS:
							_state = hState.HYSTERESIS;
							break;
						case hState.BELOW:
							_state = hState.BELOW;
							break;
					}
					break;
			}

			CheckForOverflow();
		}
	}
	#endregion

	#region Number of over-revving events
	/// <summary>
	/// Counts entries into over-revving with a 60 rpm hysteresis band, using a default threshold of
	/// 2000 rpm.
	/// </summary>
	public class NumberOfOverRevvingEventsVpr : VprEngine
	{
		private enum hState { BELOW, HYSTERESIS, ABOVE } ;

		private Int64 _threshold = Int64.MaxValue; // rpm
		private hState _state = hState.BELOW;
		private hState _zone = hState.BELOW;

		public NumberOfOverRevvingEventsVpr(Dictionary<string, object> calibrationParams)
			: base(calibrationParams)
		{
			_signalAbstraction.UseSignal("EEC1.engine_speed", 50, OnSignalReceived);

			_vprType = typeof(Int64);
		}

		protected override void ReInitThresholds()
		{
			_threshold = GetThreshold("OverRevvingThreshold", (Int64)2000);

			_attributes["valueLimit"] = _threshold.ToString();
			_attributes["umLimit"] = "rpm";
		}

		public override void SignalTimeout()
		{
			base.SignalTimeout();
			_state = hState.BELOW;
			_zone = hState.BELOW;
		}

		public override void OnSignalReceived(SignalVal aSignalValue)
		{
			base.OnSignalReceived(aSignalValue);

			// With threshold 2000, 2000 and above is ABOVE, 1940 to 1999 is HYSTERESIS and below
			// 1940 is BELOW.
			Int64 rpm = (Int64)aSignalValue; //rpm

			// RPM >= _threshold
			if (rpm >= _threshold) _zone = hState.ABOVE;
			// RPM < _threshold - 60
			else if (rpm < _threshold - 60) _zone = hState.BELOW;
			else _zone = hState.HYSTERESIS;

			// Only BELOW to ABOVE counts. 1900 then 2050 counts one; 1980 and 2010 add nothing;
			// 1930 then 2001 counts a second.
			switch (_state)
			{
				case hState.BELOW:
					if (_zone == hState.ABOVE)
					{
						lock (this)
						{
							_vprValue.lValue++;
						}

						_state = hState.ABOVE;
					}
					break;
				case hState.HYSTERESIS:
					switch (_zone)
					{
						case hState.BELOW:
							_state = hState.BELOW;
							break;
						case hState.ABOVE:
							_state = hState.ABOVE;
							break;
					}
					break;
				case hState.ABOVE:
					switch (_zone)
					{
						case hState.HYSTERESIS:
							_state = hState.HYSTERESIS;
							break;
						case hState.BELOW:
							_state = hState.BELOW;
							break;
					}
					break;
			}

			CheckForOverflow();
		}
	}
	#endregion

	#region Duration of over-revving condition
	/// <summary>
	/// Accumulates milliseconds over-revving and reports rounded minutes, like the over-speeding
	/// duration.
	/// </summary>
	public class DurationOfOverRevvingConditionVpr : VprEngine
	{
		private enum hState { BELOW, HYSTERESIS, ABOVE } ;

		private Int64 _threshold = Int64.MaxValue; // RPM
		private hState _state = hState.BELOW;
		private hState _zone = hState.BELOW;

		public DurationOfOverRevvingConditionVpr(Dictionary<string, object> calibrationParams)
			: base(calibrationParams)
		{
			_signalAbstraction.UseSignal("EEC1.engine_speed", 50, OnSignalReceived);

			_vprType = typeof(Int64);
			_attributes["um"] = "min";
		}

		public override string Value
		{
			get
			{
				string aux;
				lock (this)
				{
					Int64 value = _vprValue.lValue; //ms

					// rounding
					value /= 1000; // s
					Int64 seconds = value % 60;
					Int64 minutes = value / 60; // division without remainder
					if (seconds > 30) value = minutes + 1;
					else value = minutes;


					aux = value.ToString();
				}
				return aux;
			}
			set
			{
				base.Value = value;
				lock (this)
				{
					_vprValue.lValue = _vprValue.lValue * 60000;
				}
			}
		}

		protected override void ReInitThresholds()
		{
			_threshold = GetThreshold("OverRevvingThreshold", (Int64)2000);

			_attributes["valueLimit"] = _threshold.ToString();
			_attributes["umLimit"] = "rpm";
		}

		public override void SignalTimeout()
		{
			base.SignalTimeout();
			_state = hState.BELOW;
			_zone = hState.BELOW;
		}

		public override void OnSignalReceived(SignalVal aSignalValue)
		{
			base.OnSignalReceived(aSignalValue);

			int curTickCount = Environment.TickCount;

			// computar overrevving time - filtro histérese

			if (_state != hState.BELOW) if (_lastTickCount != 0)
				{
					lock (this)
					{
						// Added before the state changes, so each interval belongs to the state
						// held at its start; time in HYSTERESIS counts as over-revving.
						_vprValue.lValue += curTickCount - _lastTickCount;
					}
				}
			_lastTickCount = curTickCount;

			Int64 rpm = (Int64)aSignalValue;

			if (rpm >= _threshold) _zone = hState.ABOVE;
			else if (rpm < _threshold - 60) _zone = hState.BELOW;
			else _zone = hState.HYSTERESIS;

			switch (_state)
			{
				case hState.BELOW:
					if (_zone == hState.ABOVE) _state = hState.ABOVE;
					break;
				case hState.HYSTERESIS:
					switch (_zone)
					{
						case hState.BELOW:
							_state = hState.BELOW;
							break;
						case hState.ABOVE:
							_state = hState.ABOVE;
							break;
					}
					break;
				case hState.ABOVE:
					switch (_zone)
					{
						case hState.HYSTERESIS:
							_state = hState.HYSTERESIS;
							break;
						case hState.BELOW:
							_state = hState.BELOW;
							break;
					}
					break;
			}

			CheckForOverflow();
		}
	}
	#endregion

	#region Distance
	/// <summary>
	/// Sums the distance between successive TotalDistance odometer readings rather than reporting
	/// the odometer itself.
	/// </summary>
	public class DistanceVpr : VprEngine
	{
		/// <summary>
		/// 0 means no previous reading yet.
		/// </summary>
		private double _lastOdometer = 0;

		public DistanceVpr(Dictionary<string, object> calibrationParams)
			: base(calibrationParams)
		{
			_signalAbstraction.UseSignal("VDHR.TotalDistance", 1, OnSignalReceived);

			_attributes["um"] = "km";
			_vprType = typeof(double);
		}

		protected override void ReInitThresholds()
		{
		}

		public override string Value
		{
			get
			{
				lock (this)
				{
					// Reports whole kilometres, truncated.
					return ((Int64)_vprValue.dValue).ToString();
				}
			}
		}

		public override void OnSignalReceived(SignalVal aSignalValue)
		{
			base.OnSignalReceived(aSignalValue);

			// Readings of 0 or less are dropped without updating _lastOdometer.
			double totalDistance = (double)aSignalValue; //km

			// Do not accept new signal values nor VPR computation unless totalDistance is valid
			if (totalDistance <= 0) return;

			if (_lastOdometer != 0)
			{
				// Math.Abs counts a decreasing reading as distance too. 1000.0 then 1000.4 adds
				// 0.4; a jump to 1200 is skipped but becomes the new reference, so 1200.3
				// afterwards adds 0.3.
				double dist = Math.Abs(totalDistance - _lastOdometer);
				// dist < 100 because there are false readings (probably due to tachograph faults,
				// and it's unreasonable to travel so much between two odometer readings anyway.
				if (dist < 100)
				{
					lock (this)
					{
						_vprValue.dValue += dist;
					}
				}
			}
			_lastOdometer = totalDistance;

			CheckForOverflow();
		}
	}
	#endregion

	#region NumberOfCoastingEvents
	//NumberOfCoastingEvents = Engine is not providing tractive
	//power, vehicle is free-wheeling with the clutch engaged.
	//Gear engaged AND Service brake off AND VSS > 0 AND Fuel rate <= 0.1

	public class NumberOfCoastingEventsVpr : VprEngine
	{
		/// <summary>
		/// True while the current coasting spell has already been counted, so each spell counts
		/// once on its rising edge.
		/// </summary>
		private bool _inCoasting = false;

		/// <summary>
		/// Counts coasting events: gear non-zero, brake pedal position 0, fuel rate at most 0.1 and
		/// positive speed. The gear signal triggers each evaluation.
		/// </summary>
		public NumberOfCoastingEventsVpr(Dictionary<string, object> calibrationParams)
			: base(calibrationParams)
		{
			_signalAbstraction.UseSignal("ETC2.curr_gear", 10, OnSignalReceived);
			_signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed");
			_signalAbstraction.UseSignal("EBC1.brake_ped_pos");
			_signalAbstraction.UseSignal("FUELE.t_fuel_rate");

			_vprType = typeof(Int64);
		}

		public override void SignalTimeout()
		{
			base.SignalTimeout();
			// Clearing the flag makes coasting seen after the signals return count as a new event.
			_inCoasting = false;
		}

		protected override void ReInitThresholds()
		{
		}

		public override void OnSignalReceived(SignalVal aSignalValue)
		{
			base.OnSignalReceived(aSignalValue);

			Int64 gear = (Int64)aSignalValue;

			SignalVal brake_ped_pos = _signalAbstraction.GetSignalValue("EBC1.brake_ped_pos");
			SignalVal fuel_rate = _signalAbstraction.GetSignalValue("FUELE.t_fuel_rate");
			SignalVal wheel_vehicle_speed = _signalAbstraction.GetSignalValue("CCVS.wheel_vehicle_speed");

			// Missing or out-of-range signals return with _inCoasting unchanged, so a coasting
			// spell that spans them is counted once.
			if (brake_ped_pos == null || fuel_rate == null || wheel_vehicle_speed == null)
			    return;
			if ((int)wheel_vehicle_speed < 0 || (int)wheel_vehicle_speed > 200)
				return;

			if (gear != 0 &&
				(int)brake_ped_pos == 0 &&
				(double)fuel_rate <= 0.1 &&
				(int)wheel_vehicle_speed > 0)
			{
				if (!_inCoasting)
				{
					lock (this)
					{
						_vprValue.lValue++;
					}

					_inCoasting = true;
				}
			}
			else
			{
				// Any sample failing a condition ends the spell.
				_inCoasting = false;
			}

			CheckForOverflow();
		}
	}
	#endregion

	#region DurationCoastingCondition
	/// <summary>
	/// Accumulates milliseconds in the same coasting condition and reports rounded minutes.
	/// </summary>
	public class DurationOfCoastingConditionVpr : VprEngine
	{
		public DurationOfCoastingConditionVpr(Dictionary<string, object> calibrationParams)
			: base(calibrationParams)
		{
			_signalAbstraction.UseSignal("ETC2.curr_gear", 10, OnSignalReceived);
			_signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed");
			_signalAbstraction.UseSignal("EBC1.brake_ped_pos");
			_signalAbstraction.UseSignal("FUELE.t_fuel_rate");

			_vprType = typeof(Int64);
			_attributes["um"] = "min";
		}

		public override string Value
		{
			get
			{
				string aux;
				lock (this)
				{
					Int64 value = _vprValue.lValue; //ms

					// rounding
					value /= 1000; // s
					Int64 seconds = value % 60;
					Int64 minutes = value / 60; // division without remainder
					if (seconds > 30) value = minutes + 1;
					else value = minutes;


					aux = value.ToString();
				}
				return aux;
			}
			set
			{
				base.Value = value;
				lock (this)
				{
					_vprValue.lValue = _vprValue.lValue * 60000;
				}
			}
		}

		protected override void ReInitThresholds()
		{
		}

		public override void OnSignalReceived(SignalVal aSignalValue)
		{
			base.OnSignalReceived(aSignalValue);

			int curTickCount = Environment.TickCount;
			Int64 gear = (Int64)aSignalValue;

			SignalVal wheel_vehicle_speed = _signalAbstraction.GetSignalValue("CCVS.wheel_vehicle_speed");
			SignalVal brake_ped_pos = _signalAbstraction.GetSignalValue("EBC1.brake_ped_pos");

			SignalVal fuel_rate = _signalAbstraction.GetSignalValue("FUELE.t_fuel_rate");

			if (wheel_vehicle_speed == null || brake_ped_pos == null || fuel_rate == null)
			{
				// Resetting the tick here keeps the time while signals are missing out of the
				// total.
				_lastTickCount = curTickCount;
				return;
			}
			if ((int)wheel_vehicle_speed < 0 || (int)wheel_vehicle_speed > 200)
			{
				_lastTickCount = curTickCount;
				return;
			}

			if ((int)wheel_vehicle_speed > 0 &&
				(int)brake_ped_pos == 0 &&
				(double)fuel_rate <= 0.1 &&
				gear != 0)
			{
				// computar tempo com pedal de freio off

				if (_lastTickCount != 0)
				{
					lock (this)
					{
						// The interval since the previous sample counts when the current sample is
						// coasting.
						_vprValue.lValue += curTickCount - _lastTickCount;
					}
				}
			}
			// Updated on every sample, so time not spent coasting is never added later.
			_lastTickCount = curTickCount;

			CheckForOverflow();
		}
	}
    #endregion

    #region FuelLevelVpr

    /// <summary>
    /// Converts the dashboard fuel level into decilitres and smooths it through FilterValue, whose
    /// sliding window and baseline damp sensor jitter and limit jumps per sample.
    /// </summary>
    public class FuelLevelVpr : VprEngine
    {
        /// <summary>
        /// The baseline moves at most 4 dl per sample.
        /// </summary>
        private const int MAXFDIF = 4;      //max difference before it considers min or max anyway.
        /// <summary>
        /// Used as an index: a non-zero value at slot 15 means the window holds enough samples to
        /// start filtering.
        /// </summary>
        private const int MAXREGRV = 15;    //max values store to calculate the  baseline
        /// <summary>
        /// Window size; slot 19 is the newest sample.
        /// </summary>
        private const int MAXTANKV = 20;    //max of values to find out if its min			

        /// <summary>
        /// MaxValue until ReInitThresholds loads the calibrated capacity in litres, which defaults
        /// to 0.
        /// </summary>
        protected Int64 _FuelTankCapacity = Int64.MaxValue; // Max Tank Volume (Liters)

        //CONTINUOUS FILTER -------------------------------
        long[] dbArray = new long[MAXTANKV];    //array to store the last MAXTANKV values

        
        /// <summary>
        /// Baseline returned by the previous FilterValue call; the Value setter seeds it.
        /// </summary>
        long _lastAverage = 0;
        /// <summary>
        /// Lower clamp on a new reading relative to the reference value, default -200 dl.
        /// </summary>
        long _DifDrain = 0;
        /// <summary>
        /// Upper clamp on a new reading relative to the reference value, default +200 dl.
        /// </summary>
        long _DifFill = 0;


        public FuelLevelVpr(Dictionary<string, object> calibrationParams)
            : base(calibrationParams)
        {
            _signalAbstraction.UseSignal("DASH_DISPLAY.FuelLevel", 1, OnSignalReceived);

            _attributes["um"] = "dl";
            _vprType = typeof(Int64);
        }

        protected override void ReInitThresholds()
        {
            _FuelTankCapacity = GetThreshold("FuelTankCapacity", (Int64)0);
            _DifFill = GetThreshold("FuelFillDiff", 200);
            _DifDrain = GetThreshold("FuelDrainDiff", -200);

            _attributes["valueLimit1"] = _FuelTankCapacity.ToString();
            _attributes["umLimit1"] = "l";
            _attributes["valueLimit2"] = _DifFill.ToString();
            _attributes["umLimit2"] = "dl";
            _attributes["valueLimit3"] = _DifDrain.ToString();
            _attributes["umLimit3"] = "dl";
        }

        /// <summary>
        /// Does nothing and does not call the base, so a timeout leaves the filter window and value
        /// untouched.
        /// </summary>
        public override void SignalTimeout()
        {
        }

        public override string Value
        {
            get
            {
                return _vprValue.lValue.ToString();	// Liters.ml
            }
            set
            {
                Int64 aux = 0;

                try
                {
                    LogManager.WriteLine("[FuelLevelVpr::Value]set value:" + value);

                    // If Parse throws, nothing is assigned and the exception is only logged.
                    aux = Int64.Parse(value);
                    _vprValue.lValue = aux;
                    // Seeding _lastAverage and every slot with the value makes the filter resume
                    // from it instead of refilling from empty slots.
                    _lastAverage = aux;

                    //clean the array.
                    for (int i = 0; i < MAXTANKV; i++)
                        dbArray[i] = _lastAverage;

                    LogManager.WriteLine("[FuelLevelVpr::Value]Value Setted");
                }
                catch
                {
                    LogManager.WriteLine("[FuelLevelVpr::Value]Exception on Set");
                }
            }
        }

        public override void OnSignalReceived(SignalVal aSignalValue)
        {
            base.OnSignalReceived(aSignalValue);

            Int64 dashLevel = (Int64)aSignalValue;

            try
            {
                // Levels over 100 are discarded and the value stays as it was.
                if (dashLevel > 100) return;

                Int64 newFuelVal = 0;
                lock (this)
                {
                    // Level times capacity in litres divided by 10; level 50 with a 400 l tank
                    // gives 2000 dl.
                    newFuelVal = (Int64)Math.Round((double)dashLevel * (double)_FuelTankCapacity / 10d);
                }

                // FilterValue updates dbArray and _lastAverage, and its result replaces the stored
                // value outright.
                _vprValue.lValue = FilterValue(newFuelVal);
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[FuelLevelVpr::OnSignalReceived]Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Shifts the new reading into a 20-slot window, derives a baseline from the newest slots,
        /// and returns either the baseline or the entry five slots behind the newest. Slots holding
        /// 0 are treated as empty, so a genuine zero reading looks like an empty slot.
        /// </summary>
        private Int64 FilterValue(Int64 newVal)
        {
            Int64 baseline;                                 //this value will be returned always

            Int64 newFuelReource = newVal;                  //this is here only for didatic purposes only - next steps is based in this name
            Int64 a;
            int pos = 0;

            //removing the last element, and adding a new one at the end
            for (pos = 0; pos < MAXTANKV - 1; pos++)
                dbArray[pos] = dbArray[pos + 1];


            // Until slot 15 is filled, the raw reading is both the baseline and the stored value.
            if (dbArray[MAXREGRV] == 0)
            {
                //first, check if the baseline has been determined (all values are different from 0)
                baseline = newFuelReource;
            }
            else
            {
                //all values are different from 0, we only update the baseline using the last 5 values
                if (dbArray[14] == 0)
                {
                    //to prevent that the value changes if we have 0 in the middle of the story, like ignition off,
                    //we only change and update this value if we have empty space on the array
                    a = newFuelReource;
                    // Averages the new reading with slots 16, 17 and 18, four values in all: 2000,
                    // 2010, 2020 and 2030 give 2015.
                    pos = 16;
                    for (; pos < 19; pos++) a += dbArray[pos];
                    baseline = a / 4;

                    //update the baseline for the array
                    pos = MAXREGRV;
                    // Writes the baseline into slots 15 to 18.
                    for (; pos < MAXTANKV - 1; pos++) dbArray[pos] = baseline;
                }
                else
                {
                    //there is a space on the array, using the last value
                    baseline = _lastAverage;
                }

                //Now, if a new maximum was reached, update all values on the array.
                a = dbArray[MAXTANKV - 2];
                // a is slot 18, the newest stored value. If it lies below the baseline and the new
                // reading is higher, a becomes the reading capped at the baseline, and slots from
                // 19 backward are raised to a until one is already at or above it.
                if (a < baseline && newFuelReource > a)
                {
                    //finding out the maxima in the case of a fuel fill at the time (sensor instability)
                    a = newFuelReource;
                    if (a > baseline) a = baseline;
                    pos = MAXTANKV;
                    while (pos-- > 0)
                    {
                        if (dbArray[pos] >= a) break;
                        dbArray[pos] = a;
                    }
                }
                //else if a new fuel minima was find out, update all values in the array
                else if (a > baseline && newFuelReource < a)
                {
                    // Mirror of the maximum case: a becomes the reading floored at the baseline,
                    // and trailing slots above it are lowered until one is already at or below it.
                    a = newFuelReource;
                    if (a < baseline) a = baseline;
                    pos = MAXTANKV;
                    while (pos-- > 0)
                    {
                        if (dbArray[pos] <= a) break;
                        dbArray[pos] = a;
                    }
                }

                //lock data derivatives at <DifFill and >_DifDrain
                if (newFuelReource > a + _DifFill)
                {
                    // With the default limits and a at 2000, a reading of 2300 is cut to 2200 and
                    // a reading of 1700 is raised to 1800.
                    newFuelReource = a + _DifFill;
                }
                else if (newFuelReource < a + _DifDrain)
                {
                    newFuelReource = a + _DifDrain;
                }

                //filter - mean value filter with certain calibrated limit - limit ever MAXFDIF
                //-----------------------------------------------------------
                if (newFuelReource > baseline + MAXFDIF)
                {
                    // The baseline follows the clamped reading by at most 4: a baseline of 2000
                    // and a reading of 2200 give 2004, while a reading of 2003 gives 2003.
                    baseline = baseline + MAXFDIF;
                }
                else if (newFuelReource < baseline - MAXFDIF)
                {
                    baseline = baseline - MAXFDIF;
                }
                else
                    baseline = newFuelReource;
            }

            _lastAverage = baseline;
            // Stores the clamped reading, not the baseline, in the newest slot.
            dbArray[MAXTANKV - 1] = newFuelReource;

            // Returns the baseline while slot 13 is empty, and afterwards slot 14, five samples
            // behind the newest, which later calls may have raised or lowered.
            if (dbArray[13] == 0) return _lastAverage;      //While filling space, returns the baseline...
            else return dbArray[14];                           //if a full array, the new value is the real fuel resource (because it is really updated)
        }

        public override void Reset()
        {
            LogManager.WriteLine("[FuelLevelVpr::Reset]reset");

            base.Reset();

            _lastAverage = 0;
            // A fresh zeroed window makes the filter restart from empty; the capacity and limits
            // are kept.
            dbArray = new Int64[MAXTANKV];
        }
        #endregion
    }
}
