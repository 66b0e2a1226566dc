/*
 * Keeps one shared menu and alert controller for the application: it loads the display and speech
 * panels for the current cultures from a zip archive, switches menus on and off when the driver
 * distraction state changes, and shows alert pop-ups. OnStartingUp must run first. It creates the
 * hidden window used for alerts, resets the cached culture names and subscribes to speech,
 * culture, activation and distraction events. Activation starts a System.Threading.Timer, and each
 * tick runs one step of a fixed round of checks: GPRS setup, SIM, CAN, driver ID, unread SMS, GSM,
 * GPS and web. Each step reads flags kept up to date by modem and GPS event handlers and pops
 * alerts taken from the display panel's resources through AlertOnDisplay. Deactivation
 * unsubscribes those handlers and disposes the timer.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Globalization;
using System.Media;
using System.Threading;
using Microsoft.Automotive;
using Microsoft.Automotive.Windows;
using Microsoft.Automotive.Threading;
using Microsoft.Automotive.Speech;
using Microsoft.Automotive.Windows.Controls;
using Microsoft.Automotive.Windows.Serialization;
using Microsoft.Automotive.Shell;
using Microsoft.Win32;
using Fenvilia.Convergence;
using Fenvilia.Convergence.RegistryManager;
using Fenvilia.Convergence.Logging;
using Microsoft.Automotive.Display;
using Microsoft.Automotive.Telephony;
using Microsoft.Automotive.CommunicationServices;
using Fenvilia.Convergence.Dtco;
using Microsoft.Automotive.Safety;

namespace POTRApp
{
    /// <summary>
    /// <para>Class implementing the core functionalities of the POTR application.</para>       
    /// </summary>  
    public sealed class MenuManager
    {
        #region Properties

        /// <summary>
        /// If no display panel is held yet, this asks the shared Instance to load one and then
        /// returns whatever it holds, which is still null when the archive entry is missing or
        /// fails to parse, or when the load is skipped because _previousHMI already matches the UI
        /// culture.
        /// </summary>
        public NonVisualPanel HMIPanel
        {
            get
            {
                if (_HmiPanel == null)
                    MenuManager.Instance.LoadHMIResource(Application.Current.StartingDirectory);
                return _HmiPanel;
            }
        }

        /// <summary>
        /// The speech panel is chosen by this culture name. Setting it does not reload anything;
        /// the next LoadHMIResource call compares it with _previousSpeech.
        /// </summary>
        public string SpeechCulture
        {
            get { return _speechCulture; }
            set { _speechCulture = value; }
        }

        /// <summary>
        /// Loads on demand like HMIPanel. Right after OnStartingUp both _speechCulture and
        /// _previousSpeech are empty, so the speech section is skipped and this returns null until
        /// the speech service has reported a culture.
        /// </summary>
        public NonVisualPanel SpeechPanel
        {
            get
            {
                if (_SpeechPanel == null)
                    MenuManager.Instance.LoadHMIResource(Application.Current.StartingDirectory);
                return _SpeechPanel;
            }
        }
        #endregion

        #region Events + Private Variables

        /// <summary>
        /// Set and cleared only by the ModemManager GSM event handlers; the GSMERROR step of the
        /// timer rotation reads it.
        /// </summary>
        private bool _bGSMErrorPresent;
        /// <summary>
        /// Set and cleared only by the C3DateTime GPS event handlers; the GPSERROR step reads it.
        /// </summary>
        private bool _bGPSErrorPresent;
        /// <summary>
        /// Created by StartDriverIdentitySecurityCheck and stopped and disposed by
        /// StopDriverIdentitySecurityCheck; it is null before the first start.
        /// </summary>
        private System.Threading.Timer _TimerErrorCheck;
        private C3DateTime _myC3DateTime;
        private NonVisualPanel _HmiPanel = null;
        private NonVisualPanel _SpeechPanel = null;
        private bool _bServicesMenuLoaded = false;
        /// <summary>
        /// Set by the web error event and cleared either by the web-OK event or by the WEBERROR
        /// step when the key is on.
        /// </summary>
        private bool _bWebErrorPresent = false;
        private Window _mainWindow;
        /// <summary>
        /// Counts SIM steps that found the SIM not ready while the key was on. It returns to 0 only
        /// when a SIM step finds the SIM ready, and the GSM alert is held back while it is
        /// non-zero.
        /// </summary>
        private int _iSIMErrorsCounter = 0;
        private string _speechCulture;
        /// <summary>
        /// The next step of the check rotation. The timer callback advances it before doing any
        /// work. Start and Stop both set it to DRIVERID_CHECK, and RestartErrorCheck sets it to
        /// GPRSMISCONFIGURED_CHECK.
        /// </summary>
        private hErrorCheckType _ErrorCheckType = hErrorCheckType.GPRSMISCONFIGURED_CHECK;
        private int _lastLoadHMIResourceTick = 0;
        /// <summary>
        /// Culture names of the last successfully loaded display and speech panels. A mismatch with
        /// the current culture is what makes LoadHMIResource read the archive again.
        /// </summary>
        private string _previousHMI;
        private string _previousSpeech;
        /// <summary>
        /// Source of the Notify event that drives OnStateChanged; it is created at the end of
        /// OnStartingUp.
        /// </summary>
        private DriverDistractionState _distractionState;

        public event EventHandler<MenuItemEventArgs> ServiceMenuClicked;
        public event EventHandler<MenuItemEventArgs> DriverHandlingMenuClicked;
        public event EventHandler<MenuItemEventArgs> MissionsMenuClicked;
        public event EventHandler<MenuItemEventArgs> ReceivedMessagesMenuClicked;
        public event EventHandler<MenuItemEventArgs> NotifyOptionsMenuClicked;
        #endregion

        #region Singleton

        /// <summary>
        /// The class's own handlers and getters call LoadHMIResource through this shared instance
        /// rather than through this.
        /// </summary>
        public static MenuManager Instance
        {
            get { return Nested.instance_MenuManager; }
        }
        #endregion

        #region Con-Destructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public MenuManager()
        {
            // Kept so StartDriverIdentitySecurityCheck and StopDriverIdentitySecurityCheck
            // subscribe to and unsubscribe from the same object's GPS events.
            _myC3DateTime = C3DateTime.Instance;
        }
        #endregion

        #region HMI Public Methods

        /// <summary>
        /// Called by POTR application at start-up: it loads panel and connects to distraction state events.
        /// </summary>
        public void OnStartingUp()
        {
            // The window stays hidden. AlertOnDisplay asks it for activation before writing a
            // message, and MyHide and ActivationDialog_Ended hide it again.
            _mainWindow = new Window();
            _mainWindow.Hide();

            // Empty names make the first display load count as a culture change for any UI culture
            // whose Name is not empty. The speech section stays skipped until the speech service
            // sets _speechCulture.
            _previousHMI = string.Empty;
            _previousSpeech = string.Empty;
            _speechCulture = string.Empty;

            // The speech service start event supplies the speech culture and triggers the speech
            // panel load. Shutdown drops that panel.
            SpeechService.Started += new CultureChangedEventHandler(OnSpeechServiceStarted);
            SpeechService.Shutdown += new EventHandler(OnSpeechServiceShutdown);

            //Set the event handler for a culture change
            Application.Current.UICultureChanged += new CultureChangedEventHandler(Current_UICultureChanged);

            // Activation starts the periodic checks and deactivation stops them, so the timer only
            // runs while the application is active.
            Activation myActivation = Activation.Instance;
            myActivation.ApplicationActivated += new Activation.ApplicationActivatedEventHandler(OnApplicationActivated);
            myActivation.ApplicationDeactivated += new Activation.ApplicationDeactivatedEventHandler(OnApplicationDeactivated);

            // Loads the display panel for the current UI culture before the distraction
            // subscription below can try to load or unload menus.
            MenuManager.Instance.LoadHMIResource(Application.Current.StartingDirectory);

            _distractionState = new DriverDistractionState();
            _distractionState.Notify += new DriverDistractionStateEventHandler(OnStateChanged);
        }

        /// <summary>
        /// Loads the display and speech panels for the current cultures from the resource archive.
        /// </summary>
        /// <param name="strStartingDir">the starting directory</param>
        public void LoadHMIResource(string strStartingDir)
        {
            Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::LoadHMIResource] " );            
            Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::LoadHMIResource] ...start loading resources");
            // Environment.TickCount is stored here at the start of each load.
            _lastLoadHMIResourceTick = System.Environment.TickCount;

            System.IO.Stream hmiSource;
            // The display panel follows the current UI culture while the speech panel follows
            // _speechCulture, so the two can come from different cultures.
            string culture = CultureInfo.CurrentUICulture.Name;
            string strZipResourceFileName = "POTR_HMI_res.zip";
            string entryName;

            #region Load SpeechPanel if culture changed
            try
            {
                if (_previousSpeech != _speechCulture)
                {
                    // For example, speech culture "it-IT" gives the entry
                    // "it-IT.PotrSpeechPanel.xml". The archive path is built by plain
                    // concatenation, so strStartingDir is expected to end with a directory
                    // separator.
                    entryName = _speechCulture + '.' + "PotrSpeechPanel.xml";
                    hmiSource = cZipInterface.GetStreamFromZipArchive(strStartingDir + strZipResourceFileName, entryName, "");

                    // A null stream only logs an error. The old panel and _previousSpeech stay as
                    // they were, so the next call tries again.
                    if (hmiSource != null)
                    {
                        _SpeechPanel = (NonVisualPanel)(Parser.LoadXml(hmiSource));
                        Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::LoadHMIResource] Loaded speech res_perc, lang= " + _speechCulture);
                        // The culture is recorded only after a successful parse, so a failed load
                        // is retried on the next call.
                        _previousSpeech = _speechCulture;
                        hmiSource.Close();
                    }
                    else
                        Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::LoadHMIResource] ERROR loading speech res_perc for lang " + _speechCulture);
                }
                else
                    Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::LoadHMIResource] Don't need to load speech:" + _speechCulture);
            }
            catch (Exception)
            {
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::LoadHMIResource] Exception loading speech res_perc: " + _speechCulture);
            }
            #endregion

            #region Load GUIPanel if culture changed
            try
            {
                // The display panel is reloaded only when the UI culture differs from the last one
                // loaded successfully. For example, "en-US" loaded and the current culture still
                // "en-US" means only a log line is written.
                if (_previousHMI != culture)
                {
                    entryName = culture + '.' + "PotrMainPanel.xml";
                    hmiSource = cZipInterface.GetStreamFromZipArchive(strStartingDir + strZipResourceFileName, entryName, "");
                    if (hmiSource != null)
                    {
                        _HmiPanel = (NonVisualPanel)(Parser.LoadXml(hmiSource));
                        hmiSource.Close();
                        Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::LoadHMIResource]  Loaded display res_perc, lang= " + culture);
                        // Recorded after the panel is parsed and the stream closed; a failure
                        // leaves the old name in place so the load is retried.
                        _previousHMI = culture;
                    }
                    else
                        Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::LoadHMIResource] ERROR loading display res_perc for lang " + culture);
                }
                else
                    Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::LoadHMIResource] Don't need to load HMI:" + culture);
            }
            catch (Exception)
            {
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::LoadHMIResource] Exception loading display res_perc: " + culture);
            }
            #endregion
        }
        #endregion

        #region ApplicationActivation

        private void OnApplicationDeactivated(System.EventArgs e)
        {
            // Unsubscribes the modem and GPS handlers and stops the check timer while the
            // application is inactive.
            StopDriverIdentitySecurityCheck();
        }

        private void OnApplicationActivated(System.EventArgs e)
        {
            // PopupOnCANError Key management
            object valuePopupOnCANError = new object();
            // Reads the PopupOnCANError value under HKLM\Software\Fenvilia\POTR into
            // valuePopupOnCANError.
            RegistryMgr.ReadRegistry(Microsoft.Win32.Registry.LocalMachine, "Software\\Fenvilia\\POTR", "PopupOnCANError", out valuePopupOnCANError);			
            if (valuePopupOnCANError != null)
            { 
                // CAN pop-ups are turned off only by a non-empty value other than "ON". A missing,
                // null or empty value turns them on. The comparison is case-sensitive, so "OFF"
                // and "on" both disable them and only "ON" enables them.
                if (!string.IsNullOrEmpty((string)valuePopupOnCANError))
                    if (((string)valuePopupOnCANError) != "ON")
                        POTRApplicationParameters.PopupOnCANErrorEnabled = false;
                    else
                        POTRApplicationParameters.PopupOnCANErrorEnabled = true;
                else
                    POTRApplicationParameters.PopupOnCANErrorEnabled = true;                
            }
            else
                POTRApplicationParameters.PopupOnCANErrorEnabled = true;

            // Starts the periodic checks after the CAN pop-up setting is fixed, because the
            // CANERROR step reads that setting.
            StartDriverIdentitySecurityCheck();
        }
        #endregion

        #region Cultures

        private void Current_UICultureChanged(object sender, CultureChangedEventArgs e)
        {
            try
            {
                // The display section reloads only if the new UI culture differs from
                // _previousHMI. The speech section may also run if _speechCulture changed without
                // a reload.
                MenuManager.Instance.LoadHMIResource(Application.Current.StartingDirectory);
            }
            catch
            {
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::Current_UICultureChanged] Exception loading file: " + CultureInfo.CurrentUICulture.Name + ".PotrMainPanel.xml");
            }
        }

        private void OnSpeechServiceStarted(object sender, CultureChangedEventArgs e)
        {
            // The culture must be stored before the load so the speech section sees it differs
            // from _previousSpeech.
            SpeechCulture = e.Culture.Name;
            MenuManager.Instance.LoadHMIResource(Application.Current.StartingDirectory);
        }

        private void OnSpeechServiceShutdown(object sender, EventArgs e)
        {
            // Clearing _previousSpeech makes the next load of any culture read the archive again.
            // _speechCulture keeps its old value, so reading SpeechPanel after shutdown reloads
            // the panel for that old culture.
            _SpeechPanel = null;
            _previousSpeech = string.Empty;
        }
        #endregion

        #region HMI Public Methods
        public void Initialize(ref NonVisualPanel mainPanel, Window MyWindow)
        {
            // The caller's panel and window replace the ones held here. _previousHMI is not
            // changed, so a later LoadHMIResource replaces this panel only when the UI culture
            // differs from the last loaded one.
            _HmiPanel = mainPanel;
            _mainWindow = MyWindow;
        }

        public void InitializeSpeech(ref NonVisualPanel MySpeechPanel)
        {
            // A null argument leaves the current speech panel unchanged.
            if (MySpeechPanel != null)
                _SpeechPanel = MySpeechPanel;
        }
        #endregion

        #region DriverDistractionState Notification

        /// <summary>
        /// Called when distraction state changed: it removes features allowed when nondistracted.
        /// </summary>
        /// <param name="sender">The sender object</param>
        /// <param name="e">DriverDistractionStateEventArgs</param>
        private void OnStateChanged(object sender, DriverDistractionStateEventArgs e)
        {
            Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::OnStateChanged] Driver distraction state changed");

            // The state is read from the static DriverDistractionState.IsDistracted, not from the
            // event arguments.
            bool distracted = DriverDistractionState.IsDistracted;

            // Change content of panels to whether it is distracted or not.
            if (distracted)
            {
                // While distracted, the driver handling, missions and messages menus are all
                // removed, whatever the calibration says.
                UnLoadDriverHandlingMenuMenu();
                UnLoadMissionsMenu();
                UnLoadMessagesMenu();
            }
            else
            {
                // When not distracted, each menu comes back only if its calibration flag equals 1;
                // a menu whose flag is any other value stays unloaded.
                CalibrationParametersStruct ParamStructure = CalibrationManager.Instance.Current;

                if (ParamStructure.ParametersOnBoardApplication.ApplicationDriverIdentity == 1)
                    LoadDriverHandlingMenuMenu();
                if (ParamStructure.ParametersOnBoardApplication.ApplicationMissionMenu == 1)
                    LoadMissionsMenu();
                if (ParamStructure.ParametersOnBoardApplication.ApplicationMessagesMenu == 1)
                    LoadMessagesMenu();
            }
        }
        #endregion

        #region ActiveServices

        public void ServicesMenuClick(object sender, MenuItemEventArgs e)
        {
            // Forwards the click to ServiceMenuClicked subscribers, if there are any.
            if (ServiceMenuClicked != null)
                ServiceMenuClicked(sender, e);
        }

        /// <summary>
        /// Loads the ActiveServices Menu
        /// </summary>
        /// <returns>TRUE: if loaded; FALSE: if it has been already loaded</returns>
        public Boolean LoadActiveServicesMenu()
        {
            // The flag stops the menu being added twice; a second call returns false and changes
            // nothing.
            if (_bServicesMenuLoaded)
                return false;
            else
            {
                MenuItem activeServicesItem = null;

                // Needs the display panel to be loaded, because the menu item comes from its
                // ActiveServicesMenu resource.
                MainMenu.Current.MenuItems.Add((MenuItem)_HmiPanel.FindResource("ActiveServicesMenu"));

                // Looks the item up by the identifier UnLoadActiveServicesMenu also uses and hooks
                // the click forwarder. The flag is set only after these steps succeed.
                activeServicesItem = MainMenu.Current.FindItem(89);
                activeServicesItem.Click += new MenuItemEventHandler(ServicesMenuClick);
                _bServicesMenuLoaded = true;

                return true;
            }
        }
        #endregion

        #region DriverHandling
        public void DriverHandlingMenuClick(object sender, MenuItemEventArgs e)
        {
        }
        
        public void LoadDriverHandlingMenuMenu()
        {
            // Passes an empty driver ID code, whereas UpdateMenu passes the code from the
            // calibration parameters.
            DriverHandling.Instance.LoadDriverHandlingMenu(string.Empty);
        }

        /// <summary>
        /// Subscribes to the error notifications and starts the timer for the periodic error checks.
        /// </summary>
        public void StartDriverIdentitySecurityCheck()
        {
            // These handlers only set the flags that the GSM, GPS and web steps of the rotation
            // read.
            ModemManager.GSMErrorPresent += new ModemManager.GSMErrorPresentEventHandler(ModemManager_GSMErrorPresent);
            ModemManager.GSMErrorNotPresent += new ModemManager.GSMErrorNotPresentEventHandler(ModemManager_GSMErrorNotPresent);
            ModemManager.WebErrorPresent += new ModemManager.WebErrorPresentEventHandler(ModemManager_WebError);
            ModemManager.WebErrorNotPresent += new ModemManager.WebErrorNotPresentEventHandler(ModemManager_WebErrorNotPresent);
            _myC3DateTime.GPSErrorPresent += new C3DateTime.GPSErrorPresentEventHandler(C3DateTime_GPSErrorPresent);
            _myC3DateTime.GPSErrorNotPresent += new C3DateTime.GPSErrorNotPresentEventHandler(C3DateTime_GPSErrorNotPresent);

            // The first tick runs the driver ID step, then the rotation continues with unread SMS,
            // GSM, GPS, web, GPRS, SIM and CAN.
            _ErrorCheckType = hErrorCheckType.DRIVERID_CHECK;

            TimerCallback errorCheckCallback = new TimerCallback(ErrorCheckCallback);
            // Both the delay and the period are PopUpTimeInterval. Each tick runs just one of the
            // eight steps, so one full round takes eight intervals; with an interval of 5000 ms a
            // given check repeats every 40 seconds. The callback runs on a thread-pool thread.
            _TimerErrorCheck = new System.Threading.Timer(errorCheckCallback, null, POTRApplicationParameters.PopUpTimeInterval, POTRApplicationParameters.PopUpTimeInterval);    
        }

        public void RestartErrorCheck()
        {
            // Only moves the rotation to the GPRS step for the next tick; it does not start a
            // timer.
            _ErrorCheckType = hErrorCheckType.GPRSMISCONFIGURED_CHECK;
        }

        private void ErrorCheckCallback(Object myObj)
        {
            Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::ErrorCheckCallback] _ErrorCheckType = " + _ErrorCheckType.ToString());
            PowerStatesManager myPSM = PowerStatesManager.Instance;
            // With no display panel the tick returns without advancing the rotation, so the same
            // step runs again on the next tick.
            if (_HmiPanel == null)
                return;

            // Every case moves _ErrorCheckType to its successor before checking, so the rotation
            // keeps moving whether or not an alert is shown.
            switch (_ErrorCheckType)
            {
                case hErrorCheckType.GPRSMISCONFIGURED_CHECK:
                    _ErrorCheckType = hErrorCheckType.SIMERROR_CHECK;
                    // The GPRS alert appears only when the modem reports Unconfigured and the key
                    // is on.
                    if (ModemManager.ModemStatus == ConnectionStatus.Unconfigured)
                    {
                        if (myPSM.IsKeyOn)
                        {
                            DisplayMessage myAlert = new DisplayMessage();
                            myAlert = (DisplayMessage)_HmiPanel.Resources["HMI_093_GPRSNotConfigured"];
                            AlertOnDisplay(myAlert, true);
                        }
                    }
                    break;

                case hErrorCheckType.SIMERROR_CHECK:
                    _ErrorCheckType = hErrorCheckType.CANERROR_CHECK;
                    // For example, with the SIM not ready and the key on, the counter reaches 1, 2
                    // and then 3 on three SIM steps in a row, and the alert shows from the third
                    // one onward. If the key is off, the counter is neither raised nor reset.
                    if(SimStatus.Value != SimState.Ready)
                    {
                        Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::DriverIdentityThread] Sim Error: State = " + SimStatus.Value.ToString());
                        if (myPSM.IsKeyOn)
                        {
                            _iSIMErrorsCounter++;
                            if (_iSIMErrorsCounter >= 3)
                            {
                                DisplayMessage myAlert2 = new DisplayMessage();
                                myAlert2 = (DisplayMessage)_HmiPanel.Resources["HMI_094_SIMErrorPresent"];
                                AlertOnDisplay(myAlert2, true);
                            }
                        }
                    }
                    else
                        _iSIMErrorsCounter = 0;
                    break;

                case hErrorCheckType.CANERROR_CHECK:
                    _ErrorCheckType = hErrorCheckType.DRIVERID_CHECK;
                    if (VprManager.Instance.CANErrorPresent)
                    {
                        // Besides the key, the CAN alert also needs PopupOnCANErrorEnabled, which
                        // OnApplicationActivated sets from the registry.
                        if (myPSM.IsKeyOn && POTRApplicationParameters.PopupOnCANErrorEnabled)
                        {
                            DisplayMessage myAlert = new DisplayMessage();
                            myAlert = (DisplayMessage)_HmiPanel.Resources["HMI_095_CANErrorPresent"];
                            AlertOnDisplay(myAlert, true);
                        }
                    }
                    break;

                case hErrorCheckType.DRIVERID_CHECK:
                    _ErrorCheckType = hErrorCheckType.UNREADSMS_CHECK;
                    // The driver ID check runs only when driver identity is enabled in calibration
                    // (value 1).
                    if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverIdentity == 1)
                        DriverIDCheck();
                    break;

                case hErrorCheckType.UNREADSMS_CHECK:
                    _ErrorCheckType = hErrorCheckType.GSMERROR_CHECK;
                    if (myPSM.IsKeyOn)
                    {
                        Messages MyMessages = Messages.Instance;
                        // No SMS alert is shown while the Messages SMS notification thread is
                        // running.
                        if (MyMessages.IsUnreadSMS() && !MyMessages.SmsNotificationThreadRunning)
                        {
                            DisplayMessage myAlert = new DisplayMessage();
                            myAlert = (DisplayMessage)_HmiPanel.Resources["HMI_091_NewSMSReceived"];
                            AlertOnDisplay(myAlert, true);
                        }
                    }
                    break;

                case hErrorCheckType.GSMERROR_CHECK:
                    _ErrorCheckType = hErrorCheckType.GPSERROR_CHECK;
                    if (_bGSMErrorPresent)
                    {
                        if (myPSM.IsKeyOn)
                        {
                            // The GSM alert is held back while the SIM counter is non-zero, that
                            // is, while SIM steps have found the SIM not ready.
                            if (_iSIMErrorsCounter == 0)
                            {
                                DisplayMessage myAlert = new DisplayMessage();
                                myAlert = (DisplayMessage)_HmiPanel.Resources["HMI_096_GSMErrorPresent"];
                                AlertOnDisplay(myAlert, true);
                            }
                        }
                    }
                    break;

                case hErrorCheckType.GPSERROR_CHECK:
                    _ErrorCheckType = hErrorCheckType.WEBERROR_CHECK;
                    if (_bGPSErrorPresent)
                    {
                        if (myPSM.IsKeyOn)
                        {
                            DisplayMessage myAlert = new DisplayMessage();
                            myAlert = (DisplayMessage)_HmiPanel.Resources["HMI_097_GPSErrorPresent"];
                            AlertOnDisplay(myAlert, true);
                        }
                    }
                    break;

                case hErrorCheckType.WEBERROR_CHECK:
                    _ErrorCheckType = hErrorCheckType.GPRSMISCONFIGURED_CHECK;
                    // This step shows no alert. When the key is on it only clears the web error
                    // flag.
                    if (_bWebErrorPresent)
                    {
                        if (myPSM.IsKeyOn)
                        {
                            _bWebErrorPresent= false;
                        }
                    }
                    break;

                default:
                    break;
            }

        }

        /// <summary>
        /// Unsubscribes from the error notifications and stops the periodic error checks.
        /// </summary>
        public void StopDriverIdentitySecurityCheck()
        {
            // Removing with new delegate instances works because delegates compare equal when they
            // have the same target and method.
            ModemManager.GSMErrorPresent -= new ModemManager.GSMErrorPresentEventHandler(ModemManager_GSMErrorPresent);
            ModemManager.GSMErrorNotPresent -= new ModemManager.GSMErrorNotPresentEventHandler(ModemManager_GSMErrorNotPresent);
            ModemManager.WebErrorPresent -= new ModemManager.WebErrorPresentEventHandler(ModemManager_WebError);
            ModemManager.WebErrorNotPresent -= new ModemManager.WebErrorNotPresentEventHandler(ModemManager_WebErrorNotPresent);
            _myC3DateTime.GPSErrorPresent -= new C3DateTime.GPSErrorPresentEventHandler(C3DateTime_GPSErrorPresent);
            _myC3DateTime.GPSErrorNotPresent -= new C3DateTime.GPSErrorNotPresentEventHandler(C3DateTime_GPSErrorNotPresent);

            // The try also covers a Stop before any Start, when _TimerErrorCheck is still null.
            // Change stops further callbacks before Dispose.
            try
            {
                _TimerErrorCheck.Change(Timeout.Infinite, Timeout.Infinite);
                _TimerErrorCheck.Dispose();
            }
            catch
            {
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::StopDriverIdentitySecurityCheck] Exception accessing _TimerErrorCheck");
            }

            // Put back to DRIVERID_CHECK, the same step Start begins with.
            _ErrorCheckType = hErrorCheckType.DRIVERID_CHECK;
        }
        
        /// <summary>
        /// Check if the identifier of the driver currently on board is correct: displays the
        /// alert if the identifier is not correct.</summary>
        private void DriverIDCheck()
        {
            PowerStatesManager myPSM = PowerStatesManager.Instance;
            DriverHandling myDriverHandling = DriverHandling.Instance;
            Display myDisplay = Display.Instance;

            // Nothing is checked until the driver handling menu is loaded. A provisioned ID of
            // "0000" also skips every check.
            if (myDriverHandling._bDHMenuLoaded)
            {
                if (myDriverHandling.ProvisionedAllowedDriverID != "0000")
                {
                    // While the user is interacting with the display, the check only writes a log
                    // line and shows no alert.
                    if (!myDisplay.UserIsInteracting)
                    {
                        // Any provisioned ID other than "9999" or "0" is a specific ID that the
                        // current driver ID must match exactly.
                        if (myDriverHandling.ProvisionedAllowedDriverID != "9999" && myDriverHandling.ProvisionedAllowedDriverID != "0")
                        {
                            // On a mismatch with the key on, the USB key check runs and its result
                            // is shown by CheckAndDisplayAuthenticationResult.
                            if (myDriverHandling.ProvisionedAllowedDriverID != myDriverHandling.CurrentDriverID)
                            {

                                if (myPSM.IsKeyOn)
                                {
                                    CheckAndDisplayAuthenticationResult();
                                }
                            }
                            else
                            {
                                // When the IDs match but the driver state is NOT_VALID, the state
                                // alert shows only with the key on and driver activity enabled in
                                // calibration (value 1).
                                if (myDriverHandling.CurrentDriverStatus == hDriverState.NOT_VALID)
                                {
                                    if (myPSM.IsKeyOn)
                                    {
                                        if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverActivity == 1)
                                        {
                                            DisplayMessage myAlert = new DisplayMessage();
                                            myAlert = (DisplayMessage)_HmiPanel.Resources["HMI_071_DriverStateNonImpostato"];
                                            AlertOnDisplay(myAlert, true);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // With provisioned "9999" or "0", an alert is raised only when no
                            // current ID is set, meaning "0000" or empty.
                            if (myDriverHandling.CurrentDriverID == "0000" || myDriverHandling.CurrentDriverID == "")
                            {
                                if (myPSM.IsKeyOn)
                                {
                                    DisplayMessage myAlert = new DisplayMessage();

                                    // Same steps as CheckAndDisplayAuthenticationResult: if the
                                    // USB key check fails, NoDriverIDSet is shown; if it succeeds,
                                    // OnDriverChanged is raised with the current ID and
                                    // IdentificationOK is shown.
                                    if (!myDriverHandling.CheckIdAutistaOnUSBKey2())
                                    {
                                        myAlert = (DisplayMessage)_HmiPanel.Resources["HMI_092_NoDriverIDSet"];
                                    }
                                    else
                                    {
                                        string myCurrentID = myDriverHandling.CurrentDriverID;

                                        Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::DriverIDCheck] Calling SendDriverChangedEvent");
                                        myDriverHandling.OnDriverChanged(myCurrentID, string.Empty);
                                        myAlert = (DisplayMessage)_HmiPanel.Resources["HMI_010_IdentificationOK"];
                                    }
                                    AlertOnDisplay(myAlert, true);
                                }
                            }
                            else
                            {
                                // When a current ID is set, the same NOT_VALID driver state alert
                                // applies as in the matching-ID branch.
                                if (myDriverHandling.CurrentDriverStatus == hDriverState.NOT_VALID)
                                {
                                    if (myPSM.IsKeyOn)
                                    {
                                        if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverActivity == 1)
                                        {
                                            DisplayMessage myAlert = new DisplayMessage();
                                            myAlert = (DisplayMessage)_HmiPanel.Resources["HMI_071_DriverStateNonImpostato"];
                                            AlertOnDisplay(myAlert, true);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::DriverIDCheck] Can't pop-up Driver Id Alert!!!");
                    }
                }
            }
        }

        public bool CheckAuthentication()
        {
            DriverHandling myDriverHandling = DriverHandling.Instance;
            Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::CheckAuthentication] Checking authentication");
            // Results: provisioned "0000" gives false. Provisioned "9999" gives true unless the
            // current ID is "0000". Any other provisioned ID must equal the current ID; for
            // example, provisioned "1234" with current "1234" gives true and with current "0000"
            // gives false. Unlike DriverIDCheck, "0" is not special here.
            if (myDriverHandling.ProvisionedAllowedDriverID == "0000")
                return false;
            else if (myDriverHandling.ProvisionedAllowedDriverID == "9999")
            {
                if (myDriverHandling.CurrentDriverID != "0000")
                    return true;
                else
                    return false;
            }
            else if (myDriverHandling.ProvisionedAllowedDriverID != myDriverHandling.CurrentDriverID)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Check validity of Driver Card and display the result.
        /// </summary>
        /// <returns>True if the Card is valid, false otherwise.</returns>
        public bool CheckAndDisplayAuthenticationResult()
        {
            bool bCheckAuthentication = false;
            DisplayMessage myAlert = new DisplayMessage();            
            DriverHandling myDriverHandling = DriverHandling.Instance;            

            // The result comes only from the USB key check. It is returned whether or not
            // AlertOnDisplay manages to show the alert.
            bCheckAuthentication = myDriverHandling.CheckIdAutistaOnUSBKey2();

            if (!bCheckAuthentication)
            {
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::CheckAndDisplayAuthenticationResult] CheckIdAutistaOnUSBKey2 Failed !!!");                                                        
                myAlert = (DisplayMessage)_HmiPanel.Resources["HMI_092_NoDriverIDSet"];
            }
            else
            {
                string myCurrentID = myDriverHandling.CurrentDriverID;

                Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::CheckAndDisplayAuthenticationResult] Calling SendDriverChangedEvent");
                // On success, OnDriverChanged is raised with the current driver ID and an empty
                // second argument before IdentificationOK is shown.
                myDriverHandling.OnDriverChanged(myCurrentID, string.Empty);
                myAlert = (DisplayMessage)_HmiPanel.Resources["HMI_010_IdentificationOK"];     
            }
            AlertOnDisplay(myAlert, true);

            return bCheckAuthentication;
        }
        #endregion

        #region GPRSStatus
        private void ModemManager_GSMErrorNotPresent(System.EventArgs e)
        {
            // A change takes effect at the next GSMERROR step of the rotation, not right away.
            _bGSMErrorPresent = false;
        }

        private void ModemManager_GSMErrorPresent(System.EventArgs e)
        {
            _bGSMErrorPresent = true;
        }

        #endregion

        #region GPS

        private void C3DateTime_GPSErrorNotPresent(System.EventArgs e)
        {
            // Read only by the GPSERROR step, so a change shows up at its next turn.
            _bGPSErrorPresent = false;
        }

        private void C3DateTime_GPSErrorPresent(System.EventArgs e)
        {
            _bGPSErrorPresent = true;
        }

        #endregion

        private void ModemManager_WebError(System.EventArgs e)
        {
            // Read and cleared by the WEBERROR step when the key is on.
            _bWebErrorPresent = true;
        }

        private void ModemManager_WebErrorNotPresent(System.EventArgs e)
        {
            _bWebErrorPresent = false;
        }

        #region Display

        /// <summary>
        /// Display alerts.
        /// </summary>
        /// <param name="msgToDisplay">The alert message to be displayed.</param>
        /// <param name="playBeep">Indicate if a beep has to be played with the alert.</param>
        /// <returns>true if the alert is displayed, false otherwise.</returns>
        public bool AlertOnDisplay(DisplayMessage msgToDisplay, bool playBeep)
        {
            Display myDisplay = Display.Instance;
            // Nothing is shown when pop-ups are disabled, when the display is not idle or when the
            // user is interacting; each case returns false.
            if (!POTRApplicationParameters.AllowPopUp)
            {
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::AlertOnDisplay] Pop-up not enabled");
                return false;
            }
            if (!Application.Current.IsDisplayIdle || myDisplay.UserIsInteracting)
            {
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::AlertOnDisplay] Cannot pop-up alert");                
                return false;
            }
            else
            {
                try
                {
                    // The hidden main window is asked for activation on the UI context before the
                    // message is written.
                    MyRequestActivation();

                    msgToDisplay.TryWrite();
                    Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::AlertOnDisplay] Alert !!!!");

                    if (playBeep)
                    {
                        myDisplay.PlayBeep();
                    }
                }
                catch
                {
                    Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::AlertOnDisplay] Exception !!!");
                }
                // Returns true even when an exception was caught above, so true means an attempt
                // was made, not that the alert is certain to have appeared.
                return true;
            }
        }
        #endregion

        #region MenuSetup
        /// <summary>
        /// OnApplicationStart Menu Update on the basis of Calibration Parameters and Reboot 
        /// </summary>
        public void UpdateMenu()
        {
            AppParametersStruct ParamOnBoardApplication = CalibrationManager.Instance.Current.ParametersOnBoardApplication;
            Activation myActivation = Activation.Instance;
            
            // The Activation active services menu is removed and added again.
            myActivation.UnLoadActiveServicesMenu();
			myActivation.LoadActiveServicesMenu();
            Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::UpdateMenu] Ready to load Driver handling data");
            DriverHandling myDriverHandling = DriverHandling.Instance;

            // When driver identity is enabled (value 1), the driver handling menu is loaded with
            // the calibration driver ID code; otherwise it is unloaded.
            if (ParamOnBoardApplication.ApplicationDriverIdentity == 1)
            {
                myDriverHandling.LoadDriverHandlingMenu(ParamOnBoardApplication.ApplicationDriverIdCode);
            }
            else
            {
                // Exceptions from the DTCO access are only logged, so the unload below still runs.
                try
                {
                    if (DTCODriverID.Instance.DTCOExists)
                    {
                        string dtcoDriverCode = myDriverHandling.CurrentDriverID;
                    }
                }
                catch
                {
                    Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::UpdateMenu] Exception accessing DTCO");
                }
                myDriverHandling.UnLoadDriverHandlingMenu();
            }

            Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::UpdateMenu] Exiting function");
        }
        #endregion

        #region MissionsMenu

        public void MissionsMenuClick(object sender, MenuItemEventArgs e)
        {
            // Forwards the click to MissionsMenuClicked subscribers, if there are any.
            if (MissionsMenuClicked != null)
                MissionsMenuClicked(sender, e);
        }

        public Boolean LoadMissionsMenu()
        {
            // Returns whatever Missions reports for the load.
            return Missions.Instance.LoadMissionsMenu();
        }
        #endregion

        #region MessagesMenu
        public Boolean LoadMessagesMenu()
        {
            // Returns whatever Messages reports for the load.
            return Messages.Instance.LoadMessagesMenu();
        }
       
        public void ReceivedMessagesMenuClick(object sender, MenuItemEventArgs e)
        {
            // Forwards the click to ReceivedMessagesMenuClicked subscribers, if there are any.
            if (ReceivedMessagesMenuClicked != null)
                ReceivedMessagesMenuClicked(sender, e);
        }
        #endregion

        #region NotifyOptionsMenu
       
        public void NotifyOptionsMenuClick(object sender, MenuItemEventArgs e)
        {
            // Forwards the click to NotifyOptionsMenuClicked subscribers, if there are any.
            if (NotifyOptionsMenuClicked != null)
                NotifyOptionsMenuClicked(sender, e);
        }
        #endregion

        #region UnLoad
        public void UnLoadActiveServicesMenu()
        {
            // Returns at once unless LoadActiveServicesMenu has added the menu.
            if (!_bServicesMenuLoaded)
                return;
            MenuItem activeServicesItem = null;
            activeServicesItem = MainMenu.Current.FindItem(89);

            // When the item is not found, nothing is removed, but the flag is still cleared so a
            // later load adds the menu again.
            if (activeServicesItem != null)
            {
                activeServicesItem.Click -= new MenuItemEventHandler(ServicesMenuClick);
                // Removes the object found under the same ActiveServicesMenu resource key that
                // LoadActiveServicesMenu added.
                MainMenu.Current.MenuItems.Remove((MenuItem)_HmiPanel.FindResource("ActiveServicesMenu"));
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[MenuManager::UnLoadActiveServicesMenu] Active services menu removed");
            }
            _bServicesMenuLoaded = false;
        }

        public void UnLoadDriverHandlingMenuMenu()
        {
            DriverHandling.Instance.UnLoadDriverHandlingMenu();
        }
       
        public void UnLoadMissionsMenu()
        {
            Missions.Instance.UnLoadMissionsMenu();
        }

        public void UnLoadMessagesMenu()
        {
            Messages.Instance.UnLoadMessagesMenu();
        }
        #endregion

        #region MyRequestActivationMethod

        private void ActivationDialog_Ended(object sender, SpeechDialogEndedEventArgs e)
        {
            // Hides the main window again when a speech dialog ends.
            _mainWindow.Hide();
        }

        // need to synchronize the request the UI thread.
        private void MyRequestActivation()
        {
            // With no UI context, the activation runs directly on the calling thread; otherwise it
            // goes through Context.Invoke, because AlertOnDisplay can be called from the timer's
            // thread-pool thread.
            if (Application.Current.Context == null)
                RequestActivationCallback(null);
            else
                Application.Current.Context.Invoke(new UIContextOperationCallback(RequestActivationCallback), null);
        }

        public void MyHide()
        {
            // Uses the same direct or Context.Invoke path as MyRequestActivation, but to hide the
            // main window.
            if (Application.Current.Context == null)
                HideCallback(null);
            else
                Application.Current.Context.Invoke(new UIContextOperationCallback(HideCallback), null);
        }

        /// For UIContextOperationCallback delegate
        private object RequestActivationCallback(object arg)
        {
            _mainWindow.RequestActivation();
            // The argument is returned only to match the UIContextOperationCallback signature.
            return arg;
        }

        private object HideCallback(object arg)
        {
            _mainWindow.Hide();
            return arg;
        }
        #endregion		
    }
}
