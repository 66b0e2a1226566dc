/*
 * Tracks whether the engine is on or off from engine speed samples, using start and stop
 * thresholds that depend on the device type read at construction. Each sample or signal timeout
 * goes through SetEngineStatusSpeedBased into CheckEngineStatus. CheckEngineStatus updates
 * _eEngSts under lock(this) and raises SetTimersForEngineOnOff while still holding that lock. It
 * returns an event object, which is raised as EngineStatusChanged after the lock is released.
 * Value exposes the state as its numeric enum value and can overwrite it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Automotive.VehicleNetworking.SignalService;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    /// <summary>
    /// Represents a Engine Status type VPR: It´s values will tell you
    /// if the engine status is on or off using the hEngineStatus enum
    /// </summary>
    public class EngineStatusVpr : VprEngine
    {
        //***** EVENTS
        public delegate void EngineStatusChangedEventHandler(EngineStatusChangedEventArgs e);
		public delegate void SetTimersForEngineOnOffHandler(bool on);

        public event EngineStatusChangedEventHandler EngineStatusChanged;
		public event SetTimersForEngineOnOffHandler SetTimersForEngineOnOff;
        //***** END EVENTS

        //***** ENUMS
        public enum hEngineStatus
        {
            /// <summary>
            /// ENGINE_OFF is 0, ENGINE_ON is 1 and UNKNOWN is 2; the other names are aliases.
            /// </summary>
            ENGINE_OFF, ENGINE_ON, UNKNOWN, NOT_VALID = UNKNOWN, ENGOFF = ENGINE_OFF
        }
        //***** END ENUMS

        //***** ATTRIBUTES
        private string _Device = ""; 
        private hEngineStatus _eEngSts = hEngineStatus.UNKNOWN;
        /// <summary>
        /// Cleared after the first sample seen in UNKNOWN state, so only that sample can raise an
        /// on event without crossing the start threshold.
        /// </summary>
        private bool _bFirstExecutionAfterColdBoot = true;
        //***** END ATTRIBUTES

		public EngineStatusVpr(Dictionary<string,object> calibrationParams) :
            base(calibrationParams)
        {
			_signalAbstraction.UseSignal("EEC1.engine_speed", 50, OnSignalReceived);
            _vprType = typeof(long);
            _Device = _signalAbstraction.DeviceType;
			
        }

        public override string Value
        {
            get
            {
                lock (this)
                {
                    // UNKNOWN is reported as "0", the same text as ENGINE_OFF.
                    if (_eEngSts == hEngineStatus.UNKNOWN) return "0";
                    return ((decimal)_eEngSts).ToString();
                }
            }
            set
            {
                lock (this)
                {
                    // Reset first so that unparsable text leaves the state UNKNOWN. The next
                    // sample then derives the state from speed again, without the cold-boot event.
                    _eEngSts = hEngineStatus.UNKNOWN;
                    try
                    {
                        _eEngSts = (hEngineStatus)(decimal.Parse(value));
                    }
                    catch { } 
                }
            }
        }

        // Specific for EngineStatus
        protected override void ReInitThresholds()
        {
        }

		public class EngineStatusChangedEventArgs : EventArgs
		{
		    hEngineStatus _engStat;
			public hEngineStatus EngineStatus
			{
				get { return _engStat; }
			}

			public EngineStatusChangedEventArgs(hEngineStatus NewEngineStatus)
			{
				_engStat = NewEngineStatus;
			}

		}
        
		/// <summary>
		/// This method Checks the engine status and decides whether
		/// an event must be fired
		/// </summary>
		/// <param name="engSpeed"></param>
		/// <returns>this method will return the event created</returns>
		private EngineStatusChangedEventArgs CheckEngineStatus(double engSpeed)
		{
			EngineStatusChangedEventArgs myEvent=null;
			double arrancateHeavy;
			double pararteHeavy;
			//if there is a restart we must pay attention to the first signal
			//and double check that there was no power off in betwwen

			try
			{
				lock(this)
				{
				    // Start and stop thresholds differ, so speeds between them keep the current
				    // state. HEAVY devices turn on at 400 and off below 100; all others turn on at
				    // 450 and off below 200.
				    if (_Device == "HEAVY")
				    {
				        arrancateHeavy = 400;
				        pararteHeavy = 100;
				    }
				    else
				    {
						  arrancateHeavy = 450;
						  pararteHeavy = 200;
				    }
				    if (_eEngSts == hEngineStatus.UNKNOWN)
				    {
                        LogManager.WriteLine("[EngineStatusVpr::CheckEngineStatus] Jumping to CreateEngineOnOffTimers");
                        // Any speed above zero counts as on here, without the start threshold.
                        if (engSpeed > 0) _eEngSts = hEngineStatus.ENGINE_ON;
				        else _eEngSts = hEngineStatus.ENGINE_OFF;

				        // Only this first sample can report ENGINE_ON; an initial off state raises
				        // nothing.
				        if (_bFirstExecutionAfterColdBoot) // Engine restarted
				        {
					        if (_eEngSts == hEngineStatus.ENGINE_ON)
					        {
						        SetTimersForEngineOn();
						        myEvent = new EngineStatusChangedEventArgs(hEngineStatus.ENGINE_ON);
					        }
					        else
					        {
						         LogManager.WriteLine("[EngineStatusVpr::CheckEngineStatus] Exiting without doing anything 1");
					        }
                            _bFirstExecutionAfterColdBoot = false;
                        }
					    

				   }
                    else
                    {
                        // Both checks run in turn but cannot both fire on one sample, because a
                        // speed below the stop threshold is always below the start threshold. For
                        // example, on a non-HEAVY device 150 rpm switches the engine off, and it
                        // stays off until speed reaches 450.
                        if (_eEngSts == hEngineStatus.ENGINE_ON && engSpeed < pararteHeavy)
				        {
                            LogManager.WriteLine("[EngineStatusVpr::CheckEngineStatus] Jumping to SetTimersForEngineOff");
					        // Timers are notified before the state changes. If a handler throws,
					        // the catch below leaves the state on, and the next low sample tries
					        // again.
					        SetTimersForEngineOff();
					        _eEngSts = hEngineStatus.ENGINE_OFF;
					        myEvent=new EngineStatusChangedEventArgs(hEngineStatus.ENGINE_OFF);
				        }
				        if (_eEngSts == hEngineStatus.ENGINE_OFF && engSpeed >= arrancateHeavy)
				       {
                           LogManager.WriteLine("[EngineStatusVpr::CheckEngineStatus] Jumping to SetTimersForEngineOn");
					        SetTimersForEngineOn();
					        _eEngSts = hEngineStatus.ENGINE_ON;
					        myEvent=new EngineStatusChangedEventArgs(hEngineStatus.ENGINE_ON);
				        }
				    }
			    }
			}
			catch(Exception ex)
			{
				 // Exceptions, including those from event handlers, are logged and swallowed. The
				 // method then returns whatever event had already been built, possibly null.
				 LogManager.WriteLine("[EngineStatusVpr::CheckEngineStatus] CheckEngineStatus Exception: "+ex.Message);
			}
			return myEvent;
		}


		public override void SignalTimeout()
		{
			// A timeout is treated as zero speed, which turns a running engine off or resolves
			// UNKNOWN to off.
			SetEngineStatusSpeedBased(0);			
		}

        public override void OnSignalReceived(SignalVal obj)
        {
            base.OnSignalReceived(obj);

            long val = (long)obj;

			SetEngineStatusSpeedBased(val);
        }


	    private void SetEngineStatusSpeedBased(long currSpeed)
	    {
	        EngineStatusChangedEventArgs myEvent = CheckEngineStatus(currSpeed);
	        if (myEvent != null)
	        {
	            if (EngineStatusChanged != null)
	                EngineStatusChanged(myEvent);
	        }
	    }

	    private void SetTimersForEngineOn()
	    {
	        if (SetTimersForEngineOnOff != null)
	            SetTimersForEngineOnOff(true);
	    }

	    private void SetTimersForEngineOff()
	    {
	        if (SetTimersForEngineOnOff != null)
	            SetTimersForEngineOnOff(false);
	    }
	}
}
