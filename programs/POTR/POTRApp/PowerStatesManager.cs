/*
 * Drives the application's response to vehicle power transitions reported by
 * AutomotivePowerNotifications. Initialize attaches OnPowerEvent, which switches on the extended
 * power state and routes key-on to OnKeyOn and key-off to OnKeyOff. Key-off subscribes
 * OnReadyToSuspend to the class's own POTRReadyToSuspend event. Keep-alive notifications start two
 * UITimers that keep re-asserting the power state until CANSuspend finds nothing pending or the
 * total timeout expires, and either way POTRReadyToSuspend fires so data is saved before suspend.
 * Flags such as _bForceSuspend, _IsSuspending and _bEngOffForced carry state between notifications
 * and are reset on key-on or RTC events.
 */
using System;
using Microsoft.Automotive.Power;
using Microsoft.Automotive.Threading;
using System.Threading;

using Fenvilia.Convergence.Logging;
using Fenvilia.Convergence.VehiclePerformanceRecord;

using System.Collections.Generic;

using Microsoft.Automotive.Windows.Input;


namespace POTRApp
{
	#region PowerStatesManager

	/// <summary>
	/// Singleton reached through Instance. Initialize must run before power events are handled,
	/// because OnPowerEvent, OnKeyOn and OnKeyOff use _myC3DateTime, _myTempDH and
	/// DriverIDCheckTimer, and only Initialize assigns them.
	/// </summary>
	public sealed class PowerStatesManager
	{
        /// <summary>
        /// Source of power notifications. Initialize creates it, attaches OnPowerEvent and starts
        /// it.
        /// </summary>
        private AutomotivePowerNotifications _power;
        /// <summary>
        /// Re-asserts the key-off activity state on each tick while the device is kept awake.
        /// KeepDeviceAlive replaces it with a new instance whenever it is null or disabled.
        /// </summary>
        private UITimer _KeepAliveTimer;
        /// <summary>
        /// One-shot check started by OnKeyOn; OnTickDriverIDCheck or OnKeyOff stops and disables it
        /// again.
        /// </summary>
        private UITimer DriverIDCheckTimer;
        /// <summary>
        /// Caps the whole keep-alive period at the Timeout given to KeepDeviceAlive, and its tick
        /// forces suspend. Once created it stays non-null, which switches CANSuspend to the
        /// stricter ring-wake limit.
        /// </summary>
        private UITimer _TotalTimeOutTimer;
        /// <summary>
        /// Assigned only when a TelephoneKeyPress arrives in KeyOn with CustomInput1 as the raw
        /// wake source; everywhere else it is only logged.
        /// </summary>
        public ExtendedAutomotivePowerState OldePowerState;
        private C3DateTime _myC3DateTime;
        private DriverHandling _myTempDH;
        private Timer _powerStatesCheckTimer;

        /// <summary>
        /// Latch behind WakeSource, so a watchdog wake is reported by that property once per
        /// process.
        /// </summary>
        private bool _bWatchDogNotified = false;
        /// <summary>
        /// Keeps ForceEngineOff to once per key-off; KeyOn and RTC events clear it.
        /// </summary>
        private bool _bEngOffForced = false;
        /// <summary>
        /// Taken from the activation state at key-on and key-off; decides whether the KeyOff case
        /// calls OnKeyOff with the network date or without it.
        /// </summary>
        private bool _bCanSetNetworkdate = false;
        /// <summary>
        /// True from a KeyOff notification, and again after OnReadyToSuspend, until KeyOn or an RTC
        /// event clears it.
        /// </summary>
        private bool _IsSuspending = false;
        /// <summary>
        /// Returns false in every case, and OnPowerEvent and CANSuspend branch on this value.
        /// </summary>
        public bool PowerButtonPressed
		{
			#region PowerButtonPressed
			get
			{
                return false;
            }
            #endregion
        }

		/// <summary>
		/// Counts keep-alive grants for ring wakes in CANSuspend. RTC events and a Ring wake seen
		/// at PowerStates.None reset it to 0.
		/// </summary>
		private int _iForceKeepAliveOnRingCounter = 0;

        #region Events declarations
        public delegate void KeyOnEventHandler(System.EventArgs e);
        public event KeyOnEventHandler POTRKeyOn;
        public delegate void KeyOffEventHandler(System.EventArgs e);
        public event KeyOffEventHandler POTRKeyOff;
        public delegate void ReadyToSuspendEventHandler(System.EventArgs e);
        /// <summary>
        /// Also used inside this class: OnKeyOff subscribes OnReadyToSuspend, OnKeyOn removes it,
        /// and the handler removes itself after saving. A key-on before the event fires therefore
        /// cancels the pending save.
        /// </summary>
        public event ReadyToSuspendEventHandler POTRReadyToSuspend;
        public delegate void ShutdownEventHandler();
        public event ShutdownEventHandler POTRShutdown;
        #endregion


        /// <summary>
        /// Set by Initialize on a watchdog wake. The next OnKeyOn skips the driver ID timer once
        /// and then clears this flag.
        /// </summary>
        private bool _bSkipDriverIDCheckOnWatchdogReboot	= false;

        /// <summary>
        /// Set by the total-timeout tick, and makes CANSuspend return true at once. Cleared by
        /// KeyOn, by a recycle-timer EfficientIdle, and by any notification whose raw wake source
        /// is CustomInput1.
        /// </summary>
        private bool _bForceSuspend = false;


        #region RegisterHotkeys

        private Dictionary<Key, bool> _hotKeyStatus = new Dictionary<Key, bool>();

		#endregion

		#region SingleToneSectionCode
		/// <summary>
		/// Returns the single instance held by Nested, so every caller shares the flags and timers
		/// below.
		/// </summary>
		public static PowerStatesManager Instance
		{
			#region methodInstance
			get
			{
				return Nested.instance_PowerStatesManager;
			}
			#endregion
		} 
		#endregion

		#region get a bool to indicate if i'm in kley state
		/// <summary>
		/// True only when the string state is "keyon" and the extended state is KeyOn as well. If
		/// the two reads disagree, the key counts as off.
		/// </summary>
		public bool IsKeyOn
		{
			get
			{
                string xPowerState;
                ExtendedAutomotivePowerState xextPowerState;
                AutomotivePowerNotifications.GetSystemPowerState(out xPowerState, out xextPowerState);
                //check if system is on/or on
                if ((xPowerState == "keyon") && (xextPowerState == ExtendedAutomotivePowerState.KeyOn))
                return true;
				else
					return false;

			}
		}
		#endregion

		public bool IsSuspending
		{
			get
			{
				return _IsSuspending;
			}
		}

		/// <summary>
		/// Passes the platform wake source through, except that Watchdog is returned only on the
		/// first read and Unknown on every later read. Initialize makes the first read, so after a
		/// watchdog boot OnPowerEvent sees Unknown through this property. Code that needs the raw
		/// value reads AutomotivePowerNotifications.WakeSource directly.
		/// </summary>
		public AutomotiveWakeSource WakeSource
		{
			get
			{
				if (AutomotivePowerNotifications.WakeSource == AutomotiveWakeSource.Watchdog)
				{
					if (!_bWatchDogNotified)
					{
						_bWatchDogNotified = true;
						return AutomotiveWakeSource.Watchdog;
					}
					else
						return AutomotiveWakeSource.Unknown;
				}
				else
					return AutomotivePowerNotifications.WakeSource;
			}
		}

		#region Init Command to device
		/// <summary>
		/// Wires the notification source, caches the C3DateTime and DriverHandling singletons,
		/// prepares the driver ID timer and starts the poll timer. The poll first runs after
		/// 1000*60*1 = 60000 ms and then every 20000 ms on a System.Threading.Timer thread-pool
		/// thread, not on the UITimer path.
		/// </summary>
		public void Initialize()
		{
			#region Set Static Variable to Control Device....in particular to resume from keyoff to keyon
			_power = new AutomotivePowerNotifications(15);
			
			// The handler is attached before Start, so notifications delivered as soon as the
			// source starts already reach OnPowerEvent.
			_power.Notify += new AutomotivePowerNotificationsEventHandler(OnPowerEvent);

			_power.Start(PowerNotificationTypes.All);
            #endregion

            _myC3DateTime = C3DateTime.Instance;
            _myTempDH	= DriverHandling.Instance;

            // This is the first read of the WakeSource property, and it uses up that property's
            // one-time Watchdog report.
            if (WakeSource == AutomotiveWakeSource.Watchdog)
            _bSkipDriverIDCheckOnWatchdogReboot = true;

			if(DriverIDCheckTimer == null)
			{
				// 3000 ms delay after key-on; the tick handler stops the timer, so it fires once
				// per start.
				DriverIDCheckTimer	= new UITimer(3000);
				DriverIDCheckTimer.Tick += new EventHandler(OnTickDriverIDCheck);
			}

            //Start PowerOn / PowerOFF Status Check
            if (_powerStatesCheckTimer == null)
                _powerStatesCheckTimer = new Timer(OnPowerStateCheckTick, null, 1000 * 60 * 1, 1000 * 20);
        }

        /// <summary>
        /// Metodo attivato dal "PowerStatesCheckTimer".
        /// Verifica periodica per recuprare KeyOn in caso fosse stato perso con stato CAN = KeyOn.
        /// </summary>
        /// <param name="obj"></param>
        private void OnPowerStateCheckTick(Object obj)
        {
            //Devo entrare quando KeyOn Presente su C3 e trigger sono stati disabilitati (bug 5050)
            if (IsKeyOn && VprManager.Instance.TiggersSuspended && Activation.Instance.IsActivated)
            {
                // Recovery path for a lost key-on notification: OnKeyOn runs its full key-on work
                // again, including VprManager.InitializeTriggers.
                LogManager.WriteLine("[PowerStatesManager::OnPowerStateCheckTick] KeyOn while triggers are suspended...trying to recover!");
                OnKeyOn();
            }
        }
        #endregion

        #region Shutdown handling
        /// <summary>
        /// Fires POTRShutdown inside a try. An exception from a subscriber is logged and swallowed,
        /// so this method returns normally, but subscribers after the throwing one in the
        /// invocation list are not called.
        /// </summary>
        public void OnShuttingdown()
        {
            LogManager.WriteLine("[PowerStatesManager::OnShuttingdown]");

            //Fire event
            try
            {
                if (POTRShutdown != null)
                    POTRShutdown();
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[PowerStatesManager::OnShuttingdown] Exception: " + e.Message);
            }
        } 
        #endregion

        #region ThreadAttivitaMenu
        /// <summary>
        /// Runs ThreadAttivitaMenu on a background thread, which does not keep the process alive,
        /// when it is not started yet. If it is already started, it only resets TempoAttivitaMenu
        /// to tempoattivitamenu. The started flag is read here and is not set here.
        /// </summary>
        public void KeepDisplayOn()
		{
			Thread _threadAttivitaMenu = null;

			if(POTRApplication.ThreadAttivitaMenuIsStarted == false)
			{
				_threadAttivitaMenu		= new Thread(new ThreadStart(POTRApplication.ThreadAttivitaMenu));
				_threadAttivitaMenu.IsBackground = true;
				_threadAttivitaMenu.Start();
			}
			else
				POTRApplication.TempoAttivitaMenu = POTRApplication.tempoattivitamenu;

		}
		#endregion

		#region Power management
		/// <summary>
		/// Single entry point for platform power notifications. It first dispatches on
		/// ExtendedPowerState, then handles the CustomInput1 wake button whatever state arrived.
		/// Any exception is caught at the end, so a failure partway skips the rest of that
		/// notification only.
		/// </summary>
		public void OnPowerEvent(object sender, AutomotivePowerNotificationEventArgs e)
		{
			try
			{
				// Codice per non fare andare in standby IVD quando premo tasto power
                Activation xActivation = Activation.Instance;
                MenuManager xMenuManager = MenuManager.Instance;

                LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] _________________________________");
                LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] POWER STATE EXT: " + e.ExtendedPowerState);
                LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] POWER STATE: " + e.PowerState);
				LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] TickCounter(KeyOn): " + Environment.TickCount);

                LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] WAKE SOURCE: " + AutomotivePowerNotifications.WakeSource);
                LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] _________________________________");

                switch (e.ExtendedPowerState)
                {
                    #region Case ShutDown == KeyOff

                    // Key-off marks the manager as suspending, stores network time for a later
                    // sync, forces the engine-off state once, clears the CAN error flag and runs
                    // the key-off work.
                    case ExtendedAutomotivePowerState.KeyOff:
                        _IsSuspending = true;

                        // Reads the one-shot WakeSource property. On a recycle-timer wake this
                        // block is skipped and _bCanSetNetworkdate keeps its previous value.
                        if (WakeSource != AutomotiveWakeSource.RecycleTimerWakeUp)
                        {
                            if (xActivation.IsActivated)
                            {
                                LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] _bCanSetNetworkdate = true");
                                _bCanSetNetworkdate = true;
                                _myC3DateTime.SaveNetworkTimeForSync();
                            }
                            else
                            {
                                LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] _bCanSetNetworkdate = false");
                                _bCanSetNetworkdate = false;
                            }
                        }

                        // A second KeyOff before the next KeyOn or RTC event does not call
                        // ForceEngineOff again.
                        if (_bEngOffForced == false)
                        {
                            VprManager.Instance.ForceEngineOff();
                            _bEngOffForced = true;
                        }

						VprManager.Instance.CANErrorPresent = false;
                        
                        //Temporary fix
                        if (_bCanSetNetworkdate)
                            OnKeyOff();
                        else
                            OnKeyOff(false);

                        break;
                    #endregion

                    #region Efficient Idle
                    // The raw wake source decides the case. On a recycle-timer wake with the key
                    // still off, the activity event is re-armed and the key-off work runs without
                    // a network date; on any other wake the tick count is unlinked from GPS.
                    case ExtendedAutomotivePowerState.EfficientIdle:
                            if (AutomotivePowerNotifications.WakeSource == AutomotiveWakeSource.RecycleTimerWakeUp)
                            {
                            // Clears a forced suspend left from an earlier total timeout, so
                            // CANSuspend evaluates real conditions again.
                            _bForceSuspend	= false;

							if(IsKeyOn == false)
								{
									AutomotivePowerNotifications.SetKeyOffActivityEvent();
									OnKeyOff(false);
								}
                            }
                            else
                            {
                                //Make all time based statictics only when C3 is switched to activity. This is a better AutoTicks linkage approach.
								_myC3DateTime.UnlinkTickCountToGPS();
                            }
                        break;
                    #endregion

                    #region KeepAlive
                    case ExtendedAutomotivePowerState.KeepAlive:
                    // When tempoattivitamenu equals 60, the active load is switched off before
                    // keep-alive is requested.
                    if (POTRApplication.tempoattivitamenu == 60)
					{
						VprManager.Instance.SetActiveLoad(false);
						//Condition added to solve bug#00001.5512 and the kind (No TP if device power is reduced)
                    }

					// If CANSuspend already allows suspend, this fires POTRReadyToSuspend
					// immediately instead of starting the timers.
					KeepDeviceAlive(POTRApplicationParameters.TotalTimeout);

                        break;
                    #endregion

                    #region Key ON Event
                    // Key-on clears every key-off flag and stops both keep-alive timers before
                    // OnKeyOn runs, so a late keep-alive tick cannot re-assert KeyOff after the
                    // key is on.
                    case ExtendedAutomotivePowerState.KeyOn:
                        _bEngOffForced		=  false;
                        _IsSuspending		= false;
                        _bForceSuspend = false;
                        StopKeepingDeviceAlive();

                        if (xActivation.IsActivated)
                        {
                            LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] _bCanSetNetworkdate = true");
                            _bCanSetNetworkdate = true;
                        }
                        else
                        {
                            LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] _bCanSetNetworkdate = false");
                            _bCanSetNetworkdate = false;
                        }
                        OnKeyOn();
                        break;
                    #endregion

                    #region Unknow POWER STATE

                    // Unknown carries the sub-state in e.PowerState; each of the three checks
                    // below is independent.
                    case ExtendedAutomotivePowerState.Unknown:

                        // An RTC event restarts the cycle: it clears suspend, engine-off,
                        // network-date and ring counter state, then restarts error checking.
                        if (e.PowerState == PowerStates.RTCEvent)
                        {
                            _IsSuspending	= false;
                            _bEngOffForced	=  false;
                            _bCanSetNetworkdate = false;
                            _iForceKeepAliveOnRingCounter	= 0;
                            xMenuManager.RestartErrorCheck();
                        }


                        if (e.PowerState == PowerStates.FirstAppDeployed)
                        {
	                        // Bug#00001.5605: Force data saving at this point 	
                        	ModemManager.SaveSendingQueue();
                            VprManager.Instance.SaveVPRs();
                            VprManager.Instance.SaveHistory();
                            LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] Send queue, VPRs and history saved!");
                        }

                        // PowerStates.None is handled as a boot. Date quality is always marked
                        // NOT_VALID, and the wake source selects cold boot (GsmPower or GsmVoice)
                        // or warm boot.
                        if (e.PowerState == PowerStates.None)
                        {
									// Reads the one-shot WakeSource property, which after a
									// watchdog boot reports Unknown.
									if(WakeSource == AutomotiveWakeSource.Ring)
											_iForceKeepAliveOnRingCounter	= 0;
									
									_myC3DateTime.SetDateTimeQuality(hDateTimeSource.NOT_VALID);
								if((WakeSource==AutomotiveWakeSource.GsmPower) || (WakeSource==AutomotiveWakeSource.GsmVoice))
								{
									//cold boot							
									LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] Resetting DriverId because of cold boot");
									_myTempDH.ResetDriverID();
									// Driver state is reset on cold boot only when the DTCO is not
									// reported PRESENT; the driver ID is reset in every cold boot.
									if(_myTempDH.DTCOPresent != hDTCODetectionValue.PRESENT) _myTempDH.ResetDriverState();
								}
								else
								{
									//warm boot
									LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] Not resetting DriverID cause no cold boot happened");
									// Warm boot keeps the driver ID but saves the send queue, VPRs
									// and history, the same saves as FirstAppDeployed.
									ModemManager.SaveSendingQueue();
									VprManager.Instance.SaveVPRs();
									VprManager.Instance.SaveHistory();
									LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] Send queue, VPRs and history saved!");

								}

						}
                        break;
                    #endregion

                    #region Unhandled States
                    // These states are accepted and ignored, so they reach only the wake-button
                    // handling below.
                    case ExtendedAutomotivePowerState.BlindBoot:
                    case ExtendedAutomotivePowerState.Invalid:
                    case ExtendedAutomotivePowerState.S4:
                        break;
                    #endregion
			}

			// completata la fase di switch evento ricevuto, ora pilolla diretto per gestire evento
         

			#region WAKEBUTTON = INPUT1
            if (AutomotivePowerNotifications.WakeSource == AutomotiveWakeSource.CustomInput1)
			{
				// resetta call back ricevuta
				_bForceSuspend	= false;

				// Sends the key-off activity event twice, 500 ms apart, so the notification thread
				// is blocked for about one second. Each attempt has its own catch, so a failure in
				// the first still lets the second run.
				for(int i=0;i<2;i++)
				{
					try
					{
						LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] + INPUT1 SetKeyOffActivityEvent");
						AutomotivePowerNotifications.SetKeyOffActivityEvent();
						Thread.Sleep(500);
						LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] - INPUT1 SetKeyOffActivityEvent");
					}
					catch (Exception xEx)
					{
						LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] Exception: " + xEx.Message);
					}
				}

				LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] ************************* WAKEUP BUTTON POWER ******************");
				LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] OLD STATE -  --> " + OldePowerState);
				LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] Current state -> " + e.ExtendedPowerState);
                // Only ShutDown or EfficientIdle states are handled as a wake-button press while
                // the device is off.
                if (e.ExtendedPowerState == ExtendedAutomotivePowerState.ShutDown || e.ExtendedPowerState == ExtendedAutomotivePowerState.EfficientIdle)
                {



                    // For EfficientIdle the press acts as a key-on: active load on, full OnKeyOn
                    // work, and the menu activity thread started or refreshed. For ShutDown with
                    // TelephoneKeyPress, load is dropped only when TempoAttivitaMenu equals 60.
                    if (e.PowerState == PowerStates.TelephoneKeyPress || e.ExtendedPowerState == ExtendedAutomotivePowerState.EfficientIdle)
					{
					 LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] OLD STATE -  --> " + OldePowerState);
					 LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] Current state -> " + e.ExtendedPowerState);
						if(e.ExtendedPowerState == ExtendedAutomotivePowerState.EfficientIdle)
						{

							LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] PowerButtonPressed to true;");
							LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] SetActiveLoad to(true);");
							VprManager.Instance.SetActiveLoad(true);
							OnKeyOn();
							
							KeepDisplayOn();
						}
						else
						{      
							LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] Tempo a disposizione = " + POTRApplication.TempoAttivitaMenu);
							if(POTRApplication.TempoAttivitaMenu == 60)
							{
							LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] SetActiveLoad to False" );
							LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] PowerButtonPressed to False" );
							VprManager.Instance.SetActiveLoad(false);
							
							LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] SetKeyOffActivityEvent if else (OldePowerState != ExtendedAutomotivePowerState.KeyOn)" );
							AutomotivePowerNotifications.SetKeyOffActivityEvent();
							VprManager.Instance.SetActiveLoad(false);
							}
							
						}
						
					}
                }
				
				// entro qui ad ogni pressione del tasto power quando sono in KeyOn
				if(e.ExtendedPowerState ==  ExtendedAutomotivePowerState.KeyOn )
				{
					// A power-button press during KeyOn only records KeyOn in OldePowerState.
					if(e.PowerState ==  PowerStates.TelephoneKeyPress)
					{ 
						  OldePowerState = ExtendedAutomotivePowerState.KeyOn; 
						  LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] PowerButtonPressed to False" );
					}

				}
				
			}

			// resettato da key off activity event
			if (PowerButtonPressed)
			{
				   // Requests keep-alive for the configured TotalTimeout, the same path the
				   // KeepAlive case uses.
				   KeepDeviceAlive(POTRApplicationParameters.TotalTimeout);
			}

			#endregion  // fine gestione evento power button

			}
			catch (Exception xEx)
			{
				// Logs message and stack trace; the exception does not propagate back to the
				// notification source.
				LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] Exception: " + xEx.Message + " / " + xEx.StackTrace);
			}
      }

      /// <summary>
      /// Key-on
      /// </summary>
      private void OnKeyOn()
      {
          // Reached from the KeyOn notification, the 20 s poll and the wake button. Nothing
          // happens unless the device is activated.
          Activation xActivation = Activation.Instance;
          Messages xMessages = Messages.Instance;

          #region isActivated
          //1) Actions if device is activated
          if (xActivation.IsActivated)
          {
              //Set time/date after keyon
              _myC3DateTime.LoadNetworkTimeSync();


              #region CheckDriverIDValidity
              // A watchdog reboot skips the driver ID validity check once; the flag is cleared so
              // the next key-on checks again.
              if (_bSkipDriverIDCheckOnWatchdogReboot)
              {
                  LogManager.WriteLine("[PowerStatesManager::OnKeyOn] Skipping Driver ID check because of watchdog reboot");
                  _bSkipDriverIDCheckOnWatchdogReboot = false;
              }
              else
              {
                  // OnTickDriverIDCheck runs after 3000 ms and stops the timer itself.
                  DriverIDCheckTimer.IsEnabled = true;
                  DriverIDCheckTimer.Start();

                  LogManager.WriteLine("[PowerStatesManager::OnKeyOn] DriverIDCheckTimer started!");
              }
              #endregion

              _myC3DateTime.ResetKmForGPSErrorChecking();

              //Check message icon if needed
              xMessages.CheckAndSetEnvelopeIcon();

              //Remove the event handler in order to be triggered in case of late triggers
              POTRReadyToSuspend -= new ReadyToSuspendEventHandler(OnReadyToSuspend);

              // Turned off at each key-on; this method does not turn it back on.
              _myC3DateTime.AcceptDedReckoning = false;

              //Function to initialize and enable triggers
              VprManager.Instance.InitializeTriggers();

              //Time calculation
              if (_myC3DateTime.DateTimeSource < hDateTimeSource.C3_COUNTER)
                  _myC3DateTime.InitC3DateTime();
              else
              {
                  // VprManager.Start is called here only when the date source is already
                  // C3_COUNTER or better; a lower source goes to InitC3DateTime instead.
                  VprManager.Instance.Start();
                  LogManager.WriteLine("[PowerStatesManager::OnKeyOn] No need to get new datetime");
              }

              //Fire event
              if (POTRKeyOn != null)
                  POTRKeyOn(new EventArgs());
          } 
          #endregion
      }

      /// <summary>
      /// Runs once per started check. A timed-out driver ID is handled like a cold boot, with both
      /// ID and state reset, and the timer is then stopped and disabled so it does not repeat.
      /// </summary>
      private void OnTickDriverIDCheck(Object sender, EventArgs e)
		{

            if (_myTempDH.IsTimeoutDriverID())
			{
				LogManager.WriteLine("[PowerStatesManager::OnTickDriverIDCheck] DriverId validity timed-out");
				
                //same behaviour as with cold boot
                _myTempDH.ResetDriverID();
                _myTempDH.ResetDriverState();
            }
			else
				LogManager.WriteLine("[PowerStatesManager::OnTickDriverIDCheck] DriverId still valid");

			DriverIDCheckTimer.Stop();
			DriverIDCheckTimer.IsEnabled = false;
		}
      #endregion

      #region OnKeyOff
      /// <summary>
      /// Default key-off path, which also sets the network date.
      /// </summary>
      private void OnKeyOff()
      {
          OnKeyOff(true);
      }

        /// <summary>
        /// Stops a pending driver ID check, saves the last good GPS position, resets the satellite
        /// minimum to 4, optionally sets the network date, arms the suspend-time save when
        /// activated and fires POTRKeyOff.
        /// </summary>
        private void OnKeyOff(bool bSetNetworkDate)
        {
            Activation xActivation = Activation.Instance;


            #region kill DriverIDCheckTimer
            try
            {
                // Guarded by a try because key-off can arrive before Initialize has created the
                // timer.
                if (DriverIDCheckTimer.IsEnabled)
                {
                    DriverIDCheckTimer.Stop();
                    DriverIDCheckTimer.IsEnabled = false;
                }
            }
            catch (Exception xEx)
            {
                LogManager.WriteLine("[PowerStatesManager.OnKeyOff] Exception: " + xEx.Message);
            }
            #endregion

            _myC3DateTime.SaveLastGoodGPSCoordinates();

            _myC3DateTime.MinimumNumberOfSatellitesForFix = 4;

            if (bSetNetworkDate)
                _myTempDH.SetNetworkDateOnKeyOff();

            //Actions if device is activated
            if (xActivation.IsActivated)
            {
                // OnReadyToSuspend runs later, when KeepDeviceAlive or one of its timers fires
                // POTRReadyToSuspend. A device that is not activated fires that event with no save
                // attached.
                POTRReadyToSuspend += new ReadyToSuspendEventHandler(OnReadyToSuspend);
            }


            //Fire event            
            if (POTRKeyOff != null)
            {
                POTRKeyOff(new EventArgs());
            }
        }

        /// <summary>
        /// Saves driver, mission, message and modem data and the odometer before suspend, then
        /// unsubscribes itself and marks the manager as suspending. The VPR save, history save and
        /// modem disconnect share one try, so a failure there is logged and the remaining steps
        /// still run.
        /// </summary>
        private void OnReadyToSuspend(EventArgs e)
        {
            Missions xMissions = Missions.Instance;
            Messages xMessages = Messages.Instance;

            LogManager.WriteLine("[PowerStatesManager::OnReadyToSuspend] Saving application data");

            _myTempDH.SaveDriverData();

            //Reset erroneous kmtraveled values
            _myC3DateTime.ResetKmForGPSErrorChecking();

            //Save Odometer on Suspend
            _myC3DateTime.OdometerOnSuspend = VprManager.Instance.CurrentOdometer;
            xMissions.SaveMissionsData();
            xMessages.SaveSMSData();
            ModemManager.SaveSendingQueue();
            
            try
            {
                // VPRs are written through VPRCoordinator to this fixed path.
                VPRCoordinator.Instance.SaveVPRs("\\POTR\\VPR_DS.xml");
                VprManager.Instance.SaveHistory();
                ModemManager.ForceDisconnection(20000);
            }
            catch (Exception xEx)
            {
                LogManager.WriteLine("[PowerStatesManager::OnReadyToSuspend] Exception: " + xEx.Message);
            }

            //Check if c3 is performing a delayed reboot
            if (AutomotivePowerNotifications.DelayedReboot == true)
            {
                LogManager.WriteLine("[PowerStatesManager::OnReadyToSuspend] Delayed reboot detected !");
                // On a delayed reboot VprManager is stopped in addition to the saves.
                VprManager.Instance.Stop();
            }

            // Self-removal, so a later firing of POTRReadyToSuspend in the same key-off does not
            // save again.
            this.POTRReadyToSuspend -= new ReadyToSuspendEventHandler(OnReadyToSuspend);

            _IsSuspending =	true;

            LogManager.WriteLine("[PowerStatesManager::OnReadyToSuspend] Suspend state entering!!!!!!");
            LogManager.WriteLine("-----------> IsSuspending = " + IsSuspending);

            LogManager.WriteLine("[PowerStatesManager::OnReadyToSuspend] All data saved");
		}
      #endregion

		#region KeepDeviceAlive
		/// <summary>
		/// Either fires POTRReadyToSuspend at once when CANSuspend allows it, or starts the
		/// keep-alive timer and a total-timeout timer of Timeout ms. Calls made while the
		/// keep-alive timer is running only log.
		/// </summary>
		public void KeepDeviceAlive(int Timeout)
		{
			if (CANSuspend())
			{
				LogManager.WriteLine("[PowerStatesManager::KeepDeviceAlive] Exiting immediately");

				VprManager.Instance.SetActiveLoad(false);

				if (POTRReadyToSuspend != null)
				{
					LogManager.WriteLine("[PowerStatesManager::KeepDeviceAlive] Firing POTRReadyToSuspend event");
					POTRReadyToSuspend(new EventArgs());
				}
			}
			else
			{
                // Example: an ActivityTimeout of 8000 gives 7000 ms, while 30000 gives 29000,
                // which is above 10000 and so becomes 3000 ms.
                int xTimer = AutomotivePowerNotifications.ActivityTimeout - 1000;

				if (xTimer > 10000) xTimer = 3000;
				LogManager.WriteLine("[PowerStatesManager::KeepDeviceAlive] Entering function. Timeout = " + xTimer);

				// New timers are created only when the keep-alive timer is missing or disabled;
				// the earlier instances are replaced, not reused.
				if (_KeepAliveTimer == null || _KeepAliveTimer.IsEnabled == false)
				{
					_KeepAliveTimer		= new UITimer(xTimer);
					// Both timers are created before the KeyOn check, so _TotalTimeOutTimer
					// becomes non-null even when the timers are then not started.
					_TotalTimeOutTimer	= new UITimer(Timeout);

                    string xPowerState;
                    ExtendedAutomotivePowerState xextPowerState;

					//2012-03-23-save the current power state before entering keep alive
                    AutomotivePowerNotifications.GetSystemPowerState(out xPowerState, out xextPowerState);

					// In KeyOn the new timers get no Tick handlers and are not started.
					if(xextPowerState == ExtendedAutomotivePowerState.KeyOn)
					{
						LogManager.WriteLine("[PowerStatesManager::KeepDeviceAlive] Device is in KeyOn State !!! Not keeping alive");
					}
					else
					{
						_KeepAliveTimer.Tick += new EventHandler(OnKeepAliveTimerTick);
						_TotalTimeOutTimer.Tick += new EventHandler(OnTotalTimeOutTimerTick);

						try
						{
							// Switches the system to KeepAlive, then sets the activity event; each
							// call has its own catch, so the timers still start if either one
							// fails.
							AutomotivePowerNotifications.SetSystemPowerState(PowerStates.None, ExtendedAutomotivePowerState.KeepAlive, PowerStateOption.PowerOption0);
						}
						catch (Exception xEx)
						{
							LogManager.WriteLine("[PowerStatesManager::KeepDeviceAlive] Exception: " + xEx.Message);
						}
						
						try
						{
							AutomotivePowerNotifications.SetKeyOffActivityEvent();
						}
						catch (Exception xEx)
						{
							LogManager.WriteLine("[PowerStatesManager::KeepDeviceAlive] Exception: " + xEx.Message);
						}


						LogManager.WriteLine("[PowerStatesManager::KeepDeviceAlive] Starting timers");
						
						// Both timers are enabled and started together, and StopKeepingDeviceAlive
						// stops them together.
						_KeepAliveTimer.IsEnabled = true;
						_KeepAliveTimer.Start();
					
						_TotalTimeOutTimer.IsEnabled = true;
						_TotalTimeOutTimer.Start();

						LogManager.WriteLine("[PowerStatesManager::KeepDeviceAlive] Timers started");
					}

				}
				else
					LogManager.WriteLine("[PowerStatesManager::KeepDeviceAlive] Timers already enabled" );
			}
		}

		/// <summary>
		/// Stops and unsubscribes each timer only if it is enabled. The objects are kept, so
		/// _TotalTimeOutTimer stays non-null after this.
		/// </summary>
		private void StopKeepingDeviceAlive()
		{
			LogManager.WriteLine("[PowerStatesManager::StopKeepingDeviceAlive] Stopping keep alive timer !!!");

			if (_KeepAliveTimer != null)
			{
				if (_KeepAliveTimer.IsEnabled)
				{
					_KeepAliveTimer.Stop();
					_KeepAliveTimer.IsEnabled = false;
					// Removing a new delegate detaches the earlier one, because delegates to the
					// same target and method compare equal.
					_KeepAliveTimer.Tick -= new EventHandler(OnKeepAliveTimerTick);

					LogManager.WriteLine("[PowerStatesManager::StopKeepingDeviceAlive] _KeepAliveTimer destroyed");
				}
			}

			LogManager.WriteLine("[PowerStatesManager::StopKeepingDeviceAlive] Stopping total timeout timer !!!");

			if (_TotalTimeOutTimer != null)
			{
				if (_TotalTimeOutTimer.IsEnabled)
				{
					_TotalTimeOutTimer.Stop();
					_TotalTimeOutTimer.IsEnabled = false;
					_TotalTimeOutTimer.Tick -= new EventHandler(OnTotalTimeOutTimerTick);

					LogManager.WriteLine("[PowerStatesManager::StopKeepingDeviceAlive] _TotalTimeOutTimer destroyed");
				}
			}
		}

		/// <summary>
		/// End of the keep-alive period: timers are stopped, POTRReadyToSuspend fires, and
		/// _bForceSuspend makes later CANSuspend calls return true until a key-on or wake clears
		/// it.
		/// </summary>
		private void OnTotalTimeOutTimerTick(Object sender, EventArgs e)
		{
			LogManager.WriteLine("[PowerStatesManager::OnTotalTimeOutTimerTick] Stopping KA Timers");
			
			// kills all active timers
			StopKeepingDeviceAlive();

			if (POTRReadyToSuspend != null)
			{
				LogManager.WriteLine("[PowerStatesManager::OnTotalTimeOutTimerTick] Firing POTRReadyToSuspend event");
				POTRReadyToSuspend(new EventArgs());
			}
			
			// Set after the event fires, so handlers run during this tick see the flag still
			// false.
			_bForceSuspend = true;

			LogManager.WriteLine("[PowerStatesManager::OnTotalTimeOutTimerTick] Keep alive timer stopped!!!");
		}

		/// <summary>
		/// Each tick re-asserts KeyOff with TelephoneKeyPress and sets the activity event, then
		/// asks CANSuspend. Because CANSuspend also counts ring-wake grants and switches the active
		/// load, each tick counts toward those limits.
		/// </summary>
		private void OnKeepAliveTimerTick(Object sender, EventArgs e)
		{
			// force keepalive state again since it seems we lost it.
			try
			{
				AutomotivePowerNotifications.SetSystemPowerState(PowerStates.TelephoneKeyPress, ExtendedAutomotivePowerState.KeyOff, PowerStateOption.PowerOption0);
			}
			catch(Exception ex)
			{
				LogManager.WriteLine("[PowerStatesManager::OnKeepAliveTimerTick] Exception: " + ex.Message);
			}
			
			try
			{
				AutomotivePowerNotifications.SetKeyOffActivityEvent();
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[PowerStatesManager::OnKeepAliveTimerTick] Exception: " + ex.Message);
			}


			
			LogManager.WriteLine("[PowerStatesManager::OnKeepAliveTimerTick] Keeping alive");

			// While CANSuspend returns false the timers keep running; the total-timeout timer ends
			// the period if the conditions never clear.
			if (!CANSuspend())
			{
				LogManager.WriteLine("[PowerStatesManager::OnKeepAliveTimerTick] SetKeyOffActivityEvent done");
			}
			else
			{
				LogManager.WriteLine("[PowerStatesManager::OnKeepAliveTimerTick] Stopping KA Timers");
				
				// kills all alive timers
				StopKeepingDeviceAlive();

				if (POTRReadyToSuspend != null)
				{
					LogManager.WriteLine("[PowerStatesManager::OnKeepAliveTimerTick] Firing POTRReadyToSuspend event");
					POTRReadyToSuspend(new EventArgs());
				}
			}
		}

		/// <summary>
		/// Decides whether the device may suspend, checking in order: forced suspend, engine
		/// trigger timers, pending GPRS data, log upload, incoming SMS, the driver activity
		/// trigger, ring wake limits and the HEAVY device case. It returns true when none of them
		/// holds. Besides the result it changes state: it counts ring-wake grants, sets the active
		/// load and re-asserts the power state.
		/// </summary>
		private bool CANSuspend()
		{
			// Checked first, so a total timeout overrides every keep-alive reason below.
			if (_bForceSuspend)
			{
				LogManager.WriteLine("[PowerStatesManager::CanSuspend] Not keeping alive: TotalTimeOut expired");
				return true;
			}


			// Do not shutdown when any engine trigger is enabled (state changed)
			if(VprManager.Instance.IsCheckEngineTimerEnabled(hTimerEngTriggers.POS_ENG_OFF))
			{
				// Any of the six engine on/off trigger timers still running keeps the device
				// awake.
				LogManager.WriteLine("[PowerStatesManager::CanSuspend] Keeping alive: POS_ENG_OFF");
				return false;
			}

			if(VprManager.Instance.IsCheckEngineTimerEnabled(hTimerEngTriggers.VPR_ENG_OFF))
			{
				LogManager.WriteLine("[PowerStatesManager::CanSuspend] Keeping alive: VPR_ENG_OFF");
				return false;
			}

			if(VprManager.Instance.IsCheckEngineTimerEnabled(hTimerEngTriggers.SEND_ENG_OFF))
			{
				LogManager.WriteLine("[PowerStatesManager::CanSuspend] Keeping alive: SEND_ENG_OFF");
				return false;
			}

			if(VprManager.Instance.IsCheckEngineTimerEnabled(hTimerEngTriggers.POS_ENG_ON))
			{
				LogManager.WriteLine("[PowerStatesManager::CanSuspend] Keeping alive: POS_ENG_OFF");
				return false;
			}

			if(VprManager.Instance.IsCheckEngineTimerEnabled(hTimerEngTriggers.VPR_ENG_ON))
			{
				LogManager.WriteLine("[PowerStatesManager::CanSuspend] Keeping alive: VPR_ENG_OFF");
				return false;
			}

			if(VprManager.Instance.IsCheckEngineTimerEnabled(hTimerEngTriggers.SEND_ENG_ON))
			{
				LogManager.WriteLine("[PowerStatesManager::CanSuspend] Keeping alive: SEND_ENG_OFF");
				return false;
			}



			// Do not shutdown when gprs data is pending
			if (ModemManager.IsDataPending)
			{
				// Modem, log and SMS activity in progress each keep the device awake.
				LogManager.WriteLine("[PowerStatesManager::CanSuspend] Keeping alive: GPRS data pending");
				return false;
			}

			if (LogManager.IsSending)
			{
				LogManager.WriteLine("[PowerStatesManager::CanSuspend] Keeping alive: Log files FTP pending");
				return false;
			}
			
			if (ModemManager.IsHandlingIncomingSMS)
			{
				LogManager.WriteLine("[PowerStatesManager::CanSuspend] Keeping alive: Incoming SMS handling in progress");
				return false;
			}

			if (DriverHandling.Instance.WaitingForDriverActivityTriggerAtKeyOff)
			{
				LogManager.WriteLine("[PowerStatesManager::CanSuspend] Keeping alive: waiting for Driver Activity trigger");
				
				return false;
			}

			// Uses the raw wake source. Each ring-wake grant increments the counter.
			if (AutomotivePowerNotifications.WakeSource == AutomotiveWakeSource.Ring)
			{
				if (_TotalTimeOutTimer != null)
				{
					// With a total-timeout timer present, counts 0 to 4 keep alive, five grants,
					// and the sixth call allows suspend and returns at once.
					if (_iForceKeepAliveOnRingCounter < 5)
					{
						LogManager.WriteLine("[PowerStatesManager::CanSuspend] Keeping alive: Wake Source = Ring: _TotalTimeOutTimer != null");
						LogManager.WriteLine("[PowerStatesManager::CanSuspend] _iForceKeepAliveOnRingCounter = " + _iForceKeepAliveOnRingCounter);
						
						_iForceKeepAliveOnRingCounter ++;
						
						return false;
					}
					else
					{
						LogManager.WriteLine("[PowerStatesManager::CanSuspend] _iForceKeepAliveOnRingCounter > 5 !!! Exiting true");
						return true;
					}
				}
				else
				{
					// Without that timer, counts 0 to 5 keep alive, six grants. After that the
					// ring block returns nothing and the checks below decide.
					if (_iForceKeepAliveOnRingCounter <= 5)
					{
						LogManager.WriteLine("[PowerStatesManager::CanSuspend] Keeping alive: Wake Source = Ring: _TotalTimeOutTimer = null");

						_iForceKeepAliveOnRingCounter ++;
						
						return false;
					}
					else
					{
						LogManager.WriteLine("[PowerStatesManager::CanSuspend] Can suspend !!! _TotalTimeOutTimer = null");
					}
				}
			}
           
			// Bug#00001.5477 - Rimane sempre ON il device
			if(VprManager.Instance.Device == "HEAVY" )
			{
				// For the HEAVY device a power-button start re-asserts key-off activity and keeps
				// active load on; otherwise the active load is switched off before the final
				// check.
				if(PowerButtonPressed)
				{
					try 
					{
						LogManager.WriteLine("[PowerStatesManager::CanSuspend] Il device è stato acceso con il tasto power...Rimango acceso.." );
						AutomotivePowerNotifications.SetSystemPowerState(PowerStates.TelephoneKeyPress, ExtendedAutomotivePowerState.KeyOff, PowerStateOption.PowerOption0);
					}
					catch(Exception ex)
					{
						LogManager.WriteLine("[PowerStatesManager::CanSuspend] Exception: " + ex.Message);
					}

					try
					{
						LogManager.WriteLine("[PowerStatesManager::CanSuspend] PowerButtonPressed  SetKeyOffActivityEvent" );
						AutomotivePowerNotifications.SetKeyOffActivityEvent();
					}
					catch (Exception ex)
					{
						LogManager.WriteLine("[PowerStatesManager::CanSuspend] Exception: " + ex.Message);
					}
					VprManager.Instance.SetActiveLoad(true);
					
					return false;
				}
				else
				{
					LogManager.WriteLine("[PowerStatesManager::CanSuspend] SetActiveLOAD = false");
					VprManager.Instance.SetActiveLoad(false);
				}
			
			}


			// Reached when no keep-alive reason holds, including after the ring limit and the
			// HEAVY branch without a button press.
			LogManager.WriteLine("[PowerStatesManager::CanSuspend] No valid conditions to keep alive");
			return true;
		}
		#endregion
	}

	#endregion

}
