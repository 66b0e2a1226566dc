/*
 * Runs a remote tachograph download service as an application whose main window only parents
 * dialogs. Startup reads configuration, opens the CAN signal service for the detected bus, and
 * starts watchdog, power and logging timers before launching a background thread that runs a
 * status state machine, pausing 500 ms before each pass. Monitor messages arrive through
 * SmsManager events, are checked against the protocol session, and then either change FsmStatus
 * directly or release a request that DataCenterClient is waiting on. The state handlers
 * authenticate the tachograph through the data center, request the download, store the result and
 * send it, then clear the session and return to idle. FsmStatus is shared by the FSM thread, the
 * timers and the event handlers: test-and-set changes take _statusTestAndSet, and acknowledgements
 * of a pending clear take _clearLock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Automotive.Windows;
using Microsoft.Automotive.VehicleNetworking.SignalService;
using Microsoft.Automotive.Threading;
using Fenvilia.DTCO;
using Fenvilia.DataCenter;
using System.Xml.Serialization;
using System.IO;
using Fenvilia.Logging;
using System.Threading;
using Fenvilia.Configuration;
using Microsoft.Automotive.Reliability;
using Fenvilia.Convergence.RegistryManager;
using Microsoft.Win32;
using System.Reflection;
using Microsoft.Automotive.Power;
using Microsoft.Automotive.CommunicationServices;
using Fenvilia.Convergence.ActivationManager;
using Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps;
using Map11BIT = Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps.Map11BIT;
using Map29BIT = Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps.Map29BIT;

namespace Fenvilia.TachographApplication
{
    class TachographApplication : Application
    {
        /// <summary>
        /// Key under which ActivationManager records whether the service is active; setActivation
        /// writes it and getActivation reads it.
        /// </summary>
        private const string TACHO_APPLICATION_NAME = "TachoApplication";

        /// <summary>
        /// Guards StartWatchdog and StopWatchdog, so the watchdog is created only once and is only
        /// stopped while it runs.
        /// </summary>
        private bool _watchdogStarted = false;
        private WatchdogTimer WatchDog;

        /// <summary>
        /// Ticks every 45 s and calls RefreshTimer_Tick, which refreshes WatchDog; StartWatchdog
        /// creates and starts it together with the watchdog.
        /// </summary>
        private UITimer RefreshWatchDogTimer;

        /// <summary>
        /// Status of the state machine
        /// </summary>
        private Status _fsmStatusValue;

        /// <summary>
        /// FSM's status
        /// </summary>
        private Status FsmStatus
        {
            get
            {
                return _fsmStatusValue;
            }
            set
            {
                // Only the replacement of the whole Status object happens under this lock; code
                // that assigns FsmStatus.StatusValue changes the shared object without taking it.
                lock (_statusLock)
                {
                    _fsmStatusValue = value;
                }
            }
        }

        /// <summary>
        /// Last state that a handler wrote to the status file. Each handler compares its own state
        /// with it, so the file is written once on entering a state instead of on every pass.
        /// OnStartingUp sets it to NotDefined, so the first handler that runs always writes.
        /// </summary>
        private Status _fsmSavedStatusValue;

        /// <summary>
        /// PatchStatusAppActiveIdle disposes this timer and sets it to null when idle is entered.
        /// </summary>
        System.Threading.Timer _waitForClearTimer;

        /// <summary>
        /// Taken only by the FsmStatus setter, never by the code that changes StatusValue.
        /// </summary>
        private Object _statusLock = new Object();
        
        /// <summary>
        /// Serialises the three checkSendClearAck overloads with one another and with the 500 ms
        /// sleep in PatchStatusWaitForClear.
        /// </summary>
        private Object _clearLock = new Object();

        private Object _sendStatusLock = new Object();

        /// <summary>
        /// Fires at half of AutomotivePowerNotifications.ActivityTimeout to run timer_Tick, which
        /// refreshes the power fields and reports key-off activity while work is pending.
        /// </summary>
        private UITimer _powerManagementPollingTimer;

        /// <summary>
        /// Fires every 60 s and only raises _writeStatusOnLog; the FSM thread logs the state and
        /// version on its next pass and lowers the flag.
        /// </summary>
        private UITimer _logStatusTimer;

        private bool _writeStatusOnLog = false;

        /// <summary>
        /// Last power flags from GetSystemPowerState, refreshed by timer_Tick. OnPowerEvent,
        /// StatusDownloadWaitForKeyOn, StatusAbortAuthAndIdle and completeDataDownload read it,
        /// together with _stateInfo, instead of querying the system again.
        /// </summary>
        private PowerStates _powerState;

        private string _powerStateName;
        /// <summary>
        /// Last extended power state; timer_Tick and OnPowerEvent both overwrite it.
        /// </summary>
        private ExtendedAutomotivePowerState _stateInfo;
        /// <summary>
        /// Value of _stateInfo before the latest OnPowerEvent, kept so that the first change into
        /// KeyOff can be told apart from a repeated one.
        /// </summary>
        private ExtendedAutomotivePowerState _oldStateInfo;

        /// <summary>
        /// Delivers every power notification to OnPowerEvent; OnStartingUp starts it with
        /// AllNotifications.
        /// </summary>
        private AutomotivePowerNotifications _powerNotifications;

        /// <summary>
        /// Used as lock to test and set the status
        /// </summary>
        private Object _statusTestAndSet = new Object();

        /// <summary>
        /// Automotive tachograph
        /// </summary>
        private Tachograph _theTachograph;

        /// <summary>
        /// Last donwloaded data
        /// </summary>
        private DownloadInfo _downloadedData;

        /// <summary>
        /// Name of the file containing the downloaded data if not send
        /// </summary>
        private string _downloadedDataFileName;

        /// <summary>
        /// RDTCO client
        /// </summary>
        private DataCenterClient _theDataCenterClient;

        /// <summary>
        /// SMS Manager
        /// </summary>
        private SmsManager _theSmsManager;

        /// <summary>
        /// Session
        /// </summary>
        private Session _theProtocolSession;

        /// <summary>
        /// Authentication step
        /// </summary>
        private AuthenticationStepInfo _authenticationStepInfo;

        /// <summary>
        /// DataCenter URI
        /// </summary>
        private string _dataCenterUri;

        /// <summary>
        /// Proxy address
        /// </summary>
        private string _proxyAddress;

        /// <summary>
        /// Status file full path name
        /// </summary>
        private string _statusFilePath;

        /// <summary>
        /// Symbol of the non session
        /// </summary>
        private byte[] _emptySessionId;

        /// <summary>
        /// Used when clearing before session has actually started
        /// </summary>
        private byte _clearSequenceNumber;

        /// <summary>
        /// Flag used to send activation deactivation
        /// </summary>
        private bool _sendDeactivationCompleted;

        /// <summary>
        /// Flag used when "pseudo" java clear is received
        /// </summary>
        private bool _clear;

        /// <summary>
        /// Set by PatchStatusWaitBeginAuth when it refuses to authenticate because the key is off.
        /// StatusAbortAuthAndIdle reads it, resets it and then sends KeyRequired as the clear
        /// reason.
        /// </summary>
        private bool _bAbortAuthBecauseKeyOff = false;

        static AutoResetEvent downloadCompletedEvent = new AutoResetEvent(false);
        // This is our top-level Window.  This doesn't actually get displayed on screen;
        // it just acts as a parent for any dialog that we display.
        private Window _mainWindow;

        /// <summary>
        /// Opened read-only by one of the three Load methods at startup; OnShuttingDown disposes
        /// it.
        /// </summary>
        private SignalService _signalService;

        /// <summary>
        /// Creates the application, its main window and starts the watchdog
        /// </summary>
        public TachographApplication()
        {
            // The watchdog starts here, before OnStartingUp runs, so startup work is already
            // covered by it. _emptySessionId is a new array of DataCenterClient.SessionIdLength
            // bytes, used as the session id of every status built outside a session.
            _mainWindow = new Window();
            this.MainWindow = _mainWindow;
            StartWatchdog();
            _emptySessionId = new byte[DataCenterClient.SessionIdLength];
        }

        #region FSM

        /// <summary>
        /// Opens the signal service read-only on the 11-bit CCAN map. Any exception is swallowed
        /// without logging and leaves _signalService as it was.
        /// </summary>
        private void Load11BitMessageMap()
        {
            try
            {
                Logger.Write("[TACHO] TachographApplication::Load29BitMessageMap Starting signal service daily 2009", TraceEventType.Verbose);
                this._signalService = SignalService.Open(SignalAccess.Read, Map11BIT.CCAN.MapId);
            }
            catch { }
        }

        /// <summary>
        /// Chosen by OnStartingUp on a 29-bit bus when the tachograph reports IsDaily2011. It opens
        /// the 29-bit CCAN map; a failure is only logged and leaves _signalService as it was.
        /// </summary>
        private void Load29bitDaily2011MessageMap()
        {
            try
            {
                Logger.Write("[TACHO] TachographApplication::Load29bitDaily2011MessageMap Starting signal service daily 2011", TraceEventType.Verbose);
                _signalService = SignalService.Open(SignalAccess.Read, Map29BIT.CCAN.MapId);
                Logger.Write("[TACHO] TachographApplication::Load29BitMessageMap signal service started", TraceEventType.Verbose);
            }
            catch (Exception e)
            {
                Logger.Write("[TACHO]11 TachographApplication::Load29BitMessageMap Exception: " + e.Message, TraceEventType.Verbose);
            }
        }


        /// <summary>
        /// Used on a 29-bit bus for any tachograph that is not IsDaily2011. It opens the 29-bit FMS
        /// map; a failure is only logged.
        /// </summary>
        private void Load29BitMessageMap()
        {
            try
            {
                Logger.Write("[TACHO] TachographApplication::Load29BitMessageMap Starting signal service Heavy", TraceEventType.Verbose);
                _signalService = SignalService.Open(SignalAccess.Read, Map29BIT.FMS.MapId);
            }
            catch (Exception e)
            {
                Logger.Write("[TACHO]22 TachographApplication::Load29BitMessageMap Exception: " + e.Message, TraceEventType.Verbose);
            }
        }

        /// <summary>
        /// Creates the watchdog with Action.Shutdown and a UITimer that refreshes it every 45 s.
        /// The flag makes a second call do nothing, so the constructor's call cannot be repeated by
        /// mistake.
        /// </summary>
        private void StartWatchdog()
        {
            if (!_watchdogStarted)
            {
                WatchDog = WatchdogTimer.Create("WDTimerRDTCO", 300000, 90000, WatchdogTimer.Action.Shutdown, WatchdogTimer.WatchdogPowerStates.AppControlled | WatchdogTimer.WatchdogPowerStates.Critical);
                Logger.Write(" -- WatchDogTest: Starting WatchDogTimer");
                WatchDog.Start();
                _watchdogStarted = true;

                RefreshWatchDogTimer = new UITimer(45000);
                RefreshWatchDogTimer.Tick += new EventHandler(RefreshTimer_Tick);
                RefreshWatchDogTimer.Start();
            }
        }

        /// <summary>
        /// Stops the refresh timer before the watchdog, so no tick can call Refresh on a watchdog
        /// that is stopped or disposed. Calling it when nothing runs only logs a line.
        /// </summary>
        private void StopWatchdog()
        {
            if (_watchdogStarted)
            {
                RefreshWatchDogTimer.Stop();
                RefreshWatchDogTimer.IsEnabled = false;
                WatchDog.Stop();
                _watchdogStarted = false;
                WatchDog.Dispose();
            }
            else
                Logger.Write("Cannot stop watchdog");
        }

        /// <summary>
        /// Runs on every 45 s tick. It refreshes the watchdog before the card update, so a slow or
        /// failing update cannot hold up the refresh.
        /// </summary>
        void RefreshTimer_Tick(object sender, EventArgs e)
        {
            Logger.Write("Refreshing watchdog", TraceEventType.Verbose); 
            WatchDog.Refresh();

            // force update of driver card status asynchronously.
            try
            {
                // Any failure is logged and swallowed. This includes a null _theTachograph on a
                // tick that comes before OnStartingUp creates it, since the watchdog starts in the
                // constructor.
                this._theTachograph.ForceDriverCardUpdate();
            }
            catch (Exception ex)
            {
                Logger.Write("[2] Exception calling ForceDriverCardUpdate. " + ex.Message, TraceEventType.Error);
            }
        }

        /// <summary>
        /// Overridable method to initialize a new application
        /// </summary>
        protected override void OnStartingUp(StartingUpCancelEventArgs eventArgs)
        {
            // Startup order matters: the Tachograph must exist before the bus switch calls
            // IsDaily2011, the clients must exist before the FSM thread uses them, and the FSM
            // thread starts last. Any exit with eventArgs.Cancel set returns before timers, power
            // notifications or the FSM are started.
            Logger.Write("___________________________________________", TraceEventType.Information);
            Logger.Write("___________________________________________", TraceEventType.Information);
            Logger.Write("_________________R D T C O_________________", TraceEventType.Information);
            Logger.Write("___________________________________________", TraceEventType.Information);
            Logger.Write("___________________________________________", TraceEventType.Information);
            Logger.Write("___________________________________________", TraceEventType.Information);

            StartDebugMessagesListening();
            InitSPBregistryKeys();

            _theTachograph = new Tachograph();
            // NotDefined matches no handler's state, so the first handler to run finds a
            // difference and writes the status file.
            _fsmSavedStatusValue = new Status();
            _fsmSavedStatusValue.StatusValue = Status.StatusEnum.NotDefined;
            //Read app settings from xml config file
            ConfigurationSettings cs = new ConfigurationSettings(null);
            _dataCenterUri = cs.AppSettings.Get("DataCenterUri");
            _proxyAddress =  cs.AppSettings.Get("ProxyAddress");
            _statusFilePath = cs.AppSettings.Get("StatusFileName");
            _downloadedDataFileName = cs.AppSettings.Get("DownloadedDataFileName");
            string xSrcApp = cs.AppSettings.Get("X-SrcApp");
            string xDstApp = cs.AppSettings.Get("X-DstApp");
            string xSrcAppShort = cs.AppSettings.Get("X-SrcAppShort");
            string xDstAppShort = cs.AppSettings.Get("X-DstAppShort");
            int connectionTimeout = Convert.ToInt32(cs.AppSettings.Get("ConnectionTimeout"));
            int httpRequestTimeout = Convert.ToInt32(cs.AppSettings.Get("HttpRequestTimeout"));
            int maxHttpRetry = Convert.ToInt32(cs.AppSettings.Get("MaxHttpRetry"));
            int httpRetryTime = Convert.ToInt32(cs.AppSettings.Get("HttpRetryTime"));
            _sendDeactivationCompleted = false;
            
            _theDataCenterClient = new DataCenterClient(_proxyAddress, _dataCenterUri, xSrcApp, xDstApp, connectionTimeout,
                                                        httpRequestTimeout, maxHttpRetry,httpRetryTime);
            _theSmsManager = new SmsManager(xSrcAppShort, xDstAppShort);
            // The protocol session holds the current session id, the message history and the clear
            // state that every validity check and send uses.
            _theProtocolSession = new Session();

            // Open SignalService
            try
            {
                // Picks the signal map from the bus type and, on a 29-bit bus, from the tachograph
                // type. Any other bus type is logged, and startup is cancelled.
                switch (SignalService.CANBusType)
                {
                    case CanBusType.BUS29bit:
                        if (_theTachograph.IsDaily2011())
                            Load29bitDaily2011MessageMap();
                        else
                            Load29BitMessageMap();
                        break;
                    case CanBusType.BUS11bit:
                        Load11BitMessageMap();
                        break;
                    default:
                        Logger.Write("[TACHO] does not support bus type " + SignalService.CANBusType + ".  Shutting down...", TraceEventType.Error);
                        eventArgs.Cancel = true;
                        return;
                }
            }
            catch (Exception e)
            {
                Logger.Write("[TACHO] [2] An exception occured while opening CAN: " + e.Message, TraceEventType.Error);
                eventArgs.Cancel = true;
                return;
            }

            //wait a few seconds for the CAN to become available
            this._signalService.ReceiveTimeout = 5000;
            
            try
            {
                // handle timeout
                _signalService.SignalTimeout += new EventHandler(signalService_SignalTimeout);
            }
            catch (Exception e)
            {
                Logger.Write("An exception occured while subscribing signals TimeOut event: " + e.Message, TraceEventType.Error);
            }

            // Ticking at half the activity timeout makes timer_Tick run at least twice in each
            // ActivityTimeout period; a timeout of 60000, for example, gives a 30000 interval.
            _powerManagementPollingTimer = new UITimer(AutomotivePowerNotifications.ActivityTimeout / 2);
            _powerManagementPollingTimer.Enabled = true;
            _powerManagementPollingTimer.Tick += new EventHandler(timer_Tick);
            _powerManagementPollingTimer.Start();

            _logStatusTimer = new UITimer(60000);
            _logStatusTimer.Tick += new EventHandler(logStatusTimer_Tick);
            _logStatusTimer.Start();

            ExtendedAutomotivePowerState psextinfo;
            string pstr;
            // Seeds _powerState before the first poll, so OnPowerEvent and the state handlers see
            // a real value from the start.
            _powerState = AutomotivePowerNotifications.GetSystemPowerState(out pstr, out psextinfo);
            _powerNotifications = new AutomotivePowerNotifications(5);
            _powerNotifications.Notify += new AutomotivePowerNotificationsEventHandler(OnPowerEvent);
            _powerNotifications.Start(AutomotivePowerNotifications.AllNotifications);

            // We initialize the security gateway overwriting the  SessionId value read from file
            this._theSmsManager.ClearActiveSessionID();

            // Start the FSM
            Thread fsm = new Thread(new ThreadStart(this.executeStateMachine));
            // Marked as background, so this thread does not keep the process alive once the
            // application ends; its loop never returns by itself.
            fsm.IsBackground = true;
            fsm.Start();
        }

        /// <summary>
        /// Writes default values for the two services-menu keys only when ReadRegistry returns
        /// null, so values that already exist are kept. Any registry failure is logged and startup
        /// carries on.
        /// </summary>
        private void InitSPBregistryKeys()
        {
            object val;

            try
            {
                RegistryMgr.ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\TachoApplication", "ServicesMenuPBActive", out val);
                if (val == null)
                    RegistryMgr.WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\TachoApplication", "ServicesMenuPBActive", "RDLServicesMenu;");
                RegistryMgr.ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\TachoApplication", "ServicesMenuPB", out val);
                if (val == null)
                    RegistryMgr.WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\TachoApplication", "ServicesMenuPB", "TachoApplicationServicesMenuPB.xml");
            }
            catch
            {
                Logger.Write("Exception accessing registry :-(", TraceEventType.Error);
            }
        }

        /// <summary>
        /// Only raises the flag. The FSM thread writes the log lines and lowers the flag on its
        /// next pass.
        /// </summary>
        void logStatusTimer_Tick(object sender, EventArgs e)
        {
            _writeStatusOnLog = true;
        }

        /// <summary>
        /// Subscribed in OnStartingUp; a signal timeout changes nothing.
        /// </summary>
        void signalService_SignalTimeout(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Acts only when the last polled _powerState has the On flag. It moves the current
        /// extended state into _oldStateInfo, reads a new one, and on the first change into KeyOff,
        /// or on any Resume, sets On with KeyOff and the charger-active reactivation reason.
        /// </summary>
        void OnPowerEvent(object sender, AutomotivePowerNotificationEventArgs e)
        {
            if ((_powerState & PowerStates.On) == PowerStates.On)
            {
                _oldStateInfo = _stateInfo;
                AutomotivePowerNotifications.GetSystemPowerState(out _powerStateName, out _stateInfo);
                Logger.Write("OnPowerEvent: stste = " + _stateInfo.ToString() + ", _powerStateName = " + _powerStateName, TraceEventType.Information);
                //If we received keyoff and it is the first time, we are in keyoff state 
                //and for testing purpose, we are charging 
                if (_stateInfo == ExtendedAutomotivePowerState.KeyOff && _oldStateInfo != ExtendedAutomotivePowerState.KeyOff)
                {
                    Logger.Write("OnPowerEvent: condition 1", TraceEventType.Information);
                    AutomotivePowerNotifications.SetSystemPowerState(PowerStates.On, ExtendedAutomotivePowerState.KeyOff, PowerStateOption.LastFullReactivationReasonChargerActive);
                }
                else if (e.Message == PowerNotificationTypes.Resume)
                {
                    Logger.Write("OnPowerEvent: condition 2", TraceEventType.Information);
                    AutomotivePowerNotifications.SetSystemPowerState(PowerStates.On, ExtendedAutomotivePowerState.KeyOff, PowerStateOption.LastFullReactivationReasonChargerActive);
                }
            }
            else
            {
                Logger.Write("OnPowerEvent: doing nothing", TraceEventType.Information);
            }
        }

        /// <summary>
        /// True only when the state name is exactly "keyon" and the extended state is KeyOn. It
        /// queries the system on each read instead of using the polled fields, so it can differ
        /// from _stateInfo between polls.
        /// </summary>
        public bool IsKeyOn
        {
            get
            {
                string powerStateName;
                ExtendedAutomotivePowerState powerStateInfo = 0;

                AutomotivePowerNotifications.GetSystemPowerState(out powerStateName, out powerStateInfo);

                return (powerStateName == "keyon" && powerStateInfo == ExtendedAutomotivePowerState.KeyOn);
            }
        }

        /// <summary>
        /// Writes a notification to the console. For PowerInfoChange it also prints the battery
        /// values when event arguments are given.
        /// </summary>
        private void PrintPowerNotification(PowerNotificationTypes message, PowerStates powerState, ExtendedAutomotivePowerState extendedPowerState, AutomotivePowerNotificationEventArgs e)
        {
            Console.WriteLine("Power notification received: message = {0}, flags = {1}", message, powerState);
            PrintPowerState(powerState, extendedPowerState);
            if (message == PowerNotificationTypes.Transition)
            {
                Console.WriteLine("PowerNotification: Transition");
            }
            else if (message == PowerNotificationTypes.Resume)
            {
                Console.WriteLine("PowerNotification: Resume");
            }
            else if (message == PowerNotificationTypes.PowerStatusChange)
            {
                Console.WriteLine("PowerNotification: PowerStatusChange");
            }
            else if (message == PowerNotificationTypes.PowerInfoChange)
            {
                Console.WriteLine("PowerNotification: PowerInfoChange");
                if (e != null)
                {
                    Console.WriteLine("AC Line Status: {0}", e.ACLineStatus);
                    Console.WriteLine("Backup Battery Status: {0}", e.BackupBatteryStatus);
                    Console.WriteLine("Backup Battery Full Lifetime: {0}", e.BackupBatteryFullLifetime);
                    Console.WriteLine("Backup Battery Life Percent: {0}", e.BackupBatteryLifePercent);
                    Console.WriteLine("Backup Battery Lifetime: {0}", e.BackupBatteryLifetime);
                    Console.WriteLine("Battery Status: {0}", e.BatteryStatus);
                    Console.WriteLine("Battery Full Lifetime: {0}", e.BatteryFullLifetime);
                    Console.WriteLine("Battery Life Percent: {0}", e.BatteryLifePercent);
                    Console.WriteLine("Battery Lifetime: {0}", e.BatteryLifetime);
                }
            }
        }

        /// <summary>
        /// Each flag is tested on its own, so a state with several flags set prints one line per
        /// flag; the sub-state is printed only under On.
        /// </summary>
        private void PrintPowerState(PowerStates powerState, ExtendedAutomotivePowerState extendedPowerState)
        {
            string powerStateStr = "Unknown";
            if ((powerState & PowerStates.On) == PowerStates.On)
            {
                powerStateStr = "Power State: On";
                string subState = "Unknown";
                if (extendedPowerState == ExtendedAutomotivePowerState.WaitOn)
                {
                    subState = "Wait On";
                }
                else if (extendedPowerState == ExtendedAutomotivePowerState.KeyOn)
                {
                    subState = "Key On";
                }
                else if (extendedPowerState == ExtendedAutomotivePowerState.KeyOff)
                {
                    subState = "Key Off";
                }
                else if (extendedPowerState == ExtendedAutomotivePowerState.WaitSuspend)
                {
                    subState = "Wait Suspend";
                }
                else if (extendedPowerState == ExtendedAutomotivePowerState.LogisticsMode)
                {
                    subState = "Logistics Mode";
                }
                Console.WriteLine("Power _powerState:  " + powerStateStr + ", " + subState);
            }
            if ((powerState & PowerStates.Off) == PowerStates.Off)
            {
                Console.WriteLine("Power _powerState:  Off");
            }
            if ((powerState & PowerStates.Critical) == PowerStates.Critical)
            {
                Console.WriteLine("Power _powerState:  Critical");
            }
            if ((powerState & PowerStates.Boot) == PowerStates.Boot)
            {
                Console.WriteLine("Power _powerState:  Boot");
            }
            if ((powerState & PowerStates.Idle) == PowerStates.Idle)
            {
                Console.WriteLine("Power _powerState:  Idle");
            }
            if ((powerState & PowerStates.Suspend) == PowerStates.Suspend)
            {
                Console.WriteLine("Power _powerState:  Suspend");
            }
            if ((powerState & PowerStates.Reset) == PowerStates.Reset)
            {
                Console.WriteLine("Power _powerState:  Reset");
            }
            if ((powerState & PowerStates.Password) == PowerStates.Password)
            {
                Console.WriteLine("Power _powerState:  Password");
            }
        }

        /// <summary>
        /// Runs on each power poll. Example: with the key off during FirstAuthStep,
        /// SetKeyOffActivityEvent is called on every tick; with the key off while AppActiveIdle and
        /// no activation or deactivation pending, nothing is done.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Refreshes the shared power fields that the state handlers and
                // completeDataDownload read.
                _powerState = AutomotivePowerNotifications.GetSystemPowerState(out _powerStateName, out _stateInfo);

                // Acts only while power is On and the key is not on, and only when the FSM is busy
                // (any state but AppNotActive, AppActiveIdle or Downloading) or SmsManager has an
                // activation or deactivation flag raised.
                if (((_powerState & PowerStates.On) == PowerStates.On) && _stateInfo != ExtendedAutomotivePowerState.KeyOn)
                {
                    if (!(this.FsmStatus.StatusValue == Status.StatusEnum.AppNotActive ||
                        this.FsmStatus.StatusValue == Status.StatusEnum.AppActiveIdle ||
                        this.FsmStatus.StatusValue == Status.StatusEnum.Downloading) ||
                        this._theSmsManager.ActivationFlag || this._theSmsManager.DeactivationFlag)
                    {
                        if (_stateInfo == ExtendedAutomotivePowerState.KeyOff)
                        {
                            try
                            {
                                AutomotivePowerNotifications.SetKeyOffActivityEvent();
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            try
                            {
                                AutomotivePowerNotifications.SetSystemPowerState(PowerStates.On, ExtendedAutomotivePowerState.KeyOff, PowerStateOption.LastFullReactivationReasonChargerActive);
                            }
                            catch
                            {
                            }
                            // Each call has its own guard, so a failing SetSystemPowerState still
                            // lets SetKeyOffActivityEvent run.
                            try
                            {
                                AutomotivePowerNotifications.SetKeyOffActivityEvent();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("!!! timer_Tick: exception:" + ex.Message, TraceEventType.Error);
            }
        }

        /// <summary>
        /// Main.
        /// </summary>
        /// <param name="args">Arguments passed by the system</param>
        static void Main(string[] args)
        {
            TachographApplication app = new TachographApplication();
            app.Run();
        }

        //-------------------------------------------------------------------
        // <summary>
        //  Execute the finite states machine. Catch no exception as this mehtod
        //  is executed as a separate thread
        // </summary>
        //-------------------------------------------------------------------
        private void executeStateMachine()
        {
            // exception carries a failure from one authentication handler to a later pass.
            // FirstAuthStep, IntermediateAuthStep and AbortAuthAndIdle hand it on, and
            // StatusAbortAuthAndIdle uses it to pick the clear reason.
            Exception exception = null;
            // A status read from the file resumes the saved session when its value sorts after
            // AppActiveIdle in the enum's numeric order; lower values start without a session.
            try
            {
                /*---------------------------------------------------------
                // if the system was just activated , the status file does 
                // not exist
                //---------------------------------------------------------*/
                FsmStatus = Status.Read(_statusFilePath);
                /*---------------------------------------------------------
                // If I "read" status WaitForClear or SendDownloadedData 
                // there is something wrong with the timing!!! 
                // There is nothing to do but destroy my status!!! 
                //---------------------------------------------------------*/
                if (FsmStatus.StatusValue == Status.StatusEnum.WaitForClear ||
                    FsmStatus.StatusValue == Status.StatusEnum.SendDownloadedData)
                {
                    Logger.Write("[executeStateMachine] resetting loaded FsmStatus !!!", TraceEventType.Verbose);
                    try
                    {
                        File.Delete(_statusFilePath);
                    }
                    catch 
                    {
                        Logger.Write("[executeStateMachine] Exception deleting " + _statusFilePath, TraceEventType.Verbose);
                    }

                    // Throwing here lands in the catch below, which rebuilds the status from the
                    // activation flag alone.
                    throw new Exception("Status reset");
                }
                // a restarted unit goes on with the session it kept
                if (FsmStatus.StatusValue > Status.StatusEnum.AppActiveIdle)
                    _theProtocolSession.StartNewSession(_theProtocolSession.LoadSavedSessionId(), false);
            }
            catch (Exception) 
            {
                // Reached when the status file cannot be read, when it held WaitForClear or
                // SendDownloadedData, or when resuming the saved session throws. The starting
                // state then depends only on activation.
                StateMachineFirstEverInitialize();
            }

            // Register the listeners for the SMS events
            RegisterSmsEvents();

            // Counts Downloading passes so that state is logged only on every 20th pass, about
            // every 10 s given the 500 ms sleep.
            int n = 0;

            // Each pass sleeps 500 ms and then dispatches on the current value, so a state set by
            // a handler or event takes effect on the next pass. A value with no case, such as
            // NotDefined, makes the pass do nothing.
            while (true)
            {

                // Wait before executing a transition
                Thread.Sleep(500);

                if (this._writeStatusOnLog)
                {
                    Logger.Write("^-_-_-_-_-_ Status: " + FsmStatus.StatusValue, TraceEventType.Information);
                    Logger.Write("^-_-_-_-_-_ TachoAppVersion: " + this.ApplicationVersion, TraceEventType.Information);
                    this._writeStatusOnLog = false;
                }

                switch (FsmStatus.StatusValue)
                {
                    case Status.StatusEnum.AppNotActive:
                        StatusAppNotActive();
                        break;
                    case Status.StatusEnum.AppActiveIdle:
                        PatchStatusAppActiveIdle();
                        break;
                    case Status.StatusEnum.WaitBeginAuth:
                        PatchStatusWaitBeginAuth();
                        break;
                    case Status.StatusEnum.FirstAuthStep:
                        exception = PatchStatusFirstAuthStep(exception);
                        break;
                    case Status.StatusEnum.IntermediateAuthStep:
                        exception = PatchStatusIntermediateAuthStep(exception);
                        break;
                    case Status.StatusEnum.AbortAuthAndRetry:
                        Logger.Write("^-_-_-_-_-_ Status: " + FsmStatus.StatusValue, TraceEventType.Information);
                        StatusAbortAuthAndRetry();
                        break;
                    case Status.StatusEnum.AbortAuthAndDeactivate:
                        StatusAbortAuthAndDeactivate();
                        break;
                    case Status.StatusEnum.AbortAuthAndIdle:
                        exception = StatusAbortAuthAndIdle(exception);
                        break;
                    case Status.StatusEnum.StartDownload:
                        PatchStatusStartDownload();
                        break;
                    case Status.StatusEnum.PerformDownload:
                        Logger.Write("^-_-_-_-_-_ Status: " + FsmStatus.StatusValue, TraceEventType.Information);
                        PatchStatusPerformDownload();
                        break;
                    case Status.StatusEnum.Downloading:
                        if (n == 0)
                            Logger.Write("^-_-_-_-_-_ Status: " + FsmStatus.StatusValue, TraceEventType.Information);
                        StatusDownloading();
                        n++;
                        if (n >= 20)
                            n = 0;
                        break;
                    case Status.StatusEnum.DownloadWaitForKeyOn:
                        Logger.Write("^-_-_-_-_-_ Status: " + FsmStatus.StatusValue, TraceEventType.Information);
                        StatusDownloadWaitForKeyOn();
                        break;
                    case Status.StatusEnum.SendDownloadedData:
                        PatchStatusSendDownloadedData();
                        break;
                    case Status.StatusEnum.WaitForClear:
                        PatchStatusWaitForClear();
                        break;
                    case Status.StatusEnum.Clearing:
                        PatchStatusClearing();
                        break;
                }
            }
        }

        //-------------------------------------------------------------------
        // <summary>
        //  Initialize the state machine according to the activation status
        // </summary>
        //-------------------------------------------------------------------
        private void StateMachineFirstEverInitialize()
        {
            // success stays false when ActivationManager throws, so a failure to read activation
            // starts the service as not active; the exception stays in a local variable.
            bool success = false;
            
            Exception exception = null;
            
            try
            {
                success = this.getActivation();
            }
            catch (Exception e)
            {
                exception = e;
            }
            
            // We initialize the security gateway overwriting the  SessionId value read from file
            this._theSmsManager.ClearActiveSessionID();
         
            // Uses the empty session id, so no session from before carries over.
            FsmStatus = new Status(_emptySessionId, success ? Status.StatusEnum.AppActiveIdle : Status.StatusEnum.AppNotActive,
                _statusFilePath);

            // Drops any data-center connection left over from earlier work.
            _theDataCenterClient.Disconnect();
        }

        //-------------------------------------------------------------------
        // <summary>
        //      Wait for a clear.R to arrive
        // </summary>
        //-------------------------------------------------------------------
        private void PatchStatusWaitForClear()
        {
            // Writes the state once, then holds _clearLock through a 500 ms sleep. The state is
            // left only when something else changes FsmStatus, such as WaitForClearTimerCallback,
            // a clear handled by Protocol_ClearRequest or the debug IDLE command.
            Status status;
            Exception ex;

            try
            {
                status = (Status)FsmStatus.Clone();
                if (this._fsmSavedStatusValue.StatusValue != Status.StatusEnum.WaitForClear)
                {
                    Logger.Write("^-_-_-_-_-_ Status: " + FsmStatus.StatusValue, TraceEventType.Information);
                    status.Write();
                    this._fsmSavedStatusValue.StatusValue = Status.StatusEnum.WaitForClear;
                }
            }
            catch (Exception ex1)
            {
                ex = ex1;
                // do nothing, the delay element update failed
            }

            try
            {
                lock(this._clearLock)
                {
                    // While this thread holds _clearLock, any checkSendClearAck call waits until
                    // the sleep ends.
                    Thread.Sleep(500);
                }
            }
            catch (Exception ex1)
            {
                ex = ex1;
                // do nothing, it should never arise
            }
        }

        //-------------------------------------------------------------------
        // <summary>
        // Send clear to QFV
        // </summary>
        //-------------------------------------------------------------------
        private void PatchStatusClearing()
        {
            // Every branch below and the catch set AppActiveIdle, so a clear takes exactly one
            // pass whether or not QFV accepts it. The protocol session is cleared later, on idle's
            // first pass.
            Status status;
            Exception ex;

            // Update delay element on file
            try
            {
                status = (Status)FsmStatus.Clone();
                if (this._fsmSavedStatusValue.StatusValue != Status.StatusEnum.Clearing)
                {
                    Logger.Write("^-_-_-_-_-_ Status: " + FsmStatus.StatusValue, TraceEventType.Information);
                    status.Write();
                    this._fsmSavedStatusValue.StatusValue = Status.StatusEnum.Clearing;
                }
            }
            catch (Exception ex1)
            {
                ex = ex1;
                Logger.Write("PatchStatusClearing exception = " + ex.Message, TraceEventType.Error);
            }

            // Send clear to QFV then idle
            try
            {
                _theDataCenterClient.Connect();
                // When a sent message is on record and the last one received was ExecuteClear, QFV
                // asked for the clear and the reason is NormalEnd. Otherwise a clear flagged on
                // the session is sent with the reason stored in ClearReason, such as
                // MonitorCommunicationLost from performAuthentication.
                if (_theProtocolSession.IsLastMsgSentAvailable && _theProtocolSession.LastMsgReceived.Command == RDTCOCmdEnum.ExecuteClear)
                {
                    if (_theDataCenterClient.SendClearToQfv(_theProtocolSession, ClearReasonCodeEnum.NormalEnd))
                        FsmStatus.StatusValue = Status.StatusEnum.AppActiveIdle;
                    else
                        FsmStatus.StatusValue = Status.StatusEnum.AppActiveIdle;
                }
                else
                {
                    if (_theProtocolSession.ClearDetected)
                    {
                        if (_theDataCenterClient.SendClearToQfv(_theProtocolSession, _theProtocolSession.ClearReason))
                            FsmStatus.StatusValue = Status.StatusEnum.AppActiveIdle;
                        else
                        {
                            Logger.Write("°____°____° Can't clear properly", TraceEventType.Error);
                            FsmStatus.StatusValue = Status.StatusEnum.AppActiveIdle;
                        }
                    }
                    Logger.Write("°____°____° Error while clearing", TraceEventType.Error);
                    FsmStatus.StatusValue = Status.StatusEnum.AppActiveIdle;
                }
                _theDataCenterClient.Disconnect();
            }
            catch (Exception ex1)
            {
                ex = ex1;
                Logger.Write("2nd PatchStatusClearing exception = " + ex.Message, TraceEventType.Error);
                Logger.Write("Going idle !!!", TraceEventType.Verbose);
                FsmStatus.StatusValue = Status.StatusEnum.AppActiveIdle;
            }
        }

        //-------------------------------------------------------------------
        // <summary>
        // Send downloaded data to QFV, then clear or go idle
        // </summary>
        //-------------------------------------------------------------------
        private void PatchStatusSendDownloadedData()
        {
            // Sends the download result to QFV, then moves to Clearing if the session detected a
            // clear. Otherwise it clears the session and goes idle, even when every attempt
            // failed. The data is the copy that completeDataDownload left in _downloadedData or,
            // if that is null, the XML file it wrote.
            Status status;
            Exception ex;

            // Update delay element on file
            try
            {
                // The cast needs the status subtype built by Protocol_CallRequest; if it fails,
                // only the write is skipped and the send still runs.
                status = (StatusWithDelayAndAtrAndDrl)FsmStatus.Clone();
                if (this._fsmSavedStatusValue.StatusValue != Status.StatusEnum.SendDownloadedData)
                {
                    Logger.Write("^-_-_-_-_-_ Status: " + FsmStatus.StatusValue, TraceEventType.Information);
                    status.Write();
                    this._fsmSavedStatusValue.StatusValue = Status.StatusEnum.SendDownloadedData;
                }
            }
            catch (Exception ex1)
            {
                ex = ex1;
                // do nothing
            }

            // Send downloaded data with retry
            int retry=3;
            // Up to three attempts. Every pass that reaches the end of the try sets retry to -1,
            // so --retry ends the loop. Only an exception thrown before that line leaves retry
            // unchanged: failures go 3, 2, 1, and the third --retry gives 0, which ends the loop.
            do
            {
                try
                {
                    // With a clear pending from smsManager_WrongChecksumEvent nothing is sent, and
                    // the pass counts as done.
                    if (!_clear)
                    {
                        _theDataCenterClient.Connect();
                        if (_downloadedData == null)
                        {
                            XmlSerializer deserializer = new XmlSerializer(typeof(DownloadInfo));

                            try
                            {
                                // FileMode.Open throws FileNotFoundException, a kind of
                                // IOException, when no file was written; the IO catch below then
                                // reports it as IncorrectDriverCardData.
                                using (FileStream deserializationFile = new FileStream(this._downloadedDataFileName, FileMode.Open, FileAccess.Read))
                                {
                                    _downloadedData = (DownloadInfo)deserializer.Deserialize(deserializationFile);
                                }

                                // A result that is not Ok is still sent, relabelled as Ok, when it
                                // holds data blocks; only a result with no blocks is reported to
                                // QFV as SessionCannotBeFinalised.
                                if (_downloadedData.status == DownloadResponse.Ok)
                                {
                                    Logger.Write("Sending. DownloadedDataStatus is" + _downloadedData.status.ToString(), TraceEventType.Information);
                                    _theDataCenterClient.SendDownloadedData(_theProtocolSession, _downloadedData);
                                    if (_theProtocolSession.ClearDetected)
                                    {
                                        FsmStatus.StatusValue = Status.StatusEnum.Clearing;
                                    }
                                }
                                else
                                {
                                    if (_downloadedData.data.Count > 0)
                                    {
                                        // Sending since the amount is not zero:
                                        // for instance 0xBC IL means that all the activites are already in QFV
                                        // without any input command. So we must inform that to QFV since VU did
                                        // not download any data.
                                        Logger.Write("## Sending data even if not completed (1): " + _downloadedData.status.ToString(), TraceEventType.Verbose);
                                        _downloadedData.status = DownloadResponse.Ok;
                                        _theDataCenterClient.SendDownloadedData(_theProtocolSession, _downloadedData);
                                        if (_theProtocolSession.ClearDetected)
                                        {
                                            FsmStatus.StatusValue = Status.StatusEnum.Clearing;
                                        }
                                    }
                                    else
                                    {
                                        Logger.Write("## Download failed (1)", TraceEventType.Information);
                                        _theDataCenterClient.SendClearToQfv(_theProtocolSession, ClearReasonCodeEnum.SessionCannotBeFinalised);
                                    }
                                } // end of test on IL
                            }
                            catch (System.Xml.XmlException)
                            {
                                // Each file or XML failure here is final: retry becomes -1, and
                                // QFV gets a clear with IncorrectDriverCardData.
                                Logger.Write("## Download data corrupted (1)", TraceEventType.Information);
                                retry = -1;
                                _theDataCenterClient.SendClearToQfv(_theProtocolSession, ClearReasonCodeEnum.IncorrectDriverCardData);
                            }
                            catch (System.ArgumentException)
                            {
                                Logger.Write("## Download data corrupted (1)", TraceEventType.Information);
                                retry = -1;
                                _theDataCenterClient.SendClearToQfv(_theProtocolSession, ClearReasonCodeEnum.IncorrectDriverCardData);
                            }
                            catch (System.NotSupportedException)
                            {
                                Logger.Write("## Download data corrupted (1)", TraceEventType.Information);
                                retry = -1;
                                _theDataCenterClient.SendClearToQfv(_theProtocolSession, ClearReasonCodeEnum.IncorrectDriverCardData);
                            }
                            catch (System.Security.SecurityException)
                            {
                                Logger.Write("## Download data corrupted (1)", TraceEventType.Information);
                                retry = -1;
                                _theDataCenterClient.SendClearToQfv(_theProtocolSession, ClearReasonCodeEnum.IncorrectDriverCardData);
                            }
                            catch (System.UnauthorizedAccessException)
                            {
                                Logger.Write("## Download data corrupted (1)", TraceEventType.Information);
                                retry = -1;
                                _theDataCenterClient.SendClearToQfv(_theProtocolSession, ClearReasonCodeEnum.IncorrectDriverCardData);
                            }
                            catch (System.IO.IOException)
                            {
                                Logger.Write("## Download data corrupted (1)", TraceEventType.Information);
                                retry = -1;
                                _theDataCenterClient.SendClearToQfv(_theProtocolSession, ClearReasonCodeEnum.IncorrectDriverCardData);
                            }
                        }
                        else
                        {
                            // Same choice as for data read from the file, except that an empty
                            // failed result only records SessionCannotBeFinalised as ClearReason
                            // and sends nothing.
                            if (_downloadedData.status == DownloadResponse.Ok)
                            {
                                Logger.Write("Sending (2). DownloadedDataStatus is" + _downloadedData.status.ToString(), TraceEventType.Information);
                                _theDataCenterClient.SendDownloadedData(_theProtocolSession, _downloadedData);
                                if (_theProtocolSession.ClearDetected)
                                {
                                    FsmStatus.StatusValue = Status.StatusEnum.Clearing;
                                }
                            }
                            else if (_downloadedData.data.Count > 0)
                            {
                                // Sending since the amount is not zero:
                                // for instance 0xBC IL means that all the activites are already in QFV
                                // without any input command. So we must inform that to QFV since VU did
                                // not download any data.
                                Logger.Write("## Sending data even if not completed (2): " + _downloadedData.status.ToString(), TraceEventType.Verbose);
                                _downloadedData.status = DownloadResponse.Ok;
                                _theDataCenterClient.SendDownloadedData(_theProtocolSession, _downloadedData);
                                if (_theProtocolSession.ClearDetected)
                                {
                                    FsmStatus.StatusValue = Status.StatusEnum.Clearing;
                                }
                            }
                            else
                            {
                                Logger.Write("## Download failed (2): " + _downloadedData.status.ToString(), TraceEventType.Information);
                                _theProtocolSession.ClearReason = ClearReasonCodeEnum.SessionCannotBeFinalised;
                            }
                        }
                    }
                    retry = -1;
                }
                catch (DataCenterException) { /* do nothing */ }
                catch (DataCenterCommunicationException) { /* do nothing as there is nothing to be done */ }
                catch (Exception e)
                {
                    ex = e;
                }
                finally
                {
                    // Disconnects after every attempt, successful or not, so each retry opens its
                    // own connection.
                    _theDataCenterClient.Disconnect();
                }
            } while (--retry > 0);

            // If a clear occured we dont need to go to WaitForClear but to Clearing
            if (this._theProtocolSession.ClearDetected == true)
            {
                FsmStatus.StatusValue = Status.StatusEnum.Clearing;
            }
            else
            {
                // Eveything was ok: so i clear the session and go to idle.
                Logger.Write(":-) Data correctly sent !!! Clearing session and going Idle", TraceEventType.Information);
                // Also reached after three failed attempts without a clear, so data that was never
                // delivered still ends with the session cleared and the FSM idle.
                _theProtocolSession.Clear();
                FsmStatus.StatusValue = Status.StatusEnum.AppActiveIdle;
            }
        }

        //-------------------------------------------------------------------
        // <summary>
        // Go back to idle when wait for clear state timedout
        // </summary>
        //-------------------------------------------------------------------
        private void WaitForClearTimerCallback(Object state)
        {
            // Callback in the form System.Threading.Timer expects. It forces idle first, asks the
            // tachograph to leave the transfer, drops the downloaded data both in memory and on
            // disk, and deletes the tachograph status. A later SendDownloadedData would therefore
            // find neither copy.
            Logger.Write("WaitForClear state timedout !!!! Clearing !!!!", TraceEventType.Verbose);
            FsmStatus.StatusValue = Status.StatusEnum.AppActiveIdle;

            try
            {
                _theTachograph.RequestTransferExit();
            }
            catch (Exception ex)
            {
                Logger.Write("Exception :" + ex.Message + " in WaitForClearTimerCallback !!!", TraceEventType.Error);
            }
            _downloadedData = null;
            if (File.Exists(_downloadedDataFileName))
            {
                try
                {
                    File.Delete(_downloadedDataFileName);
                }
                catch (IOException) { }
            }

            try
            {
                _theTachograph.deleteStatus();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Entered from completeDataDownload when a download stopped with KeyOff while the key was
        /// off. Each pass drops the connection; once the polled state shows On with KeyOn, the
        /// download is restarted through PerformDownload. Because it reads the fields timer_Tick
        /// refreshes, the switch can lag the key by up to one poll interval.
        /// </summary>
        private void StatusDownloadWaitForKeyOn()
        {
            // Disconnect from medium
            try
            {
                _theDataCenterClient.Disconnect();
            }
            catch (Exception)
            {
            }


            if ((this._powerState & PowerStates.On) == PowerStates.On &&
                this._stateInfo == ExtendedAutomotivePowerState.KeyOn)
            {
                this.FsmStatus.StatusValue = Status.StatusEnum.PerformDownload;
            }
        }

        //-------------------------------------------------------------------
        // <summary>
        // Wait while the tachograph is downloading
        // </summary>
        //-------------------------------------------------------------------
        private void StatusDownloading()
        {
            // Disconnect from medium
            try
            {
                // This state is left only from outside: completeDataDownload moves on to
                // SendDownloadedData or DownloadWaitForKeyOn, and Protocol_ClearRequest moves to
                // Clearing.
                _theDataCenterClient.Disconnect();
            }
            catch (Exception)
            {
            }

            // Nothing to do: waiting for some actors to make us leave this state
        }

        //-------------------------------------------------------------------
        // <summary>
        // request download of data from digital tachograph
        // </summary>
        //-------------------------------------------------------------------
        private void PatchStatusPerformDownload()
        {
            // Disconnect from medium
            try
            {
                // Hands the request list from the Call message to the tachograph, then starts the
                // download with completeDataDownload as the callback. If DataDownload returns
                // false, the state stays and the request is repeated on the next pass.
                _theDataCenterClient.Disconnect();
            }
            catch (Exception)
            {
            }

            // The cast needs FsmStatus to still be the subtype built by Protocol_CallRequest,
            // which holds the request list.
            this._theTachograph.setDownloadRequestList(((StatusWithDelayAndAtrAndDrl)FsmStatus).DownloadRequestList);

            if (performDownload())
                FsmStatus.StatusValue = Status.StatusEnum.Downloading;
        }

        //-------------------------------------------------------------------
        // <summary>
        // Request downloadupload, then goto download state
        // </summary>
        //-------------------------------------------------------------------
        private void PatchStatusStartDownload()
        {
            // RequestUpload gets the same completeDataDownload callback as DataDownload. A true
            // result moves on to PerformDownload; false or an exception leaves StartDownload, so
            // it is tried again on the next pass.
            Status status;
            Exception ex;

            // Update delay element on file
            try
            {
                status = (StatusWithDelayAndAtrAndDrl)FsmStatus.Clone();
                if (this._fsmSavedStatusValue.StatusValue != Status.StatusEnum.StartDownload)
                {
                    Logger.Write("^-_-_-_-_-_ Status: " + FsmStatus.StatusValue, TraceEventType.Information);
                    status.Write();
                    _fsmSavedStatusValue.StatusValue = Status.StatusEnum.StartDownload;
                }
            }
            catch (Exception ex1)
            {
                ex = ex1;
                // do nothing: the delay element update failed
            }

            // Send download then idle
            try
            {
                // Disconnect from medium
                try
                {
                    this._theDataCenterClient.Disconnect();
                }
                catch (Exception ex1)
                {
                    ex = ex1;
                }

                if (this._theTachograph.RequestUpload(new WaitCallback(completeDataDownload)))
                {
                    FsmStatus.StatusValue = Status.StatusEnum.PerformDownload;
                }
            }
            catch (Exception e)
            {
                ex = e;
            }
        }

        //-------------------------------------------------------------------
        // <summary>
        // Abort authentication and go back to idle
        // </summary>
        //-------------------------------------------------------------------
        private Exception StatusAbortAuthAndIdle(Exception exception)
        {
            // Interrupts authentication if the key is on, sends QFV a clear with a reason, then
            // replaces FsmStatus with an idle status that has the empty session id. The returned
            // exception is the one passed in, or null once a clear was sent for it.
            Status status;
            bool terminationNotified = false;
            Exception error;

            // Update delay element on file
            try
            {
                status = (Status)FsmStatus.Clone();
                if (this._fsmSavedStatusValue.StatusValue != Status.StatusEnum.AbortAuthAndIdle)
                {
                    Logger.Write("^-_-_-_-_-_ Status: " + FsmStatus.StatusValue, TraceEventType.Information);
                    status.Write();
                    this._fsmSavedStatusValue.StatusValue = Status.StatusEnum.AbortAuthAndIdle;
                }
            }
            catch (Exception ex)
            {
                error = ex;
                // do nothing, the delay element update failed
            }

            // Send clear to QFV.
            try
            {
                // Interrupt the authentication attempt
                if (IsKeyOn)
                    this._theTachograph.InterruptAuthentication();

                // Counts as notified even when the key was off and no interrupt was made.
                terminationNotified = true;
            }
            catch (Exception ex1)
            {
                error = ex1;
            }
            finally
            {
                try
                {
                    // Send clear to QFV
                    _theDataCenterClient.Connect();
                    // According to the exception we are dealing with, we send
                    // the right reason code to Monitor
                    if (exception != null)
                    {
                        // With an earlier failure, the key-off flag adds a KeyRequired clear. The
                        // polled power state then picks another clear: KeyRequired when the key is
                        // off or the device is waiting to suspend, CardDownloadingProcessFailed
                        // otherwise.
                        if (this._bAbortAuthBecauseKeyOff)
                        {
                            this._bAbortAuthBecauseKeyOff = false;
                            _theDataCenterClient.SendClearToQfv(_theProtocolSession, ClearReasonCodeEnum.KeyRequired);
                            exception = null;
                        }
                        if (((this._powerState & PowerStates.On) == PowerStates.On) && 
                            (this._stateInfo == ExtendedAutomotivePowerState.KeyOff||
                            this._stateInfo == ExtendedAutomotivePowerState.WaitSuspend))
                        {
                            _theDataCenterClient.SendClearToQfv(_theProtocolSession, ClearReasonCodeEnum.KeyRequired);
                            exception = null;
                        }
                        else
                        {
                            _theDataCenterClient.SendClearToQfv(_theProtocolSession, ClearReasonCodeEnum.CardDownloadingProcessFailed);
                            exception = null;
                        }
                    }
                    else if (terminationNotified)
                    {
                        // Without an earlier failure, a clear is sent only when the interrupt step
                        // succeeded. Example: the key-off refusal flagged by
                        // PatchStatusWaitBeginAuth sends KeyRequired; any other abort sends
                        // CardDownloadingProcessFailed.
                        if(this._bAbortAuthBecauseKeyOff)
                        {
                            this._bAbortAuthBecauseKeyOff = false;
                            _theDataCenterClient.SendClearToQfv(_theProtocolSession, ClearReasonCodeEnum.KeyRequired);
                            exception = null;
                        }
                        else
                        {
                            _theDataCenterClient.SendClearToQfv(_theProtocolSession, ClearReasonCodeEnum.CardDownloadingProcessFailed);
                        }
                    }
                }
                catch (Exception ex2)
                {
                    error = ex2;
                    Logger.Write("^^^^^ AbortAuthAndIdle exception: " + error.Message, TraceEventType.Error);
                }
                finally
                {
                    _theDataCenterClient.Disconnect();
                }

            }
            // We initialize the security gateway overwriting the  SessionId value read from file
            this._theSmsManager.ClearActiveSessionID();
            // Replacing the object, not just its StatusValue, drops the ATR and request list of
            // the aborted session.
            FsmStatus = new Status(_emptySessionId, Status.StatusEnum.AppActiveIdle, _statusFilePath);
            return exception;
        }

        //-------------------------------------------------------------------
        // <summary>
        // Abort authentication and go to FSM not active state
        // </summary>
        //-------------------------------------------------------------------
        private void StatusAbortAuthAndDeactivate()
        {
            // Update delay element on file
            try
            {
                // Reached when a deactivation arrives during an authentication step. An error goes
                // to QFV only if interrupting fails. _sendDeactivationCompleted is set whatever
                // happens, so StatusAppNotActive connects once on its next pass.
                Status status = (Status)FsmStatus.Clone();
                if (_fsmSavedStatusValue.StatusValue != Status.StatusEnum.AbortAuthAndDeactivate)
                {
                    Logger.Write("^-_-_-_-_-_ Status: " + FsmStatus.StatusValue, TraceEventType.Information);
                    status.Write();
                    _fsmSavedStatusValue.StatusValue = Status.StatusEnum.AbortAuthAndDeactivate;
                }
            }
            catch
            {
            }

            // Send clear to QFV.
            try
            {
                // Interrupt the authentication attempt
                try
                {
                    this._theTachograph.InterruptAuthentication();
                }
                catch (Exception)
                {
                    try
                    {
                        _theDataCenterClient.Connect();
                        // Sent in the session id held by FsmStatus, not through the protocol
                        // session.
                        _theDataCenterClient.SendError(FsmStatus.SessionId, ClearReasonCodeEnum.AuthentiticationProtocolError);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        _theDataCenterClient.Disconnect();
                    }
                }
            }
            finally
            {
                _sendDeactivationCompleted = true;
            }
            // We initialize the security gateway overwriting the  SessionId value read from file
            this._theSmsManager.ClearActiveSessionID();
            // StatusAppNotActive writes this empty-session status to the file on its first pass.
            FsmStatus = new Status(_emptySessionId, Status.StatusEnum.AppNotActive, _statusFilePath);
        }

        //-------------------------------------------------------------------
        // <summary>
        // Abort authentication and send error then go back to wait a new auth
        // </summary>
        //-------------------------------------------------------------------
        private void StatusAbortAuthAndRetry()
        {
            // A successful interrupt sends DriverCardAuthenticationProtocolError; a failed one
            // sends SensorAuthenticationProtocolError. If sending fails, the FSM drops to
            // AppActiveIdle; otherwise it goes back to WaitBeginAuth and starts over with the ATR
            // still held in FsmStatus.
            bool authenticationInterruptible = false;
            bool restartAuthentication = true;

            try
            {
                // Interrupt the authentication attempt
                this._theTachograph.InterruptAuthentication();
                authenticationInterruptible = true;
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    // Send error to monitor
                    _theDataCenterClient.Connect();

                    if (authenticationInterruptible)
                        _theDataCenterClient.SendError(FsmStatus.SessionId, ClearReasonCodeEnum.DriverCardAuthenticationProtocolError);
                    else
                        _theDataCenterClient.SendError(FsmStatus.SessionId, ClearReasonCodeEnum.SensorAuthenticationProtocolError);
                }
                catch (Exception e)
                {
                    // most likely a problem with session id validation:
                    // in any case we shall close our session !!!
                    Logger.Write("Network error while trying to clear: " + e.Message, TraceEventType.Error);
                    // Both state writes here take _statusTestAndSet, so they cannot interleave
                    // with the SMS handlers' test-and-set.
                    lock (this._statusTestAndSet)
                    {
                        this.FsmStatus.StatusValue = Status.StatusEnum.AppActiveIdle;
                        restartAuthentication = false;
                    }
                }
                finally
                {
                    _theDataCenterClient.Disconnect();
                }

                // Go to first step
                if (restartAuthentication)
                {
                    lock (this._statusTestAndSet)
                    {
                        FsmStatus.StatusValue = Status.StatusEnum.WaitBeginAuth;
                    }
                }
            }
        }

        //-------------------------------------------------------------------
        // <summary>
        // Execute next step of authentication
        // </summary>
        //-------------------------------------------------------------------
        private Exception PatchStatusIntermediateAuthStep(Exception exception)
        {
            // Runs the rest of the authentication exchange in one pass through
            // performAuthentication. On Y0 it asks QFV to complete authentication and, on
            // AuthenticatedConfirm, moves to StartDownload. Other outcomes lead to Clearing, to
            // AbortAuthAndIdle, or to idle with an empty session, with the exception returned for
            // StatusAbortAuthAndIdle.
            Exception error;

            // Update delay element on file
            try
            {
                // The copy written to the file carries AbortAuthAndRetry, not this state, so a
                // restart during authentication reads back a retry instead of resuming midway
                // through an exchange.
                Status status = (StatusWithDelayAndAtrAndDrl)FsmStatus.Clone();
                status.StatusValue = Status.StatusEnum.AbortAuthAndRetry;
                if (this._fsmSavedStatusValue.StatusValue != Status.StatusEnum.AbortAuthAndRetry)
                {
                    Logger.Write("^-_-_-_-_-_ Status: " + FsmStatus.StatusValue, TraceEventType.Information);
                    status.Write();
                    this._fsmSavedStatusValue.StatusValue = Status.StatusEnum.AbortAuthAndRetry;
                }
            }
            catch
            {
                // do nothing
            }

            // Send step then remain in same state
            try
            {
                _theDataCenterClient.Connect();

                // Execute authentication step
                if (!performAuthentication(((StatusWithDelayAndAtrAndDrl)FsmStatus).DownloadRequestList))
                {
                    // sending ECU message failed
                    this.FsmStatus.StatusValue = Status.StatusEnum.Clearing;
                    // performAuthentication returns false only after setting Clearing itself; the
                    // exception passed in is returned unchanged.
                    return exception;
                }

                // The result is used only if no handler changed the state meanwhile, for example a
                // deactivation switching to AbortAuthAndDeactivate.
                lock (this._statusTestAndSet)
                {
                    if (FsmStatus.StatusValue == Status.StatusEnum.IntermediateAuthStep)
                    {
                        // Y0 is the status left by performAuthentication's loop after
                        // CompleteAuthentication.
                        if (_authenticationStepInfo.status == AuthenticationStepResult.Y0)
                        {
                            // Send complete authentication
                            if (_theDataCenterClient.SendMessageToQfvAndGetReply(_theProtocolSession, RDTCOCmdEnum.CompleteAuthentication) == null)
                            {
                                // Mit error remote ui is not available, abort
                                Logger.Write("IntAuthStep network error: quitting", TraceEventType.Error);
                                FsmStatus.StatusValue = Status.StatusEnum.AbortAuthAndIdle;
                                _theDataCenterClient.Disconnect();
                                if (this.IsKeyOn)
                                    _theTachograph.InterruptAuthentication();
                            }
                            else
                            {
                                _theDataCenterClient.Disconnect();

                                // Any last received message other than AuthenticatedConfirm is
                                // treated as lost contact with the monitor.
                                if (_theProtocolSession.LastMsgReceived.Command == RDTCOCmdEnum.AuthenticatedConfirm)
                                    FsmStatus.StatusValue = Status.StatusEnum.StartDownload;
                                else
                                {
                                    _theProtocolSession.ClearReason = ClearReasonCodeEnum.MonitorCommunicationLost;
                                    FsmStatus.StatusValue = Status.StatusEnum.Clearing;
                                }
                            }
                        }
                        else
                        {
                            // Any other final status, including a Y1 left when a pending clear
                            // stopped the loop, aborts to idle in the same session.
                            FsmStatus = new Status(FsmStatus.SessionId, Status.StatusEnum.AbortAuthAndIdle, FsmStatus.StatusFilePath);
                        }

                        // If smsManager_WrongChecksumEvent flagged a clear, it is acknowledged
                        // with the stored sequence number, and the state is forced to
                        // AbortAuthAndIdle.
                        if (checkSendClearAck(Status.StatusEnum.AbortAuthAndIdle))
                            _theDataCenterClient.Disconnect();
                    }
                }
            }
            catch (DataCenterException e)
            {
                // MitCardDataSavedInTheMonitor restarts authentication in place. It interrupts,
                // reports the same error code whether or not the interrupt worked, and begins
                // again with the stored ATR; the state stays IntermediateAuthStep and no exception
                // is returned.
                if (e.ErrorCode == ClearReasonCodeEnum.MitCardDataSavedInTheMonitor)
                {
                    bool terminationNotified = false;

                    try
                    {
                        // Interrupt current authentication attempt
                        try
                        {
                            this._theTachograph.InterruptAuthentication();
                            terminationNotified = true;
                        }
                        catch (Exception ex)
                        {
                            error = ex;
                        }
                        finally
                        {
                            // Connection to monitor error 
                            try
                            {
                                _theDataCenterClient.Connect();
                                if (terminationNotified)
                                {
                                    _theDataCenterClient.SendError(FsmStatus.SessionId, ClearReasonCodeEnum.MitCardDataSavedInTheMonitor);
                                }
                                else
                                {
                                    _theDataCenterClient.SendError(FsmStatus.SessionId, ClearReasonCodeEnum.MitCardDataSavedInTheMonitor);
                                }
                            }
                            catch (Exception ex)
                            {
                                error = ex;
                            }
                        }
                        Logger.Write("StatusIntermediateAuthStep: retrying authentication step ", TraceEventType.Information);
                        // Start a new authentication loop
                        startAuthentication(((StatusWithDelayAndAtrAndDrl)FsmStatus).Atr);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                }
                else if (e.ErrorCode == ClearReasonCodeEnum.WrongSessionId)
                {
                    // A wrong session id clears the gateway's active session and goes idle with
                    // the empty id. The exception is returned, and executeStateMachine keeps it
                    // for a later abort.
                    try
                    {
                        _theTachograph.InterruptAuthentication();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }

                    this._theSmsManager.ClearActiveSessionID();
                    FsmStatus = new Status(_emptySessionId, Status.StatusEnum.AppActiveIdle, _statusFilePath); // We can't store the active session since our own will be corrupted !
                    exception = e;
                }
                else
                {
                    FsmStatus = new Status(FsmStatus.SessionId, Status.StatusEnum.AbortAuthAndIdle, FsmStatus.StatusFilePath);
                    exception = e;
                }
            }
            catch (DataCenterCommunicationException e)
            {
                // Communication failures and unexpected errors abort to idle in the same session
                // id and status file path, losing the ATR and request list.
                FsmStatus = new Status(FsmStatus.SessionId, Status.StatusEnum.AbortAuthAndIdle, FsmStatus.StatusFilePath);
                exception = e;
                // do nothing as there is nothing to be done
            }
            catch (Exception e)
            {
                FsmStatus = new Status(FsmStatus.SessionId, Status.StatusEnum.AbortAuthAndIdle, FsmStatus.StatusFilePath);
                exception = e;
            }
            return exception;
        }

        //-------------------------------------------------------------------
        // <summary>
        // Execute first step of authentication. To be executed only after
        //  a card has been inserted
        // </summary>
        //-------------------------------------------------------------------
        private Exception PatchStatusFirstAuthStep(Exception exception)
        {
            //New values are filled only when we receive The Call Request on PatchStatusWaitBeginAuth FSM Status
            //To avoid to overwrite them, we shall update only after the update of the session ID

            // Update delay element on file
            try
            {
                // As in the intermediate step, the file gets AbortAuthAndRetry. The saved marker
                // records FirstAuthStep, so the intermediate step writes once more on its first
                // pass.
                Status status = (StatusWithDelayAndAtrAndDrl)FsmStatus.Clone();
                status.StatusValue = Status.StatusEnum.AbortAuthAndRetry;
                if (this._fsmSavedStatusValue.StatusValue != Status.StatusEnum.FirstAuthStep)
                {
                    Logger.Write("^-_-_-_-_-_ Status: " + FsmStatus.StatusValue, TraceEventType.Information);
                    status.Write();
                    this._fsmSavedStatusValue.StatusValue = Status.StatusEnum.FirstAuthStep;
                }
            }
            catch
            {
                // do nothing
            }


            // A deactivation may already have moved the state to AbortAuthAndDeactivate; in that
            // case no new authentication is begun.
            if (this.FsmStatus.StatusValue != Status.StatusEnum.AbortAuthAndDeactivate)
            {
                // Execute first step
                try
                {
                    // startAuthentication interrupts any earlier attempt before beginning with the
                    // ATR taken from the Call message.
                    startAuthentication(((StatusWithDelayAndAtrAndDrl)FsmStatus).Atr);
                    lock (this._statusTestAndSet)
                    {
                        if (FsmStatus.StatusValue == Status.StatusEnum.FirstAuthStep)
                        {
                            // Y1 means the tachograph asks for more steps; any other result ends
                            // this attempt.
                            if (_authenticationStepInfo.status == AuthenticationStepResult.Y1)
                            {
                                FsmStatus.StatusValue = Status.StatusEnum.IntermediateAuthStep;
                            }
                            else
                            {
                                FsmStatus = new Status(FsmStatus.SessionId, Status.StatusEnum.AbortAuthAndIdle, FsmStatus.StatusFilePath);
                            }
                        }
                    }
                }
                catch (DataCenterException)
                {
                    // do nothing
                }
                catch (DataCenterCommunicationException)
                {
                    // do nothing as there is nothing to be done
                }
                catch (Exception e)
                {
                    // Data-center exceptions leave FirstAuthStep, so the step runs again on the
                    // next pass. Any other failure aborts to idle only if the state is still
                    // FirstAuthStep, and only then is the exception kept.
                    if (testAndSetStatus(Status.StatusEnum.FirstAuthStep, Status.StatusEnum.AbortAuthAndIdle))
                    {
                        exception = e;
                    }
                }
            }
            return exception;
        }

        //-------------------------------------------------------------------
        // <summary>
        // At this time MIT must send a callreq to establish a session
        //        Manage all the input from the monitor while waiting
        //        for authentication request (first step)
        // </summary>
        //-------------------------------------------------------------------
        private void PatchStatusWaitBeginAuth()
        {
            // Links a Call message to authentication. After writing the state and asking for a
            // fresh driver card status, it starts the first step only when the key is on; with the
            // key off it aborts to idle and flags key-off as the reason.
            Status status;

            // Update delay element on file
            try
            {
                status = (StatusWithDelayAndAtrAndDrl)FsmStatus.Clone();
                if (this._fsmSavedStatusValue.StatusValue != Status.StatusEnum.WaitBeginAuth)
                {
                    Logger.Write("^-_-_-_-_-_ Status: " + FsmStatus.StatusValue, TraceEventType.Information);
                    status.Write();
                    this._fsmSavedStatusValue.StatusValue = Status.StatusEnum.WaitBeginAuth;
                }
            }
            catch
            {
                // do nothing, the delay element update failed
            }
            // force update of driver card status asynchronously.
            Exception exception;
            try
            {
                this._theTachograph.ForceDriverCardUpdate();
            }
            catch (Exception e)
            {
                exception = e;
                Logger.Write("[1] Exception calling ForceDriverCardUpdate. " + exception.Message, TraceEventType.Error);
            }
            // Wait for start of session and authentication request
            try
            {
                lock (this._statusTestAndSet)
                {
                    // Changes the state only if no handler moved it meanwhile, for example a
                    // deactivation.
                    if (FsmStatus.StatusValue == Status.StatusEnum.WaitBeginAuth)
                    {
                        if (this.IsKeyOn == false)
                        {
                            FsmStatus.StatusValue = Status.StatusEnum.AbortAuthAndIdle;
                            Logger.Write("Not authenticating because Key Off", TraceEventType.Verbose);
                            this._bAbortAuthBecauseKeyOff = true;
                            return;
                        }
                        else
                        {
                            FsmStatus.StatusValue = Status.StatusEnum.FirstAuthStep;
                        }
                    }
                }
            }
            catch (DataCenterException)
            {
                // do nothing
            }
            catch (DataCenterCommunicationException)
            {
                // do nothing as there is nothing to be done
            }
            catch (Exception e)
            {
                exception = e;
            }
        }

        //-------------------------------------------------------------------
        // <summary>
        // Drop current session then check incoming messages for validity
        // </summary>
        //-------------------------------------------------------------------
        private void PatchStatusAppActiveIdle()
        {
            // On entering idle, and only then, it writes an empty-session idle status, disposes
            // any WaitForClear timer and clears the protocol session. Every pass then resets the
            // SMS semaphore and the request/response event and sleeps one more second, so an idle
            // pass lasts about 1.5 s. ActivationFlag is lowered after each pass, which lets
            // timer_Tick stop reporting activity for it.
            try
            {
                // Reset the delay element to prevent burps in behaviour
                Status status = new Status(_emptySessionId, Status.StatusEnum.AppActiveIdle, _statusFilePath);
                if (this._fsmSavedStatusValue.StatusValue != Status.StatusEnum.AppActiveIdle)
                {
                    Logger.Write("^-_-_-_-_-_ Status: " + FsmStatus.StatusValue, TraceEventType.Information);
                    status.Write();
                    this._fsmSavedStatusValue.StatusValue = Status.StatusEnum.AppActiveIdle;

                    if (_waitForClearTimer != null)
                    {
                        _waitForClearTimer.Dispose();
                        _waitForClearTimer = null;
                    }

                    _theProtocolSession.Clear();
                }
                _theDataCenterClient.ResetSmsSemaphore();     
                _theDataCenterClient.ModifyRequestResponseResetEvent(true);
                Thread.Sleep(1000);
            }
            catch (Exception e)
            {
                Logger.Write("PatchStatusAppActiveIdle: Exception = " + e.Message, TraceEventType.Error);
            }
            finally
            {
                this._theSmsManager.ActivationFlag = false;
            }
        }

        //-------------------------------------------------------------------
        // <summary>
        // Perform FSM's state action StatusAppNotActive
        // </summary>
        //-------------------------------------------------------------------
        private void StatusAppNotActive()
        {
            // After a deactivation, when the deactivation handler or StatusAbortAuthAndDeactivate
            // set the flag, it connects once; checkSendClearAck then acknowledges any pending
            // clear, and every pass disconnects. All failures are swallowed, and DeactivationFlag
            // is lowered in every case.
            try
            {
                // Reset the delay element to prevent burps in behaviour
                Status status = new Status(_emptySessionId, Status.StatusEnum.AppNotActive, _statusFilePath);
                if (this._fsmSavedStatusValue.StatusValue != Status.StatusEnum.AppNotActive)
                {
                    Logger.Write("^-_-_-_-_-_ Status: " + FsmStatus.StatusValue, TraceEventType.Information);
                    status.Write();
                    _fsmSavedStatusValue.StatusValue = Status.StatusEnum.AppNotActive;
                }

                if (_sendDeactivationCompleted)
                {
                    // Connect to QFV
                    _theDataCenterClient.Connect();
                    _sendDeactivationCompleted = false;
                }

                // Check incoming input
                checkSendClearAck();
                _theDataCenterClient.Disconnect();
            }
            catch (DataCenterException)
            {
                // do nothing
            }
            catch (DataCenterCommunicationException)
            {
                // do nothing as there is nothing to be done
            }
            catch (Exception)
            {
                // do nothing
            }
            finally
            {
                this._theSmsManager.DeactivationFlag = false;
            }
        }

        //-------------------------------------------------------------------
        // <summary>
        // Register with the SMS Manager, which will in turn register with SMS 
        // Stack Provider
        // </summary>
        //-------------------------------------------------------------------
        private void RegisterSmsEvents()
        {
            // Called once from executeStateMachine after the first status is set, so no handler
            // sees an unset FsmStatus.
            _theSmsManager.ActivationEvent += new EventHandler(smsManager_ActivationEvent);
            _theSmsManager.DeactivationEvent += new EventHandler(smsManager_DeactivationEvent);
            _theSmsManager.WrongChecksumEvent += new EventHandler<ClearEventArgs>(smsManager_WrongChecksumEvent);

            _theSmsManager.PatchMessageAvailable += new EventHandler<MessageAvailableEventArgs>(smsManager_PatchMessageAvailable);
        }

        //-------------------------------------------------------------------
        // <summary>
        // Handles messages sent by the monitor
        // </summary>
        //-------------------------------------------------------------------
        private void smsManager_PatchMessageAvailable(object sender, MessageAvailableEventArgs e)
        {
            // Every message except ExecuteClear waits for the current data-center request/response
            // to finish. A clear is handled at once, so it can cut into a running exchange.
            if (e.Msg.Command != RDTCOCmdEnum.ExecuteClear)
                this._theDataCenterClient.WaitForRequestResponseToFinish();
            else
                Logger.Write("Process Clear.R message immediately !!!!");

            // Recorded in the history before the check, so rejected messages are kept there too.
            this._theProtocolSession.AddToHistory(e.Msg);
            ClearReasonCodeEnum retErr = this.CheckMessageValidity(e.Msg);

            Logger.Write("Checking incoming message " + e.Msg.Command.ToString(), TraceEventType.Verbose);
            if (retErr == ClearReasonCodeEnum.NoClear)
            {
                switch (e.Msg.Command)
                {
                    case RDTCOCmdEnum.Call:
                        Protocol_CallRequest(e.Msg);
                        break;
                    case RDTCOCmdEnum.Key:
                        Protocol_KeyRequest(e.Msg);
                        break;
                    case RDTCOCmdEnum.AuthenticatedConfirm:
                        Protocol_AuthenticatedConfirm(e.Msg);
                        break;
                    case RDTCOCmdEnum.DataDownload:
                        Protocol_DownloadConfirm(e.Msg);
                        break;
                    case RDTCOCmdEnum.InvalidateAuthentication:
                        Protocol_ClearConfirm(e.Msg);
                        break;
                    case RDTCOCmdEnum.ExecuteClear:
                        Protocol_ClearRequest(e.Msg);
                        break;

                    default:
                        Logger.Write("@@@@ Unknown command received", TraceEventType.Error);
                        break;
                }
            }
            else
            {
                // On a failed check with no active session, the message's own session id starts a
                // session in which the error is handled; with an active session, a WrongSessionId
                // message is dropped. Example: a Call with a bad checksum while idle gives
                // DataCorruption, opens a session from its id and goes to HandleWrongMessages.
                Logger.Write("@@@@ Validity check failed. reason: " + retErr.ToString(), TraceEventType.Error);
                if (!_theProtocolSession.IsActive)
                    _theProtocolSession.StartNewSession(e.Msg.Session);
                else
                {
                    // Ignore incorrect ids if not from call request
                    if (retErr == ClearReasonCodeEnum.WrongSessionId)
                    {
                        Logger.Write("Ignoring message with wrong session id", TraceEventType.Error);
                        return;
                    }
                }

                this.HandleWrongMessages(retErr, e.Msg);
            }
        }

        //-------------------------------------------------------------------
        // <summary>
        // Switch who manages the incorrect reply of Monitor
        // </summary>
        //-------------------------------------------------------------------
        private void HandleWrongMessages(ClearReasonCodeEnum retErr, PatchMessage cmd)
        {
            // Stores the check result as the clear reason. When the last sent command expects a
            // reply, it releases the waiting request so the sender carries on; if that test
            // throws, the FSM moves to Clearing.
            this._theProtocolSession.ClearReason = retErr;

            try
            {
                if (this._theProtocolSession.DoesCmdNeedReply(_theProtocolSession.LastMsgSent))
                    this._theDataCenterClient.SignalMTDataReceived();
            }
            catch
            {
                this.FsmStatus.StatusValue = Status.StatusEnum.Clearing;
                Logger.Write("LastMsgSent == null !!! No needed actions to _clear", TraceEventType.Error);
            }
        }

        //-------------------------------------------------------------------
        // <summary>
        // Authentication for command is completed
        // </summary>
        //-------------------------------------------------------------------
        private void Protocol_AuthenticatedConfirm(PatchMessage recMsg)
        {
            // Releases the wait for the reply to the CompleteAuthentication sent by
            // PatchStatusIntermediateAuthStep, which the validity check has already matched.
            _theDataCenterClient.SignalMTDataReceived();
        }

        //-------------------------------------------------------------------
        // <summary>
        // Data in the card is downloaded
        // </summary>
        //-------------------------------------------------------------------
        private void Protocol_DownloadConfirm(PatchMessage recMsg)
        {
            // Releases the wait for the reply to ResultDownload, then calls
            // ModifyRequestResponseResetEvent(true) as idle and Protocol_ClearRequest do.
            _theDataCenterClient.SignalMTDataReceived();
            _theDataCenterClient.ModifyRequestResponseResetEvent(true);
        }

        //-------------------------------------------------------------------
        // <summary>
        // Handle a clear request then clear the session
        // </summary>
        //-------------------------------------------------------------------
        private void Protocol_ClearRequest(PatchMessage recMsg)
        {
            // Ignored while not active. Otherwise it unblocks a pending download exchange,
            // interrupts the data download, and replaces FsmStatus with a Clearing status in the
            // current session with NormalEnd as the reason, so PatchStatusClearing sends the clear
            // on the next pass.
            if (FsmStatus.StatusValue == Status.StatusEnum.AppNotActive)
            {
                Logger.Write("Application is not active: cannot clear any session", TraceEventType.Verbose);
            }
            else
            {
                if (FsmStatus.StatusValue == Status.StatusEnum.Downloading)
                {
                    Logger.Write("Signaling semaphore to proceed with Clear.R execution", TraceEventType.Verbose);
                    _theDataCenterClient.ModifyRequestResponseResetEvent(true);
                }
                // Request upload exit to prevent data corruption
                _theTachograph.InterruptDataDownload();

                // A new Status object drops the ATR and request list; Clearing needs only the
                // session id and file path.
                FsmStatus = new Status(_theProtocolSession.Id, Status.StatusEnum.Clearing, FsmStatus.StatusFilePath);
                _theProtocolSession.ClearReason = ClearReasonCodeEnum.NormalEnd;

                
                // If we sent a request do not ack
                if (this._theProtocolSession.DoesCmdNeedReply(_theProtocolSession.LastMsgSent))
                    this._theDataCenterClient.SignalMTDataReceived();
            }
        }

        //-------------------------------------------------------------------
        // <summary>
        // confirmed revocation of authentication -- old declared not used any more
        // </summary>
        //-------------------------------------------------------------------
        private void Protocol_ClearConfirm(PatchMessage recMsg)
        {
            // Releases the wait for the reply to an ExecuteClear or CInit, the two commands
            // IsMessageValid_ClearC accepts.
            _theDataCenterClient.SignalMTDataReceived();
        }

        //-------------------------------------------------------------------
        // <summary>
        // authentication requested by the FSM
        // </summary>
        //-------------------------------------------------------------------
        private void Protocol_KeyRequest(PatchMessage recMsg)
        {
            // Releases the wait for the reply to a SigV sent by performAuthentication, unless the
            // service is not active.
            if (FsmStatus.StatusValue == Status.StatusEnum.AppNotActive)
            {
                Logger.Write("Application is not active: cannot perfom authentication step", TraceEventType.Verbose);
            }
            else
                _theDataCenterClient.SignalMTDataReceived();
        }

        //-------------------------------------------------------------------
        // <summary>
        // Call || start session for incoming command
        // </summary>
        //-------------------------------------------------------------------
        private void Protocol_CallRequest(PatchMessage recMsg)
        {
            // Accepted only in AppActiveIdle. The first data byte is a bit field: bits 0 to 3 set
            // Overview, EventsAndFaults, DetailedSpeed and TechnicalData, bits 4 and 5 give
            // CardDownload, bit 6 asks for activity days and bit 7 gives AdditionalData. Example:
            // 0x35 sets Overview and DetailedSpeed, gives CardDownload 3 and AdditionalData 0, and
            // asks for no days.
            DownloadRequestList downloadRequestList = new DownloadRequestList();
            CardAnswerToReset atr = new CardAnswerToReset();
            if (FsmStatus.StatusValue == Status.StatusEnum.AppActiveIdle)
            {
                _theProtocolSession.StartNewSession(recMsg.Session);

                //retrieve FMS settings from binary fields
                //Overview
                downloadRequestList.Overview = ((recMsg.Data[0] & 0x01) == 0x01) ? true : false;
                //EventsAndFaults
                downloadRequestList.EventsAndFaults = ((recMsg.Data[0] & 0x02) == 0x02) ? true : false;
                //DetailedSpeed
                downloadRequestList.DetailedSpeed = ((recMsg.Data[0] & 0x04) == 0x04) ? true : false;
                //TechnicalData
                downloadRequestList.TechnicalData = ((recMsg.Data[0] & 0x08) == 0x08) ? true : false;
                //CardDownload
                downloadRequestList.CardDownload = (uint)((recMsg.Data[0] & 0x30) >> 4);
                //AdditionalData
                downloadRequestList.AdditionalData = (uint)((recMsg.Data[0] & 0x80) >> 7);
                
                //read activity acquisition parameters
                SetActivitiesDrl(recMsg, downloadRequestList);

                //Atr length
                atr.atr = new byte[recMsg.Data.Length - 9];
                // Bytes from index 9 to the end are the ATR; a 25-byte payload gives a 16-byte
                // ATR.
                Array.Copy(recMsg.Data, 9, atr.atr, 0, recMsg.Data.Length - 9);


                // Builds the subtype that later states cast FsmStatus to, with delay 0. The new
                // object replaces the idle status, and the Clone and Write calls in the next
                // states persist it.
                FsmStatus = new StatusWithDelayAndAtrAndDrl(_theProtocolSession.Id,
                    Status.StatusEnum.WaitBeginAuth, FsmStatus.StatusFilePath,
                    0,
                    atr,
                    downloadRequestList);
            }
            else
            {
                // Protocol error: command received during session or not active session
                Logger.Write("Cannot start session when application is not active", TraceEventType.Verbose);
            }
        }

        /// <summary>
        /// Only when bit 6 of the first byte is set: bytes 1 to 4 and 5 to 8 are little-endian
        /// counts of seconds since the Unix epoch in UTC, stored as a DriverActivityRequest day and
        /// a WorkshopActivityRequest day. Example: bytes 80 51 01 00 give 0x00015180, that is 86400
        /// s, one day after the epoch.
        /// </summary>
        private static void SetActivitiesDrl(PatchMessage recMsg, DownloadRequestList drl)
        {
            //read activity acquisition parameters
            if ((recMsg.Data[0] & 0x40) == 0x40)
            {
                drl.CalendarDayActivities = new CalendarDay[2];

                //Firts Day
                double firstDay = (recMsg.Data[1] | (recMsg.Data[2] << 8) |
                                  (recMsg.Data[3] << 16) | (recMsg.Data[4] << 24));
                drl.CalendarDayActivities[0] = new CalendarDay();
                drl.CalendarDayActivities[0]._DataInputType = DataInputType.DriverActivityRequest;

                // ticks are in seconds
                DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(firstDay);
                drl.CalendarDayActivities[0]._CalendarDateTime = dt;

                //Last Day
                double lastDay = (recMsg.Data[5] | (recMsg.Data[6] << 8) |
                                 (recMsg.Data[7] << 16) | (recMsg.Data[8] << 24));
                drl.CalendarDayActivities[1] = new CalendarDay();
                drl.CalendarDayActivities[1]._DataInputType = DataInputType.WorkshopActivityRequest;
                dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(lastDay);
                drl.CalendarDayActivities[1]._CalendarDateTime = dt;
            }
        }
        #endregion

        #region Message validity check

        //-------------------------------------------------------------------
        // <summary>
        // Incoming message validity check: session, sequence number ...
        // </summary>
        //-------------------------------------------------------------------
        private ClearReasonCodeEnum CheckMessageValidity(PatchMessage msg)
        {
            // Routes each command to its own check. Each check returns NoClear when the message
            // may be processed, or else a clear reason code; an unlisted command gets
            // _UndefinedError.
            switch (msg.Command)
            {
                case RDTCOCmdEnum.Call:
                    return IsMessageValid_CallR(msg);
                case RDTCOCmdEnum.Key:
                    return IsMessageValid_KeyR(msg);
                case RDTCOCmdEnum.AuthenticatedConfirm:
                    return IsMessageValid_AuthenticatedC(msg);
                case RDTCOCmdEnum.DataDownload:
                    return IsMessageValid_DownloadC(msg);
                case RDTCOCmdEnum.ExecuteClear:
                    return IsMessageValid_ClearR(msg);
                case RDTCOCmdEnum.InvalidateAuthentication:
                    return IsMessageValid_ClearC(msg);
                default:
                    // This should never happen as commands are filtered before
                    return ClearReasonCodeEnum._UndefinedError;
            }
        }

        //-------------------------------------------------------------------
        // <summary>
        // Clear Request message validity check
        // </summary>
        //-------------------------------------------------------------------
        private ClearReasonCodeEnum IsMessageValid_ClearR(PatchMessage msg)
        {
            // Only the session and the checksum can reject a clear: a failed sequence check still
            // returns NoClear, so an in-session ExecuteClear with a good checksum is always
            // processed.
            if (_theProtocolSession.IsActive && _theProtocolSession.IsInSession(msg))
            {
                if (!msg.IsChecksumCorrect()) return ClearReasonCodeEnum.DataCorruption;
                if (!_theProtocolSession.CheckSequence(msg))
                    return ClearReasonCodeEnum.NoClear;
            }
            else
                return ClearReasonCodeEnum.WrongSessionId;

            return ClearReasonCodeEnum.NoClear;
        }

        //-------------------------------------------------------------------
        // <summary>
        // Clear Confirm message validity check
        // </summary>
        //-------------------------------------------------------------------
        private ClearReasonCodeEnum IsMessageValid_ClearC(PatchMessage msg)
        {
            // The last sent command must be ExecuteClear or CInit. Any exception during the checks
            // returns _UndefinedError instead of escaping into the SMS handler.
            try
            {
                if (_theProtocolSession.IsActive && _theProtocolSession.IsInSession(msg))
                {
                    Logger.Write("-------------- TP1", TraceEventType.Verbose);
                    if (!msg.IsChecksumCorrect())
                        return ClearReasonCodeEnum.DataCorruption;
                    Logger.Write("-------------- TP2", TraceEventType.Verbose);

                    if (_theProtocolSession.LastMsgSent.Command != RDTCOCmdEnum.ExecuteClear && _theProtocolSession.LastMsgSent.Command != RDTCOCmdEnum.CInit)
                        return ClearReasonCodeEnum.MITClearRequestMissing;
                    Logger.Write("-------------- TP3", TraceEventType.Verbose);
                    if (!_theProtocolSession.CheckSequence(msg))
                        return ClearReasonCodeEnum.QFVClearError;
                }
                else
                    return ClearReasonCodeEnum.WrongSessionId;
            }
            catch
            {
                Logger.Write("Exception while validating incoming message !!!", TraceEventType.Error);
                return ClearReasonCodeEnum._UndefinedError;
            }
            return ClearReasonCodeEnum.NoClear;
        }

        //-------------------------------------------------------------------
        // <summary>
        // Download Confirm message validity check
        // </summary>
        //-------------------------------------------------------------------
        private ClearReasonCodeEnum IsMessageValid_DownloadC(PatchMessage msg)
        {
            // Checks run in this order: session, checksum, matching request (ResultDownload), then
            // sequence, and the first failure decides the code. Example: a good checksum answering
            // anything but ResultDownload gets MITClearRequestMissing even if its sequence is also
            // wrong.
            if (_theProtocolSession.IsActive && _theProtocolSession.IsInSession(msg))
            {
                if (!msg.IsChecksumCorrect())
                {
                    return ClearReasonCodeEnum.DataCorruption;
                }
                if (_theProtocolSession.LastMsgSent.Command != RDTCOCmdEnum.ResultDownload)
                {
                    return ClearReasonCodeEnum.MITClearRequestMissing;
                }
                if (!_theProtocolSession.CheckSequence(msg))
                {
                    return ClearReasonCodeEnum.QFVClearError;
                }
            }
            else
            {
                return ClearReasonCodeEnum.WrongSessionId;
            }
            return ClearReasonCodeEnum.NoClear;
        }

        //-------------------------------------------------------------------
        // <summary>
        // Authenticated Confirm message validity check
        // </summary>
        // check for a strange message sequence: RDTCO is not in session and
        // QFV has already timed out and sent a clear to it.
        //-------------------------------------------------------------------
        private ClearReasonCodeEnum IsMessageValid_AuthenticatedC(PatchMessage msg)
        {
            // Pairs with the CompleteAuthentication request and runs the same checks, in the same
            // order, as the download confirm.
            if (_theProtocolSession.IsActive && _theProtocolSession.IsInSession(msg))
            {
                if (!msg.IsChecksumCorrect())
                {
                    return ClearReasonCodeEnum.DataCorruption;
                }
                if (_theProtocolSession.LastMsgSent.Command != RDTCOCmdEnum.CompleteAuthentication)
                {
                    return ClearReasonCodeEnum.MITClearRequestMissing;
                }
                if (!_theProtocolSession.CheckSequence(msg))
                {
                    return ClearReasonCodeEnum.QFVClearError;
                }
            }
            else
            {
                return ClearReasonCodeEnum.WrongSessionId;
            }
            return ClearReasonCodeEnum.NoClear;
        }

        //-------------------------------------------------------------------
        // <summary>
        // Key Request message validity check
        // </summary>
        //-------------------------------------------------------------------
        private ClearReasonCodeEnum IsMessageValid_KeyR(PatchMessage msg)
        {
            // Pairs with the SigV request that performAuthentication sends at each step.
            if (_theProtocolSession.IsActive && _theProtocolSession.IsInSession(msg))
            {
                if (!msg.IsChecksumCorrect())
                {
                    return ClearReasonCodeEnum.DataCorruption;
                }
                if (_theProtocolSession.LastMsgSent.Command != RDTCOCmdEnum.SigV)
                {
                    return ClearReasonCodeEnum.MITClearRequestMissing;
                }
                if (!_theProtocolSession.CheckSequence(msg))
                {
                    return ClearReasonCodeEnum.QFVClearError;
                }
            }
            else
            {
                return ClearReasonCodeEnum.WrongSessionId;
            }
            return ClearReasonCodeEnum.NoClear;
        }

        //-------------------------------------------------------------------
        // <summary>
        // Call Request message validity check.
        // </summary>
        //-------------------------------------------------------------------
        private ClearReasonCodeEnum IsMessageValid_CallR(PatchMessage msg)
        {
            // A Call can only open a session. While one is active it is always rejected:
            // WrongSessionId for another session, QFVClearError for the same session at a non-zero
            // sequence, MITClearRequestMissing at sequence 0. With no session, the checksum is
            // tested before the sequence number, which must be 0.
            if (_theProtocolSession.IsActive) /*Session is already active*/
            {
                if (_theProtocolSession.IsInSession(msg.Session))
                    if (msg.SequenceNumber != 0)
                        return ClearReasonCodeEnum.QFVClearError;
                    else
                        return ClearReasonCodeEnum.MITClearRequestMissing;
                else
                {
                    return ClearReasonCodeEnum.WrongSessionId;
                }
            }
            else   /*Session is not active*/
            {
                if (!msg.IsChecksumCorrect())
                    return ClearReasonCodeEnum.DataCorruption;
                else
                {
                    if (msg.SequenceNumber != 0)
                        return ClearReasonCodeEnum.QFVClearError;
                    else
                        return ClearReasonCodeEnum.NoClear;
                }
            }
        }
        #endregion

        // avoid double interrupt of the authentication after a clear.R is received from the MIT
        private bool checkSendClearAck(Status status)
        {
            // If smsManager_WrongChecksumEvent flagged a clear, it installs the given status and
            // acknowledges the clear in that status's session with the stored sequence number.
            // Lowering the flag under _clearLock means each flagged clear is acknowledged only
            // once. It returns whether a clear was pending and leaves the disconnect to the
            // caller.
            bool result;
            lock (this._clearLock)
            {
                result = this._clear;
                if (this._clear)
                {
                    this.FsmStatus = status;
                    this._theDataCenterClient.Connect();
                    this._theDataCenterClient.SendClearAck(status.SessionId, this._clearSequenceNumber);
                    this._clear = false;
                }
            }
            return result;
        }

        private bool checkSendClearAck(Status.StatusEnum statusValue)
        {
            // Same as the overload above, but it sets only StatusValue on the current status
            // object.
            bool result;
            lock (this._clearLock)
            {
                result = this._clear;
                if (this._clear)
                {
                    FsmStatus.StatusValue = statusValue;
                    this._theDataCenterClient.Connect();
                    this._theDataCenterClient.SendClearAck(FsmStatus.SessionId, this._clearSequenceNumber);
                    this._clear = false;
                }
            }
            return result;
        }

        private bool checkSendClearAck()
        {
            // Acknowledges a pending clear without changing the state; StatusAppNotActive uses it.
            bool tmpClear;
            lock (this._clearLock)
            {
                tmpClear = this._clear;
                if (this._clear)
                {
                    this._theDataCenterClient.Connect();
                    this._theDataCenterClient.SendClearAck(this.FsmStatus.SessionId, this._clearSequenceNumber);
                    this._clear = false;
                }
            }
            return tmpClear;
        }

        /// <summary>
        /// Changes the state only if it still equals statusToTest; it takes no lock itself.
        /// </summary>
        private bool testAndSetStatus(Status.StatusEnum statusToTest, Status.StatusEnum statusToSet)
        {
            bool success = false;
            if (this.FsmStatus.StatusValue == statusToTest)
            {
                this.FsmStatus.StatusValue = statusToSet;
                success = true;
            }
            return success;
        }

        /// <summary>
        /// Handler of the received activation event: mark the system as active 
        /// </summary>
        /// <param name="sender">Event firer</param>
        /// <param name="e">Arguments</param>
        private void smsManager_ActivationEvent(object sender, EventArgs e)
        {
            // Acts only from AppNotActive: it records activation, clears the gateway's session id
            // and goes idle. In any other state the event is ignored.
            lock (this._statusTestAndSet)
            {
                if (this.FsmStatus.StatusValue == Status.StatusEnum.AppNotActive)
                {
                    Logger.Write("TachoApp activated !!!", TraceEventType.Verbose);
                    setActivation(true);
                    this._theSmsManager.ClearActiveSessionID();
                    this.FsmStatus.StatusValue = Status.StatusEnum.AppActiveIdle;
                }
            }
        }

        /// <summary>
        /// Handler of the received deactivation event: mark the system as inactive
        ///  and clear the session: the automotive core system shall be deactivated
        ///  by the smsmanager.dll managing the stack
        /// </summary>
        /// <param name="sender">Event firer</param>
        /// <param name="e">Arguments</param>
        private void smsManager_DeactivationEvent(object sender, EventArgs e)
        {
            // Before authentication starts (idle or WaitBeginAuth) it deactivates at once. During
            // an authentication step it hands over to StatusAbortAuthAndDeactivate, so the running
            // exchange is interrupted first. Other states ignore the event.
            lock (this._statusTestAndSet)
            {
                switch (this.FsmStatus.StatusValue)
                {
                    case Status.StatusEnum.AppActiveIdle:
                    case Status.StatusEnum.WaitBeginAuth:
                        this._sendDeactivationCompleted = true;
                        setActivation(false);
                        Logger.Write("TachoApp de-activated !!!", TraceEventType.Verbose);
                        // We initialize the security gateway overwriting the  SessionId value read from file
                        this._theSmsManager.ClearActiveSessionID();
                        this.FsmStatus = new Status(_emptySessionId, Status.StatusEnum.AppNotActive, _statusFilePath);
                        break;
                    case Status.StatusEnum.FirstAuthStep:
                    case Status.StatusEnum.IntermediateAuthStep:
                        this.FsmStatus.StatusValue = Status.StatusEnum.AbortAuthAndDeactivate;
                        break;
                }
            }
        }

        //-------------------------------------------------------------------
        /// <summary>
        /// Handler of the received WrongChecksum event: send a clear.A and 
        /// mark the system to be cleared as soon as possible
        /// </summary>
        /// <param name="sender">Event firer</param>
        /// <param name="e">Arguments</param>
        //-------------------------------------------------------------------
        private void smsManager_WrongChecksumEvent(object sender, ClearEventArgs e)
        {
            // Flags a clear for checkSendClearAck only when the event's session id matches the
            // current one over the event id's length; an empty event id matches. Either way the
            // data-center sequence numbers and the received payload are updated, and a waiting
            // request is released.
            bool equalIds = true;
            for (int i = 0; i < e.SessionId.Length; i++)
            {
                if (e.SessionId[i] != this.FsmStatus.SessionId[i])
                {
                    equalIds = false;
                    break;
                }
            }

            if (equalIds)
            {
                this._clear = true;
                this._clearSequenceNumber = e.SequenceNumber;
            }

            DataCenterClient.SequenceNumber = e.SequenceNumber;
            DataCenterClient.QDCSequence = e.SequenceNumber;

            _theDataCenterClient.PayloadReceivedViaSms = e.Payload;
            _theDataCenterClient.SignalMTDataReceived();
        }

        /// <summary>
        /// Script mgmt: record the received ATR and initialize the authentication step
        /// </summary>
        /// <param name="atr"></param>
        private void startAuthentication(CardAnswerToReset atr)
        {
            // Interrupt current authentication attempt
            try
            {
                // Interrupts first so that a new attempt never overlaps an old one; a failed
                // interrupt is ignored. The returned step info is shared with
                // performAuthentication and the step handlers.
                this._theTachograph.InterruptAuthentication();
            }
            catch { }

            _authenticationStepInfo = _theTachograph.BeginAuthentication(atr);
        }

        /// <summary>
        /// While the tachograph is requesting a new step in the authentication, 
        /// keep forwarding its challenge to the data center and passing back the reply.
        /// </summary>
        /// <param name="downloadRequestList"></param>
        /// <returns></returns>
        private bool performAuthentication(DownloadRequestList downloadRequestList)
        {
            // Loops while the tachograph asks for another step (Y1) and no clear is pending. Each
            // Y1 challenge goes to QFV as SigV, and the reply becomes the data for the next step;
            // Y2 completes authentication with the request list. Trace: Y1, step gives Y1, SigV,
            // step gives Y2, CompleteAuthentication gives Y0, loop ends and returns true. It
            // returns false only after setting Clearing.
            while (_authenticationStepInfo.status == AuthenticationStepResult.Y1 && this._clear == false)
            {
                _authenticationStepInfo = _theTachograph.AuthenticationStep(_authenticationStepInfo);

                if (_authenticationStepInfo.status == AuthenticationStepResult.Y1)
                {
                    _authenticationStepInfo.requiredAuthenticationData =
                        _theDataCenterClient.SendMessageToQfvAndGetReply(_theProtocolSession,
                        RDTCOCmdEnum.SigV, _authenticationStepInfo.requiredAuthenticationData);

                    // after sending a message if a clear is detected avoid retry
                    if (this._theProtocolSession.ClearDetected)
                    {
                        this.FsmStatus.StatusValue = Status.StatusEnum.Clearing;
                        return false;
                    }

                    if (_authenticationStepInfo.requiredAuthenticationData == null)
                    {
                        Logger.Write("Authentication failed: SendMessageToQfvAndGetReply returned null data because of timeout! ", TraceEventType.Information);
                        _theProtocolSession.ClearReason = ClearReasonCodeEnum.MonitorCommunicationLost;
                        this.FsmStatus.StatusValue = Status.StatusEnum.Clearing;
                        return false;
                    }
                }
                else if (_authenticationStepInfo.status == AuthenticationStepResult.Y2)
                {
                    // Complete authentication
                    _authenticationStepInfo = _theTachograph.CompleteAuthentication(downloadRequestList);
                }
                // All the other cases: erros, shall break my cycle !!!
            }
            return true;
        }

        //-------------------------------------------------------------------
        // <summary>
        // request download of data from digital tachograph
        // </summary>
        //-------------------------------------------------------------------
        private bool performDownload()
        {
            return (_theTachograph.DataDownload(new WaitCallback(completeDataDownload)));
        }

        //-------------------------------------------------------------------
        // <summary>
        // Serialize downloaded data in a file
        // </summary>
        //-------------------------------------------------------------------
        private void completeDataDownload(object state)
        {
            // Download callback. A KeyOff result while the polled state is On with the key off
            // parks the FSM in DownloadWaitForKeyOn so the download is retried later. Otherwise
            // the result is written to the data file, replacing any older one, and the FSM moves
            // to SendDownloadedData even if the write failed, since that handler uses the
            // in-memory copy first.
            _downloadedData = (DownloadInfo)state;
            if (_downloadedData.status == DownloadResponse.KeyOff &&
                (this._powerState & PowerStates.On) == PowerStates.On &&
                _stateInfo == ExtendedAutomotivePowerState.KeyOff)
            {
                Logger.Write("TachographApplication.completeDataDownload method: set the next FsmStatus to DownloadWaitForKeyOn", TraceEventType.Information);
                this.FsmStatus.StatusValue = Status.StatusEnum.DownloadWaitForKeyOn;
            }
            else
            {
                XmlSerializer serializer = new XmlSerializer(typeof(DownloadInfo));

                try
                {
                    using (FileStream serializationFile = new FileStream(_downloadedDataFileName, FileMode.Create, FileAccess.Write))
                    {
                        serializer.Serialize(serializationFile, _downloadedData);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    FsmStatus.StatusValue = Status.StatusEnum.SendDownloadedData;
                }
            }
        }

        /// <summary>
        /// Mark the application as active/inactive
        /// </summary>
        /// <param name="activated"></param>
        private void setActivation(bool activated)
        {
            ActivationManager.SetStatus(TachographApplication.TACHO_APPLICATION_NAME, activated);
        }

        private bool getActivation()
        {
            bool activated = false;
            // May throw; StateMachineFirstEverInitialize treats that as not active.
            activated = ActivationManager.IsActive(TachographApplication.TACHO_APPLICATION_NAME);
            return (activated);
        }

        /// <summary>
        /// Overridable method to shut down the application.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnShuttingDown(ShuttingDownEventArgs e)
        {
            // Remove the listener and close Information Bus
            if (_signalService != null)
            {
                // Disposes the signal service and stops the watchdog; the background FSM thread is
                // not stopped here.
                _signalService.Dispose();
                _signalService = null;
            }
            this.StopWatchdog();
        }

        /// <summary>
        /// A call to the SignalService ProcessSignalChanges method; called
        /// from a thread.
        /// </summary>
        /// <param name="obj"></param>
        private void TrackSignal(object obj)
        {
            // Processes pending signal changes on the service opened at startup.
            _signalService.ProcessSignalChanges();
        }

        /// <summary>
        /// Return the current version of the application 
        /// </summary>
        public string ApplicationVersion
        {
            get
            {
                // Splitting the assembly full name on commas, quotes and equals signs puts the
                // text after "Version=" at index 2: "Name, Version=..." splits into Name, "
                // Version", the version, and so on. Any failure returns an empty string.
                char[] delimiters = new char[] { ',', '"', '=' };
                string[] retval;
                try
                {
                    Type T = typeof(TachographApplication);
                    System.Reflection.Assembly A = T.Assembly;
                    string s = A.FullName;
                    retval = s.Split(delimiters);
                    return retval[2]; // default version
                }
                catch
                {
                    return "";
                }
            }
        }

        private SmsAccount _debugSmsEmbeddedAccount;

        private void StartDebugMessagesListening()
        {
            // Listens on the signal-simulator SMS provider for messages starting with DBGRDTCO,
            // matched without regard to case, and routes them to dbgCommandRule_Notify.
            _debugSmsEmbeddedAccount = new SmsAccount(SmsProviderType.SignalSimulator);

            SmsRule cmdRule = new SmsRule("DBGRDTCO", SmsRuleCondition.StartsWith);
            cmdRule.Notify += new MessageReceivedEventHandler(dbgCommandRule_Notify);
            cmdRule.Priority = SmsRulePriority.Normal;
            cmdRule.Intercept = InterceptionAction.Result;
            cmdRule.CaseSensitive = false;

            _debugSmsEmbeddedAccount.AddRule(cmdRule);

            _debugSmsEmbeddedAccount.Start();
        }

        private void dbgCommandRule_Notify(object sender, MessageReceivedEventArgs e)
        {
            // Skips the 8-character prefix and one separator, so "DBGRDTCO GET STAT" yields "GET
            // STAT". The switch below compares the command with case.
            string msgCommand = e.Message.Message.Substring(9);
            string phoneNumber = e.Message.SourceAddress;
            // Replies go to the sender's address with a leading plus added.
            phoneNumber = "+" + phoneNumber;
            Logger.Write("----- DBG Message from " + phoneNumber + " : " + msgCommand, TraceEventType.Verbose);
            try
            {
                string answer;

                switch (msgCommand)
                {
                    case "GET STAT":
                        if (this.IsKeyOn)
                        {
                            answer = "RDTCO STAT: Key ON; ";
                        }
                        else
                        {
                            answer = "RDTCO STAT: Key OFF; ";
                        }
                        answer = answer + this.FsmStatus.StatusValue.ToString() + " ";
                        Logger.Write("----- DBG sending: " + answer, TraceEventType.Verbose);
                        this._debugSmsEmbeddedAccount.Send(phoneNumber, answer);
                        break;

                    case "IDLE":
                        // The tachograph status is deleted before the activity check, so this
                        // happens even when the service is not active.
                        _theTachograph.deleteStatus();
                        if (this.FsmStatus.StatusValue == Status.StatusEnum.AppNotActive)
                        {
                            this._debugSmsEmbeddedAccount.Send(phoneNumber, "RDTCO is not active");
                        }
                        else
                        {
                            FsmStatus.StatusValue = Status.StatusEnum.AppActiveIdle;
                            this._debugSmsEmbeddedAccount.Send(phoneNumber, "State set to idle");
                        }
                        break;

                    // Deletes the tachograph status, the FSM status file and the downloaded-data
                    // file, reporting each file as deleted, absent or failed in one reply.
                    case "CLEAR FILES":
                        _theTachograph.deleteStatus();

                        answer = "CLEAR: ";
                        try
                        {
                            if (File.Exists(this._statusFilePath))
                            {
                                File.Delete(this._statusFilePath);
                                answer = answer + this._statusFilePath + " deleted; ";
                            }
                            else
                                answer = answer + "No " + this._statusFilePath + "; ";
                        }
                        catch
                        {
                            answer = answer + "Error " + this._statusFilePath + "; ";
                        }

                        try
                        {
                            if (File.Exists(this._downloadedDataFileName))
                            {
                                File.Delete(this._downloadedDataFileName);
                                answer = answer + this._downloadedDataFileName + " deleted; ";
                            }
                            else
                                answer = answer + "No " + this._downloadedDataFileName + "; ";
                        }
                        catch
                        {
                            answer = answer + "Error " + this._downloadedDataFileName + "; ";
                        }

                        Logger.Write("----- DBG sending: " + answer, TraceEventType.Verbose);

                        this._debugSmsEmbeddedAccount.Send(phoneNumber, answer);
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Write("--- Exception handling DBG message: " + ex.Message, TraceEventType.Error);
            }
        }

        /// <summary>
        /// Walks each block in pages of up to 10 bytes, turning each byte into the char with the
        /// same code followed by a space. A 25-byte block gives pages of 10, 10 and 5; byteCount
        /// sums the block lengths.
        /// </summary>
        private void printDownloadedData(DownloadInfo downloadedData)
        {
            int byteCount = 0;

            foreach (DownloadData block in downloadedData.data)
            {

                int blockLength = block.rawData.Length;
                int pageLength = 10;
                int pageBase = 0;

                while (pageBase < blockLength)
                {
                    StringBuilder stringSource = new StringBuilder();

                    if (blockLength - pageBase >= pageLength)
                    {
                        for (int i = pageBase; i < pageBase + pageLength; i++)
                        {
                            stringSource.Append(Convert.ToChar(block.rawData[i]) + " ");
                        }
                        pageBase += pageLength;
                    }
                    else
                    {
                        for (int i = pageBase; i < blockLength; i++)
                        {
                            stringSource.Append(Convert.ToChar(block.rawData[i]) + " ");
                        }
                        pageBase = blockLength;
                    }// end if more than 10 bytes to write on live record
                }// end while more chunck to dump

                byteCount += block.rawData.Length;
          }// end for each block
      }// end printDownloadedData
   }
}
