using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Runtime;
using System.Threading;
using System.Security.Cryptography;
using System.IO;
using Microsoft.Automotive.Display;
using Microsoft.Automotive.Safety;
using Microsoft.Automotive.Shell;
using Microsoft.Automotive.Speech;
using Microsoft.Automotive.Telephony;
using Microsoft.Automotive.Threading;
using Microsoft.Automotive.Windows;
using Microsoft.Automotive.Windows.Controls;
using Microsoft.Automotive.Windows.Input;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using ELLEDEX.Automotive.StatusLine;
using ELLEDEX.Automotive.ManageBuildInfo;
using System.Xml.Serialization;

using Fenvilia;
using Fenvilia.Convergence.Logging;
using Fenvilia.Convergence.RegistryManager;
using Fenvilia.Convergence.Dtco;

//Telephony continuation method
namespace POTRApp
{
  public sealed partial class DriverHandling
  {
    /// <summary>
    /// Voice command grammar taken from the speech panel resources under
    /// GRM_002_DriverHandlingServicesGrammar; OnSpeechServiceStarted or InitializeGrammarReco sets
    /// it, and OnApplicationDeactivated unhooks and deactivates it.
    /// </summary>
    public Grammar _MainVRCGrammar;
    private NonVisualPanel _SpeechPanel;
    private Microsoft.Automotive.Windows.Window _mainWindow;
    /// <summary>
    /// One speech dialog field shared by all identification and state-change steps; each step
    /// replaces it with a new SpeechDialog, so an Ended handler that touches it acts on whichever
    /// dialog was created last.
    /// </summary>
    private SpeechDialog _DriverIDdialog;
    private NonVisualPanel _HmiPanel;
    private DisplayMessage _displayMessage;
    /// <summary>
    /// State picked by voice or by key scrolling but not yet confirmed; only ConfirmDriverState or
    /// ConfirmChangeDriverState_Recognition turn it into the tacho state, and SaveDriverData
    /// persists it.
    /// </summary>
    private hDriverState _tempDriverState;
    /// <summary>
    /// Digits collected during voice identification; DriverIDdialog_Ended keeps asking while it
    /// holds fewer than four entries, and ConfirmIDDriverState clears it after every confirmation
    /// attempt.
    /// </summary>
    private ArrayList _ArrayDriverIDRecognition;
    private DateTime _LastNetworkTime;
    /// <summary>
    /// UTC time captured at key-off by SetNetworkDateOnKeyOff; while it still holds the fixed
    /// default day, IsTimeoutDriverID declines to compute a timeout.
    /// </summary>
    private DateTime _LastValidDateTime;
    /// <summary>
    /// Highlighted entry of the key-driven state menu: 1 available, 2 driving, 3 resting, 4
    /// load/unload, as set by DriverStateMenu and cycled by ChangeDriverStateItemScrolling.
    /// </summary>
    private int _iSpecificMenuItem;
    /// <summary>
    /// Code the entered digits must match; VerifyDriverID replaces a null value or one that is not
    /// four characters long with "9999", which accepts any ID.
    /// </summary>
    private string _provisionedAllowedDriverID;
    private string _previousProvisionedDriverID;
    private string _speechCulture;
    /// <summary>
    /// State being left in the last tacho status event; the elapsed time since the previous mark is
    /// charged to it.
    /// </summary>
    public hDriverState _prevTachoDriverState;
    private C3DateTime _myC3DateTime;
    private DriverDistractionState _distractionState;

    /// <summary>
    /// Subscribers are attached and removed by the identification flow; UnLoadDriverHandlingMenu
    /// removes OnDriverHandlingMenuClicked from it.
    /// </summary>
    public event System.EventHandler<MenuItemEventArgs> DriverHandlingMenuClicked;
    /// <summary>
    /// Raised by OnDriverStatusChanged with the new and old driver IDs and calculated states when a
    /// tick finds a different state or a different driver.
    /// </summary>
    public event DriverStatusChangedEventHandler DriverStatusChanged;
    /// <summary>
    /// Live activity state used to charge elapsed time. Every assignment of NOT_VALID through this
    /// property, for example from DeleteSavedData or VerifyDriverID, leaves RESTING; only direct
    /// writes to the backing field skip that rule.
    /// </summary>
    public hDriverState CurrentTachoDriverState
    {
        get
        {
            return this._currentTachoDriverState;
        }
        set
        {
            // sblocco: non puo' mai andare unknown
            if (value == hDriverState.NOT_VALID) value = hDriverState.RESTING;
            // Logs only on a real change, so repeated assignments of the same state add nothing to
            // the log.
            if (_currentTachoDriverState != value)
            {
                this._currentTachoDriverState = value;
                LogManager.WriteLine("[DriverHandling::CurrentTachoDriverState] New status is " + _currentTachoDriverState.ToString());
            }
        }
    }


    /// <summary>
    /// Four entered digits, one per slot, allocated with length 4 in the constructor;
    /// CurrentDriverID and VerifyDriverID join them with no padding, so {1,2,3,4} reads as "1234"
    /// and all zeros reads as no driver.
    /// </summary>
    public int[] _driverID;
    /// <summary>
    /// Overwrites the four slots in order without any check; validation against the provisioned
    /// code happens only in VerifyDriverID.
    /// </summary>
    public void SetDriverID(int val1, int val2, int val3, int val4)
    {
        _driverID[0] = val1;
        _driverID[1] = val2;
        _driverID[2] = val3;
        _driverID[3] = val4;
    }
    /// <summary>
    /// True while the countdown set to 2 by OnPOTRKeyOff is above zero; CTRLDriverState lowers it
    /// once per tick, so it stays true until two timer ticks have passed after a key-off while
    /// activated.
    /// </summary>
    public bool WaitingForDriverActivityTriggerAtKeyOff
    {
        get
        {
            if (this._waitingForDriverActivityTriggerAtKeyOff != 0)
                return true;
            else
                return false;
        }
    }

        /// <summary>
        /// Gets or sets the driver ID selected by the user.
        /// </summary>
        private string CurrentDriverIDFromUserSelection
        {
            // Returns the raw field, which is "_" until the first assignment.
            get
            {
                return this._currentDriverIDFromUserSelection;
            }
            set
            {
                // The initial "_" marks "never assigned", so the first assignment (normally from
                // LoadDriverData) only stores the value. Later differing values call
                // OnDriverChanged, which records the outgoing ID as PreviousDriverID. Assigning
                // the value already held only stores it again.
                if ((this._currentDriverIDFromUserSelection != "_") && (this._currentDriverIDFromUserSelection != value))
                {
                    // A null old value is turned into an empty string so OnDriverChanged and the
                    // registry write it triggers always get a string.
                    if (this._currentDriverIDFromUserSelection == null) this._currentDriverIDFromUserSelection = string.Empty;
                    string newID = value;
                    if (newID == null) newID = string.Empty;
                    this.OnDriverChanged(newID, this._currentDriverIDFromUserSelection);
                }

                // Stored in every case, including the first assignment and unchanged values, which
                // ends the "_" state.
                this._currentDriverIDFromUserSelection = value;
            }
        
        }

        /// <summary>
        /// Gets ProvisionedAllowedDriverID attribute value.
        /// </summary>
        public string ProvisionedAllowedDriverID
        {
            get
            {
                return this._provisionedAllowedDriverID;
            }
            // Set from calibration in LoadDriverHandlingMenu, from saved data in LoadDriverData,
            // and forced to "9999" by VerifyDriverID when its length is not four.
            set
            {
                this._provisionedAllowedDriverID = value;
            }
        }

        /// <summary>
        /// Gets PreviousProvisionedAllowedDriverID attribute value.
        /// </summary>
        private string PreviousProvisionedAllowedDriverID
        {
            // Holds the provisioned code as it was at the start of the last VerifyDriverID call; a
            // failed match clears it to empty and DeleteSavedData sets it to null.
            get
            {
                return this._previousProvisionedDriverID;
            }
            set
            {
                this._previousProvisionedDriverID = value;
            }
        }
        /// <summary>
        /// Culture name reported when the speech service started; only OnSpeechServiceStarted sets
        /// it.
        /// </summary>
        public string SpeechCulture
        {
            get
            {
                return this._speechCulture;
            }
            set
            {

                this._speechCulture = value;
            }
        }
        /// <summary>
        /// Gets the singleton instance of DriverHandling.
        /// </summary>
        public static DriverHandling Instance
        {
            get
            {
                // Returns the shared instance held by the nested holder; the constructor runs
                // LoadDriverData and subscribes to key-off when that instance is created.
                return Nested.instance_DriverHandling;
            }
        }

        /// <summary>
        /// Called when application is activated.
        /// </summary>
        public void OnApplicationActivated(EventArgs e)
        {
            LogManager.WriteLine("[DriverHandling::Init]");

            // The DTCO handlers are linked and the counters zeroed before the timer is armed, so
            // the first tick measures only time spent after activation.
            LinkDTCOEvents();

            this.ResetDriverStatusTimings();
            // Sets the tick baseline; if _lastTickCount were still zero, the first
            // UpdateDriverStateTimings call would only set the baseline and charge nothing.
            this._lastTickCount = Environment.TickCount;
            // The first tick comes 60000 ms after activation and then every 60000 ms; on a later
            // activation the existing timer is re-armed instead of creating a second one.
            if (this._driverStateTimer == null)
                this._driverStateTimer = new System.Threading.Timer(new TimerCallback(this.CTRLDriverState), null, 60000, 60000);
            else
                this._driverStateTimer.Change(60000, 60000);

            PhoneAppDialer phoneDialer = PhoneAppDialer.Value;
            // An incoming call tears down any open identification dialog through
            // serviceDialer_Ring.
            phoneDialer.Ring += new PhoneAppNotificationEventHandler(serviceDialer_Ring);

            CalibrationManager.Instance.ConfigurationUpdated += new CalibrationManager.ConfigurationUpdatedEventHandler(OnConfigurationUpdated);

            // The driver menu and voice command exist only in MANDATORY identity mode; the
            // calibrated driver ID code becomes the provisioned code.
            if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverIdentity == (byte)ParametersOnBoardApplicationStruct.AppDriverIdentityType.MANDATORY)
            {
                this.RegisterVRCDriverHandlingMenu();
                this.LoadDriverHandlingMenu(CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverIdCode);
            }

            // DTCO driver data starts only after the handlers are linked, so its first events
            // already reach OnDriverChanged and OnTachoDriverStatusChange.
            Fenvilia.Convergence.Dtco.DTCODriverID.Instance.Start();
        }

        /// <summary>
        /// Called when application is deactivated.
        /// </summary>
        public void OnApplicationDeactivated(EventArgs e)
        {
            // The DTCO is stopped before the handlers are removed, so no status event arrives
            // halfway through teardown.
            Fenvilia.Convergence.Dtco.DTCODriverID.Instance.Stop();
            UnlinkDTCOEvents();

            this.UnLoadDriverHandlingMenu();
            // Deactivation also deletes the persisted driver data and resets ID and states, so the
            // next activation starts with no remembered driver.
            this.DeleteSavedData();

            if (this._MainVRCGrammar != null)
            {
                this._MainVRCGrammar.Recognition -= new EventHandler(OnDriverHandlingGrammarRecognition);
                this._MainVRCGrammar.Active = false;
            }
            // Clearing the flag lets the next OnSpeechServiceStarted or
            // RegisterVRCDriverHandlingMenu load the grammar again.
            this._bDHGrammarLoaded = false;

            // Change(-1, -1) disables the timer (Timeout.Infinite) without disposing it, so
            // OnApplicationActivated can re-arm the same instance.
            if (this._driverStateTimer != null)
                this._driverStateTimer.Change(-1, -1);
        }

        /// <summary>
        /// Check DTCO presence on the bus.
        /// </summary>
        private void DetectDTCO()
        {
            // The DTCO is tested only while the key is on; with the key off the value stays
            // NOT_DETECTED, so the next DTCOPresent read tries again. Errors are logged and leave
            // the value unchanged.
            PowerStatesManager ps = PowerStatesManager.Instance;
            //Should be done only if KeyOff has not been selected
            try
            {
                if (ps.IsKeyOn)
                {
                    if (Fenvilia.Convergence.Dtco.DTCODriverID.Instance != null)
                    {
                        if (Fenvilia.Convergence.Dtco.DTCODriverID.Instance.DTCOExists == true)
                            _IsDTCOPresent = hDTCODetectionValue.PRESENT;
                        else
                            _IsDTCOPresent = hDTCODetectionValue.NOT_PRESENT;
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[DriverHandling::DetectDTCO] Exception: " + e.Message);
            }
      }

    /// <summary>
        /// Gets DTCOPresent attribute value.
        /// </summary>
        public hDTCODetectionValue DTCOPresent
        {
            get
            {
                // Detection runs lazily on read; once PRESENT or NOT_PRESENT has been stored, this
                // property does not recompute it.
                if (this._IsDTCOPresent == hDTCODetectionValue.NOT_DETECTED)
                {
                    DetectDTCO();
                }
                return this._IsDTCOPresent;
            }
        }

        /// <summary>
        /// Gets CurrentDriverID attribute value.
        /// </summary>
        public string CurrentDriverID
        {
            get
            {
                try
                {
                    // A DTCO together with OPTIONAL identity returns the DTCO's driver 1 ID as it
                    // is. Every other case, including MANDATORY identity with a DTCO present,
                    // builds the ID from the four stored digits.
                    if (Fenvilia.Convergence.Dtco.DTCODriverID.Instance.DTCOExists == true)
                    {
                        // DTCO presente
                        if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverIdentity == (byte)ParametersOnBoardApplicationStruct.AppDriverIdentityType.OPTIONAL)
                        {
                            // IN MODALITÀ DI PROGRAMMAZIONE NON SI CONSIDERA IL DATO IN ARRIVO DA DTCO COME ATTENDIBILE
                            string driver1 = Fenvilia.Convergence.Dtco.DTCODriverID.Instance.CurrentDriver1ID;
                            return driver1;
                        }
                    }

                    // For example digits {0,4,2,7} give "0427"; {0,0,0,0} gives "0000", which
                    // means no driver and is returned as empty.
                    string driver = this._driverID[0].ToString() + this._driverID[1].ToString() + this._driverID[2].ToString() + this._driverID[3].ToString();
                    if (driver == "0000") driver = string.Empty;
                    return driver;
                }
                catch (Exception e)
                {
                    // Any failure here, such as the DTCO instance being unavailable, is reported
                    // as an empty ID, the same as "no driver".
                    LogManager.WriteLine("[DriverHandling::CurrentDriverID] Exception: " + e.Message);
                    return string.Empty;
                }
            }

        }
        /// <summary>
        /// Gets PreviousDriverID attribute value.
        /// </summary>
        public string PreviousDriverID
        {
            get
            {
                // The lock on this is also held by CurrentDriverStatus and by the synchronized
                // UpdateDriverStateTimings, so the timer thread and UI-side callers take turns.
                lock (this)
                {
                    // Null means not yet read; a missing or empty registry value is cached as "",
                    // so the registry is read again only while the field is null.
                    if (this._previousDriver1ID == null)
                    {
                        object obj = new Object();
                        RegistryMgr.ReadRegistry(Microsoft.Win32.Registry.LocalMachine,
                                                 @"Software\Fenvilia\Fenvilia_Convergence",
                                                 "PreviousDriverID",
                                                 out obj);
                        if ((obj != null) && (!string.IsNullOrEmpty((string)obj)))
                            this._previousDriver1ID = (string)obj;
                        else
                            this._previousDriver1ID = "";
                    }
                    return this._previousDriver1ID;
                }
            }

            set
            {
                lock (this)
                {
                    // Comparing through the getter first loads the cached value, so setting an
                    // unchanged ID causes no registry write.
                    if (this.PreviousDriverID != value)
                    {
                        this._previousDriver1ID = value;
                        RegistryMgr.WriteRegistry(Microsoft.Win32.Registry.LocalMachine,
                                                  @"Software\Fenvilia\Fenvilia_Convergence",
                                                  "PreviousDriverID",
                                                  value);
                    }
                }
            }
        }

        /// <summary>
        /// Gets CurrentDriverStatus attribute value.
        /// </summary>
        public hDriverState CurrentDriverStatus
        {
            get
            {
                lock (this)
                {
                    // NOT_VALID means nothing is cached, so the registry text is decoded
                    // case-insensitively through ToUpper. A missing, empty or unknown text leaves
                    // NOT_VALID, and the registry is read again on the next get.
                    if (this._currentCalculatedDriverState == hDriverState.NOT_VALID)
                    {
                        object obj = new Object();
                        RegistryMgr.ReadRegistry(Microsoft.Win32.Registry.LocalMachine,
                                                 @"Software\Fenvilia\POTR",
                                                 "CurrentDriverStatus",
                                                 out obj);
                        if (obj != null)
                        {
                            string s = (string)obj;
                            if (string.IsNullOrEmpty(s))
                            {
                                LogManager.WriteLine("[DriverHandling::CurrentDriverStatus] Driver status is empty in registry.");
                                this._currentCalculatedDriverState = hDriverState.NOT_VALID;
                            }
                            else
                            {
                                switch (s.ToUpper())
                                {
                                    case "AVAILABLE":
                                        this._currentCalculatedDriverState = hDriverState.AVAILABLE;
                                        break;
                                    case "RESTING":
                                        this._currentCalculatedDriverState = hDriverState.RESTING;
                                        break;
                                    case "WORKING":
                                        // The stored text "WORKING" corresponds to LOAD_UNLOAD,
                                        // the same pairing the setter uses when writing.
                                        this._currentCalculatedDriverState = hDriverState.LOAD_UNLOAD;
                                        break;
                                    case "DRIVING":
                                        this._currentCalculatedDriverState = hDriverState.DRIVING;
                                        break;
                                    default:
                                        {
                                            LogManager.WriteLine("[DriverHandling::CurrentDriverStatus] Unable to decode driver status from registry.");
                                            this._currentCalculatedDriverState = hDriverState.NOT_VALID;
                                        }
                                        break;
                                }
                            }
                        }
                        else
                        {
                            LogManager.WriteLine("[DriverHandling::CurrentDriverStatus] Driver status not available in registry.");
                            this._currentCalculatedDriverState = hDriverState.NOT_VALID;
                        }
                    }
                    LogManager.WriteLine("[DriverHandling::CurrentDriverStatus] Returning " + this._currentCalculatedDriverState + "...");
                    return this._currentCalculatedDriverState;
                }
            }

            set
            {
                lock (this)
                {
                    // Comparing through the getter can first load the registry value, so writing
                    // the state already stored does nothing; Monitor locks are reentrant, so
                    // calling the getter inside this lock is allowed.
                    if (this.CurrentDriverStatus != value)
                    {
                        LogManager.WriteLine("[DriverHandling::CurrentDriverStatus] Setting " + value + " while previous status was " +
                                             this._currentCalculatedDriverState + "...");
                        string sval = "";
                        switch (value)
                        {
                            case hDriverState.AVAILABLE:
                                sval = "AVAILABLE";
                                break;
                            case hDriverState.DRIVING:
                                sval = "DRIVING";
                                break;
                            case hDriverState.LOAD_UNLOAD:
                                sval = "WORKING";
                                break;
                            case hDriverState.RESTING:
                                sval = "RESTING";
                                break;
                            // NOT_VALID and any other state are written as an empty string, which
                            // the getter reads back as NOT_VALID.
                            default:
                                sval = "";
                                break;
                        }
                        RegistryMgr.WriteRegistry(Microsoft.Win32.Registry.LocalMachine,
                                                  @"Software\Fenvilia\POTR",
                                                  "CurrentDriverStatus",
                                                  sval);
                        hDriverState driverStatus = this._currentCalculatedDriverState;
                        this._currentCalculatedDriverState = value;
                    }
                }
            }
        }


    /// <summary>
    /// return true if we are showing the driverID menu
    /// </summary>
    public bool UserIsInteracting
    {
      get
      {
        // Mirrors _bStopCheckingMenuManagerThread, which DriverIDdialog_Ended and
        // ConfirmDriverState clear when the ID or state dialog finishes.
        return _bStopCheckingMenuManagerThread;

      }
    }

    public DateTime LastNetworkTime
    {
      // Network time taken at the last key-off; the fixed default day set by the constructor and
      // DeleteSavedData means no key-off time is known.
      get
      {
        return _LastNetworkTime;
      }
      set
      {
        _LastNetworkTime = value;
      }
    }

    /// <summary>
    /// Called when the internal TTS has started.
    /// </summary>
    public void OnStartingUp()
    {
      // Prepares everything that does not depend on activation: the hidden window, the speech,
      // culture and menu handlers, the HMI resources and the distraction monitor.
      Activation act = Activation.Instance;
        MenuManager mm = MenuManager.Instance;

      // The window stays hidden until an identification step calls RequestActivation; most ending
      // paths hide it again.
      _mainWindow = new Microsoft.Automotive.Windows.Window();
      _mainWindow.Hide();


      // The start event loads the voice grammar and the shutdown event clears _bDHGrammarLoaded,
      // so the grammar is registered again after a speech service restart.
      SpeechService.Started += new CultureChangedEventHandler(OnSpeechServiceStarted);
      SpeechService.Shutdown += new EventHandler(OnSpeechServiceShutdown);

      Application.Current.UICultureChanged += new CultureChangedEventHandler(OnUICultureChanged);

      //Gestisce la pressione dell'icona da done, memorizzando il codice autista e abilitando la part
      mm.DriverHandlingMenuClicked += new System.EventHandler<MenuItemEventArgs>(this.DriverIdentificationItem);
      // Resources must be loaded before any menu item, display message or grammar is fetched from
      // HMIPanel or SpeechPanel.
      MenuManager.Instance.LoadHMIResource(Application.Current.StartingDirectory);
      _distractionState = new DriverDistractionState();
      // A distraction only hides the window here; the spoken warning and closing of the menu are
      // done by DriverDistractionCheck.
      _distractionState.Notify += new DriverDistractionStateEventHandler(this.OnDriverDistractionStateChanged);
      this.ResetDriverStatusTimings();
    }

    public void CTRLDriverState(object stateInfo)
    {
        // Timer callback: it first charges the time since the last mark to the current tacho
        // state, then derives a state from the four counters and zeroes them, so each tick judges
        // only the interval since the previous tick.
        try
        {
            this.UpdateDriverStateTimings(this.CurrentTachoDriverState);
            LogManager.WriteLine("[" + this.GetType().Name + "::" +
                                       System.Reflection.MethodInfo.GetCurrentMethod().Name +
                                       "] AvailableTime " + this._availableTime.ToString());
            LogManager.WriteLine("[" + this.GetType().Name + "::" +
                                      System.Reflection.MethodInfo.GetCurrentMethod().Name +
                                      "] DrivingTime " + this._drivingTime.ToString());
            LogManager.WriteLine("[" + this.GetType().Name + "::" +
                                      System.Reflection.MethodInfo.GetCurrentMethod().Name +
                                      "] RestingTime " + this._restingTime.ToString());
            LogManager.WriteLine("[" + this.GetType().Name + "::" +
                                      System.Reflection.MethodInfo.GetCurrentMethod().Name +
                                      "] WorkingTime " + this._workingTime.ToString());

            hDriverState newState = hDriverState.NOT_VALID;
            long timeMax;

            // Any driving time wins outright. Otherwise AVAILABLE is the default, RESTING replaces
            // it only when strictly larger, and LOAD_UNLOAD wins ties with the current maximum.
            // Example: available 20000, resting 30000, working 30000 first gives RESTING, then
            // 30000 >= 30000 gives LOAD_UNLOAD.
            if (this._drivingTime > 0)
                newState = hDriverState.DRIVING;
            else
            {
                newState = hDriverState.AVAILABLE;
                timeMax = this._availableTime;

                if (this._restingTime > this._availableTime)
                {
                    newState = hDriverState.RESTING;
                    timeMax = this._restingTime;
                }
                if (this._workingTime >= timeMax)
                    newState = hDriverState.LOAD_UNLOAD;
            }

            bool bError = false;
            // Negative counters or a total under 35000 mark the interval as unusable; all zeros,
            // for example, would pick LOAD_UNLOAD (0 >= 0), but the total check blocks it.
            if ((this._drivingTime < 0) || (this._availableTime < 0) || (this._restingTime < 0) || (this._workingTime < 0))
                bError = true;
            else if ((this._drivingTime + this._availableTime + this._restingTime + this._workingTime) < 35000)
                bError = true;
            if (bError)
                LogManager.WriteLine("[" + this.GetType().Name + "::" + 
                                     System.Reflection.MethodInfo.GetCurrentMethod().Name + "] Error in timing values!");

            // The counters are zeroed even on error, so a bad interval does not carry into the
            // next tick.
            this.ResetDriverStatusTimings();

            if (!bError)
            {
                // Fires when the state changed or the driver differs from the last one notified.
                // The event is raised before CurrentDriverStatus and PreviousDriverID are updated,
                // so handlers get the old driver; updating PreviousDriverID afterwards keeps the
                // next tick from firing again.
                if ((newState != this.CurrentDriverStatus) || (this.PreviousDriverID != this.CurrentDriverID))
                {
                    hDriverState nextState = newState;
                    hDriverState currState = this.CurrentDriverStatus;
                    this.OnDriverStatusChanged(nextState, currState);
                    this.CurrentDriverStatus = newState;
                    this.PreviousDriverID = this.CurrentDriverID;
                }
                string curDrv = this.CurrentDriverID;
                if (string.IsNullOrEmpty(curDrv))
                    curDrv = "N/A";
                LogManager.WriteLine("[" + this.GetType().Name + "::" +
                                           System.Reflection.MethodInfo.GetCurrentMethod().Name +
                                           "] DriverID:" + curDrv + "; calculated driver state: " +
                                           this.CurrentDriverStatus.ToString());
            }
            // Counts down the two ticks set by OnPOTRKeyOff; it also counts down on ticks with a
            // timing error.
            if (this._waitingForDriverActivityTriggerAtKeyOff > 0)
                this._waitingForDriverActivityTriggerAtKeyOff--;
        }
        catch (Exception e)
        {
            // Exceptions are only logged, and the next tick runs as usual.
            LogManager.WriteLine("[" + this.GetType().Name + "::" +
                                       System.Reflection.MethodInfo.GetCurrentMethod().Name +
                                       "] Exception: " + e.Message + " * " + e.StackTrace);
        }
    }

    private void ResetDriverStatusTimings()
    {
        // Only the four counters are zeroed; _lastTickCount is kept, so time keeps being measured
        // from the last mark.
        LogManager.WriteLine("[" + this.GetType().Name + "::" +
                                 System.Reflection.MethodInfo.GetCurrentMethod().Name + "] ");
        this._drivingTime = 0;
        this._availableTime = 0;
        this._restingTime = 0;
        this._workingTime = 0;
    }

    /// <summary>
    /// Called when tacho driver activity changes.
    /// </summary>
    public void OnTachoDriverStatusChange(int NewStatus, int OldStatus)
    {
        LogManager.WriteLine("[DriverHandling::OnTachoDriverStatusChange] Tacho driver status changed from \"" + OldStatus + "\" to \"" + NewStatus + "\".");
        // With the INSERTED activity setting, tacho status events change nothing here and the
        // state is entered by the driver through the menus.
        if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverActivity != (byte)ParametersOnBoardApplicationStruct.AppDriverActivityType.INSERTED)
        {
            // status: NEW
          switch (NewStatus)
          {
            // Raw status 0..3 maps to resting, available, load/unload and driving; any other value
            // becomes NOT_VALID, which the setter stores as RESTING.
            case 0: this.CurrentTachoDriverState = hDriverState.RESTING; break;
            case 1: this.CurrentTachoDriverState = hDriverState.AVAILABLE; break;
            case 2: this.CurrentTachoDriverState = hDriverState.LOAD_UNLOAD; break;
            case 3: this.CurrentTachoDriverState = hDriverState.DRIVING; break;
            default: this.CurrentTachoDriverState = hDriverState.NOT_VALID; break;
          }

            // status: OLD
          switch (OldStatus)
          {
            // The old status goes to the field directly, so NOT_VALID stays NOT_VALID here and the
            // timing update below charges nothing to any counter.
            case 0: _prevTachoDriverState = hDriverState.RESTING; break;
            case 1: _prevTachoDriverState = hDriverState.AVAILABLE; break;
            case 2: _prevTachoDriverState = hDriverState.LOAD_UNLOAD; break;
            case 3: _prevTachoDriverState = hDriverState.DRIVING; break;
            default: _prevTachoDriverState = hDriverState.NOT_VALID; break;
          }
          
          
          // The time since the last mark is charged to the state being left; a change from 3 to 0,
          // for example, adds the elapsed ticks to driving time.
          UpdateDriverStateTimings(_prevTachoDriverState);

        }
    }

        private void OnDriverStatusChanged(hDriverState nextState, hDriverState currState)
        {
            // Passes CurrentDriverID and PreviousDriverID as they read at call time; an exception
            // from a subscriber is logged so the calling tick can finish.
            LogManager.WriteLine("[DriverHandling::OnDriverStatusChanged] Calculated driver status changed from \"" + currState + "\" to \"" + nextState + "\".");
            try
            {
                if (this.DriverStatusChanged != null)
                    DriverStatusChanged(this.CurrentDriverID, this.PreviousDriverID, nextState, currState);
                else
                    LogManager.WriteLine("[DriverHandling::OnDriverStatusChanged] Warning: no entity is registered for notification!");
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[DriverHandling::OnDriverStatusChanged] Exception: " + e.Message);
            }
        }

        public void OnDriverChanged(string newDriverID, string oldDriverID)
        {
            // Also serves as the DTCO driver-change handler in OPTIONAL mode; it only stores the
            // old ID as PreviousDriverID in the registry, and the next CTRLDriverState compares
            // that with CurrentDriverID to report a driver change.
            LogManager.WriteLine("[DriverHandling::OnDriverChanged] Driver changed from : \"" + oldDriverID + "\" to \"" + newDriverID + "\".");
            this.PreviousDriverID = oldDriverID;
        }

        /// <summary>
        /// Fired when culture is changed.
        /// </summary>
        private void OnUICultureChanged(object sender, CultureChangedEventArgs e)
        {
            Activation act = Activation.Instance;

            LogManager.WriteLine(" OnUICultureChanged 'DriverHandlingMenu'");
            // Unloading comes before the resource reload, so the removal looks up the same menu
            // item object that was added; the menu is then rebuilt from the new resources only
            // when activated and MANDATORY.
            this.UnLoadDriverHandlingMenu();
            MenuManager.Instance.LoadHMIResource(Application.Current.StartingDirectory); 
            if (act.IsActivated && 
                (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverIdentity == (byte)ParametersOnBoardApplicationStruct.AppDriverIdentityType.MANDATORY))
                this.LoadDriverHandlingMenu(CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverIdCode);

        }

        private void OnSpeechServiceStarted(object sender, CultureChangedEventArgs e)
        {
            // Records the speech culture and reloads resources, so the grammar fetched below
            // belongs to the culture just reported.
            this.SpeechCulture = e.Culture.Name;
            Activation act = Activation.Instance;

            MenuManager.Instance.LoadHMIResource(Application.Current.StartingDirectory);      

            if (Fenvilia.Convergence.Dtco.DTCODriverID.Instance.DTCOExists == false)
                LogManager.WriteLine("[DriverHandling::OnSpeechServiceStarted] -- No DTCO");
            else
                LogManager.WriteLine("[DriverHandling::OnSpeechServiceStarted] -- DTCO available");

            LogManager.WriteLine("[DriverHandling::OnSpeechServiceStarted] DriverHandling _MainVRCGrammar.Commit();+");
            // Registers only when activated and not yet loaded, so repeated start events do not
            // add duplicate Recognition handlers.
            if (act.IsActivated && (this._bDHGrammarLoaded == false))
            {
                //Si riregistra gli eventi se prima è stato spento e poi riacceso (OnSpeechServiceStopped preventivo)
                if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverIdentity == (byte)ParametersOnBoardApplicationStruct.AppDriverIdentityType.MANDATORY)   
                {
                    if (MenuManager.Instance.SpeechPanel != null)
                    {
                        // The grammar object comes from the speech panel resources, so it must be
                        // fetched after LoadHMIResource above.
                        this._MainVRCGrammar = ((Grammar)(((Hashtable)(MenuManager.Instance.SpeechPanel.Resources))[("GRM_002_DriverHandlingServicesGrammar")]));
                        this._MainVRCGrammar.Recognition += new EventHandler(OnDriverHandlingGrammarRecognition);
                        this._MainVRCGrammar.Commit();
                        _bDHGrammarLoaded = true;
                    }
                }
            }
            LogManager.WriteLine("[DriverHandling::OnSpeechServiceStarted] DriverHandling _MainVRCGrammar.Commit();-");
        }

        private void OnDriverHandlingGrammarRecognition(object sender, EventArgs e)
        {
            // The voice command starts the spoken flow; the end of the prompt leads through
            // myAnn_Ended to DriverIdentificationItem2.
            this._bVoiceActivated = true;
            this.ReadString((string)((Hashtable)(MenuManager.Instance.SpeechPanel.Resources))[("TTS_016_DatiAutista")]);
            
        }

        private void OnSpeechServiceShutdown(object sender, EventArgs e)
        {
            // Only the flag is cleared; the grammar reference and its handler stay attached until
            // the next registration replaces them.
            this._bDHGrammarLoaded = false;
        }


        public object InitializeGrammarReco(object arg)
        {
            // Runs on the UI context through Context.Invoke and returns arg unchanged, as
            // UIContextOperationCallback requires.
            Thread.Sleep(500);
            Application.Current.MainWindow.RequestActivation();
            
            this._MainVRCGrammar = ((Grammar)(((Hashtable)(MenuManager.Instance.SpeechPanel.Resources))[("GRM_002_DriverHandlingServicesGrammar")]));
            // Removing before adding keeps exactly one Recognition subscription even when this
            // runs more than once on the same grammar.
            this._MainVRCGrammar.Recognition -= new EventHandler(OnDriverHandlingGrammarRecognition);
            this._MainVRCGrammar.Recognition += new EventHandler(OnDriverHandlingGrammarRecognition);
            Display display = Display.Instance;
            // The commit goes through Display.SafeGrammarCommit, and only then is the grammar
            // marked loaded and activated before the speech service is initialised.
            display.SafeGrammarCommit(this._MainVRCGrammar);
            this._bDHGrammarLoaded = true;
            this._MainVRCGrammar.Active = true;
            SpeechService.Initialize();
            return arg;
        }


        private void RegisterVRCDriverHandlingMenu()
        {
            // Needs the speech panel and no grammar loaded yet; the flag is set after Invoke
            // returns, so a second call does nothing.
            if ((MenuManager.Instance.SpeechPanel != null) && (!this._bDHGrammarLoaded))
            {
                Application.Current.Context.Invoke(new UIContextOperationCallback(this.InitializeGrammarReco), null);
                this._bDHGrammarLoaded = true;
            }
        }
       

        private object SetActiveVRCGrammarToFalse(object arg)
        {
            // Runs on the UI context through Invoke from RemoveVRCDriverHandlingMenu.
            this._MainVRCGrammar.Active = false;
            return arg;
        }
        
        private void OnConfigurationUpdated(CalibrationParametersStruct oldCalibration)
        {
            // Menu and voice command follow the new identity mode: MANDATORY adds them and any
            // other mode removes them.
            if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverIdentity == (byte)ParametersOnBoardApplicationStruct.AppDriverIdentityType.MANDATORY)
            {
                this.LoadDriverHandlingMenu(CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverIdCode); 
                this.RegisterVRCDriverHandlingMenu();
            }
            else   
            {
                this.UnLoadDriverHandlingMenu();
                this.RemoveVRCDriverHandlingMenu();
            }
            
            // Unlinking first clears _bDTCOEventsLinked; without it LinkDTCOEvents would skip, and
            // handlers would not follow the new identity and activity settings.
            UnlinkDTCOEvents();
            LinkDTCOEvents();
        }

        private void RemoveVRCDriverHandlingMenu()
        {
            // Without a loaded grammar there is nothing to remove; otherwise the handler is
            // dropped here and deactivation runs on the UI context.
            if (!this._bDHGrammarLoaded) return;
                if (this._MainVRCGrammar != null)
                    this._MainVRCGrammar.Recognition -= new EventHandler(OnDriverHandlingGrammarRecognition);
                Application.Current.Context.Invoke(new UIContextOperationCallback(this.SetActiveVRCGrammarToFalse), null);
                this._bDHGrammarLoaded = false;

            }
      
        public void LoadDriverHandlingMenu(string SelDriverID)
        {
            // OPTIONAL identity never shows the menu, and the provisioned code is then left
            // unchanged too.
            if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverIdentity == (byte)ParametersOnBoardApplicationStruct.AppDriverIdentityType.OPTIONAL)
                return;

            //If ID is zero set default calibration values.
            if (SelDriverID == "0000")
            {
                // A "0000" code is stored as the provisioned code and the menu is removed;
                // VerifyDriverID then treats it as an ordinary four-character code.
                this.ProvisionedAllowedDriverID = SelDriverID;
                UnLoadDriverHandlingMenu();
                this._bDHMenuLoaded = false;
            }
            else if (this._bDHMenuLoaded)
            {
                // Already loaded: only a non-empty code updates the provisioned ID, and the menu
                // item is not added twice.
                if (SelDriverID != null)
                    if (SelDriverID.Length > 0)
                        this.ProvisionedAllowedDriverID = SelDriverID;
            }
            else
            {
                LogManager.WriteLine("[Messages::LoadDriverHandlingMenu] Loading Driver ID menu");
                MenuItem driverHandlingMenu = null;

                // The menu item comes from the HMI resources; item 6 is then looked up to attach
                // the click handler, the same item UnLoadDriverHandlingMenu detaches from.
                MainMenu.Current.MenuItems.Add((MenuItem)MenuManager.Instance.HMIPanel.FindResource("DriverHandlingMenu"));
                driverHandlingMenu = MainMenu.Current.FindItem(6);
                driverHandlingMenu.Click += new MenuItemEventHandler(this.DriverHandlingMenuClick);
                this._bDHMenuLoaded = true;
                LogManager.WriteLine("[Messages::LoadDriverHandlingMenu] Driver ID menu loaded");
                if (SelDriverID != null)
                    if (SelDriverID.Length > 0)
                        this.ProvisionedAllowedDriverID = SelDriverID;

                // Saving here persists the new provisioned code, so LoadDriverData restores it at
                // the next start.
                this.SaveDriverData();
            }
          
        }
        private void OnDriverHandlingMenuClicked(object sender, MenuItemEventArgs e)
        {
            // Voice variant of the menu click: sets _bVoiceActivated before entering the shared
            // identification entry point.
            this._bVoiceActivated = true;
            this.DriverIdentificationItem(sender, null);    
        }
        public void LoadDriverHandlingMenu()
        {
            // Passing "" loads the menu without touching the provisioned code, since empty codes
            // are ignored.
            this.LoadDriverHandlingMenu("");
        }

        public void UnLoadDriverHandlingMenu()
        {
            // Guarded by _bDHMenuLoaded, so repeated calls remove the menu only once.
            if (!this._bDHMenuLoaded)
                return;
            MenuItem driverHandlingMenu = null;
            LogManager.WriteLine("[Messages::UnLoadDriverHandlingMenu] Removing Driver ID menu");
            driverHandlingMenu = MainMenu.Current.FindItem(6);
            if (driverHandlingMenu != null)
                driverHandlingMenu.Click -= new MenuItemEventHandler(this.DriverHandlingMenuClick);
            this.DriverHandlingMenuClicked -= new EventHandler<MenuItemEventArgs>(this.OnDriverHandlingMenuClicked);
            MainMenu.Current.MenuItems.Remove((MenuItem)MenuManager.Instance.HMIPanel.FindResource("DriverHandlingMenu"));
            LogManager.WriteLine("[DriverHandling::UnLoadDriverHandlingMenuMenu] Driver ID menu removed");
            this._bDHMenuLoaded = false;
        }

        private void serviceDialer_Ring(object sender, PhoneAppNotificationEventArgs e)
        {
            try
            {
                // An incoming call closes any identification dialog, shows the main menu and hides
                // the window; any failure is logged and the call handling continues.
                KillDriverIDMenu();
                MainMenu.Current.Show(false, true);
                _mainWindow.Hide();
            }
            catch
            {
                LogManager.WriteLine("[DriverHandling::serviceDialer_Ring] Exception killing Driver Id Dialog");
            }
        }

        public void DriverHandlingMenuClick(object sender, MenuItemEventArgs e)
        {
            // A plain menu click runs the key-driven flow by clearing _bVoiceActivated.
            this._bVoiceActivated = false;
            this.DriverIdentificationItem(sender, null);
        }
     

    #region Private
        /// <summary>
        /// Per-state counters in Environment.TickCount milliseconds, filled by
        /// UpdateDriverStateTimings and zeroed by ResetDriverStatusTimings after each
        /// CTRLDriverState evaluation.
        /// </summary>
        public long _drivingTime = 0;
        public long _availableTime = 0;
        public long _restingTime = 0;
        public long _workingTime = 0;
        /// <summary>
        /// Zero means no baseline yet, so the next UpdateDriverStateTimings only records the
        /// current tick count.
        /// </summary>
        private int _lastTickCount = 0;
        /// <summary>
        /// Cache for CurrentDriverStatus; NOT_VALID means the next read goes to the registry.
        /// </summary>
        public hDriverState _currentCalculatedDriverState = hDriverState.NOT_VALID;
        private hDriverState _currentTachoDriverState = hDriverState.RESTING;
        private bool _keyOffTriggerRemains = false;
        public bool _bDHMenuLoaded = false;
        private bool _bDHGrammarLoaded = false;
        private bool _bCancelID = false;
        private bool _bStopCheckingMenuManagerThread = false;
        private bool _bEventsRegistered = false;
        private hDriverStateMachine _StateMachine = hDriverStateMachine.IDLE;
        /// <summary>
        /// Chooses the spoken flow (true) or the key flow (false); set by the two menu click
        /// handlers and by the voice command.
        /// </summary>
        private bool _bVoiceActivated = true;
        private bool _Rico = false;
        private bool _StateRecognized = false;
        private bool _bIdConfirm = false;
        private bool _bDTCOEventsLinked = false;
        private bool _bIdentificazioneAutistaconclusa = false;
        public System.Threading.Timer _driverStateTimer = null;
        private string _previousDriver1ID = null;
        /// <summary>
        /// Key-off countdown in timer ticks; read through WaitingForDriverActivityTriggerAtKeyOff.
        /// </summary>
        private int _waitingForDriverActivityTriggerAtKeyOff = 0;
        /// <summary>
        /// "_" means never assigned; see CurrentDriverIDFromUserSelection.
        /// </summary>
        private string _currentDriverIDFromUserSelection = "_";
        /// <summary>
        /// NOT_DETECTED means DetectDTCO has not yet produced a result.
        /// </summary>
        private hDTCODetectionValue _IsDTCOPresent = hDTCODetectionValue.NOT_DETECTED;

        public DriverHandling()
        {
            LogManager.WriteLine("[DriverHandling::DriverHandling]");
            Fenvilia.Convergence.Dtco.DTCODriverID dtco = Fenvilia.Convergence.Dtco.DTCODriverID.Instance;
            this._myC3DateTime = C3DateTime.Instance;
            _currentTachoDriverState = hDriverState.RESTING;
            this._tempDriverState = hDriverState.NOT_VALID;
            // The digit array must exist before LoadDriverData copies saved digits into it.
            this._driverID = new int[4];
            this._ArrayDriverIDRecognition = new ArrayList();
            // The fixed default day means no key-off network time is known; IsTimeoutDriverID then
            // returns false.
            this._LastNetworkTime = new DateTime(2000,1,1,0,0,0);
            // Loading runs while the user-selection field still holds "_", so restoring the saved
            // selection does not fire OnDriverChanged.
            this.LoadDriverData();
            PowerStatesManager ps = PowerStatesManager.Instance;
            // Removing before adding leaves one key-off subscription per instance.
            ps.POTRKeyOff -= new PowerStatesManager.KeyOffEventHandler(OnPOTRKeyOff);
            ps.POTRKeyOff += new PowerStatesManager.KeyOffEventHandler(OnPOTRKeyOff);
        }

        public void ResetDriverID()
        {
            LogManager.WriteLine("[DriverHandling::ResetDriverID] Resetting Driver Id");
            // With all digits zero, CurrentDriverID reports no driver unless the DTCO supplies
            // one.
            _driverID[0] = 0;
            _driverID[1] = 0;
            _driverID[2] = 0;
            _driverID[3] = 0;
        }

        public void ResetDriverState()
        {
            LogManager.WriteLine("[DriverHandling::ResetDriverState]");
            // With a DTCO, the raw driver 1 status is cast straight to hDriverState; without one
            // the setter turns NOT_VALID into RESTING. The pending choice is cleared either way.
            if (Fenvilia.Convergence.Dtco.DTCODriverID.Instance.DTCOExists == true)
                this.CurrentTachoDriverState = (hDriverState)Fenvilia.Convergence.Dtco.DTCODriverID.Instance.CurrentDriver1Status;
            else
                this.CurrentTachoDriverState = hDriverState.NOT_VALID;
            _tempDriverState = hDriverState.NOT_VALID;
          
        }

        /// <summary>
        /// Sets all events handler for Dtco
        /// </summary>
        public void LinkDTCOEvents()
        {
            LogManager.WriteLine("[DriverHandling::LinkDTCOEvents]");

            try
            {
                Fenvilia.Convergence.Dtco.DTCODriverID dtco = Fenvilia.Convergence.Dtco.DTCODriverID.Instance;

                // Guarded by _bDTCOEventsLinked, which is set even when neither event was wanted,
                // so a settings change needs UnlinkDTCOEvents first, as OnConfigurationUpdated
                // does.
                if (!_bDTCOEventsLinked)
                {
                    // Driver changes come from the DTCO only in OPTIONAL identity mode; removing
                    // before adding keeps a single subscription.
                    if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverIdentity == (byte)ParametersOnBoardApplicationStruct.AppDriverIdentityType.OPTIONAL)
                    {
                        dtco.Driver1ChangeEvent -= new Fenvilia.Convergence.Dtco.DTCODriverID.DriverChangeHandler(this.OnDriverChanged);
                        dtco.Driver1ChangeEvent += new Fenvilia.Convergence.Dtco.DTCODriverID.DriverChangeHandler(this.OnDriverChanged);
                        LogManager.WriteLine("[DriverHandling::LinkDTCOEvents] DTCO DriverChangeHandler registered");
                    }


                    // Status changes are taken from the DTCO only when the activity setting is
                    // TACHO.
                    if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverActivity == (byte)ParametersOnBoardApplicationStruct.AppDriverActivityType.TACHO)
                    {
                        dtco.Driver1StatusChangeEvent -= new Fenvilia.Convergence.Dtco.DTCODriverID.DriverStatusChangeHandler(this.OnTachoDriverStatusChange);
                        dtco.Driver1StatusChangeEvent += new Fenvilia.Convergence.Dtco.DTCODriverID.DriverStatusChangeHandler(this.OnTachoDriverStatusChange);
                        LogManager.WriteLine("[DriverHandling::LinkDTCOEvents] DTCO DriverStatusChangeHandler registered");
                    }
                    this._bDTCOEventsLinked = true;
                }
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[DriverHandling::LinkDTCOEvents] Exception: " + e.Message);
                LogManager.WriteLine("[DriverHandling::LinkDTCOEvents] Stack: " + e.StackTrace);
            }

        }

        /// <summary>
        /// Unsets all events handler for Dtco
        /// </summary>
        public void UnlinkDTCOEvents()
        {
            LogManager.WriteLine("[DriverHandling::UnlinkDTCOEvents]");


        
            try
            {
                Fenvilia.Convergence.Dtco.DTCODriverID dtco = Fenvilia.Convergence.Dtco.DTCODriverID.Instance;
          
                if (dtco != null)
                {
                    // Both handlers are removed whatever the current settings; removing a delegate
                    // that was never added leaves the event unchanged.
                    dtco.Driver1ChangeEvent -= new Fenvilia.Convergence.Dtco.DTCODriverID.DriverChangeHandler(this.OnDriverChanged);
                    dtco.Driver1StatusChangeEvent -= new Fenvilia.Convergence.Dtco.DTCODriverID.DriverStatusChangeHandler(this.OnTachoDriverStatusChange);

                }
                // Clearing the flag lets the next LinkDTCOEvents subscribe again.
                this._bDTCOEventsLinked = false;
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[DriverHandling::UnlinkDTCOEvents] Exception: " + e.Message);
            }

        }

        /// <summary>
        /// Save Driver data on disk 
        /// </summary>
        public void SaveDriverData()
        {
            try
            {

                // Snapshot of digits, tacho state, provisioned code, pending choice and user
                // selection; LoadDriverData reads these same members back.
                DriverDataToSave dataToSave = new DriverDataToSave();
                dataToSave.DriverId = new int[4];
                for (int i = 0; i < 4; i++)
                    dataToSave.DriverId[i] = this._driverID[i];
                dataToSave.DriverState = this.CurrentTachoDriverState;
                dataToSave.IdAutistaDaCc = this.ProvisionedAllowedDriverID;
                dataToSave.TempDriverState = this._tempDriverState;
                dataToSave.IdAutistaCorrente = this.CurrentDriverIDFromUserSelection;

                // File.Create replaces any earlier file; a failure is only logged, leaving the
                // previous file or none.
                using (Stream writer = File.Create(@"\POTR\POTRDriverData.xml"))
                {
                    XmlSerializer xml = new XmlSerializer(typeof(DriverDataToSave));
                    xml.Serialize(writer, dataToSave);
                    writer.Close();
                }
            }

            catch(Exception e)
            {
                LogManager.WriteLine("[DriverHandling::SaveDriverData] Cannot save Driver data :" + e.Message.ToString());
            }
        }

        /// <summary>
        /// Delete Driver data from disk
        /// </summary>
        public void DeleteSavedData()
        {


            try
            {
                                
                // Removing the file means the next LoadDriverData finds nothing and keeps the
                // defaults.
                if(File.Exists("\\POTR\\POTRDriverData.xml"))
                    File.Delete("\\POTR\\POTRDriverData.xml");

                // Assigning NOT_VALID through the property leaves RESTING; ResetDriverState below
                // may then replace it with the DTCO status.
                CurrentTachoDriverState = hDriverState.NOT_VALID;
                _tempDriverState = hDriverState.NOT_VALID;
                PreviousProvisionedAllowedDriverID = null;
                ResetDriverID();
                ResetDriverState();
                _LastNetworkTime = new DateTime(2000,1,1,0,0,0);
            }

            catch (Exception e)
            {
                LogManager.WriteLine("[DriverHandling::DeleteSavedData] Cannot delete old Driver data:" + e.Message.ToString());
            }

        }

        /// <summary>
        /// Load Driver data from disk
        /// </summary>
        public void LoadDriverData()
        {
            // Called from the constructor; a missing or unreadable file ends in the catch and
            // keeps the defaults.
            try
            {
                DriverDataToSave loadedData = new DriverDataToSave();
                XmlSerializer xml = new XmlSerializer(typeof(DriverDataToSave));

                using (Stream reader = new FileStream(@"\POTR\POTRDriverData.xml", FileMode.Open))
                {
                    loadedData = (DriverDataToSave)xml.Deserialize(reader);
                    reader.Close();
                }

                // The digits are copied before the other members, so a failure later in the load
                // leaves the digits already restored.
                for (int i = 0; i < 4; i++)
                    this._driverID[i] = loadedData.DriverId[i];
                this.CurrentTachoDriverState = loadedData.DriverState;
                this.ProvisionedAllowedDriverID = loadedData.IdAutistaDaCc;
                this._tempDriverState = loadedData.TempDriverState;
                // Assigned last; when the field still holds "_", this store does not trigger
                // OnDriverChanged.
                this.CurrentDriverIDFromUserSelection = loadedData.IdAutistaCorrente;

                string tm = "[DriverHandling::LoadDriverData] driver Data loaded";
                LogManager.WriteLine(tm);
            }
            catch
            {
                LogManager.WriteLine("[DriverHandling::LoadDriverData] Cannot load old Driver data");
            }

        }

        public void SetNetworkDateOnKeyOff()
        {
            C3DateTime C3DateTimeInstance = C3DateTime.Instance;

            // Records the network time at key-off, which IsTimeoutDriverID later subtracts from
            // the current network time.
            this.LastNetworkTime =C3DateTimeInstance.ActualNetworkTime;
            this._LastValidDateTime = new DateTime(2000, 1, 1);
          
            // A UTC time is taken only when the time source is beyond NO_SOURCE and the value is
            // nonzero; it is read as a Windows file time in UTC. Otherwise the fixed default day
            // stays, and IsTimeoutDriverID returns false.
            if (((byte)this._myC3DateTime.DateTimeSource > (byte)enumTimeSource.NO_SOURCE) && (this._myC3DateTime.CurrentUTCTime != 0))
                this._LastValidDateTime = DateTime.FromFileTimeUtc((long)this._myC3DateTime.CurrentUTCTime);
            else
                LogManager.WriteLine("[DriverHandling::SetNetworkDateOnKeyOff] Cannot set network date (key off or wrong CurrentUTCTime)");

            LogManager.WriteLine("[DriverHandling::SetNetworkDateOnKeyOff] Network Time: " + this.LastNetworkTime.ToLongDateString() + " " + this.LastNetworkTime.ToLongTimeString());
        }

        public bool IsTimeoutDriverID()
        {
            // With no key-off network time there is nothing to measure from, so no timeout is
            // reported.
            if (this.LastNetworkTime.Year == 2000 && this.LastNetworkTime.Month == 1 && this.LastNetworkTime.Day == 1)
            {
                LogManager.WriteLine("[DriverHandling::IsTimeoutDriverID] Can't calculate Driver ID timeout");
                //Do not manage timeout
                return false;
            }

            // A key-off without a valid UTC time also blocks the timeout, even when a network time
            // was recorded.
            if (_LastValidDateTime.Year == 2000 && _LastValidDateTime.Month == 1 && _LastValidDateTime.Day == 1)
            {
              LogManager.WriteLine("[DriverHandling::IsTimeoutDriverID] Can't calculate Driver ID timeout (bis)");
              //Do not manage timeout
              return false;
            }

            
            DateTime networkTime = new DateTime();
            C3DateTime C3DateTimeInstance = C3DateTime.Instance;

            networkTime = C3DateTimeInstance.ActualNetworkTime;
            LogManager.WriteLine("[DriverHandling::IsTimeoutDriverID] Actual Network Time: " + networkTime.ToLongDateString() + " " + networkTime.ToLongTimeString());

            // A current network time still on the default day means no valid time yet; returning
            // false lets a later call decide.
            if (networkTime.Year == 2000 && networkTime.Month == 1 && networkTime.Day == 1)
            {

                //If actual network time is invalid return a false in order to make POTR waiting for a valid network time
                // Before calculating timeout
                return false;
            }

            else
            {
                //Calculate difference
                TimeSpan TimeoutCounter = new TimeSpan();
                TimeoutCounter = networkTime - this.LastNetworkTime;
                LogManager.WriteLine("[DriverHandling::IsTimeoutDriverID] Difference between times: " + TimeoutCounter.TotalMinutes.ToString() + " minutes");

                // Strictly greater: with a timeout of 30 minutes, 30.5 minutes since key-off gives
                // true and exactly 30 gives false.
                if (TimeoutCounter.TotalMinutes > POTRApplicationParameters.DriverIdKeyOffTimeout)
                    return true;
                else
                    return false;
            }
        }

        private void ConfirmIDdialog_Cancelled(object sender, EventArgs e)
        {
            // One-shot handler; the error flow runs only when ConfirmIDDriverState has not set
            // _bIdConfirm, and unlike the Ended path it also beeps.
            _DriverIDdialog.Cancel -= new EventHandler(ConfirmIDdialog_Cancelled);
            if (!(this._bIdConfirm))
            {
                Display display = Display.Instance;
                display.PlayBeep();
                //Error Flow
                ResetDriverID();
                ResetDriverState();
                _mainWindow.Hide();
            }
        }

        private void ConfirmIDdialog_Ended(object sender, SpeechDialogEndedEventArgs e)
        {
            // One-shot handler; without a confirmation the digits and pending state are reset and
            // the window hidden.
            _DriverIDdialog.Ended -= new SpeechDialogEndedEventHandler(ConfirmIDdialog_Ended);
            if (!(this._bIdConfirm))
            {
                //Error Flow
                ResetDriverID();
                ResetDriverState();
                _mainWindow.Hide();
            }
        }

        private void ConfirmStatedialog_Ended(object sender, SpeechDialogEndedEventArgs e)
        {
            // Final step of a spoken state change: disposes the dialog, beeps, drops key handling
            // and returns to the main menu.
            Display display = Display.Instance;
            _DriverIDdialog.Ended -= new SpeechDialogEndedEventHandler(ConfirmStatedialog_Ended);
            _DriverIDdialog.Dispose();
            display.PlayBeep();
            _mainWindow.Hide();
            UnregisterKeysEvents();
            //Driver identification completed - Show Main Menu
            MainMenu.Current.Show(false,false);
        }

        private void ChangeDriverState_Recognition(object sender, EventArgs e)
        {
            // One-shot handler: property 0 of the result selects the state, 1 driving, 2 resting,
            // 3 load/unload, 4 available, and sets it as the pending choice with its display text.
            Grammar Gram = (Grammar)sender;
            string TTs = string.Empty;
            string sTemp = string.Empty;
            _StateRecognized = true;
            Gram.Recognition -= new EventHandler(ChangeDriverState_Recognition);

            switch (((RecognitionProperty)Gram.RecognitionResult.Properties[0]).Value)
            {
                //DRIVING
                case 1:
                    TTs = (string)(MenuManager.Instance.SpeechPanel.Resources[("TTS_007_DrivingState")]);
                    this._tempDriverState = hDriverState.DRIVING;
                    this._displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_076_StateGuida")]);         
                   break;
                //RESTING
                case 2:
                    TTs = (string)(MenuManager.Instance.SpeechPanel.Resources[("TTS_008_RestingState")]);
                    this._tempDriverState = hDriverState.RESTING;
                    this._displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_077_StateRiposo")]);
                    break;
                //WORKING
                case 3:
                    TTs = (string)(MenuManager.Instance.SpeechPanel.Resources[("TTS_009_LoadUnloadState")]);
                    this._tempDriverState = hDriverState.LOAD_UNLOAD;
                    this._displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_078_StateCaricoScarico")]);
                    break;
                //AVAILABLE
                case 4:
                    TTs = (string)(MenuManager.Instance.SpeechPanel.Resources[("TTS_010_AvailableState")]);
                    this._tempDriverState = hDriverState.AVAILABLE;
                    this._displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_079_StateDisponibile")]); 
                    break;
                default:
                    break;
            }
            _mainWindow.RequestActivation();
            _displayMessage.TryWrite(new object[0]);

            // The spoken text is the change prefix followed by the state text, for example TTS_024
            // text then TTS_008 text for value 2.
            sTemp = (string)(MenuManager.Instance.SpeechPanel.Resources[("TTS_024_DriverStateChange")]);

            _DriverIDdialog = new SpeechDialog();
            _DriverIDdialog.Enqueue((new Announcer(sTemp + TTs)));
            _DriverIDdialog.Start();


        }

        private void ConfirmIDDriverState(object sender, EventArgs e)
        {
            // One-shot handler for the spoken ID confirmation; _bIdConfirm is set first so
            // ConfirmIDdialog_Cancelled and ConfirmIDdialog_Ended skip their error flow.
            Grammar Gram = (Grammar)sender;
            string Msg = string.Empty;
            
            _mainWindow.RequestActivation(); 
            Gram.Recognition -= new EventHandler(ConfirmIDDriverState);
            _bIdConfirm = true;
            _DriverIDdialog = new SpeechDialog();
            try
            {
                switch (Gram.RecognitionResult.RuleId)
                {
                    case 100:
                        // Rule 100 checks the digits; on success the OK announcement chains to
                        // MyAnn_Ended, on failure VerificationFailed has already reset the digits.
                        if (VerifyDriverID(this._driverID))
                        {
                            Announcer Ann = new Announcer((string)(MenuManager.Instance.SpeechPanel.Resources[("TTS_022_IdentificationOK")]));
                            Ann.Ended += new SpeechInteractionEndedEventHandler(this.MyAnn_Ended);
                            _DriverIDdialog.Enqueue((Ann));
                            _DriverIDdialog.Start();
                            VerificationSuccess();
                            string drv = this.CurrentDriverID;
                            this.OnDriverChanged(this.CurrentDriverID, this.PreviousDriverID);
                            this._bIdentificazioneAutistaconclusa = true;
                        }
                        else
                        {
                            Announcer Ann = new Announcer((string)(MenuManager.Instance.SpeechPanel.Resources[("TTS_023_IdentificationNOK")]));
                            Ann.Ended += new SpeechInteractionEndedEventHandler(this.NOKAnn_Ended);
                            _DriverIDdialog.Enqueue((Ann));
                            _DriverIDdialog.Start();
                            VerificationFailed();
                        }
                        break;
                    default:
                        // Any other rule discards the digits and pending state and restarts digit
                        // recognition.
                        ResetDriverID();
                        ResetDriverState();
                        DriverIdentificationRecognition();
                        break;
                }
                // Cleared on every path so the next attempt counts digits from zero.
                _ArrayDriverIDRecognition.Clear();
            
            }

            catch (Exception exc)
            {
                LogManager.WriteLine("[DriverHandling::ConfirmIDDriverState] Exception: " + exc.Message);
            }
        }

        private void myAnn_Fine(object sender, SpeechInteractionEndedEventArgs e)
        {
            Display display = Display.Instance;
            ((Announcer)sender).Ended -= new SpeechInteractionEndedEventHandler(this.myAnn_Fine);
            UnregisterKeysEvents(); 
            _DriverIDdialog.Dispose();
            _mainWindow.Hide();
            display.PlayBeep();
            //Driver identification state complete
            MainMenu.Current.Show(false, false);
        }

        private void ConfirmChangeDriverState_Recognition(object sender, EventArgs e)
        {

            // One-shot handler for confirming a spoken state change; rule 100 accepts the pending
            // choice and any other rule asks again.
            Grammar Gram = (Grammar)sender;
            string Msg = string.Empty;

            _mainWindow.RequestActivation();
            Gram.Recognition -= new EventHandler(ConfirmChangeDriverState_Recognition);
        
            switch (Gram.RecognitionResult.RuleId)
            {
            case 100:
                // Time since the last mark goes to the state being left before the new state is
                // written.
                this.UpdateDriverStateTimings(this._currentTachoDriverState);
                // Writes the backing field directly, so there is no NOT_VALID-to-RESTING rule and
                // no state log line, unlike ConfirmDriverState, which uses the property.
                this._currentTachoDriverState = this._tempDriverState;
                switch (this.CurrentTachoDriverState)
                {
                    case hDriverState.DRIVING:
                        //GUIDA
                        this._displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_001_ShowDriveState")]);
                        this._displayMessage.TryWrite(new object[0]);
                        Msg = (string)(MenuManager.Instance.SpeechPanel.Resources[("TTS_001_StartDrivingPeriod")]); 
                        break;
                    case hDriverState.RESTING:
                        //RESTING
                        this._displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_002_ShowRestState")]);
                        this._displayMessage.TryWrite(new object[0]);
                        Msg = (string)(MenuManager.Instance.SpeechPanel.Resources[("TTS_002_StartRestingPeriod")]);
                        break;
                    case hDriverState.LOAD_UNLOAD:
                        //WORKING
                        this._displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_003_ShowLoadUnloadState")]);
                        this._displayMessage.TryWrite(new object[0]);
                        Msg = (string)(MenuManager.Instance.SpeechPanel.Resources[("TTS_003_StartLoadUnloadPeriod")]);
                        break;
                    case hDriverState.AVAILABLE:
                        //AVAILABLE
                        this._displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_004_ShowAvailableState")]);
                        this._displayMessage.TryWrite(new object[0]);
                        Msg = (string)(MenuManager.Instance.SpeechPanel.Resources[("TTS_004_StartAvailablePeriod")]);
                        break;
                }
              SaveDriverData();
              break;
            default:
              // Rejection drops the pending choice and the dialog, and ChangeDriverStateItem asks
              // again; the return skips the final announcement.
              this._tempDriverState = hDriverState.NOT_VALID;     
              if (this._DriverIDdialog != null)
              {
                this._DriverIDdialog.Dispose();
                this._DriverIDdialog = null;
              }
              this.ChangeDriverStateItem();
              return;     
          }


        // The old dialog is disposed before the one for the closing announcement is created; that
        // announcement's end, myAnn_Fine, closes the flow.
        if (this._DriverIDdialog != null)
        {
          this._DriverIDdialog.Dispose();
          this._DriverIDdialog = null;
        }
        this._DriverIDdialog = new SpeechDialog();
        Announcer Ann1 = new Announcer(Msg);
        Ann1.Ended += new SpeechInteractionEndedEventHandler(this.myAnn_Fine);
        this._DriverIDdialog.Enqueue((Ann1));
        this._DriverIDdialog.Start();

    }

    private void ReadString(string Str)
    {
        // Shows the driver menu screen and speaks Str; when the announcement ends, myAnn_Ended
        // continues with DriverIdentificationItem2.
        _mainWindow.RequestActivation();
        _mainWindow.Content =  (FrameworkElement)(MenuManager.Instance.HMIPanel);        
        DisplayMessage displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_015_DriverMenu")]);
        displayMessage.TryWrite(new object[0]);
        _DriverIDdialog = new SpeechDialog();
        Announcer Ann1 = new Announcer(Str);
        Ann1.Ended += new SpeechInteractionEndedEventHandler(this.myAnn_Ended);        
        _DriverIDdialog.Enqueue((Ann1));
        _DriverIDdialog.Start();
    }

    private void myAnn_Ended(object sender, SpeechInteractionEndedEventArgs e)
    {
         //Tolgo l'handler dell'annuncer per evitare che mi crashi se finisce prima di creare il dialog
        ((Announcer)sender).Ended -= new SpeechInteractionEndedEventHandler(this.myAnn_Ended);

        // Continues with the sender stored by DriverIdentificationItem and the __e field.
        this.DriverIdentificationItem2(__sender, __e);
    }

    /// <summary>
    /// Carry the menu sender and arguments across the spoken prompt; the voice-command path calls
    /// ReadString without storing them, so earlier values are reused.
    /// </summary>
    public object __sender;
    public MenuItemEventArgs __e;

    public void DriverIdentificationItem2(object sender, MenuItemEventArgs e)
    {
        // Common continuation for both flows: shows the HMI panel, resets the state machine to
        // IDLE and starts digit recognition.
        _mainWindow.RequestActivation();
        _mainWindow.Content =  (FrameworkElement)(MenuManager.Instance.HMIPanel);

               
        this._StateMachine = hDriverStateMachine.IDLE;
        DriverIdentificationRecognition();
    }

    public void DriverIdentificationItem(object sender, MenuItemEventArgs e)
    {
        // Key handling is removed and added again so exactly one KeyUp subscription exists, even
        // if an earlier flow left it registered.
        this.UnregisterVoiceEventHandler();
        this.UnregisterKeysEvents();
        this.RegisterKeysEvents();

        this._bIdentificazioneAutistaconclusa = false;

        // The voice flow speaks the prompt first and continues from its Ended event; the key flow
        // continues at once.
        if (this._bVoiceActivated)
        {
            this.ReadString((string)(MenuManager.Instance.SpeechPanel.Resources[("TTS_016_DatiAutista")]));
            
            __sender  = sender;
            return;            
        }

        //passa come parametri i vecchi sender e e 
        this.DriverIdentificationItem2(sender,e);
    }


    private void OnDriverDistractionStateChanged(object sender, DriverDistractionStateEventArgs e)
    {
        // Only a change to distracted hides the window; nothing is shown again when the
        // distraction ends.
        if (e.IsDistracted)
            _mainWindow.Hide();
    }

    /// <summary>
    /// Checks if the USB key is present and if it has the driverID inside
    /// </summary>
    /// <returns>True if the driver ID on the key is verified, otherwise false</returns>
    public bool CheckIdAutistaOnUSBKey2()
    {
       
        // Checks without any display: false when provisioning from the XML fails, otherwise the
        // VerifyDriverID result for the current digits.
        if (ProvisioningManager.ProvisioningIDAutistaByXML())
        {
              return VerifyDriverID(_driverID);
        }
        
        else
           return false;

    }

    public bool CheckIdAutistaOnUSBKey()
    {
        Display display = Display.Instance;
        // Returns true whenever XML provisioning succeeded, match or not; false tells the caller
        // that no USB identification happened.
        if (ProvisioningManager.ProvisioningIDAutistaByXML())
        {
            _mainWindow.RequestActivation();
            _mainWindow.Content =  (FrameworkElement)(MenuManager.Instance.HMIPanel);
            if (VerifyDriverID(_driverID))
            {
                VerificationSuccess();
                // The 2000 ms sleep holds the calling thread while the result message is on
                // screen; in the voice flow the state question starts afterwards.
                Thread.Sleep(2000);
                if (this._bVoiceActivated)
                {
                    this._StateMachine = hDriverStateMachine.SHOW_STATE;
                    ChangeDriverStateItem();
                }
                else
                {
                    this._StateMachine = hDriverStateMachine.SHOW_STATE;
                }
            }
            else
            {
                // A mismatch resets the digits through VerificationFailed, waits, beeps and
                // returns to the main menu.
                VerificationFailed();
                Thread.Sleep(2000);
                display.PlayBeep();
                UnregisterKeysEvents();
                MainMenu.Current.Show(false,true);
                _mainWindow.Hide();
            }
            return true;
        }


        else
            return false;
    }

        #region VoiceVerification

    public void KillDriverIDMenu()
    {
        try
        {
            // Ends, empties and disposes the current dialog; the field keeps the disposed
            // reference. Failures are logged.
            if (_DriverIDdialog != null)
            {
                _DriverIDdialog.End();
                _DriverIDdialog.ClearQueue();
                _DriverIDdialog.Dispose();
            }

            if (this._DriverIDdialog != null)
            {
                _DriverIDdialog.End();
                _DriverIDdialog.ClearQueue();
                _DriverIDdialog.Dispose();
            }
        }

        catch (Exception e)
        {
            LogManager.WriteLine("[DriverHandling::KillDriverIDMenu] Exception: " + e.Message);
        }

    }

    private void DriverIDdialog_Ended(object sender, SpeechDialogEndedEventArgs e)
    {

        // _Rico false means the dialog simply ended: cleanup and back to the main menu. True means
        // another digit round is wanted; the flag is cleared first.
        if (_Rico == false)
        {
            _DriverIDdialog.Ended -= new SpeechDialogEndedEventHandler(this.DriverIDdialog_Ended);
            _DriverIDdialog.Dispose();
            _bStopCheckingMenuManagerThread = false;
            _mainWindow.Hide();
            UnregisterKeysEvents();
            MainMenu.Current.Show(false,true);
        }
        else
        {
            _Rico = false;
            // While fewer than four digits are held, the question is queued again; a pending
            // cancel first shows four '*' placeholders and discards the digits so entry starts
            // over.
            if (_ArrayDriverIDRecognition.Count < 4)
            {
                if (this._bCancelID)
                {
                    this._displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_009_IdentifyDriver")]);

                    this._displayMessage.TryWrite(new Object[] { '*', '*', '*', '*' });
                    _ArrayDriverIDRecognition.Clear();
                    _bCancelID = false;
                }
                
                this._DriverIDdialog.Enqueue((((Announcer)MenuManager.Instance.SpeechPanel.Resources["QST_003_DriverIDQuestion"])), true);
                this._DriverIDdialog.Start();
            }
            else
            {
                // With four digits collected, only the window is hidden and the dialog is left for
                // the confirmation step.
                _bStopCheckingMenuManagerThread = false;
                _mainWindow.Hide();
            }
        }
    }

    private void MyAnn_Ended(object sender, SpeechInteractionEndedEventArgs e)
    {

        Display display = Display.Instance;

        // With the INSERTED activity setting, a successful identification goes straight on to
        // choosing a state, spoken or by keys; otherwise identification alone ends the flow.
        if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverActivity == (byte)ParametersOnBoardApplicationStruct.AppDriverActivityType.INSERTED)
        {
            if (this._bVoiceActivated)
            {
                this._StateMachine = hDriverStateMachine.SHOW_STATE;
                this.ChangeDriverStateItem();
            }
            else
            {
                if (_DriverIDdialog != null)
                {
                  _DriverIDdialog.Dispose();
                  _DriverIDdialog.End();
                  _DriverIDdialog = null;
                }
                // Key flow: the dialog is dropped, and DriverStateMenu shows the current state
                // ready for scrolling.
                _mainWindow.RequestActivation();
                _mainWindow.Content = (FrameworkElement)(MenuManager.Instance.HMIPanel);
                DriverStateMenu();
            }
        }
        else
        {
            _DriverIDdialog.Dispose();
            _DriverIDdialog.End();
            _DriverIDdialog = null;
            _mainWindow.Hide();
            MainMenu.Current.Show(false, false);
            display.PlayBeep();            
        }
    }
    #endregion

    private void PronunciaIDeChiedeConferma()
    {
        _DriverIDdialog = new SpeechDialog();
        // Speaks the digits separated by two spaces, for example {1,2,3,4} becomes "1  2  3  4";
        // IdentificationReader_Ended runs when it ends.
        string driverID = string.Format("{0}  {1}  {2}  {3}", _driverID[0], _driverID[1], _driverID[2], _driverID[3]);
        Announcer ann = new Announcer(driverID);
        ann.Ended += new SpeechInteractionEndedEventHandler(this.IdentificationReader_Ended);
        _DriverIDdialog.Enqueue((ann));
        _DriverIDdialog.Start();
    }
    /// <summary>
    /// Checks if pass is valid and sets the driver's id
    /// </summary>
    /// <returns>True if pass is valid, otherwise, false</returns>
    private bool VerifyDriverID(int[] driver)
    {
      // Returns true on a match or when the provisioned code is the "9999" wildcard, storing the
      // ID as the user selection. A different ID charges elapsed time to the current state and
      // resets it. Example: provisioned "1234" with {1,2,3,4} matches; {5,6,7,8} fails.
      string driverID = "{0}{1}{2}{3}";
      string ID = string.Format(driverID, driver[0], driver[1], driver[2], driver[3]);
      bool valueChanged = false;

        if (this.ProvisionedAllowedDriverID == null || this.ProvisionedAllowedDriverID.Length != 4)
            this.ProvisionedAllowedDriverID = "9999";

      // The provisioned code is copied here after the wildcard substitution above.
      this.PreviousProvisionedAllowedDriverID = this.ProvisionedAllowedDriverID;
                
      // Compared before the selection is stored, because storing it fires OnDriverChanged and
      // overwrites the field.
      if (this.CurrentDriverIDFromUserSelection != ID)
        valueChanged = true;

      if (this.ProvisionedAllowedDriverID == "9999")
      {
        string driver1ID = "{0}{1}{2}{3}";
        this.CurrentDriverIDFromUserSelection = string.Format(driver1ID, driver[0], driver[1], driver[2], driver[3]);
          if (valueChanged)
          {
              this.UpdateDriverStateTimings(this.CurrentTachoDriverState);
              // Assigning NOT_VALID through the property leaves RESTING for the new driver.
              this.CurrentTachoDriverState = hDriverState.NOT_VALID;
          }
        return true;
      }

      else  
      {
        if (this.PreviousProvisionedAllowedDriverID != this.ProvisionedAllowedDriverID)
        {
          this.UpdateDriverStateTimings(this.CurrentTachoDriverState);
          this.CurrentTachoDriverState = hDriverState.NOT_VALID;
        }

        if (this.ProvisionedAllowedDriverID == ID)
        {
          string driver1ID = "{0}{1}{2}{3}";
          this.CurrentDriverIDFromUserSelection = string.Format(driver1ID, driver[0], driver[1], driver[2], driver[3]);
            if (valueChanged)
            {
                this.UpdateDriverStateTimings(this.CurrentTachoDriverState);
                this.CurrentTachoDriverState = hDriverState.NOT_VALID;
            }
            return true;
        }
        else
        {
          // A failed match clears the saved previous code and the digits, so CurrentDriverID
          // reports no driver.
          this.PreviousProvisionedAllowedDriverID = string.Empty;
          ResetDriverID();
          return false;
        }
      }
    }

    private void VerificationSuccess()
    {
        // Shows the identification-OK message; no state changes here.
        DisplayMessage displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_010_IdentificationOK")]); 
        displayMessage.TryWrite(new object[0]);
    }

    private void VerificationFailed()
    {
        // Resets the digits before showing the failure message, so a failed ID never stays in
        // _driverID.
        ResetDriverID();
        DisplayMessage displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_011_IdentificationNOK")]);
        displayMessage.TryWrite(new object[0]);
    }

    
    #region DriverStateIdentification
    private void DriverStateMenu()
    {
        // Starts the key menu on the current tacho state. The current state always shows its
        // "_ST_" variant, while NOT_VALID starts on driving with the plain variant; the matching
        // item number and pending choice are set too.
        DisplayMessage displayMessage = null;
        
        switch (_currentTachoDriverState)
        {
            case hDriverState.DRIVING:
            case hDriverState.NOT_VALID:
                if (CurrentTachoDriverState == hDriverState.DRIVING)
                    displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_072_ST_DriverStateGuida")]);
                else
                    displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_067_DriverStateGuida")]);

                displayMessage.TryWrite(new object[0]);
                this._iSpecificMenuItem = 2;
                this._tempDriverState = hDriverState.DRIVING;
                break;
            case hDriverState.RESTING:
                if(CurrentTachoDriverState == hDriverState.RESTING)
                    displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_073_ST_DriverStateRiposo")]);
                else
                    displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_068_DriverStateRiposo")]);

                displayMessage.TryWrite(new object[0]);
                this._iSpecificMenuItem = 3;
                this._tempDriverState = hDriverState.RESTING;
                break;
            case hDriverState.LOAD_UNLOAD:
                if (CurrentTachoDriverState == hDriverState.LOAD_UNLOAD)
                    displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_074_ST_DriverStateCaricoScarico")]);
                else
                    displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_069_DriverStateCaricoScarico")]);

                displayMessage.TryWrite(new object[0]);
                this._iSpecificMenuItem = 4;
                this._tempDriverState = hDriverState.LOAD_UNLOAD;
                break;
            case hDriverState.AVAILABLE:
                if (CurrentTachoDriverState == hDriverState.AVAILABLE)
                    displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_075_ST_DriverStateDisponibile")]);
                else
                    displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_070_DriverStateDisponibile")]);

                displayMessage.TryWrite(new object[0]);
                this._iSpecificMenuItem = 1;
                this._tempDriverState = hDriverState.AVAILABLE;
                break;
            default:
                break;
        }
        // Leaves the state machine in SCROLLING_STATE, the mode ChangeDriverStateItemScrolling
        // serves.
        this._StateMachine = hDriverStateMachine.SCROLLING_STATE;
        
    }

    private void ChangeDriverStateItemScrolling(KeyEventArgs e)
    {
        // Down cycles 1, 2, 3, 4, 1 and Up runs the reverse; each step shows the "_ST_" variant
        // only for the entry equal to the current tacho state. Example: current RESTING on item 2,
        // Down goes to item 3 with the resting "_ST_" message.
        DisplayMessage displayMessage = null;
        switch (e.Key)
        {
            //Scroll down
            case Key.Down:
                switch (_iSpecificMenuItem)
                {
                    case 1:
                        if (CurrentTachoDriverState == hDriverState.DRIVING)
                            displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_072_ST_DriverStateGuida")]);
                        else
                            displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_067_DriverStateGuida")]);
                        displayMessage.TryWrite(new object[0]);
                        _iSpecificMenuItem = 2;
                        _tempDriverState = hDriverState.DRIVING;
                        break;
                    case 2:
                        if (CurrentTachoDriverState == hDriverState.RESTING)
                            displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_073_ST_DriverStateRiposo")]);
                        else
                            displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_068_DriverStateRiposo")]);
                        displayMessage.TryWrite(new object[0]);
                        _iSpecificMenuItem = 3;
                        _tempDriverState = hDriverState.RESTING;
                        break;
                    case 3:
                        if (CurrentTachoDriverState == hDriverState.LOAD_UNLOAD)
                            displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_074_ST_DriverStateCaricoScarico")]);
                        else
                            displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_069_DriverStateCaricoScarico")]);
                        displayMessage.TryWrite(new object[0]);
                        _iSpecificMenuItem = 4;
                        _tempDriverState = hDriverState.LOAD_UNLOAD;
                        break;
                    case 4:
                        if (CurrentTachoDriverState == hDriverState.AVAILABLE)
                            displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_075_ST_DriverStateDisponibile")]);
                        else
                            displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_070_DriverStateDisponibile")]);

                        displayMessage.TryWrite(new object[0]);
                        _iSpecificMenuItem = 1;
                        _tempDriverState = hDriverState.AVAILABLE;
                        break;
                }
                break;
            //Scroll up
            case Key.Up:
                switch (_iSpecificMenuItem)
                {
                    case 3:
                        if (CurrentTachoDriverState == hDriverState.DRIVING)
                            displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_072_ST_DriverStateGuida")]);
                        else
                            displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_067_DriverStateGuida")]);
                        displayMessage.TryWrite(new object[0]);
                        _iSpecificMenuItem = 2;
                        _tempDriverState = hDriverState.DRIVING;
                        break;
                    case 4:
                        if (CurrentTachoDriverState == hDriverState.RESTING)
                            displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_073_ST_DriverStateRiposo")]);
                        else
                            displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_068_DriverStateRiposo")]);
                        displayMessage.TryWrite(new object[0]);
                        _iSpecificMenuItem = 3;
                        _tempDriverState = hDriverState.RESTING;
                        break;
                    case 1:
                        if (CurrentTachoDriverState == hDriverState.LOAD_UNLOAD)
                            displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_074_ST_DriverStateCaricoScarico")]);
                        else
                            displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_069_DriverStateCaricoScarico")]);
                        displayMessage.TryWrite(new object[0]);
                        _iSpecificMenuItem = 4;
                        _tempDriverState = hDriverState.LOAD_UNLOAD;
                        break;
                    case 2:
                        if (CurrentTachoDriverState == hDriverState.AVAILABLE)
                            displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_075_ST_DriverStateDisponibile")]);
                        else
                            displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_070_DriverStateDisponibile")]);
                        displayMessage.TryWrite(new object[0]);
                        _iSpecificMenuItem = 1;
                        _tempDriverState = hDriverState.AVAILABLE;
                        break;
                }
                break;
            case Key.Return:
            case Key.Add:
                // Return or Add moves to CONFIRMING_STATE and asks for confirmation of the pending
                // choice.
                _mainWindow.RequestActivation();
                this._StateMachine = hDriverStateMachine.CONFIRMING_STATE;
                DisplayRichiestaConfermaStato();
                break;
            case Key.Right:
                break;
        }

    }

    private void DisplayRichiestaConfermaStato()
    {
        // Shows the question for the pending choice; NOT_VALID matches no case and shows nothing.
        DisplayMessage displayMessage = null;
        switch (this._tempDriverState)
        {
            case hDriverState.AVAILABLE:
                displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_008_ShowAvailableState_QM")]);
                displayMessage.TryWrite(new object[0]);
                break;
            case hDriverState.DRIVING:
                displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_005_ShowDriveState_QM")]);
                displayMessage.TryWrite(new object[0]);
                break;
            case hDriverState.RESTING:
                displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_006_ShowRestState_QM")]);
                displayMessage.TryWrite(new object[0]);
                break;
            case hDriverState.LOAD_UNLOAD:
                displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_007_ShowLoadUnloadState_QM")]);
                displayMessage.TryWrite(new object[0]);
                break;
        }
    }

    private void ConfirmDriverState(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Return:
            case Key.Add:
                switch (this._tempDriverState)
                {
                    case hDriverState.DRIVING:
                        // Each confirmed choice charges elapsed time to the old state, applies the
                        // new one through the property, shows it for 1500 ms, clears the
                        // interaction flag and saves.
                        this.UpdateDriverStateTimings(this.CurrentTachoDriverState);
                        this.CurrentTachoDriverState = this._tempDriverState;
                        this._displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_001_ShowDriveState")]);
                        this._displayMessage.TryWrite(new object[0]);
                        Thread.Sleep(1500);
                        this._bStopCheckingMenuManagerThread = false;
                        SaveDriverData();
                        break;
                    case hDriverState.RESTING:
                        this.UpdateDriverStateTimings(this.CurrentTachoDriverState);
                        this.CurrentTachoDriverState = this._tempDriverState;
                        this._displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_002_ShowRestState")]);
                        this._displayMessage.TryWrite(new object[0]);
                        Thread.Sleep(1500);
                        this._bStopCheckingMenuManagerThread = false;
                        SaveDriverData();
                        break;
                    case hDriverState.LOAD_UNLOAD:
                        this.UpdateDriverStateTimings(this.CurrentTachoDriverState);
                        this.CurrentTachoDriverState = this._tempDriverState;
                        this._displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_003_ShowLoadUnloadState")]);
                        this._displayMessage.TryWrite(new object[0]);
                        Thread.Sleep(1500);
                        this._bStopCheckingMenuManagerThread = false;
                        SaveDriverData();
                        break;
                    case hDriverState.AVAILABLE:
                        this.UpdateDriverStateTimings(this.CurrentTachoDriverState);
                        this.CurrentTachoDriverState = this._tempDriverState;
                        this._displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_004_ShowAvailableState")]);
                        this._displayMessage.TryWrite(new object[0]);
                        Thread.Sleep(1500);
                        this._bStopCheckingMenuManagerThread = false;
                        SaveDriverData();
                        break;
                    default:
                        UnregisterKeysEvents();
                        _mainWindow.Hide();
                        MainMenu.Current.Show(false,false);
                        break;
                }
                // All confirm paths, including an unset choice, end here by removing key handling,
                // hiding the window and returning to the main menu.
                UnregisterKeysEvents();
                _mainWindow.Hide();
                MainMenu.Current.Show(false,false);
                break;
            default:
                // Any other key goes back to scrolling without changing the state.
                this._StateMachine = hDriverStateMachine.SCROLLING_STATE;
                break;
        }
    }
    #endregion

        public void RegisterKeysEvents()
    {
        // The flag keeps KeyUp on HMIPanel to a single subscription per registration cycle.
        if (!this._bEventsRegistered)
        {
            MenuManager.Instance.HMIPanel.KeyUp += new KeyEventHandler(this.KeyUpPressedEventHandler);
          this._bEventsRegistered = true;
        }
    }

    private bool DriverDistractionCheck()
    {

        // While distracted, it speaks and shows the unavailable message, closes the driver window
        // and returns true so the caller can stop.
        if (DriverDistractionState.IsDistracted)
        {
            Announcer ann = new Announcer((string)(MenuManager.Instance.SpeechPanel.Resources["TTS_082_FunctionUnavailableWhileMoving"]));
            SpeechDialog dialog = new SpeechDialog();
            dialog.Enqueue(ann);
            dialog.Start();
            UnregisterKeysEvents();
            _mainWindow.Hide();
            MainMenu.Current.Show(false,false);
            DisplayMessage dispMes = null;
            if (dispMes == null) dispMes = ((DisplayMessage)(MenuManager.Instance.HMIPanel.Resources["HMI_108_FunctionUnavailableWhileMoving"]));
            MenuManager.Instance.AlertOnDisplay(dispMes, true);

            return true;
        }
        else
            return false;
    }

    public void UnregisterKeysEvents()
    {
        if (this._bEventsRegistered)
        {
            // Removes the handler only when registered, so repeated calls are harmless.
            MenuManager.Instance.HMIPanel.KeyUp -= new KeyEventHandler(this.KeyUpPressedEventHandler);
          this._bEventsRegistered = false;
        }
    }
    #endregion



    /// <summary>
    /// Updates driver status time counters.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void UpdateDriverStateTimings(POTRApp.hDriverState OldStatus)
    {
        LogManager.WriteLine("[" + this.GetType().Name + "::" +
              System.Reflection.MethodInfo.GetCurrentMethod().Name +
              "] " + "Current tacho driver state: " + CurrentTachoDriverState);

        // MethodImplOptions.Synchronized locks this instance, the same lock the lock(this) blocks
        // take, so timer-thread and UI-thread updates do not interleave.
        int currentTicksValue = Environment.TickCount;

        // The first call after a zero baseline only records the tick count and charges nothing.
        if (_lastTickCount == 0)
        {
            _lastTickCount = currentTicksValue;
        }
        else
        {
            int diff = currentTicksValue - _lastTickCount;

            // A zero or negative difference is only logged and the mark is kept, so the next call
            // measures from the older mark.
            if (diff <= 0)
                LogManager.WriteLine("[" + this.GetType().Name + "::" +
                                     System.Reflection.MethodInfo.GetCurrentMethod().Name + "] diff=" + diff + " not valid!");
            else
            {
                switch (OldStatus)
                {
                    case POTRApp.hDriverState.AVAILABLE:
                        this._availableTime += diff;
                        LogManager.WriteLine("[" + this.GetType().Name + "::" +
                                             System.Reflection.MethodInfo.GetCurrentMethod().Name + "] " + diff + " added" + " to available time");
                        break;
                    case POTRApp.hDriverState.DRIVING:
                        this._drivingTime += diff;
                        LogManager.WriteLine("[" + this.GetType().Name + "::" +
                                             System.Reflection.MethodInfo.GetCurrentMethod().Name + "] " + diff + " added" + " to driving time");
                        break;
                    case POTRApp.hDriverState.RESTING:
                        this._restingTime += diff;
                        LogManager.WriteLine("[" + this.GetType().Name + "::" +
                                             System.Reflection.MethodInfo.GetCurrentMethod().Name + "] " + diff + " added" + " to resting time");
                        break;
                    case POTRApp.hDriverState.LOAD_UNLOAD:
                        this._workingTime += diff;
                        LogManager.WriteLine("[" + this.GetType().Name + "::" +
                                             System.Reflection.MethodInfo.GetCurrentMethod().Name + "] " + diff + " added" + " to working time");
                        break;
                    default:
                        LogManager.WriteLine("[" + this.GetType().Name + "::" +
                                             System.Reflection.MethodInfo.GetCurrentMethod().Name + "] Unknown status.");
                        break;
                }

                // The mark advances only after a valid charge. Example: last mark 1000, now 61000,
                // old state DRIVING adds 60000 to _drivingTime.
                this._lastTickCount = currentTicksValue;
            }
        }
    }


        /// <summary>
        /// Fires at KeyOFF
        /// </summary>
        public void OnPOTRKeyOff(EventArgs e)
        {
            // Key-off while activated starts the two-tick countdown read through
            // WaitingForDriverActivityTriggerAtKeyOff; when not activated nothing changes.
            LogManager.WriteLine("[" + this.GetType().Name + "::" +
                  System.Reflection.MethodInfo.GetCurrentMethod().Name +
                  "] ");

            if (Activation.Instance.IsActivated)
                this._waitingForDriverActivityTriggerAtKeyOff = 2;
        }

        /// <summary>
        /// Signature used by DriverStatusChanged: new and old driver IDs, then new and old
        /// calculated states.
        /// </summary>
        public delegate void DriverStatusChangedEventHandler(string newDriver, string oldDriver, hDriverState newDriverStatus, hDriverState oldDriverStatus);
  }
}
