/*
 * Keeps a list of missions received through ModemManager events, saves it with its state texts to
 * an XML file, and shows it through the HMI panel as menu text, scrolling text and speech.
 * Activation, calibration and speech-service events add or remove the Missions menu item and its
 * voice grammar. A menu click, voice command or button entry reaches MissionsHandlerItem or
 * MissionsHandlerItemButton, which check driver identity and then start a spoken read-out
 * (VoiceMissionHandler) or a key-driven browser (KeyMissionHandler). Key releases are routed by
 * _StateMachine from the list to a detail scroller, a start/call/remove menu or a state menu, then
 * to confirmation states that send a text through ModemManager and save the file. Background
 * threads (the update poller and the scroller) share these fields with the UI handlers, and
 * _MissionInProgress, _IDMissionToDisplay and _NumberOfMissions index into the start-time-sorted
 * _MissionsArrayList, so every list change must keep them in step.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Threading;


using Fenvilia.Convergence.Logging;
using Microsoft.Automotive;
using Microsoft.Automotive.Display;
using Microsoft.Automotive.Shell;
using Microsoft.Automotive.Speech;
using Microsoft.Automotive.Windows;
using Microsoft.Automotive.Windows.Input;
using Microsoft.Automotive.Threading;
using Microsoft.Automotive.Safety;

using System.Xml.Serialization;
using System.IO;

namespace POTRApp
{
    /// <summary>
    /// Missions manager class
    /// </summary>
    public sealed partial class Missions
    {
        /// <summary>
        /// Returns whatever Nested.instance_Missions currently holds instead of building a new
        /// object, so code that uses Instance works with that object's lists, flags and event
        /// subscriptions.
        /// </summary>
        public static Missions Instance
        {
            get
            {
                return Nested.instance_Missions;
            }
        }

        #region Public members
        /// <summary>
        /// Set to true whenever the missions view is left (focus loss, exit keys, ClearScreen) and
        /// to false when the HMI panel gains focus; it starts as true, matching the state before
        /// anything is shown.
        /// </summary>
        public bool bExitMission = true;
        #endregion

        #region Private variables

        // Constant scroll speed
        private const int _ConstScrollTime = 130;

        /// <summary>
        /// _ConstScrollTime above is the pause in milliseconds between scroller frames.
        /// _bEventsRegistered records whether the KeyUp and KeyDown handlers are attached to the
        /// HMI panel, so RegisterKeysEvents and UnregisterKeysEvents each attach or detach at most
        /// once.
        /// </summary>
        private bool _bEventsRegistered = false;
        /// <summary>
        /// _bVoiceActivated selects the spoken path in MissionsHandlerItem2 and the restore layout
        /// in ScrollString; the cancel branch of KeyUpPressedEventHandler clears it, which also
        /// stops myAnn_Ended2 from continuing into the menu after the intro announcement.
        /// </summary>
        private bool _bVoiceActivated = false;
        private Display _MyMsgDisplay;
        /// <summary>
        /// _MissionInProgress is -1 when no mission is started; otherwise it is an index into
        /// _MissionsArrayList, set by SM_KeyUp_StartingMission and moved by AddMission after each
        /// sort so it keeps pointing at the same mission.
        /// </summary>
        private int _MissionInProgress;
        /// <summary>
        /// _NumberOfMissions is a cached copy of the mission count that the browsing code compares
        /// against; the code that adds, removes, loads or deletes missions resets it by hand.
        /// </summary>
        private int _NumberOfMissions;
        private Window _mainWindow;
        /// <summary>
        /// _IDMissionToDisplay is the 0-based index of the mission on screen; the counter shown is
        /// this value plus one, so index 1 of 3 missions appears as 2/3.
        /// </summary>
        private int _IDMissionToDisplay;
        private bool _bMissionState = false;
        /// <summary>
        /// Set when the long-press timer fires, so the release of the same held key is swallowed by
        /// the next state's handler instead of acting as a selection there.
        /// </summary>
        public bool _bDebounceOnLongKeyPressure;
        /// <summary>
        /// When true, the next select release in SHOW_MISSIONS with no mission in progress only
        /// clears this flag instead of opening the mission details.
        /// </summary>
        private bool _bChangingMissionStatus = false;
        /// <summary>
        /// Polled by ScrollString and ScrollString2 before they start and after each frame; setting
        /// it to true ends a scroller early, without restoring the list line or changing the state.
        /// </summary>
        private bool _bStopScroll;
        /// <summary>
        /// Current entry of the long-press menu for a mission not yet started:
        /// ActivateSpecificMenuFunction maps 1 to start, 2 to call request and 3 to delete.
        /// </summary>
        private int _iSpecificMenuItem;
        /// <summary>
        /// Index into _MissionsStateArrayList while the state menu is open; the confirmation
        /// handlers read it again to choose the state text they send.
        /// </summary>
        private int _iChangeMissionStatusMenuItem;
        /// <summary>
        /// Written by ShowMissionInfo or ShowStateMission immediately before a scroller thread is
        /// started, and read by that thread.
        /// </summary>
        private string _stringToScroll;
        /// <summary>
        /// Holds the most recent scroller thread; key handlers abort it before writing other text
        /// to the display.
        /// </summary>
        private Thread _scrollerThread;
        /// <summary>
        /// The speech dialog in progress, if any; the key handlers test it to decide whether a key
        /// press should first cancel speech.
        /// </summary>
        private SpeechDialog _MissionsDialog;
        /// <summary>
        /// Selects which SM_KeyUp_* handler receives a key release in KeyUpPressedEventHandler;
        /// IDLE is not in that switch, so no state handler runs.
        /// </summary>
        private hMissionStateMachine _StateMachine = hMissionStateMachine.IDLE;
        /// <summary>
        /// Created on each MenuSelect key-down in SHOW_MISSIONS; if it ticks after 1000 ms before
        /// the key is released, the press is treated as long.
        /// </summary>
        public UITimer _LongPressureKeyTimer;
        /// <summary>
        /// Subscribed to in OnStartingUp; its handler OnStateChanged has an empty body, and
        /// distraction is read instead from the static DriverDistractionState.IsDistracted.
        /// </summary>
        private DriverDistractionState _distractionState;

        /// <summary>
        /// Received missions, sorted by StartTime through SortMissionsByDate; this is the list that
        /// SaveMissionsData serializes and LoadMissionData replaces as a whole.
        /// </summary>
        private List<MissionReceivedData> _MissionsArrayList;
        /// <summary>
        /// Separator between position and total in the list line, giving text such as "Id:A7 2/3".
        /// </summary>
        private string _sTemp;
        /// <summary>
        /// Texts linked to missions from the modem; in this file they are only added and cleared,
        /// and SaveMissionsData does not write them.
        /// </summary>
        private ArrayList _SMSRelatedToMissionsArrayList;
        /// <summary>
        /// Selectable state texts. InitMissions rebuilds the list with four entries whose order (0
        /// remove, 1 receiver not found, 2 postponed, 3 completed) must match the switch in
        /// SM_KeyUp_ChangingStatus and ReadString3; entries past index 3 are handled as custom
        /// states.
        /// </summary>
        private ArrayList _MissionsStateArrayList = new ArrayList();
        /// <summary>
        /// Scratch array of five slots that InitMissions and InitReplyList fill at indices 0 to 3
        /// before copying those four texts into _MissionsStateArrayList.
        /// </summary>
        private string[] _MissionsStateDescriptions;

        // Contains updated missions
        private ArrayList _UpdatedMissionToRead;

        /// <summary>
        /// Guards LoadMissionsMenu and UnLoadMissionsMenu so the Missions item is added to the main
        /// menu once and removed only after it was added.
        /// </summary>
        private bool _bMissionsMenuLoaded = false;

        /// <summary>
        /// Records whether the missions grammar was set up; InitializeGrammarReco and
        /// RegisterVRCMissionMenu set it, and speech shutdown and RemoveVRCMissionMenu clear it so
        /// the grammar can be loaded again.
        /// </summary>
        private bool _bMissionsGrammarLoaded = false;

        /// <summary>
        /// Date and time format strings. In this file ShowMissionInfo reads index 6 ("dd/MM") or,
        /// for en-US, index 7 ("MM/dd"), and both ShowMissionInfo and VoiceMissionHandler read
        /// index 9 ("t") with the invariant culture, whose short time pattern gives 24-hour text
        /// such as 14:05.
        /// </summary>
        public string[] format =
            {"d", "D", "f", "F", "g", "G", "dd/MM", "MM/dd", "s", "t", "T", "u", "U", "y",
                  "dddd, MMMM dd yyyy", "ddd, MMM d \"'\"yy", "dddd, MMMM dd", "M/yy", "dd-MM-yy"};

        /// <summary>
        /// When true, the next MenuSelect or VRButton release in SHOW_MISSIONS only clears it; the
        /// key-driven entry points set it, so the first such release does not open mission details.
        /// It is saved and loaded with the mission data.
        /// </summary>
        private bool _bMissionDebouncer = true;

        private bool _flag = true;

        // Avoid restore green background colour on missions menu
        public bool FromHotKey = false;
        /// <summary>
        /// Set by End_ann after it beeps; the next exit key in KeyUpPressedEventHandler then skips
        /// its own beep once and clears the flag.
        /// </summary>
        private bool _flagBeep = false;

        /// <summary>
        /// __sender and __e keep the arguments of a voice-started MissionsHandlerItem call so that
        /// myAnn_Ended2 can pass them to MissionsHandlerItem2 once the intro announcement ends.
        /// </summary>
        public object __sender;

        public MenuItemEventArgs __e;
        #endregion

        /// <summary>
        /// Culture name from the last speech-service start, or null before the first start;
        /// SpeechCulture reads and writes it.
        /// </summary>
        string _speechCulture = null;
        public string SpeechCulture
        {
            get
            {
                return _speechCulture;
            }
            set
            {
                _speechCulture = value;
            }
        }

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public Missions()
        {
            // Builds the starting state in a fixed order: empty lists and indexes, optional sample
            // missions, the provisioning read, then LoadMissionData, which replaces the lists when
            // the saved file loads. Because the modem subscriptions come after loading, a mission
            // arriving later is added to the list LoadMissionData installed rather than to one it
            // would replace. Any exception is logged and skips every remaining step, including the
            // subscriptions and the update thread.
            try
            {
                // Get an instance of Display
                _MyMsgDisplay = Display.Instance;

                // Initialize updated mission to read data
                _UpdatedMissionToRead = new ArrayList();

                // -1 marks that no mission is in progress, index 0 is the first list entry, and
                // "/" is the counter separator used in the list line.
                _MissionInProgress = -1;
                _IDMissionToDisplay = 0;
                _sTemp = "/";

                _MissionsArrayList = new List<MissionReceivedData>();

                /// Test Data
                if (POTRApplicationParameters.AddFakeMissions)
                {
                    // With AddFakeMissions set, two sample missions with fixed Ids, times and
                    // descriptions are added here; LoadMissionData still replaces them when a
                    // saved file is read.
                    MissionReceivedData Mission1 = new MissionReceivedData();
                    Mission1.Id = "19876";
                    Mission1.StartTime = new DateTime(2007, 7, 1, 10, 0, 0);
                    Mission1.EndTime = new DateTime(2007, 7, 2, 9, 59, 0);
                    Mission1.Description = "Test missione per Drabero";

                    MissionReceivedData Mission2 = new MissionReceivedData();
                    Mission2.Id = "22870";
                    Mission2.StartTime = new DateTime(2007, 7, 10, 8, 30, 0);
                    Mission2.EndTime = new DateTime(2007, 7, 14, 15, 10, 44);
                    Mission2.Description = "Secondo test per Drabero";

                    _MissionsArrayList.Add(Mission1);
                    _MissionsArrayList.Add(Mission2);
                }
                // End Test data

                _NumberOfMissions = _MissionsArrayList.Count;


                // _NumberOfMissions above is computed before LoadMissionData; a successful load
                // sets it again from the loaded list.
                _SMSRelatedToMissionsArrayList = new ArrayList();
                _bStopScroll = false;
                _iSpecificMenuItem = 0;

                // Leggo il file di provisioning XML
                ProvisioningManager.ProvisioningMissioniByXML();
                // avvio lettura dati missioni da file
                LoadMissionData();

                // Missions and mission texts arrive through static ModemManager events; their
                // handlers run on the thread that raises those events and write into the same
                // lists the UI handlers read.
                ModemManager.MissionSMSReceived += new ModemManager.MissionSmsReceivedEventHandler(MissionBySMSReceived);

                ModemManager.TextSMSToMissionReceived += new ModemManager.TextSMSToMissionReceivedEventHandler(SMSRelatedToMissionReceived);

                // Start Mission update thread
                Thread missionUpdatesThread = new Thread(MissionUpdatesThread);
                // The poller is a background thread, so it does not keep the process alive; its
                // loop has no exit condition.
                missionUpdatesThread.IsBackground = true;
                missionUpdatesThread.Start();
            }
            catch (Exception myex)
            {
                LogManager.WriteLine("[Missions::Missions] Exception: " + myex.Message);
            }
        }
        #endregion

        #region Public functions

        #region Application functions

        /// <summary>
        /// Wires the missions feature into the shell: creates the hidden window used for every
        /// mission screen, then subscribes to speech start and shutdown, UI culture changes,
        /// activation and deactivation, the MenuManager missions click, HMI panel focus changes and
        /// driver distraction. HMI resources are loaded before any of these handlers can read them.
        /// Each call adds every subscription again, so it is meant to run once.
        /// </summary>
        public void OnStartingUp()
        {
            Activation myActivation = Activation.Instance;
            MenuManager myMenuManager = MenuManager.Instance;

            // Get a new Window instance if you plan to render your own WPF content in the module.
            _mainWindow = new Window();
            // The window stays hidden until a handler calls RequestActivation; the handlers set
            // the HMI panel as its content when a mission screen is shown.
            _mainWindow.Hide();

            // Attach event handlers to register and deregister grammar command sets when the service 
            // is started, and terminated.
            SpeechService.Started += new CultureChangedEventHandler(OnSpeechServiceStarted);
            SpeechService.Shutdown += new EventHandler(OnSpeechServiceShutdown);

            // Subscribe to the UICultureChanged event to unload MenuResources and LocStrings.resources dictionaries
            // when culture of the UI changes so that those localized resources are reloaded.
            Application.Current.UICultureChanged += new CultureChangedEventHandler(OnUICultureChanged);

            // Attach event handlers to catch activation and deactvation events.
            myActivation.ApplicationActivated += new Activation.ApplicationActivatedEventHandler(OnApplicationActivated);
            myActivation.ApplicationDeactivated += new Activation.ApplicationDeactivatedEventHandler(OnApplicationDeactivated);

            // Load HMI dictionary
            MenuManager.Instance.LoadHMIResource(Application.Current.StartingDirectory);

            // Register the event handler when missions menu is activated
            MenuManager.Instance.MissionsMenuClicked += new EventHandler<MenuItemEventArgs>(MissionsHandlerItem);

            // Register the event handler when panel lost/gained focus
            ((UIElement)MenuManager.Instance.HMIPanel).LostFocus += new EventHandler(_HmiPanel_LostFocus);
            ((UIElement)MenuManager.Instance.HMIPanel).GotFocus += new EventHandler(_HmiPanel_GotFocus);

            // Register for driver distraction state changes driving if we need it (see more below).
            _distractionState = new DriverDistractionState();
            _distractionState.Notify += new DriverDistractionStateEventHandler(OnStateChanged);
        }

        /// <summary>
        /// This function is called when the UI culture changes, so localized resources are reloaded.
        /// </summary>
        private void OnUICultureChanged(object sender, CultureChangedEventArgs e)
        {
            // Added a timeout to give windows some time to load HMIstrings correctly
            Thread.Sleep(3000);

            // Runs after a 3-second sleep on the thread raising the event. The menu is unloaded
            // before the HMI resources are reloaded so that _bMissionsMenuLoaded is false and
            // LoadMissionsMenu rebuilds the item from the new resources; without the unload, the
            // load would return false and keep the old item.
            Activation myActivation = Activation.Instance;

            LogManager.WriteLine(" OnUICultureChanged 'Mission'");
            // Remove menu since it will be reinitialized on next app activation
            UnLoadMissionsMenu();
            //Reload HMI schema
            MenuManager.Instance.LoadHMIResource(Application.Current.StartingDirectory);

            // The menu and state texts are rebuilt only while the application is active and
            // ApplicationMissionMenu equals 1; otherwise OnApplicationActivated rebuilds them on
            // the next activation.
            if (myActivation.IsActivated && CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationMissionMenu == 1)
            {
                LoadMissionsMenu();
                InitMissions();
            }
        }

        /// <summary>
        /// This function is called when the service is started.
        /// </summary>
        private void OnSpeechServiceStarted(object sender, CultureChangedEventArgs e)
        {
            // Initialize active culture information
            SpeechCulture = e.Culture.Name;

            // Stores the culture, reloads HMI resources, and sets up the grammar only when all
            // four hold: the application is active, the grammar is not loaded,
            // ApplicationMissionMenu equals 1, and a SpeechPanel exists. The setup goes through
            // Application.Current.Context.Invoke, like the other window and grammar calls here.
            Activation myActivation = Activation.Instance;

            // Load Missions dictionary using standard culture
            MenuManager.Instance.LoadHMIResource(Application.Current.StartingDirectory);
            if (myActivation.IsActivated && !_bMissionsGrammarLoaded)
            {
                // Register to VRC menu only when ApplicationMissionMenu is enabled
                if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationMissionMenu == 1)
                {
                    if (MenuManager.Instance.SpeechPanel != null)
                    {
                        Application.Current.Context.Invoke(new UIContextOperationCallback(InitializeGrammarReco), null);
                    }
                }
            }
        }

        /// <summary>
        /// This function is called when menu item "missions" is activated
        /// </summary>
        private void OnMissionsGrammarRecognition(object sender, EventArgs e)
        {
            // A spoken missions command takes the same path as a menu click with a null
            // MenuItemEventArgs; MissionsHandlerItem treats null as voice activation and plays the
            // intro announcement first.
            _bVoiceActivated = true;
            MissionsHandlerItem(sender, null);
        }

        /// <summary>
        /// This function is called when service is stopped.
        /// </summary>
        private void OnSpeechServiceShutdown(object sender, EventArgs e)
        {
            // Detaches the recognition handler and clears the loaded flag, so the next speech
            // start or activation runs InitializeGrammarReco again and re-attaches it.
            if (_MainVRCGrammar != null)
                _MainVRCGrammar.Recognition -= new EventHandler(OnMissionsGrammarRecognition);

            _bMissionsGrammarLoaded = false;
        }

        /// <summary>
        /// Deactivation removes the menu item, then DeleteSavedData deletes the missions file and
        /// clears the four in-memory lists, and finally the grammar is deactivated; missions
        /// received before deactivation are not kept past it.
        /// </summary>
        private void OnApplicationDeactivated(EventArgs e)
        {
            // Unregister menu and key bindings when the application is deativated.
            UnLoadMissionsMenu();

            DeleteSavedData();

            RemoveVRCMissionMenu();
        }

        /// <summary>
        /// Does nothing unless the grammar was loaded; otherwise it detaches recognition, sets the
        /// grammar inactive through SetActiveVRCGrammarToFalse on the UI context, and clears the
        /// flag so RegisterVRCMissionMenu can load it again.
        /// </summary>
        private void RemoveVRCMissionMenu()
        {
            if (!_bMissionsGrammarLoaded)
                return;

            if (_MainVRCGrammar != null)
            {
                _MainVRCGrammar.Recognition -= new EventHandler(OnMissionsGrammarRecognition);
            }
            Application.Current.Context.Invoke(new UIContextOperationCallback(SetActiveVRCGrammarToFalse), null);

            _bMissionsGrammarLoaded = false;
        }

        /// <summary>
        /// Context.Invoke callback; it uses the _MainVRCGrammar reference set by
        /// InitializeGrammarReco and returns its argument unchanged.
        /// </summary>
        private object SetActiveVRCGrammarToFalse(object arg)
        {
            _MainVRCGrammar.Active = false;
            return arg;
        }

        /// <summary>
        /// Missions grammar taken from the SpeechPanel resources; it is null until
        /// InitializeGrammarReco runs.
        /// </summary>
        public Grammar _MainVRCGrammar;
        /// <summary>
        /// Sets up the missions voice grammar on the UI context: waits 500 ms, asks the main window
        /// for activation, commits the GRM_003_MissionsGrammar resource and attaches
        /// OnMissionsGrammarRecognition. Removing the handler before adding it keeps a single
        /// subscription when deactivation and reactivation call this again. The grammar is then
        /// marked loaded and active, and the speech service initialised.
        /// </summary>
        public object InitializeGrammarReco(object arg)
        {
            Thread.Sleep(500);
            Application.Current.MainWindow.RequestActivation();


            // LOAD VRC Menu Grammar
            _MainVRCGrammar = (Grammar)MenuManager.Instance.SpeechPanel.Resources["GRM_003_MissionsGrammar"];
            _MainVRCGrammar.Commit();

            // In caso di disattivazione (vedi OnApplicationDeactivated) e riattivazione di Missions, gestione evento VR_Missions registrata più volte!
            _MainVRCGrammar.Recognition -= new EventHandler(OnMissionsGrammarRecognition);

            _MainVRCGrammar.Recognition += new EventHandler(OnMissionsGrammarRecognition);

            _bMissionsGrammarLoaded = true;

            _MainVRCGrammar.Active = true; // enable service while this interaction is processed

            SpeechService.Initialize();

            return arg;
        }

        /// <summary>
        /// This method is called when the application is activated, so the
        /// menu items are registered.
        /// </summary>
        private void OnApplicationActivated(EventArgs e)
        {
            // The handler is removed before it is added, so repeated activations leave one
            // subscription to ConfigurationUpdated. Grammar registration errors are logged and do
            // not stop InitMissions and LoadMissionsMenu from running.
            CalibrationManager.Instance.ConfigurationUpdated -= new CalibrationManager.ConfigurationUpdatedEventHandler(OnConfigurationUpdated);
            CalibrationManager.Instance.ConfigurationUpdated += new CalibrationManager.ConfigurationUpdatedEventHandler(OnConfigurationUpdated);

            // With ApplicationMissionMenu different from 1, activation leaves the menu, grammar
            // and state texts untouched; OnConfigurationUpdated loads them if the flag later
            // becomes 1.
            if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationMissionMenu == 1)
            {
                try
                {
                    RegisterVRCMissionMenu();
                }
                catch (Exception ex)
                {
                    LogManager.WriteLine("[Missions::Init] Exception: " + ex.Message);
                    LogManager.WriteLine("[Missions::Init] Stack: " + ex.StackTrace);
                }
                InitMissions();
                LoadMissionsMenu();
            }
        }

        /// <summary>
        /// Invokes InitializeGrammarReco only when a SpeechPanel exists and the grammar is not
        /// loaded, and sets the flag here as well, so a later call skips the load even if the
        /// callback has not yet set it.
        /// </summary>
        private void RegisterVRCMissionMenu()
        {
            if (MenuManager.Instance.SpeechPanel != null && !_bMissionsGrammarLoaded)
            {
                Application.Current.Context.Invoke(new UIContextOperationCallback(InitializeGrammarReco), null);
                _bMissionsGrammarLoaded = true;
            }
        }

        /// <summary>
        /// Saves the missions first, so the file matches the current lists whatever the new
        /// calibration says, then loads or removes the menu item and grammar to match
        /// ApplicationMissionMenu. Both branches call flag-guarded methods, so an update with an
        /// unchanged value changes nothing. An exception from SaveMissionsData is not caught here
        /// and stops the rest of the method.
        /// </summary>
        private void OnConfigurationUpdated(CalibrationParametersStruct oldCalibration)
        {
            // Save the missions data storage
            SaveMissionsData();

            if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationMissionMenu != 1)
            {
                UnLoadMissionsMenu();

                RemoveVRCMissionMenu();
            }
            else
            {
                LoadMissionsMenu();

                RegisterVRCMissionMenu();
            }
        }

        /// <summary>
        /// This function is called when HMI menu item "missions" is
        /// activated.
        /// </summary>
        public bool LoadMissionsMenu()
        {
            // Avoid to place multiple Missions menu in memory
            if (_bMissionsMenuLoaded)
                return false;

            // Past the guard, the "Missions" resource is added to the main menu and
            // OnMissionsMenuClicked is hooked to the item returned by FindItem(7); the method
            // returns true only on this path.
            MenuItem m = null;

            LogManager.WriteLine("[Messages::LoadMissionsMenu] Loading Missions menu");

            MainMenu.Current.MenuItems.Add((Microsoft.Automotive.Shell.MenuItem)MenuManager.Instance.HMIPanel.FindResource("Missions"));

            // Bind an event handler to generate the headline and index image
            // when the Missions menu item is traversed.
            m = MainMenu.Current.FindItem(7);
            m.Click += new MenuItemEventHandler(OnMissionsMenuClicked);

            // set MissionsMenuLoaded true
            _bMissionsMenuLoaded = true;

            LogManager.WriteLine("[Messages::LoadMissionsMenu] Loading Missions menu loaded");
            return true;
        }

        /// <summary>
        /// This function is called when HMI menu item "missions" is
        /// deactivated
        /// </summary>
        public void UnLoadMissionsMenu()
        {
            // Do something only if the Missions Menu is loaded in memory
            if (!_bMissionsMenuLoaded)
                return;

            // Find menu item in root "missions"
            MenuItem m = null;

            // If Menu item is not equal null, then delete "On" event click
            m = MainMenu.Current.FindItem(7);
            // The click handler is unhooked only if FindItem(7) returns an item, but the
            // "Missions" resource is removed and the flag cleared either way.
            if (m != null)
                m.Click -= new MenuItemEventHandler(OnMissionsMenuClicked);

            // Remove Missions menu from main menu collection
            MainMenu.Current.MenuItems.Remove((Microsoft.Automotive.Shell.MenuItem)MenuManager.Instance.HMIPanel.FindResource("Missions"));

            // _bMissionsMenuLoaded is cleared last, after the removal, so a failure in the removal
            // leaves the flag set.
            LogManager.WriteLine("[Missions::UnLoadMissionsMenu] Missions menu removed");

            // set MissionsMenuLoaded false
            _bMissionsMenuLoaded = false;
        }

        #endregion

        /// <summary>
        /// Menu click entry; forwards to MissionsHandlerItem, whose event arguments choose the
        /// key-driven path unless they mark voice activation.
        /// </summary>
        private void OnMissionsMenuClicked(object sender, MenuItemEventArgs e)
        {
            MissionsHandlerItem(sender, e);
        }

        /// <summary>
        /// Polls without end for unread mission updates. When _UpdatedMissionToRead is non-empty,
        /// IsKeyOn is true and the display is idle, it shows the main menu, activates the window,
        /// beeps, writes the update notice, keeps it 3 s, hides the window and waits 18 s; a busy
        /// display retries after 5 s, and key off or no updates wait 20 s. Entries leave the list
        /// when KeyMissionHandler or VoiceMissionHandler shows that mission or when saved data are
        /// deleted, so the notice repeats about every 21 s until then.
        /// </summary>
        private void MissionUpdatesThread()
        {
            PowerStatesManager pwrManager = PowerStatesManager.Instance;

            while (true)
            {
                if (_UpdatedMissionToRead.Count > 0)
                {
                    if (pwrManager.IsKeyOn == true)
                    {
                        if (Application.Current.IsDisplayIdle == true)
                        {
                            // step 1	- Show Menu
                            MainMenu.Current.Show(false, true);

                            // step 2 - Activate window
                            Application.Current.Context.Invoke(new UIContextOperationCallback(RequestActivationCallback), null);
                            // Window and beep calls go through Context.Invoke, while the notice
                            // write and the waits run on this background thread; Join on the
                            // current thread with a timeout blocks it for that many milliseconds.
                            Application.Current.Context.Invoke(new UIContextOperationCallback(PlayBeepCallback), null);

                            // step 3 - Show message
                            ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_098_MissionUpdateReceived"]).TryWrite();

                            // Show message for 3 sec
                            Thread.CurrentThread.Join(3000);

                            Application.Current.Context.Invoke(new UIContextOperationCallback(HideCallback), null);

                            // Wait for next thread tryout in 18 secs
                            Thread.CurrentThread.Join(18000);
                        }   //if (Application.Current.IsDisplayIdle == true)
                        else
                            Thread.CurrentThread.Join(5000); //Wait for 5 seconds
                    }
                    else
                        Thread.CurrentThread.Join(20000); // Wait 20 seconds
                }
                else
                    Thread.CurrentThread.Join(20000);
            } // End while true
        }

        /// <summary>
        /// Context.Invoke callback that beeps through the Display instance and returns its
        /// argument.
        /// </summary>
        private object PlayBeepCallback(object arg)
        {
            _MyMsgDisplay.PlayBeep();
            return arg;
        }

        /// <summary>
        /// Context.Invoke callback that asks the missions window for activation.
        /// </summary>
        private object RequestActivationCallback(object arg)
        {
            _mainWindow.RequestActivation();
            return arg;
        }

        /// <summary>
        /// Context.Invoke callback that hides the missions window after the update notice.
        /// </summary>
        private object HideCallback(object arg)
        {
            _mainWindow.Hide();
            return arg;
        }

        /// <summary>
        /// Logs and stores a text linked to a mission; exceptions are logged here, so the modem
        /// event source does not receive them.
        /// </summary>
        private void SMSRelatedToMissionReceived(TextSMSToMissionReceivedEventArgs e)
        {
            try
            {
                LogManager.WriteLine("[Missions::SMSRelatedToMissionReceived] SMS related to mission Received from CC");
                AddSMSRelatedToMission(e.SMSRelatedToMission);
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLine(" EXCEPTION Missions.SMSRelatedToMissionReceived()");
                LogManager.WriteLine(ex.ToString());
            }

        }

        /// <summary>
        /// Returns the ArrayList index at which the text was stored, e.g. 0 for the first text, or
        /// -1 after logging a failure.
        /// </summary>
        public int AddSMSRelatedToMission(TextSmsRelatedToMissionReceived ReceivedSMSToMission)
        {
            try
            {
                return _SMSRelatedToMissionsArrayList.Add(ReceivedSMSToMission);
            }
            catch (System.Exception obj)
            {
                LogManager.WriteLine("[Missions::AddSMSRelatedToMission] Exception: " + obj.Message);
                return -1;
            }
        }

        /// <summary>
        /// Saving straight after AddMission keeps the XML file in step with the list; an exception
        /// in either step is logged.
        /// </summary>
        private void MissionBySMSReceived(MissionSmsReceivedEventArgs e)
        {
            try
            {
                LogManager.WriteLine("[Missions::MissionBySMSReceived] Mission Received from CC");
                // Doppio buffering, una per gestione mission (già letta), e una per mission aggiornate da gestire
                AddMission(e.MissionData);
                // At this point we have to save the received missions for power down management
                SaveMissionsData();
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLine("[Missions::MissionBySMSReceived] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// An Id already in the list is an update: the new data replace that entry, the Id is
        /// queued in _UpdatedMissionToRead for the poller, and the list is re-sorted. A new Id is
        /// appended and the list re-sorted; MissionReceivedData is a value type, so the mission in
        /// progress is copied before sorting and found again with IndexOf, moving
        /// _MissionInProgress and _IDMissionToDisplay with it. Example: [A, B] with B in progress
        /// at 1 and a new earliest C sorts to [C, A, B], so both become 2. Exceptions are logged
        /// and return -1.
        /// </summary>
        public int AddMission(MissionReceivedData receivedMission)
        {
            try
            {
                // Check if updated mission
                Int32 UpdatedIndex = CheckMissionUpdate(receivedMission);
                if (UpdatedIndex >= 0)
                {
                    // Mission to update found -> replace with new read
                    _UpdatedMissionToRead.Add(receivedMission.Id);

                    // fix missioni duplicate
                    _MissionsArrayList[UpdatedIndex] = receivedMission;

                    // Sort mission by start date
                    SortMissionsByDate();

                    // Return total number of missions
                    return (_MissionsArrayList.Count);
                }
                else
                {
                    // The count is computed before the Add, so Count + 1 equals the size after
                    // adding and is what the caller receives.
                    _NumberOfMissions = _MissionsArrayList.Count + 1;
                    MissionReceivedData? missionInProgress = null;
                    // The range check skips the capture when no mission is in progress (-1) or the
                    // stored index lies outside the list.
                    if (_MissionInProgress >= 0 && _MissionInProgress < _MissionsArrayList.Count)
                        missionInProgress = _MissionsArrayList[_MissionInProgress];
                    _MissionsArrayList.Add(receivedMission);
                    // Sort mission by start date
                    SortMissionsByDate();
                    if (missionInProgress != null)
                    {
                        _MissionInProgress = _MissionsArrayList.IndexOf(missionInProgress.Value);
                        _IDMissionToDisplay = _MissionInProgress;
                    }
                    return _NumberOfMissions;
                }


            }
            catch ( Exception ex )
            {
                LogManager.WriteLine("[Missions::AddMission] Exception: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Check if the Mission to add is a mission tha will be updated
        /// -1 if nothing is ok
        /// otherwise return the index of mission to change
        /// </summary>
        private Int32 CheckMissionUpdate(MissionReceivedData MissionToCheck)
        {
            // Linear scan that returns the index of the first mission whose Id equals the new one,
            // or -1 when none does; string == compares ordinally, so case and spacing must match
            // exactly.
            Int32 IndexOfMissionToUpdate = -1;

            for (int index = 0; index < _MissionsArrayList.Count; index++)
            {
                if (_MissionsArrayList[index].Id == MissionToCheck.Id)
                {
                    IndexOfMissionToUpdate = index;
                    return IndexOfMissionToUpdate;
                }
            }

            return IndexOfMissionToUpdate;
        }

        /// <summary>
        /// Sorts in place with CompareMissionStartDate; List.Sort is not stable, so missions with
        /// equal start times can change places relative to each other.
        /// </summary>
        private void SortMissionsByDate()
        {
            _MissionsArrayList.Sort(CompareMissionStartDate);
        }

        /// <summary>
        /// Missions with a null Id come before all others (two null Ids compare equal); otherwise
        /// the order is ascending StartTime, and equal times return 0.
        /// </summary>
        private Int32 CompareMissionStartDate(MissionReceivedData x, MissionReceivedData y)
        {
            if (x.Id == null && y.Id == null)
                return 0;
            else
                if (x.Id == null)
                return -1;
            else
                    if (y.Id == null)
                return 1;
            else
                    if (x.StartTime < y.StartTime)
                return -1;
            else
                        if (x.StartTime == y.StartTime)
                return 0;
            else
                return 1;
        }

        /// <summary>
        /// Appends a state text and returns the new count, e.g. 5 after InitMissions' four entries;
        /// that fifth entry is then handled by the default branch of SM_KeyUp_ChangingStatus.
        /// Failures return -1.
        /// </summary>
        public int AddStateMission(string strMissionStateText)
        {
            try
            {
                _MissionsStateArrayList.Add(strMissionStateText);
                return (_MissionsStateArrayList.Count);
            }
            catch (System.Exception obj)
            {
                LogManager.WriteLine("[Missions::AddStateMission] Exception: " + obj.Message);
                return -1;
            }
        }

        /// <summary>
        /// Returns the description at the list index, or the literal "errore" after logging when
        /// the index is out of range.
        /// </summary>
        public string ReadMissionName(int indice)
        {
            try
            {
                return (_MissionsArrayList[indice].Description);
            }
            catch (System.Exception obj)
            {
                LogManager.WriteLine("[Missions::ReadMissionName] Exception: " + obj.Message);
                return "errore";
            }
        }

        /// <summary>
        /// Returns the state text at the index, or the literal "errore" after logging when the
        /// index is out of range.
        /// </summary>
        public string ReadStateMissionName(int indice)
        {
            try
            {
                return (_MissionsStateArrayList[indice].ToString());
            }
            catch (System.Exception obj)
            {
                LogManager.WriteLine("[Missions::ReadStateMissionName] Exception: " + obj.Message);
                return "errore";
            }
        }

        /// <summary>
        /// Removes the state text at the index; an out-of-range index is logged and ignored.
        /// Removing one of the first four entries shifts the later ones, which changes which state
        /// the fixed indexes 0 to 3 in SM_KeyUp_ChangingStatus select.
        /// </summary>
        public void RemoveStateMissionName(int indice)
        {
            try
            {
                _MissionsStateArrayList.RemoveAt(indice);
            }
            catch (System.Exception obj)
            {
                LogManager.WriteLine("[Missions::RemoveStateMissionName] Exception: " + obj.Message);
            }
        }

        /// <summary>
        /// Reads the list count directly rather than the cached _NumberOfMissions field.
        /// </summary>
        public int NumOfMissions
        {
            get
            {
                try
                {
                    return _MissionsArrayList.Count;
                }
                catch (System.Exception obj)
                {
                    LogManager.WriteLine("[Missions::NumOfMissions_get] Exception: " + obj.Message);
                    return (-1);
                }
            }
        }

        /// <summary>
        /// Reads four localized state texts from HMI panel resources, calling Update after each
        /// GetText, then replaces _MissionsStateArrayList with a new list holding them in order;
        /// custom states previously added or loaded from the file are dropped. A missing resource
        /// throws before the replacement, so the old list stays and the error is logged.
        /// </summary>
        public void InitMissions()
        {
            try
            {
                _MissionsStateDescriptions = new string[5];
                _MissionsStateDescriptions[0] = ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_038_Remove2_1LineOnly"]).GetText();
                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_038_Remove2_1LineOnly"]).Update();
                _MissionsStateDescriptions[1] = ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_025_ReceiverNotFound1LineOnly"]).GetText();
                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_025_ReceiverNotFound1LineOnly"]).Update();
                _MissionsStateDescriptions[2] = ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_026_MissionPostponed_1LineOnly"]).GetText();
                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_026_MissionPostponed_1LineOnly"]).Update();
                _MissionsStateDescriptions[3] = ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_024_MissionCompleted_1LineOnly"]).GetText();
                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_024_MissionCompleted_1LineOnly"]).Update();

                _MissionsStateArrayList = new ArrayList();
                _MissionsStateArrayList.Add(_MissionsStateDescriptions[0]);
                _MissionsStateArrayList.Add(_MissionsStateDescriptions[1]);
                _MissionsStateArrayList.Add(_MissionsStateDescriptions[2]);
                _MissionsStateArrayList.Add(_MissionsStateDescriptions[3]);
            }
            catch (System.Exception obj)
            {
                LogManager.WriteLine("[Missions::InitMissions] Exception: " + obj.Message);
            }
        }

        /// <summary>
        /// Same body as InitMissions: rebuilds the four standard state texts and replaces the state
        /// list.
        /// </summary>
        public void InitReplyList()
        {
            try
            {
                _MissionsStateDescriptions = new string[5];
                _MissionsStateDescriptions[0] = ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_038_Remove2_1LineOnly"]).GetText();
                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_038_Remove2_1LineOnly"]).Update();
                _MissionsStateDescriptions[1] = ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_025_ReceiverNotFound1LineOnly"]).GetText();
                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_025_ReceiverNotFound1LineOnly"]).Update();
                _MissionsStateDescriptions[2] = ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_026_MissionPostponed_1LineOnly"]).GetText();
                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_026_MissionPostponed_1LineOnly"]).Update();
                _MissionsStateDescriptions[3] = ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_024_MissionCompleted_1LineOnly"]).GetText();
                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_024_MissionCompleted_1LineOnly"]).Update();

                _MissionsStateArrayList = new ArrayList();
                _MissionsStateArrayList.Add(_MissionsStateDescriptions[0]);
                _MissionsStateArrayList.Add(_MissionsStateDescriptions[1]);
                _MissionsStateArrayList.Add(_MissionsStateDescriptions[2]);
                _MissionsStateArrayList.Add(_MissionsStateDescriptions[3]);
            }
            catch (System.Exception obj)
            {
                LogManager.WriteLine("[Missions::InitReplyList] Exception: " + obj.Message);
            }
        }

        /// <summary>
        /// Deletes the saved missions file as well as clearing the state texts, so no saved data
        /// remain until the next SaveMissionsData.
        /// </summary>
        public void DeleteMissionsStateArrayList()
        {
            try
            {
                if (File.Exists(@"\POTR\POTRMissions.xml"))
                    File.Delete(@"\POTR\POTRMissions.xml");

                _MissionsStateArrayList.Clear();
            }
            catch (System.Exception obj)
            {
                LogManager.WriteLine("[Missions::DeleteMissionsStateArrayList] Exception: " + obj.Message);
            }
        }

        /// <summary>
        /// Returns all mission state to the constructor's starting values: file deleted, -1 in
        /// progress, zero count, index 0, separator "/", and the four lists cleared in place, so
        /// any other holder of these list objects sees them empty too.
        /// </summary>
        public void DeleteSavedData()
        {
            try
            {
                if (File.Exists(@"\POTR\POTRMissions.xml"))
                    File.Delete(@"\POTR\POTRMissions.xml");
                //Missioni in corso
                _MissionInProgress = -1;
                //Numero di mission disponibili
                _NumberOfMissions = 0;
                //Indice della mission visualizzata nel panel
                _IDMissionToDisplay = 0;
                _sTemp = "/";
                _MissionsArrayList.Clear();
                _SMSRelatedToMissionsArrayList.Clear();
                _MissionsStateArrayList.Clear();
                _UpdatedMissionToRead.Clear();
            }
            catch (Exception inner)
            {
                LogManager.WriteLine("[Missions::DeleteSavedData] Cannot delete old missions data" + inner.Message);
            }
        }

        /// <summary>
        /// Serializes the in-progress index, unread update Ids, mission list, state texts,
        /// debouncer flag and displayed index into \POTR\POTRMissions.xml, overwriting the file.
        /// The lists are assigned by reference, so the file holds their contents at the moment of
        /// serialization. Exceptions from file creation or serialization reach the caller.
        /// </summary>
        public void SaveMissionsData()
        {
            // Create struct with data to save
            MissionDataToSave MissionStoredData = new MissionDataToSave();
            MissionStoredData.iMissionInProgress = _MissionInProgress;
            MissionStoredData.UpdatedMissionsStillNotRead = _UpdatedMissionToRead;
            MissionStoredData.ListOfMissions = _MissionsArrayList;
            MissionStoredData.ListOfMissionStates = _MissionsStateArrayList;
            MissionStoredData.bMissionKeyDebounce = _bMissionDebouncer;

            // set IDMissionToDisplay
            MissionStoredData.IDMissionToDisplay = _IDMissionToDisplay;

            using (Stream stream = File.Create(@"\POTR\POTRMissions.xml"))
            {
                XmlSerializer ser = new XmlSerializer(typeof(MissionDataToSave));
                ser.Serialize(stream, MissionStoredData);
                stream.Close();
            }
        }

        /// <summary>
        /// Restores what SaveMissionsData wrote. A missing file, content that cannot be
        /// deserialized, or a null unread-updates list throws before any field is assigned, and the
        /// catch only logs it, so the constructor's values stay. On success the lists are replaced
        /// by the deserialized objects and _NumberOfMissions is recomputed from the loaded
        /// missions.
        /// </summary>
        public void LoadMissionData()
        {
            MissionDataToSave loadedDataContent = new MissionDataToSave();

            // Load mission data saved
            try
            {
                XmlSerializer loadXML = new XmlSerializer(typeof(MissionDataToSave));

                using (Stream stream = new FileStream(@"\POTR\POTRMissions.xml", FileMode.Open))
                {
                    loadedDataContent = (MissionDataToSave)loadXML.Deserialize(stream);
                    stream.Close();
                }

                // Data without the unread-updates element are rejected as a whole rather than
                // half-applied.
                if (loadedDataContent.UpdatedMissionsStillNotRead == null)
                    throw new Exception("No info about old missions to read available!");

                _MissionsArrayList = loadedDataContent.ListOfMissions;
                _MissionsStateArrayList = loadedDataContent.ListOfMissionStates;
                _MissionInProgress = loadedDataContent.iMissionInProgress;
                _NumberOfMissions = _MissionsArrayList.Count;
                _bMissionDebouncer = loadedDataContent.bMissionKeyDebounce;
                _IDMissionToDisplay = loadedDataContent.IDMissionToDisplay;
                _UpdatedMissionToRead = loadedDataContent.UpdatedMissionsStillNotRead;

                String temp = "[Missions::LoadMissionData] " + _MissionsArrayList.Count.ToString() + " Missions loaded";
                LogManager.WriteLine(temp);
            }
            catch
            {

                LogManager.WriteLine("[Missions::LoadMissionData] Cannot load old missions data");

            }
        }

        /// <summary>
        /// Bind events to available keys for the Mission menu
        /// </summary>
        public void RegisterKeysEvents()
        {
            // Attaches the KeyUp and KeyDown handlers once; callers that want a fresh subscription
            // call UnregisterKeysEvents first, as the entry points do.
            try
            {
                // Can bind events to keys in HMI panel only if not already bind
                if (!_bEventsRegistered)
                {
                    // Bind events to key on HMI panel
                    ((UIElement)MenuManager.Instance.HMIPanel).KeyUp += new KeyEventHandler(KeyUpPressedEventHandler);
                    ((UIElement)MenuManager.Instance.HMIPanel).KeyDown += new KeyEventHandler(KeyDownPressedEventHandler);

                    _bEventsRegistered = true;
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[Missions::RegisterKeysEvents] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Remove Key binding for events
        /// </summary>
        public void UnregisterKeysEvents()
        {
            // Detaches only while the flag says the handlers are attached, so extra calls do
            // nothing.
            try
            {
                // Can remove events to keys in HMI panel only if already bind
                if (_bEventsRegistered)
                {
                    // Unbind events for key on HMI panel
                    ((UIElement)MenuManager.Instance.HMIPanel).KeyUp -= new KeyEventHandler(KeyUpPressedEventHandler);
                    ((UIElement)MenuManager.Instance.HMIPanel).KeyDown -= new KeyEventHandler(KeyDownPressedEventHandler);

                    _bEventsRegistered = false;
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[Missions::UnregisterKeysEvents] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the missions menu message in the window and speaks Str in a new dialog stored in
        /// _MissionsDialog; when the announcement ends, myAnn_Ended2 continues into
        /// MissionsHandlerItem2 if voice activation is still set.
        /// </summary>
        private void ReadString2(string Str)
        {
            _mainWindow.RequestActivation();
            _mainWindow.Content = MenuManager.Instance.HMIPanel;
            ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_012_MissioneMenu"]).TryWrite();

            _MissionsDialog = new SpeechDialog();

            Announcer myAnn = new Announcer(Str);

            myAnn.Ended += new SpeechInteractionEndedEventHandler(myAnn_Ended2);

            _MissionsDialog.Enqueue(myAnn);
            _MissionsDialog.Start();
        }

        /// <summary>
        /// Unhooks itself from the announcer first; a key release during the announcement clears
        /// _bVoiceActivated, so the missions view is then not opened.
        /// </summary>
        private void myAnn_Ended2(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= new SpeechInteractionEndedEventHandler(myAnn_Ended2);
            if (_bVoiceActivated)
                MissionsHandlerItem2(__sender, __e);
        }

        /// <summary>
        /// Opens the missions view directly: re-attaches the focus handlers (removing first so each
        /// is attached once), resets the key handlers, and denies access only when the provisioned
        /// ID is not "9999" and differs from the current ID, without the length and "0" checks of
        /// MissionsHandlerItem. It then shows the provisioning message, rereads the provisioning
        /// XML and runs the voice or key path like MissionsHandlerItem2.
        /// </summary>
        public void MissionsHandlerItemButton(object sender)
        {
            ((UIElement)MenuManager.Instance.HMIPanel).LostFocus -= new EventHandler(_HmiPanel_LostFocus);
            ((UIElement)MenuManager.Instance.HMIPanel).GotFocus -= new EventHandler(_HmiPanel_GotFocus);

            ((UIElement)MenuManager.Instance.HMIPanel).LostFocus += new EventHandler(_HmiPanel_LostFocus);
            ((UIElement)MenuManager.Instance.HMIPanel).GotFocus += new EventHandler(_HmiPanel_GotFocus);

            UnregisterVoiceEventHandler();
            UnregisterKeysEvents();
            RegisterKeysEvents();

            DriverHandling thisDriverHandling = DriverHandling.Instance;
            MenuManager myMenuManager = MenuManager.Instance;

            if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverIdentity == 1)
            {
                if (thisDriverHandling.ProvisionedAllowedDriverID != "9999")
                    if (thisDriverHandling.ProvisionedAllowedDriverID != thisDriverHandling.CurrentDriverID) //DeniAccess
                    {
                        _mainWindow.RequestActivation();
                        _mainWindow.Content = MenuManager.Instance.HMIPanel;
                        ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_092_NoDriverIDSet"]).TryWrite();
                        // The denial message stays for 2 s before the keys are released, a beep
                        // sounds and the main menu returns.
                        Thread.Sleep(2000);
                        UnregisterKeysEvents();
                        _MyMsgDisplay.PlayBeep(); // Do bip sound
                        _mainWindow.Hide();
                        MainMenu.Current.Show(false, false);
                        return;
                    }
            }

            _mainWindow.RequestActivation();
            _mainWindow.Content = MenuManager.Instance.HMIPanel;
            ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_062_Provisioning"]).TryWrite();
            // Leggo il file di provisioning XML
            ProvisioningManager.ProvisioningMissioniByXML();

            LogManager.WriteLine("[Missions::MissionsHandlerItem] MissionsHandlerItem");

            _bStopScroll = false;

            try
            {
                if (_bVoiceActivated)
                {
                    // A spoken read-out starts from index 0, the first entry of the
                    // start-time-sorted list.
                    _IDMissionToDisplay = 0;
                    VoiceMissionHandler(true);
                }
                else
                {
                    _bMissionDebouncer = true;
                    KeyMissionHandler();
                }
            }
            catch (System.Exception myex)
            {
                LogManager.WriteLine("[Missions::MissionsHandlerItemButton] Exception: " + myex.Message);
            }
        }

        /// <summary>
        /// This function is called when the menu item "missions" is activated, so the
        /// menu items are registered.
        /// </summary>
        public void MissionsHandlerItem(object sender, MenuItemEventArgs e)
        {
            // Main entry for menu clicks and voice commands. With driver identity enabled, access
            // is denied when the current driver ID is shorter than 4 characters, or when the
            // provisioned ID is neither "9999" nor "0" and differs from the current one. A null or
            // voice-flagged event then plays the intro announcement and keeps sender and event for
            // the continuation; otherwise the key-driven view opens at once through
            // MissionsHandlerItem2.
            DriverHandling thisDriverHandling = DriverHandling.Instance;

            // The key handlers are reset before the identity check, and
            // DenyAccessNoDriverAuthenticated unregisters them again, so a denied request leaves
            // them detached.
            UnregisterVoiceEventHandler();
            UnregisterKeysEvents();
            RegisterKeysEvents();

            if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverIdentity == 1)
            {
                // Example: a current ID of "123" (3 characters) is rejected here before the
                // provisioned ID is compared.
                if (thisDriverHandling.CurrentDriverID.Length < 4)
                {
                    DenyAccessNoDriverAuthenticated(thisDriverHandling);
                    return;
                }

                if (thisDriverHandling.ProvisionedAllowedDriverID != "9999"
                    && thisDriverHandling.ProvisionedAllowedDriverID != "0")
                    if (thisDriverHandling.ProvisionedAllowedDriverID != thisDriverHandling.CurrentDriverID) //DeniAccess
                    {
                        DenyAccessNoDriverAuthenticated(thisDriverHandling);
                        return;
                    }
            }

            if (e == null || e.VoiceActivated == true)
            {
                _bVoiceActivated = true;

                // The intro text comes from the SpeechPanel resource TTS_017_Missioni; the
                // read-out itself starts only when that announcement ends.
                ReadString2((string)MenuManager.Instance.SpeechPanel.Resources["TTS_017_Missioni"]);
                __sender = sender;
                __e = e;
            }
            else
            {
                _bVoiceActivated = false;
                MissionsHandlerItem2(sender, e);
            }
        }

        /// <summary>
        /// Logs both IDs, shows the no-driver message in the window, releases the key handlers,
        /// beeps and returns to the main menu; unlike MissionsHandlerItemButton it does not wait
        /// before hiding the window.
        /// </summary>
        private void DenyAccessNoDriverAuthenticated(DriverHandling myTempDH)
        {
            LogManager.WriteLine("[Missions::MissionsHandlerItem] ProvisionedAllowedDriverID=" + myTempDH.ProvisionedAllowedDriverID + " CurrentDriverID=" + myTempDH.CurrentDriverID);
            _mainWindow.RequestActivation();
            _mainWindow.Content = MenuManager.Instance.HMIPanel;
            ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_092_NoDriverIDSet"]).TryWrite();
            UnregisterKeysEvents();
            _MyMsgDisplay.PlayBeep(); // Do bip sound

            _mainWindow.Hide();
            MainMenu.Current.Show(false, false);
        }

        /// <summary>
        /// Shows the provisioning message, rereads the provisioning XML, then opens the spoken
        /// read-out from mission 0 or the key-driven list. The key path sets _bMissionDebouncer, so
        /// the first select release in SHOW_MISSIONS only clears it instead of opening mission
        /// details.
        /// </summary>
        public void MissionsHandlerItem2(object sender, MenuItemEventArgs e)
        {
            LogManager.WriteLine("  MissionsHandlerItem2");
            _mainWindow.RequestActivation();
            _mainWindow.Content = MenuManager.Instance.HMIPanel;
            ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_062_Provisioning"]).TryWrite();

            // Leggo il file di provisioning XML
            ProvisioningManager.ProvisioningMissioniByXML();

            LogManager.WriteLine("[Missions::MissionsHandlerItem] MissionsHandlerItem");

            _bStopScroll = false;

            try
            {
                if (_bVoiceActivated)
                {
                    // Voice mode resets the displayed index, so the read-out begins with the first
                    // mission in start-time order.
                    _IDMissionToDisplay = 0;
                    VoiceMissionHandler(true);
                }
                else
                {
                    _bMissionDebouncer = true;
                    KeyMissionHandler();
                }
            }
            catch (System.Exception e1)
            {
                LogManager.WriteLine("[Missions::MissionsHandlerItem] Exception: " + e1.Message);
            }
        }

        #endregion

        #region Private functions

        /// <summary>
        /// When a key is pressed, this function is called to handle the message to display
        /// </summary>
        private void KeyMissionHandler()
        {
            // Draws the list screen and sets SHOW_MISSIONS; most confirmation handlers return to
            // the list through it. It first drops the displayed mission's Id from the unread
            // updates, then jumps back to index 0 when no mission is in progress. With no missions
            // it shows the empty message for 3 s, detaches keys, hides the window and shows the
            // main menu unless the view came from the hotkey; otherwise it writes the list line
            // and re-registers the keys.
            LogManager.WriteLine("[Missions::KeyMissionHandler] KeyMissionHandler");

            try
            {
                int nIndex = 0;

                // If current missions is inside the reading list, remove it
                if (_MissionsArrayList.Count > 0)
                    if (_UpdatedMissionToRead.Contains(_MissionsArrayList[_IDMissionToDisplay].Id))
                        _UpdatedMissionToRead.Remove(_MissionsArrayList[_IDMissionToDisplay].Id);

                // Set start message if there is no running mission
                if (_MissionInProgress == -1)
                    _IDMissionToDisplay = 0;

                // nIndex is the 1-based position in the counter text, e.g. index 0 of 2 missions
                // shows 1/2.
                nIndex = _IDMissionToDisplay + 1;
                _StateMachine = hMissionStateMachine.SHOW_MISSIONS;

                _mainWindow.RequestActivation();

                _bStopScroll = false;
                // The cached count, not the list, decides between the empty screen and the list
                // line, so it must match the list before this runs.
                if (_NumberOfMissions == 0)
                {
                    ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_040_MissionNoPresent"]).TryWrite();
                    Thread.Sleep(3000);
                    UnregisterKeysEvents();
                    _mainWindow.Hide();
                    // FromHotKey keeps the main menu closed when the empty list was reached from
                    // the hotkey.
                    if (FromHotKey == false)
                    {
                        MainMenu.Current.Show(true, false);
                    }
                }
                else
                {
                    // Don't need to scroll/count missions as these are not titles any more.
                    if (_MissionInProgress == -1)
                    {
                        // One mission uses the Detail layout on a "HEAVY" device and
                        // InformationMessage elsewhere; several missions use Information.
                        // DisplayPrintString sends InformationMessage to the no-scroll resource
                        // and every other layout to the scroll resource.
                        if (_NumberOfMissions == 1)
                        {
                            if (VprManager.Instance.Device == "HEAVY")
                            {
                                DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + nIndex + _sTemp + _NumberOfMissions, InformationLayoutType.Detail);
                            }
                            else
                            {
                                DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + nIndex + _sTemp + _NumberOfMissions, InformationLayoutType.InformationMessage);
                            }
                        }
                        else
                        {
                            DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + nIndex + _sTemp + _NumberOfMissions, InformationLayoutType.Information);
                        }
                    }
                    else
                    {
                        // With a mission in progress the line shows the displayed mission's Id
                        // followed by the HMI_107_MissionIsOn text instead of a counter; the
                        // displayed index is left as it was.
                        string strText = string.Empty;
                        strText = (string)MenuManager.Instance.HMIPanel.Resources["HMI_107_MissionIsOn"];
                        nIndex = _MissionInProgress + 1;
                        if (VprManager.Instance.Device == "HEAVY")
                            DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + strText, InformationLayoutType.Detail);
                        else
                            DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + strText, InformationLayoutType.InformationMessage);
                    }

                    // HMIPanel key bindings
                    RegisterKeysEvents();
                }
                // The panel becomes the window content after the message writes, on the empty path
                // as well as the list path.
                _mainWindow.Content = MenuManager.Instance.HMIPanel;
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLine("[Missions::KeyMissionHandler] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Gaining focus marks the missions view as entered by clearing bExitMission.
        /// </summary>
        private void _HmiPanel_GotFocus(object sender, EventArgs e)
        {
            bExitMission = false;
            LogManager.WriteLine("[Mission::OnHmiPanelLostFocus] HMI Lost focus");
        }

        /// <summary>
        /// Losing focus stops the scroller flag, hides the window and returns to the main menu
        /// through ClearScreen, then marks the view as exited.
        /// </summary>
        private void _HmiPanel_LostFocus(object sender, EventArgs e)
        {
            ClearScreen();
            bExitMission = true;
            LogManager.WriteLine("[Mission::OnHmiPanelLostFocus] HMI Lost focus");
        }

        /// <summary>
        /// This function is called when HMI panel is fired a KeyDown event
        /// </summary>
        private void KeyDownPressedEventHandler(object sender, KeyEventArgs e)
        {
            // Key-down matters only in SHOW_MISSIONS, where a held select key starts long-press
            // timing; all other behaviour is driven by key releases.
            try
            {
                switch (_StateMachine)
                {
                    case hMissionStateMachine.SHOW_MISSIONS:
                        LogManager.WriteLine("[Missions::KeyDownPressedEventHandler] " + "KeyDownPressedEventHandler");
                        // Long pressure Menu Key
                        SM_KeyDown_ShowMission(e);
                        break;
                }
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLine("[Missions::KeyDownPressedEventHandler] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Each MenuSelect key-down creates and starts a new 1000 ms timer. If
        /// SM_KeyUp_ShowMissions sees the release first it stops the timer and the press is short;
        /// otherwise _LongPressureKeyTimer_Tick fires and the press is long. Example: releasing
        /// after 600 ms shows mission details, holding past 1000 ms opens the start/call/remove
        /// menu or the state menu.
        /// </summary>
        private void SM_KeyDown_ShowMission(KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    case Key.MenuSelect:
                        LogManager.WriteLine("[Missions::SM_KeyDown_ShowMission] SM_KeyDown_ShowMission");
                        _LongPressureKeyTimer = new UITimer(1000);
                        _LongPressureKeyTimer.Interval = 1000;
                        _LongPressureKeyTimer.Tick += new EventHandler(_LongPressureKeyTimer_Tick);
                        _LongPressureKeyTimer.Start();
                        break;
                }
            }
            catch (System.Exception myex)
            {
                LogManager.WriteLine("[Missions::SM_KeyDown_ShowMission] Exception: " + myex.Message);
            }
        }

        /// <summary>
        /// Returns false when the driver is not distracted. When distracted it speaks the
        /// unavailable-while-moving text, detaches keys, hides the window, shows the main menu and
        /// raises the HMI_108 alert, then returns true; OnSpeechServiceEnded hides the MenuManager
        /// view after the speech.
        /// </summary>
        private bool DriverDistractionCheck()
        {
            if (DriverDistractionState.IsDistracted)
            {
                // Announce that the function is unavailable while the vehicle is moving
                Microsoft.Automotive.Speech.Announcer myAnn1 = new Announcer((string)MenuManager.Instance.SpeechPanel.Resources["TTS_082_FunctionUnavailableWhileMoving"]);
                myAnn1.Ended += new SpeechInteractionEndedEventHandler(OnSpeechServiceEnded);

                SpeechDialog myDialog1 = new SpeechDialog();
                myDialog1.Enqueue(myAnn1);
                myDialog1.Start();

                UnregisterKeysEvents();
                _mainWindow.Hide();
                MainMenu.Current.Show(false, false);


                // Display 'Function_unvailable' on HMI (2 lines)
                DisplayMessage _FunctionUnavailable = null;
                if (_FunctionUnavailable == null)
                    _FunctionUnavailable = (DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_108_FunctionUnavailableWhileMoving"];


                MenuManager.Instance.AlertOnDisplay(_FunctionUnavailable, true);

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Runs when the distraction announcement ends; hides through MenuManager.MyHide and
        /// unhooks itself from the announcer.
        /// </summary>
        public void OnSpeechServiceEnded(object sender, SpeechInteractionEndedEventArgs e)
        {
            MenuManager.Instance.MyHide();
            ((Announcer)sender).Ended -= new SpeechInteractionEndedEventHandler(OnSpeechServiceEnded);
        }

        /// <summary>
        /// This function is called when HMI panel is fired a KeyUp event
        /// </summary>
        private void KeyUpPressedEventHandler(object sender, KeyEventArgs e)
        {
            // Filters every key release before state dispatch. The condition groups as (speech
            // dialog active and key not AddressBookRight) or distracted; because of ||,
            // DriverDistractionCheck, with its announcement and screen changes, runs only when the
            // first part is false. Inside, speech and scrolling are cancelled, and Menu,
            // AddressBookLeft or Pause then leave the view; other keys continue to the hotkey
            // check and the state switch.
            if (_MissionsDialog != null && e.Key != Key.AddressBookRight || DriverDistractionCheck())
            {
                if (_MissionsDialog != null)
                {
                    _MissionsDialog.Cancel -= new EventHandler(_MissionsDialog_Cancel);

                    // Voice activation is cleared in both branches, which also cancels a pending
                    // continuation of the intro announcement in myAnn_Ended2.
                    _bVoiceActivated = false;
                    _MissionsDialog.Dispose();
                    _MissionsDialog.End();
                    _MissionsDialog = null;
                }
                else
                    _bVoiceActivated = false;
                _bStopScroll = true;

                if (_scrollerThread != null)
                    _scrollerThread.Abort();

                // Exit keys beep unless End_ann has just beeped, in which case _flagBeep is
                // consumed instead; then keys are released, the window hidden and the main menu
                // shown.
                if (e.Key == Key.Menu || e.Key == Key.AddressBookLeft || e.Key == Key.Menu || e.Key == Key.Pause)
                {
                    if (!_flagBeep)
                        _MyMsgDisplay.PlayBeep(); // Do bip sound
                    else
                        _flagBeep = false;

                    UnregisterKeysEvents();
                    _mainWindow.Hide();
                    bExitMission = true;
                    MainMenu.Current.Show(false, false);
                    return;
                }
            }

            // Mission Menu Hotkey management
            if (e.Key == Key.MenuMission)
            {
                // The missions hotkey while the view is open closes it: scroller stopped, speech
                // ended, keys released, window hidden, main menu shown.
                _bStopScroll = true;

                if (_scrollerThread != null)
                    _scrollerThread.Abort();

                if (_MissionsDialog != null)
                {
                    _MissionsDialog.Dispose();
                    _MissionsDialog.End();
                    _MissionsDialog = null;
                }

                UnregisterKeysEvents();
                _mainWindow.Hide();
                MainMenu.Current.Show(false, false);

                return;
            }

            try
            {
                // Dispatch by _StateMachine; IDLE and any unlisted state ignore the key, and
                // exceptions from a state handler are logged here.
                switch (_StateMachine)
                {
                    case hMissionStateMachine.SCROLLING_MISSION:
                        LogManager.WriteLine("[Missions::KeyUpPressedEventHandler]:   KeyUpPressedEventHandler");
                        SM_KeyUp_ScrollingMission(e);
                        break;
                    case hMissionStateMachine.MISSIONSTART_OR_REQUESTCALL:
                        LogManager.WriteLine("[Missions::KeyUpPressedEventHandler]:   KeyUpPressedEventHandler");
                        SM_KeyUp_MissionStartOrRequestCall(e);
                        break;
                    case hMissionStateMachine.SHOW_MISSIONS:
                        LogManager.WriteLine("[Missions::KeyUpPressedEventHandler]:   KeyUpPressedEventHandler");
                        SM_KeyUp_ShowMissions(e);
                        break;
                    case hMissionStateMachine.CHANGING_STATUS:
                        LogManager.WriteLine("[Missions::KeyUpPressedEventHandler]:   KeyUpPressedEventHandler");
                        SM_KeyUp_ChangingStatus(e);
                        break;
                    case hMissionStateMachine.DELETINGMISSION_STATUS:
                        LogManager.WriteLine("[Missions::KeyUpPressedEventHandler]:   KeyUpPressedEventHandler");
                        SM_KeyUp_DeletingMission(e);
                        break;
                    case hMissionStateMachine.STARTINGMISSION_STATUS:
                        LogManager.WriteLine("[Missions::KeyUpPressedEventHandler]:   SM_KeyUp_StartingMission");
                        SM_KeyUp_StartingMission(e);
                        break;
                    case hMissionStateMachine.REQUESTINGCALL_STATUS:
                        LogManager.WriteLine("[Missions::KeyUpPressedEventHandler]:   SM_KeyUp_RequestingCall");
                        SM_KeyUp_RequestingCall(e);
                        break;
                    case hMissionStateMachine.COMPLETING_STATUS:
                        LogManager.WriteLine("[Missions::KeyUpPressedEventHandler]:   SM_KeyUp_CompletignMission");
                        SM_KeyUp_CompletingMission(e);
                        break;
                    case hMissionStateMachine.POSTPONING_STATUS:
                        LogManager.WriteLine("[Missions::KeyUpPressedEventHandler]:   SM_KeyUp_PostponingMission");
                        SM_KeyUp_PostponingMission(e);
                        break;
                    case hMissionStateMachine.RECEIVERNOTFOUNDING_STATUS:
                        LogManager.WriteLine("[Missions::KeyUpPressedEventHandler]:   SM_KeyUp_ReceiverNotFounding");
                        SM_KeyUp_ReceiverNotFounding(e);
                        break;
                    case hMissionStateMachine.SENDINGPROVISIONED_STATUS:
                        LogManager.WriteLine("[Missions::KeyUpPressedEventHandler]:   SM_KeyUp_SendingProvisioned");
                        SM_KeyUp_SendingProvisioned(e);
                        break;

                }
            }
            catch (System.Exception myex)
            {
                LogManager.WriteLine("[Missions::KeyUpPressedEventHandler] Exception: " + myex.Message);
            }
        }

        /// <summary>
        /// During the detail scroller, Menu, Up or Down interrupts it and redraws the list through
        /// KeyMissionHandler when a scroller thread exists; with no thread it shows the main menu
        /// and hides the window. Right is accepted and ignored, and other keys do nothing.
        /// </summary>
        private void SM_KeyUp_ScrollingMission(KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    case Key.Menu:
                    case Key.Up:
                    case Key.Down:
                        LogManager.WriteLine("[Missions::SM_KeyUp_ScrollingMission] SM_KeyUp_ScrollingMission");

                        if (_scrollerThread != null)
                        {
                            _scrollerThread.Abort();
                            _scrollerThread = null;
                            KeyMissionHandler();
                        }
                        else
                        {
                            MainMenu.Current.Show(true, true);
                            _mainWindow.Hide();
                        }
                        break;
                    case Key.Right:
                        break;
                }
            }
            catch (System.Exception myex)
            {
                LogManager.WriteLine("[Missions::SM_KeyUp_ScrollingMission] Exception: " + myex.Message);
            }
        }

        /// <summary>
        /// Long-press menu for a mission not yet started. Up and Down cycle through three entries
        /// (Down 1→2→3→1, Up 1→3→2→1), writing each entry's text; select opens the matching
        /// confirmation through ActivateSpecificMenuFunction unless it is the release of the long
        /// press that opened the menu; Menu returns to the list.
        /// </summary>
        private void SM_KeyUp_MissionStartOrRequestCall(KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    case Key.MenuSelect:
                    case Key.VRButton:
                        if (_bDebounceOnLongKeyPressure == false)
                            ActivateSpecificMenuFunction(_iSpecificMenuItem);
                        else
                            _bDebounceOnLongKeyPressure = false;
                        break;
                    case Key.Menu:
                        KeyMissionHandler();
                        break;
                    case Key.Down:
                        switch (_iSpecificMenuItem)
                        {
                            case 1:
                                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_019_RequestCall"]).TryWrite();
                                _iSpecificMenuItem = 2;
                                break;
                            case 2:
                                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_037_Remove"]).TryWrite();
                                _iSpecificMenuItem = 3;
                                break;
                            case 3:
                                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_018_StartMission"]).TryWrite();
                                _iSpecificMenuItem = 1;
                                break;
                        }
                        break;
                    case Key.Up:
                        switch (_iSpecificMenuItem)
                        {
                            case 1:
                                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_037_Remove"]).TryWrite();
                                _iSpecificMenuItem = 3;
                                break;
                            case 2:
                                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_018_StartMission"]).TryWrite();
                                _iSpecificMenuItem = 1;
                                break;
                            case 3:
                                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_019_RequestCall"]).TryWrite();
                                _iSpecificMenuItem = 2;
                                break;
                        }
                        break;
                }
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLine("[Missions::SM_KeyUp_MissionStartOrRequestCall] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles releases while the list is shown, after resetting
        /// POTRApplication.TempoAttivitaMenu from POTRApplication.tempoattivitamenu. If speech is
        /// playing, any key but AddressBookRight only stops the dialog, the long-press timer and
        /// scrolling. Otherwise Up and Down move through the list with wrap-around, Menu leaves to
        /// the main menu, and a select release opens the detail scroller when the debounce and
        /// in-progress rules allow it.
        /// </summary>
        private void SM_KeyUp_ShowMissions(KeyEventArgs e)
        {
            POTRApplication.TempoAttivitaMenu = POTRApplication.tempoattivitamenu;
            LogManager.WriteLine("[Missions::SM_KeyUp_ShowMissions] SM_KeyUp_ShowMissions");

            try
            {
                int nIndex = 0;
                if ((_MissionsDialog != null) && (e.Key != Key.AddressBookRight /*Key.InfoRight*/))
                {
                    _MissionsDialog.Ended -= new SpeechDialogEndedEventHandler(MissionsDialog_Ended);
                    _MissionsDialog.Dispose();
                    _MissionsDialog.End();
                    _MissionsDialog = null;

                    if (_LongPressureKeyTimer != null)
                    {
                        _LongPressureKeyTimer.Stop();
                        _LongPressureKeyTimer.Tick -= new EventHandler(_LongPressureKeyTimer_Tick);
                    }

                    _bStopScroll = true;
                }
                else
                {
                    string strText = string.Empty;
                    switch (e.Key)
                    {
                        case Key.Down:
                            // Down: with no mission in progress the index advances and wraps past
                            // the last entry, e.g. 3 missions at index 2 go to index 0 and show
                            // 1/3. With a mission in progress the index does not move and the
                            // in-progress line is redrawn.
                            if (_scrollerThread != null)
                                _scrollerThread.Abort();
                            if (_MissionInProgress == -1)
                            {
                                _IDMissionToDisplay++;
                                nIndex = _IDMissionToDisplay + 1;

                                // Set start message on next refresh
                                if (_NumberOfMissions <= _IDMissionToDisplay)
                                {
                                    _IDMissionToDisplay = 0;
                                    nIndex = _IDMissionToDisplay + 1;
                                }

                                // An empty list shows the no-missions message for 3 s, hides the
                                // window and returns to the main menu.
                                if (_NumberOfMissions == 0)
                                {
                                    ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_040_MissionNoPresent"]).TryWrite();
                                    Thread.Sleep(3000);
                                    _mainWindow.Hide();
                                    MainMenu.Current.Show(true, false);
                                }
                                else if (_NumberOfMissions == 1)
                                {
                                    if (VprManager.Instance.Device == "HEAVY")
                                    {
                                        DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + nIndex + _sTemp + _NumberOfMissions,
                                        InformationLayoutType.Detail);
                                    }
                                    else
                                    {
                                        DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + nIndex + _sTemp + _NumberOfMissions,
                                        InformationLayoutType.InformationMessage);
                                    }
                                }
                                else
                                {
                                    DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + nIndex + _sTemp + _NumberOfMissions,
                                        InformationLayoutType.Information);
                                }
                            }
                            else
                            {
                                nIndex = _MissionInProgress + 1;
                                strText = (string)MenuManager.Instance.HMIPanel.Resources["HMI_107_MissionIsOn"];
                                if (VprManager.Instance.Device == "HEAVY")
                                    DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + strText, InformationLayoutType.Detail);
                                else
                                    DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + strText, InformationLayoutType.InformationMessage);
                            }
                            break;
                        case Key.Up:
                            if (_scrollerThread != null)
                                _scrollerThread.Abort();
                            if (_MissionInProgress == -1)
                            {
                                // Up: from index 0 it wraps to the last mission, e.g. 3 missions
                                // go from 0 to 2 and show 3/3; with no missions the index stays 0
                                // and the empty message is shown instead.
                                if (_IDMissionToDisplay == 0)
                                {
                                    if (_NumberOfMissions <= _IDMissionToDisplay)
                                        _IDMissionToDisplay = 0;
                                    else
                                        _IDMissionToDisplay = _NumberOfMissions - 1;
                                }
                                else
                                    _IDMissionToDisplay--;
                                nIndex = _IDMissionToDisplay + 1;

                                if (_NumberOfMissions == 0)
                                {
                                    ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_040_MissionNoPresent"]).TryWrite();
                                    Thread.Sleep(3000);
                                    _mainWindow.Hide();
                                    MainMenu.Current.Show(true, false);
                                }
                                else if (_NumberOfMissions == 1)
                                {
                                    if (VprManager.Instance.Device == "HEAVY")
                                    {
                                        DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + nIndex + _sTemp + _NumberOfMissions,
                                        InformationLayoutType.Detail);
                                    }
                                    else
                                    {
                                        DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + nIndex + _sTemp + _NumberOfMissions,
                                        InformationLayoutType.InformationMessage);
                                    }
                                }
                                else
                                {
                                    DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + nIndex + _sTemp + _NumberOfMissions,
                                        InformationLayoutType.Information);
                                }
                            }
                            else
                            {
                                nIndex = _MissionInProgress + 1;
                                strText = (string)MenuManager.Instance.HMIPanel.Resources["HMI_107_MissionIsOn"];
                                if (VprManager.Instance.Device == "HEAVY")
                                    DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + strText, InformationLayoutType.Detail);
                                else
                                    DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + strText, InformationLayoutType.InformationMessage);
                            }
                            break;
                        // Menu leaves the view: scrolling stopped, state IDLE, main menu shown,
                        // window hidden, and the key handlers detached directly with the flag
                        // cleared to match.
                        case Key.Menu:
                            _bStopScroll = true;
                            _StateMachine = hMissionStateMachine.IDLE;
                            MainMenu.Current.Show(false, false);

                            _mainWindow.RequestActivation();
                            _mainWindow.Hide();
                            if (_bEventsRegistered)
                            {
                                ((UIElement)MenuManager.Instance.HMIPanel).KeyUp -= new KeyEventHandler(KeyUpPressedEventHandler);
                                ((UIElement)MenuManager.Instance.HMIPanel).KeyDown -= new KeyEventHandler(KeyDownPressedEventHandler);
                                _bEventsRegistered = false;
                            }

                            break;
                        case Key.MenuSelect:
                        case Key.VRButton:
                            // Stopping the timer on release is what makes this a short press; once
                            // the timer has ticked, the state has already changed and releases go
                            // to another handler.
                            if (_LongPressureKeyTimer != null)
                            {
                                _LongPressureKeyTimer.Stop();
                                _LongPressureKeyTimer.Tick -= new EventHandler(_LongPressureKeyTimer_Tick);
                            }

                            if (_scrollerThread != null)
                            {
                                _scrollerThread.Abort();
                                _scrollerThread = null;
                            }

                            // Avoid restore mission color green
                            if (FromHotKey == true)
                            {
                                // Coming from the hotkey clears the debouncer here, so this same
                                // release goes on to the detail view instead of being swallowed.
                                _bMissionDebouncer = false;
                                FromHotKey = false;
                            }

                            // Example after entering from the menu: the first select release only
                            // clears the debouncer and the second opens the scroller. With a
                            // mission in progress, details open only when the displayed mission is
                            // that mission.
                            if (_bMissionDebouncer)
                            {
                                _bMissionDebouncer = false;
                            }
                            else
                                if (_MissionInProgress == -1)
                            {
                                if (_bChangingMissionStatus == false)
                                {
                                    _bStopScroll = false;
                                    ShowMissionInfo();
                                }
                                else
                                {
                                    _bChangingMissionStatus = false;
                                }
                            }
                            else
                                    if (_MissionInProgress == _IDMissionToDisplay)
                                ShowMissionInfo();

                            break;
                    }
                }
            }
            catch (System.Exception myex)
            {
                LogManager.WriteLine("[Missions::SM_KeyUp_ShowMissions] Exception: " + myex.Message);
            }
        }

        /// <summary>
        /// State menu opened by a long press on a mission in progress. With speech active, any key
        /// but AddressBookRight beeps, ends the dialog and timer, and leaves to the main menu. Up
        /// and Down cycle through _MissionsStateArrayList with wrap-around, scrolling entries above
        /// index 3 and printing the first four. Select turns the highlighted entry into a
        /// confirmation state; Menu returns to the list.
        /// </summary>
        private void SM_KeyUp_ChangingStatus(KeyEventArgs e)
        {
            try
            {
                if ((_MissionsDialog != null) && (e.Key != Key.AddressBookRight /*Key.InfoRight*/))
                {
                    _MyMsgDisplay.PlayBeep(); // Do bip sound
                    _MissionsDialog.Ended -= new SpeechDialogEndedEventHandler(MissionsDialog_Ended);
                    _MissionsDialog.Dispose();
                    _MissionsDialog.End();
                    _MissionsDialog = null;
                    _LongPressureKeyTimer.Stop();
                    _LongPressureKeyTimer.Tick -= new EventHandler(_LongPressureKeyTimer_Tick);

                    _mainWindow.Hide();
                    MainMenu.Current.Show(false, false);
                    return;
                }

                switch (e.Key)
                {
                    case Key.Down:
                        _bStopScroll = true;
                        if (_scrollerThread != null)
                            _scrollerThread.Abort();
                        // Example with the four standard entries: from 3, Down gives 4, which is
                        // not below Count 4, so it wraps to 0; from 0, Up gives -1 and wraps to 3.
                        _iChangeMissionStatusMenuItem++;

                        if (_MissionsStateArrayList.Count <= _iChangeMissionStatusMenuItem)
                            _iChangeMissionStatusMenuItem = 0;

                        // Entries above index 3 go to the scroller; ShowStateMission clears
                        // _bStopScroll again, so setting it above stops the old thread but not the
                        // new one.
                        if (_iChangeMissionStatusMenuItem > 3) //Here we need to scroll
                            DisplayScrollAndPrintString(_MissionsStateArrayList[_iChangeMissionStatusMenuItem].ToString());
                        else
                            DisplayPrintString(_MissionsStateArrayList[_iChangeMissionStatusMenuItem].ToString());
                        break;
                    case Key.Up:
                        _bStopScroll = true;
                        if (_scrollerThread != null)
                            _scrollerThread.Abort();
                        _iChangeMissionStatusMenuItem--;
                        if (_iChangeMissionStatusMenuItem < 0)
                            _iChangeMissionStatusMenuItem = _MissionsStateArrayList.Count - 1;

                        if (_iChangeMissionStatusMenuItem > 3) //Here we need to scroll
                            DisplayScrollAndPrintString(_MissionsStateArrayList[_iChangeMissionStatusMenuItem].ToString());
                        else
                            DisplayPrintString(_MissionsStateArrayList[_iChangeMissionStatusMenuItem].ToString());
                        break;
                    case Key.MenuSelect:
                    case Key.VRButton:
                        _bStopScroll = true;
                        if (_scrollerThread != null)
                            _scrollerThread.Abort();

                        if (_bDebounceOnLongKeyPressure == false)
                        {
                            // The index maps to confirmation states in the order InitMissions
                            // builds the list: 0 delete, 1 receiver not found, 2 postponed, 3
                            // completed; any higher index is a custom state sent through
                            // SENDINGPROVISIONED_STATUS.
                            switch (_iChangeMissionStatusMenuItem)
                            {
                                case 0:
                                    _StateMachine = hMissionStateMachine.DELETINGMISSION_STATUS;
                                    ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_064_RemoveMission_QM"]).TryWrite();
                                    break;
                                case 1:
                                    _StateMachine = hMissionStateMachine.RECEIVERNOTFOUNDING_STATUS;
                                    ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_028_ReceiverNotFound_QM"]).TryWrite();
                                    break;
                                case 2:
                                    _StateMachine = hMissionStateMachine.POSTPONING_STATUS;
                                    ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_029_MissionPostponed_QM"]).TryWrite();
                                    break;
                                case 3:
                                    _StateMachine = hMissionStateMachine.COMPLETING_STATUS;
                                    ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_027_MissionCompleted_QM"]).TryWrite();
                                    break;
                                default:
                                    _StateMachine = hMissionStateMachine.SENDINGPROVISIONED_STATUS;
                                    ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_081_ConfirmStateMissionSend_QM"]).TryWrite();
                                    break;
                            }
                        }
                        else
                            _bDebounceOnLongKeyPressure = false;
                        break;
                    case Key.Menu:
                        KeyMissionHandler();
                        break;

                }
            }
            catch (System.Exception myex)
            {
                LogManager.WriteLine("[Missions::SM_KeyUp_ChangingStatus] Exception: " + myex.Message);
            }
        }

        /// <summary>
        /// Fires once per long press: the VRButton hotkey is unregistered first, with its failure
        /// logged separately so the rest still runs, then the timer is stopped and unhooked. With
        /// no mission in progress it opens the start/call/remove menu in
        /// MISSIONSTART_OR_REQUESTCALL; with one in progress it opens the state menu through
        /// ChangeMissionStatus. _bDebounceOnLongKeyPressure makes the new state's handler ignore
        /// the release of the held key.
        /// </summary>
        public void _LongPressureKeyTimer_Tick(object sender, EventArgs e)
        {
            // stacco hotkey su mission per richiesta chiamata fuori missione
            try
            {
                Application.Current.UnregisterHotkey(Key.VRButton);
            }
            catch (System.Exception myex)
            {
                LogManager.WriteLine("[Missions::_LongPressureKeyTimer_Tick] Exception: " + myex.Message);
            }

            try
            {
                if (_MissionInProgress == -1)
                {
                    _StateMachine = hMissionStateMachine.MISSIONSTART_OR_REQUESTCALL;
                    _LongPressureKeyTimer.Stop();
                    _LongPressureKeyTimer.Tick -= new EventHandler(_LongPressureKeyTimer_Tick);
                    if (_scrollerThread != null)
                        _scrollerThread.Abort();
                    _bDebounceOnLongKeyPressure = true;
                    SpecificMissionMenuHandler();
                }
                else
                {
                    _LongPressureKeyTimer.Stop();
                    _LongPressureKeyTimer.Tick -= new EventHandler(_LongPressureKeyTimer_Tick);
                    _bDebounceOnLongKeyPressure = true;
                    ChangeMissionStatus();
                }
            }
            catch (System.Exception myex)
            {
                LogManager.WriteLine("[Missions::_LongPressureKeyTimer_Tick] Exception: " + myex.Message);
            }
        }

        /// <summary>
        /// Builds the detail text for the displayed mission and starts ScrollString on a background
        /// thread in state SCROLLING_MISSION. Non-HEAVY devices get one line like "Start:dd/MM
        /// HH:mm End:dd/MM HH:mm: description"; HEAVY devices get four '§'-separated parts (start,
        /// end, "Id: …", description), of which ScrollString scrolls only the description. The
        /// day/month order is MM/dd for an en-US UI culture, and the '/' becomes the current
        /// culture's date separator.
        /// </summary>
        private void ShowMissionInfo()
        {
            int nDateForm = 6;
            if (System.Globalization.CultureInfo.CurrentUICulture.Name == "en-US")
                nDateForm = 7;

            LogManager.WriteLine("[Missions::ShowMissionInfo] ShowMissionInfo");
            try
            {
                _StateMachine = hMissionStateMachine.SCROLLING_MISSION;
                _bStopScroll = false;

                if (VprManager.Instance.Device != "HEAVY")
                    _stringToScroll = "Start:" + _MissionsArrayList[_IDMissionToDisplay].StartTime.ToString(format[nDateForm])
                                + " " + _MissionsArrayList[_IDMissionToDisplay].StartTime.ToString(format[9], DateTimeFormatInfo.InvariantInfo)
                                + " End:" + _MissionsArrayList[_IDMissionToDisplay].EndTime.ToString(format[nDateForm])
                                + " " + _MissionsArrayList[_IDMissionToDisplay].EndTime.ToString(format[9], DateTimeFormatInfo.InvariantInfo)
                                + ": " + _MissionsArrayList[_IDMissionToDisplay].Description.ToString();
                else
                    _stringToScroll = _MissionsArrayList[_IDMissionToDisplay].StartTime.ToString(format[nDateForm])
                                + " " + _MissionsArrayList[_IDMissionToDisplay].StartTime.ToString(format[9], DateTimeFormatInfo.InvariantInfo)
                                + "§" + _MissionsArrayList[_IDMissionToDisplay].EndTime.ToString(format[nDateForm])
                                + " " + _MissionsArrayList[_IDMissionToDisplay].EndTime.ToString(format[9], DateTimeFormatInfo.InvariantInfo)
                                + "§Id: " + _MissionsArrayList[_IDMissionToDisplay].Id.ToString()
                                + "§" + _MissionsArrayList[_IDMissionToDisplay].Description.ToString();

                // The thread is stored in _scrollerThread so key handlers can abort it; the window
                // is activated before the thread starts writing.
                _scrollerThread = new Thread(new ThreadStart(ScrollString));
                _scrollerThread.IsBackground = true;
                _mainWindow.RequestActivation();
                _scrollerThread.Start();
            }
            catch (System.Exception myex)
            {
                LogManager.WriteLine("[Missions::ShowMissionInfo] Exception: " + myex.Message);
            }
        }

        /// <summary>
        /// Scrolls a state text through ScrollString2, which puts the state machine back to
        /// CHANGING_STATUS when it completes.
        /// </summary>
        private void ShowStateMission(string MissionState)
        {
            LogManager.WriteLine("[Missions::ShowStateMission] ShowStateMission");
            try
            {
                _bStopScroll = false;
                _stringToScroll = MissionState;
                _scrollerThread = new Thread(new ThreadStart(ScrollString2));
                _scrollerThread.IsBackground = true;
                _mainWindow.RequestActivation();
                _scrollerThread.Start();
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLine("[Missions::ShowStateMission] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Wrapper that logs failures from ShowStateMission.
        /// </summary>
        private void DisplayScrollAndPrintString(string str)
        {
            try
            {
                ShowStateMission(str);
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[Missions::DisplayScrollAndPrintString] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// The default layout is Information, which the two-argument overload writes through the
        /// scroll resource.
        /// </summary>
        private void DisplayPrintString(string str)
        {
            DisplayPrintString(str, InformationLayoutType.Information);
        }

        /// <summary>
        /// Chooses the HMI resource by layout: InformationMessage goes to
        /// HMI_014_MissioneMenuParameterNoScroll, while Information and Detail both go to
        /// HMI_013_MissioneMenuParameterScroll; the text is passed to TryWrite.
        /// </summary>
        private void DisplayPrintString(string str, InformationLayoutType type)
        {
            try
            {
                // For displaying two lines message
                DisplayMessage myDisplayMessage = new DisplayMessage();

                if (type == InformationLayoutType.InformationMessage)
                    ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_014_MissioneMenuParameterNoScroll"]).TryWrite(str);
                else
                    ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_013_MissioneMenuParameterScroll"]).TryWrite(str);
            }
            catch (System.Exception myex)
            {
                LogManager.WriteLine("[Missions::DisplayPrintString] Exception: " + myex.Message);
            }
        }

        /// <summary>
        /// Distraction notifications arrive here but change nothing; distraction is read on demand
        /// in DriverDistractionCheck and SpecificMissionMenuHandler.
        /// </summary>
        private void OnStateChanged(object sender, DriverDistractionStateEventArgs e)
        {
        }

        /// <summary>
        /// Runs on the scroller thread and shows _stringToScroll as a moving window, one frame
        /// every _ConstScrollTime (130) ms, checking _bStopScroll before starting and after each
        /// frame. Non-HEAVY: the text is padded with 13 spaces before and 14 after and each frame
        /// shows 14 characters, so a 10-character text gives 23 frames, about 3 s. After a full run
        /// it waits 500 ms, redraws the list line and sets SHOW_MISSIONS; a stopped run returns
        /// without either.
        /// </summary>
        private void ScrollString()
        {
            try
            {
                int iIndex = 0;

                string str = string.Empty;

                // For managing multiline DA string
                string strToScroll = "             " + _stringToScroll + "              ";

                //Determino la lunghezza della stringa da scrollare

                int iLenStrToScroll;

                // strSplit starts as four empty parts; on HEAVY devices it is replaced by the
                // split of the '§' text built by ShowMissionInfo.
                string[] strSplit = new string[4] { "", "", "", "" };

                if (_bStopScroll == true)
                    return;

                if (VprManager.Instance.Device == "HEAVY")
                {
                    strSplit = _stringToScroll.Split('§');

                    // HEAVY: with 12 leading and 14 trailing spaces the padded description has
                    // length D + 26 and iLenStrToScroll is D − 1, so frames run for i from 0 to D
                    // + 11 and the last 13-character window ends at D + 24. Example: a
                    // 20-character description gives 32 frames.
                    strToScroll = "            " + strSplit[3] + "              ";
                    iLenStrToScroll = strToScroll.Length - 27;
                }
                else
                    iLenStrToScroll = _stringToScroll.Length;

                // Non-HEAVY bound: the padded text has length L + 27 and the last frame starts at
                // L + 12, so Substring(i, 14) ends at L + 26 and stays inside it.
                for (int i = 0; i < 13 + iLenStrToScroll; i++)
                {
                    if (VprManager.Instance.Device == "HEAVY")
                    {
                        //Scrolla in Detail Layout per i Motrici
                        strSplit[3] = strToScroll.Substring(i, 13);

                        ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_016_MissionScrollHeavy"]).TryWrite(strSplit);
                    }
                    else
                    {
                        // Each non-HEAVY frame builds a fresh one-line InformationMessage
                        // DisplayMessage rather than writing through an HMI resource.
                        DisplayMessage myDisplayMessage = new DisplayMessage();
                        DisplayConfig config = new DisplayConfig(InformationLayoutType.InformationMessage);
                        myDisplayMessage.Configs.Add(config);
                        str = strToScroll.Substring(i, 14);
                        config.Lines.Add(new DisplayLine(str));
                        myDisplayMessage.TryWrite();
                    }

                    // Stop the scrolling thread
                    if (_bStopScroll == true)
                        return;
                    Thread.Sleep(_ConstScrollTime);
                }

                // Restore standard message
                Thread.Sleep(500);
                // The restore line uses InformationMessage in voice mode, Detail on HEAVY devices,
                // InformationMessage for a single mission, Information for several missions with
                // none in progress, and InformationMessage for several with one in progress.
                int nIndex = _IDMissionToDisplay + 1;
                if (_bVoiceActivated)
                    DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + nIndex + _sTemp + _NumberOfMissions,
                           InformationLayoutType.InformationMessage);
                else
                {
                    if (VprManager.Instance.Device == "HEAVY")
                    {
                        DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + nIndex + _sTemp + _NumberOfMissions,
                           InformationLayoutType.Detail);
                    }
                    else
                    {
                        // Avoid to show the scrolling point (SHOW_MISSIONS)
                        if (_NumberOfMissions == 1)
                        {
                            DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + nIndex + _sTemp + _NumberOfMissions,
                                InformationLayoutType.InformationMessage);
                        }
                        else if (_MissionInProgress == -1)
                        {
                            // Show mission counter - id on two lines
                            DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + nIndex + _sTemp + _NumberOfMissions,
                                InformationLayoutType.Information);
                        }
                        else
                        {
                            DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + nIndex + _sTemp + _NumberOfMissions,
                                               InformationLayoutType.InformationMessage);
                        }
                    }
                }

                // SHOW_MISSIONS is set from this thread, so the next release goes to
                // SM_KeyUp_ShowMissions.
                _StateMachine = hMissionStateMachine.SHOW_MISSIONS;
            }
            catch (System.Exception myex)
            {
                LogManager.WriteLine("[Missions::ScrollString] Exception: " + myex.Message);
            }
        }

        /// <summary>
        /// Same frame loop as ScrollString for a state text, with the whole text padded on HEAVY
        /// devices. A completed run leaves the text on screen (HEAVY: 13 characters from position
        /// 11 of the padded text, one space and the first 12 characters; otherwise the full text in
        /// Information layout) and sets CHANGING_STATUS. A stopped run returns early and leaves the
        /// state unchanged.
        /// </summary>
        private void ScrollString2()
        {
            try
            {
                string str = string.Empty;
                // For managing multiline DA string
                string strToScroll = "             " + _stringToScroll + "              ";

                //Determino la lunghezza della stringa da scrollare
                int iLenStrToScroll;
                string strSplit;

                if (_bStopScroll == true)
                    return;

                if (VprManager.Instance.Device == "HEAVY")
                {
                    strSplit = _stringToScroll;

                    strToScroll = "            " + strSplit + "              ";
                    iLenStrToScroll = strToScroll.Length - 27;
                }
                else
                    iLenStrToScroll = _stringToScroll.Length;

                for (int i = 0; i < 13 + iLenStrToScroll; i++)
                {
                    if (VprManager.Instance.Device == "HEAVY")
                    {
                        strSplit = strToScroll.Substring(i, 13);
                        ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_013_MissioneMenuParameterScroll"]).TryWrite(strSplit);
                    }
                    else
                    {
                        DisplayMessage myDisplayMessage = new DisplayMessage();
                        DisplayConfig config = new DisplayConfig(InformationLayoutType.InformationMessage);
                        myDisplayMessage.Configs.Add(config);
                        str = strToScroll.Substring(i, 14);
                        config.Lines.Add(new DisplayLine(str));
                        myDisplayMessage.TryWrite();
                    }
                    // Stop the scrolling thread
                    if (_bStopScroll == true)
                        return;
                    Thread.Sleep(_ConstScrollTime);
                }

                // This text message must be scrolled until it dies
                if (VprManager.Instance.Device == "HEAVY")
                    ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_013_MissioneMenuParameterScroll"]).TryWrite(strToScroll.Substring(11, 13));
                else
                {
                    DisplayMessage myDisplayMessage2 = new DisplayMessage();
                    DisplayConfig config2 = new DisplayConfig(InformationLayoutType.Information);
                    myDisplayMessage2.Configs.Add(config2);
                    config2.Lines.Add(new DisplayLine(_stringToScroll));
                    myDisplayMessage2.TryWrite();
                }

                _StateMachine = hMissionStateMachine.CHANGING_STATUS;
            }
            catch (System.Exception myex)
            {
                LogManager.WriteLine("[Missions::ScrollString2] Exception: " + myex.Message);
            }
        }

        /// <summary>
        /// Opens the start/call/remove menu at entry 1 and writes its text. When the driver is
        /// distracted it returns at once; the tick handler has already set
        /// MISSIONSTART_OR_REQUESTCALL, so that state is active with _iSpecificMenuItem at its
        /// previous value and nothing written.
        /// </summary>
        private void SpecificMissionMenuHandler()
        {
            try
            {
                // Avoid to activate mission menu when driver in distraction
                if (DriverDistractionState.IsDistracted)
                    return;

                _iSpecificMenuItem = 1;
                _mainWindow.RequestActivation();
                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_018_StartMission"]).TryWrite();
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLine("[Missions::SpecificMissionMenuHandler] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns menu entry 1, 2 or 3 into the start, call-request or delete confirmation state and
        /// writes its question; other numbers do nothing.
        /// </summary>
        private void ActivateSpecificMenuFunction(int iMenuItemNumber)
        {
            try
            {
                switch (iMenuItemNumber)
                {
                    case 1:
                        _StateMachine = hMissionStateMachine.STARTINGMISSION_STATUS;
                        ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_065_StartMission_QM"]).TryWrite();
                        break;
                    case 2:
                        _StateMachine = hMissionStateMachine.REQUESTINGCALL_STATUS;
                        ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_066_ReqCall_QM"]).TryWrite();
                        break;
                    case 3:
                        _StateMachine = hMissionStateMachine.DELETINGMISSION_STATUS;
                        ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_064_RemoveMission_QM"]).TryWrite();
                        break;
                }
            }
            catch (System.Exception myex)
            {
                LogManager.WriteLine("[Missions::ActivateSpecificMenuFunction] Exception: " + myex.Message);
            }
        }

        /// <summary>
        /// Opens the state menu at entry 0: state CHANGING_STATUS, key handlers re-registered,
        /// first state text printed (index 0 is not above 3, so it is not scrolled). An empty state
        /// list makes the indexer throw, which is logged, with the state already set.
        /// </summary>
        private void ChangeMissionStatus()
        {
            try
            {
                _StateMachine = hMissionStateMachine.CHANGING_STATUS;
                _iChangeMissionStatusMenuItem = 0;
                UnregisterKeysEvents();

                RegisterKeysEvents();

                if (_iChangeMissionStatusMenuItem > 3) //Here I need to scroll
                    DisplayScrollAndPrintString(_MissionsStateArrayList[_iChangeMissionStatusMenuItem].ToString());
                else
                    DisplayPrintString(_MissionsStateArrayList[_iChangeMissionStatusMenuItem].ToString());
            }
            catch (System.Exception myex)
            {
                LogManager.WriteLine("[Missions::ChangeMissionStatus] Exception: " + myex.Message);
            }
        }

        /// <summary>
        /// Composes a protocol message for the mission Id and text through XMLApplicationProtocol
        /// and queues it with ModemManager only when AllowSMSAndMissionReplyGPRS is set and the
        /// composed text is non-empty, saving the send queue afterwards. Otherwise nothing is
        /// queued and true is returned, so true does not prove a message was queued; the handlers
        /// in this file ignore the result.
        /// </summary>
        private bool SendMissionTextMessageToCC(string txtMissionID, string txtToSend)
        {
            XMLApplicationProtocol myXMLApplicationProtocol = XMLApplicationProtocol.Instance;
            bool bRes;
            string txtToWrite;

            txtToWrite = myXMLApplicationProtocol.ComposeMissionTextMessage(txtMissionID, txtToSend);

            if ((POTRApplicationParameters.AllowSMSAndMissionReplyGPRS == true) && (String.IsNullOrEmpty(txtToWrite) == false))
            {
                bRes = ModemManager.PutStringIntoSendQueue(txtToWrite, "cdr", "fleet_client");
                ModemManager.SaveSendingQueue();
            }
            else
                bRes = true;

            return bRes;
        }

        /// <summary>
        /// Ends the no-missions announcement: closes the dialog, sets _flagBeep, beeps and returns
        /// to the main menu; the flag keeps the next exit key from beeping a second time.
        /// </summary>
        private void End_ann(object sender, SpeechInteractionEndedEventArgs e)
        {
            try
            {
                _MissionsDialog.Dispose();
                _MissionsDialog.End();
                _MissionsDialog = null;
                _flagBeep = true;
                _MyMsgDisplay.PlayBeep(); // Do bip sound
                _mainWindow.Hide();
                MainMenu.Current.Show(false, false);
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[Missions::End_ann] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops scrolling, hides the window, marks the view exited and shows the main menu; any
        /// exception is swallowed without logging.
        /// </summary>
        public void ClearScreen()
        {
            try
            {
                _bStopScroll = true;
                _mainWindow.Hide();
                bExitMission = true;
                MainMenu.Current.Show(false, false);
            }
            catch { }
        }

        /// <summary>
        /// Spoken read-out. It drops the displayed mission from the unread updates and prepares a
        /// dialog. With no missions it shows and speaks the empty message and registers keys in
        /// SHOW_MISSIONS so a key can cancel it; with missions and none in progress it speaks the
        /// displayed mission's number, description, start and end, then writes the list line. With
        /// a mission in progress it shows that mission's Id and speaks its running text and
        /// description.
        /// </summary>
        private void VoiceMissionHandler(bool flag)
        {
            try
            {
                _flag = flag;

                // If current missions is inside the reading list, remove it
                if (_MissionsArrayList.Count > 0)
                    if (_UpdatedMissionToRead.Contains(_MissionsArrayList[_IDMissionToDisplay].Id))
                        _UpdatedMissionToRead.Remove(_MissionsArrayList[_IDMissionToDisplay].Id);

                _MissionsDialog = new SpeechDialog();
                _MissionsDialog.Ended += new SpeechDialogEndedEventHandler(MissionsDialog_Ended);
                _bMissionState = false;

                if (_MissionInProgress == -1)
                {
                    if (_NumberOfMissions == 0)
                    {
                        _mainWindow.RequestActivation();
                        _mainWindow.Content = MenuManager.Instance.HMIPanel;
                        ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_041_MissionNoPresentVoice"]).TryWrite();

                        // A second dialog replaces _MissionsDialog for this case, and End_ann
                        // closes it when the announcement ends.
                        string strText = string.Format((string)MenuManager.Instance.SpeechPanel.Resources["TTS_041_NoMissionAvailable"]);
                        _MissionsDialog = new SpeechDialog();
                        Announcer myAnn2 = new Announcer(strText);
                        myAnn2.Ended += new SpeechInteractionEndedEventHandler(End_ann);
                        _MissionsDialog.Enqueue(myAnn2);
                        _MissionsDialog.Start();
                        RegisterKeysEvents();
                        _StateMachine = hMissionStateMachine.SHOW_MISSIONS;
                    }
                    else
                    {
                        string strText = string.Empty;
                        string strTime = string.Empty;
                        string strTime2 = string.Empty;
                        _mainWindow.RequestActivation();
                        Thread.Sleep(500);
                        strText = string.Format((string)MenuManager.Instance.SpeechPanel.Resources["TTS_025_MissionNumber"],
                            _MissionsArrayList[_IDMissionToDisplay].Id);
                        strTime = string.Format((string)MenuManager.Instance.SpeechPanel.Resources["TTS_028_Start"]);
                        strTime2 = string.Format((string)MenuManager.Instance.SpeechPanel.Resources["TTS_029_End"]);
                        string strSilence1000 = string.Format((string)MenuManager.Instance.SpeechPanel.Resources["TTS_020_Silence1000"]);
                        string strSilence500 = string.Format((string)MenuManager.Instance.SpeechPanel.Resources["TTS_019_Silence500"]);

                        string strSpeech;
                        // For it-IT the speech puts "ore " before each time and uses fewer pauses;
                        // other cultures separate date and time with 500 ms silences. Dates use
                        // the current culture's long date pattern and times the invariant 24-hour
                        // "t" pattern.
                        if (CultureInfo.CurrentCulture.Name == "it-IT")
                        {
                            strSpeech = strText + strSilence500 +
                                                    _MissionsArrayList[_IDMissionToDisplay].Description +
                                                    strSilence1000 +
                                                    strTime +
                                                    strSilence500 +
                                                    _MissionsArrayList[_IDMissionToDisplay].StartTime.ToLongDateString() +
                                                    "ore " + _MissionsArrayList[_IDMissionToDisplay].StartTime.ToString(format[9], DateTimeFormatInfo.InvariantInfo) +
                                                    strSilence500 +
                                                    strTime2 +
                                                    strSilence500 +
                                                    _MissionsArrayList[_IDMissionToDisplay].EndTime.ToLongDateString() +
                                                    "ore " + _MissionsArrayList[_IDMissionToDisplay].EndTime.ToString(format[9], DateTimeFormatInfo.InvariantInfo);
                        }
                        else
                        {

                            strSpeech = strText + strSilence500 +
                                                    _MissionsArrayList[_IDMissionToDisplay].Description +
                                                    strSilence1000 +
                                                    strTime +
                                                    strSilence500 +
                                                    _MissionsArrayList[_IDMissionToDisplay].StartTime.ToLongDateString() +
                                                    strSilence500 +
                                                    _MissionsArrayList[_IDMissionToDisplay].StartTime.ToString(format[9], DateTimeFormatInfo.InvariantInfo) +
                                                    strSilence500 +
                                                    strTime2 +
                                                    strSilence500 +
                                                    _MissionsArrayList[_IDMissionToDisplay].EndTime.ToLongDateString() +
                                                    strSilence500 +
                                                    _MissionsArrayList[_IDMissionToDisplay].EndTime.ToString(format[9], DateTimeFormatInfo.InvariantInfo);
                        }
                        Announcer myAnn6 = new Announcer(strSpeech);

                        myAnn6.Ended += new SpeechInteractionEndedEventHandler(myAnn6_Ended);

                        _MissionsDialog.Enqueue(myAnn6);

                        _MissionsDialog.Start();

                        int nIndex = _IDMissionToDisplay + 1;
                        strText = nIndex.ToString();
                        // This counter uses _MissionsArrayList.Count and a literal "/" rather than
                        // the cached count and _sTemp, and always the InformationMessage layout.
                        DisplayPrintString("Id:" + _MissionsArrayList[_IDMissionToDisplay].Id.ToString() + " " + strText + "/" + _MissionsArrayList.Count.ToString(),
                        InformationLayoutType.InformationMessage);
                    }
                }
                else
                {
                    string strText = string.Empty;
                    string strTime = string.Empty;
                    _mainWindow.RequestActivation();
                    ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_017_MissionNumberNoScroll"]).TryWrite(_MissionsArrayList[_MissionInProgress].Id);
                    // The in-progress branch reads _MissionsArrayList[_MissionInProgress], not the
                    // displayed index, for both the screen and the speech.
                    strText = string.Format((string)MenuManager.Instance.SpeechPanel.Resources["TTS_027_MissionRunning"],
                        _MissionsArrayList[_MissionInProgress].Id);
                    strTime = _MissionsArrayList[_MissionInProgress].Description;
                    Announcer myAnn5 = new Announcer(strText + (string)MenuManager.Instance.SpeechPanel.Resources["TTS_019_Silence500"] + strTime);
                    myAnn5.Ended += new SpeechInteractionEndedEventHandler(myAnn5_Ended);

                    _MissionsDialog.Enqueue(myAnn5);

                    _MissionsDialog.Start();
                }
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLine("[Missions::VoiceMissionHandler] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Speaks the SpeechPanel text for standard state index 0 to 3 (TTS_040, TTS_039, TTS_038,
        /// TTS_037, matching the order InitMissions builds) in a new dialog; when it ends,
        /// myAnn1_Ended calls Startquestion.
        /// </summary>
        private void ReadString3(int indice)
        {
            string str = "0";
            switch (indice)
            {
                case 0:
                    str = (string)MenuManager.Instance.SpeechPanel.Resources["TTS_040_MissionRemove"];
                    break;
                case 1:
                    str = (string)MenuManager.Instance.SpeechPanel.Resources["TTS_039_MissionNoClient"];
                    break;
                case 2:
                    str = (string)MenuManager.Instance.SpeechPanel.Resources["TTS_038_MissionPostponed"];
                    break;
                case 3:
                    str = (string)MenuManager.Instance.SpeechPanel.Resources["TTS_037_MissionCompleted"];
                    break;
            }

            _MissionsDialog = new SpeechDialog();

            Announcer myAnn = new Announcer(str);

            myAnn.Ended += new SpeechInteractionEndedEventHandler(myAnn1_Ended);

            _MissionsDialog.Enqueue(myAnn);

            _MissionsDialog.Start();
        }

        /// <summary>
        /// Unhooks itself from the announcer before calling Startquestion.
        /// </summary>
        private void myAnn1_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= new SpeechInteractionEndedEventHandler(myAnn1_Ended);
            Startquestion();
        }

        /// <summary>
        /// Delete confirmation. Select shows and reads the removed text, sends it for the displayed
        /// mission (or the one in progress) when the modem is ready, waits 1 s, removes the entry
        /// only if AllowMissionRemoving is set, clears the in-progress mark, saves and redraws the
        /// list. The catch repeats removal, save and redraw, so an exception while sending ends
        /// with the same list as success. Menu returns to the list without deleting.
        /// </summary>
        private void SM_KeyUp_DeletingMission(KeyEventArgs e)
        {
            DisplayMessage VRDisplayMessage;
            string strText;
            string signalIDfromMission;
            try
            {
                switch (e.Key)
                {
                    case Key.MenuSelect:
                    // stacco hotkey su mission per richiesta chiamata fuori missione
                    case Key.VRButton:
                        ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_039_MissionRemoved"]).TryWrite();

                        // Read and store the negative message
                        VRDisplayMessage = new DisplayMessage();
                        VRDisplayMessage = (DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_039_MissionRemoved"];
                        strText = VRDisplayMessage.GetText();
                        VRDisplayMessage.Update();

                        // The target is the displayed mission when none is in progress; otherwise
                        // it is the mission in progress, whichever is displayed.
                        if ( _MissionInProgress == -1 )
                            signalIDfromMission = _MissionsArrayList[_IDMissionToDisplay].Id.ToString();
                        else
                            signalIDfromMission = _MissionsArrayList[_MissionInProgress].Id;

                        try
                        {
                            if ( ModemManager.IsModemReadyToSend == true )
                                SendMissionTextMessageToCC( signalIDfromMission, strText );
                            else
                                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_047_AswerNoSent"]).TryWrite();

                            System.Threading.Thread.Sleep(1000);

                            // Mark mission as deleted and save data
                            if ( POTRApplicationParameters.AllowMissionRemoving == true )
                                {
                                if ( _MissionInProgress == -1 ) _MissionsArrayList.RemoveAt( _IDMissionToDisplay );
                                else _MissionsArrayList.RemoveAt( _MissionInProgress );
                                }

                            // With _MissionInProgress now -1, KeyMissionHandler resets
                            // _IDMissionToDisplay to 0 when it redraws the list.
                            _NumberOfMissions = _MissionsArrayList.Count;
                            _MissionInProgress = -1;

                            // Save the mission info
                            SaveMissionsData();

                            KeyMissionHandler();
                        }
                        catch (System.Exception ex1)
                        {
                            // Anyway mark mission as deleted and save data
                            if ( POTRApplicationParameters.AllowMissionRemoving == true )
                                {
                                if ( _MissionInProgress == -1 ) _MissionsArrayList.RemoveAt( _IDMissionToDisplay );
                                else _MissionsArrayList.RemoveAt( _MissionInProgress );
                                }

                            _NumberOfMissions = _MissionsArrayList.Count;
                            _MissionInProgress = -1;

                            // Save the mission info
                            SaveMissionsData();

                            KeyMissionHandler();

                            LogManager.WriteLine("[Missions::SM_KeyUp_DeletingMission] Exception: " + ex1.Message);
                        }

                        break;
                    case Key.Menu:
                        KeyMissionHandler();
                        break;
                }
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLine("[Missions::SM_KeyUp_DeletingMission] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Start confirmation for the displayed mission. Select shows the mission-on text with its
        /// 1-based number, marks it in progress and saves before anything is sent, so the start is
        /// stored even if sending fails. The start-mission text is then sent when the modem is
        /// ready, and after 1 s the view closes to the main menu in IDLE; the catch closes the view
        /// the same way.
        /// </summary>
        private void SM_KeyUp_StartingMission(KeyEventArgs e)
        {
            string strText;
            string signalIDfromMission;
            try
            {
                switch (e.Key)
                {
                    case Key.MenuSelect:
                    // stacco hotkey su mission per richiesta chiamata fuori missione
                    case Key.VRButton:
                        ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_020_MissionOn"]).TryWrite(_IDMissionToDisplay + 1);
                        _MissionInProgress = _IDMissionToDisplay;

                        // Save updated data
                        SaveMissionsData();

                        strText = ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_018_StartMission"]).GetText();
                        ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_018_StartMission"]).Update();

                        signalIDfromMission = _MissionsArrayList[_MissionInProgress].Id;

                        try
                        {
                            if ( ModemManager.IsModemReadyToSend == true )
                                SendMissionTextMessageToCC( signalIDfromMission, strText );
                            else
                                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_047_AswerNoSent"]).TryWrite();

                            System.Threading.Thread.Sleep(1000);

                            _StateMachine = hMissionStateMachine.IDLE;

                            UnregisterKeysEvents();
                            MainMenu.Current.Show(false, true);
                            _mainWindow.Hide();
                        }
                        catch (System.Exception ex2)
                        {
                            _StateMachine = hMissionStateMachine.IDLE;

                            UnregisterKeysEvents();
                            MainMenu.Current.Show(false, true);
                            _mainWindow.Hide();

                            LogManager.WriteLine("[Missions::SM_KeyUp_StartingMission] Exception: " + ex2.Message);
                        }


                        break;
                    case Key.Menu:
                        KeyMissionHandler();
                        break;
                }
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLine("[Missions::SM_KeyUp_StartingMission] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Call-request confirmation: shows and reads the call-requested text, sends it for the
        /// displayed mission when the modem is ready, waits 1 s and returns to the list. Nothing is
        /// saved, since the mission data do not change.
        /// </summary>
        private void SM_KeyUp_RequestingCall(KeyEventArgs e)
        {

            string strText;
            string signalIDfromMission;

            try
            {
                switch (e.Key)
                {
                    case Key.MenuSelect:
                    // stacco hotkey su mission per richiesta chiamata fuori missione
                    case Key.VRButton:
                        ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_022_CallRequested"]).TryWrite();

                        // Read and store the negative message
                        DisplayMessage VRDisplayMessage = new DisplayMessage();
                        VRDisplayMessage = (DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_022_CallRequested"];
                        strText = VRDisplayMessage.GetText();
                        VRDisplayMessage.Update();

                        signalIDfromMission = _MissionsArrayList[_IDMissionToDisplay].Id.ToString();


                        if ( ModemManager.IsModemReadyToSend == true )
                            SendMissionTextMessageToCC( signalIDfromMission, strText );
                        else
                            ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_047_AswerNoSent"]).TryWrite();
                        System.Threading.Thread.Sleep(1000);

                        KeyMissionHandler();

                        break;
                    case Key.Menu:
                        KeyMissionHandler();
                        break;
                }
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLine("[Missions::SM_KeyUp_RequestingCall] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Completion confirmation for the mission in progress. It sends the highlighted state text
        /// for that mission, waits 1 s, removes it if AllowMissionRemoving is set, then clears the
        /// in-progress mark, saves and redraws the list. If sending throws, the catch removes the
        /// entry the same way but returns before clearing _MissionInProgress, saving or redrawing.
        /// </summary>
        private void SM_KeyUp_CompletingMission(KeyEventArgs e)
        {
            string missionID;
            string missionState;
            try
            {
                switch (e.Key)
                {
                    case Key.MenuSelect:
                    // stacco hotkey su mission per richiesta chiamata fuori missione
                    case Key.VRButton:
                        ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_030_MissionCompletedNoScroll"]).TryWrite();

                        missionID = _MissionsArrayList[_MissionInProgress].Id.ToString();
                        // missionState is the highlighted entry of the state list, index 3 with
                        // the standard four entries.
                        missionState = _MissionsStateArrayList[_iChangeMissionStatusMenuItem].ToString();

                        try
                        {
                            if ( ModemManager.IsModemReadyToSend == true )
                                SendMissionTextMessageToCC( missionID, missionState );
                            else
                                ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_047_AswerNoSent"]).TryWrite();
                            System.Threading.Thread.Sleep(1000);

                            if ( POTRApplicationParameters.AllowMissionRemoving == true ) _MissionsArrayList.RemoveAt( _MissionInProgress );
                            _NumberOfMissions = _MissionsArrayList.Count;

                        }
                        catch (System.Exception ex1)
                        {
                            if ( POTRApplicationParameters.AllowMissionRemoving == true ) _MissionsArrayList.RemoveAt( _MissionInProgress );
                            _NumberOfMissions = _MissionsArrayList.Count;

                            LogManager.WriteLine("[Missions::SM_KeyUp_CompletingMission] Exception: " + ex1.Message);
                            return;
                        }



                        _MissionInProgress = -1;

                        // Save the update info
                        SaveMissionsData();

                        KeyMissionHandler();
                        break;
                    case Key.Menu:
                        KeyMissionHandler();
                        break;
                }
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLine("[Missions::SM_KeyUp_CompletingMission] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Postpone confirmation: the Id and state text are read before _MissionInProgress is
        /// cleared, because clearing loses the index they come from. The cleared state is saved
        /// before sending and again after the 1 s pause; the mission stays in the list, and the
        /// list is redrawn.
        /// </summary>
        private void SM_KeyUp_PostponingMission(KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    case Key.MenuSelect:
                    // stacco hotkey su mission per richiesta chiamata fuori missione
                    case Key.VRButton:
                        ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_032_MissionPostponedNoScroll"]).TryWrite();

                        string txtMissionID;
                        string txtToSend;

                        txtMissionID = _MissionsArrayList[_MissionInProgress].Id;
                        txtToSend = _MissionsStateArrayList[_iChangeMissionStatusMenuItem].ToString();
                        _MissionInProgress = -1;

                        // Save the update info
                        SaveMissionsData();

                        if ( ModemManager.IsModemReadyToSend == true )
                            SendMissionTextMessageToCC( txtMissionID, txtToSend );
                        else
                            ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_047_AswerNoSent"]).TryWrite();
                        System.Threading.Thread.Sleep(1000);

                        _MissionInProgress = -1;

                        // Save the update info
                        SaveMissionsData();

                        KeyMissionHandler();
                        break;
                    case Key.Menu:
                        KeyMissionHandler();
                        break;
                }
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLine("[Missions::SM_KeyUp_PostponingMission] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Same sequence as postponing, with the receiver-not-found text: capture Id and text,
        /// clear the in-progress mark, save, send if the modem is ready, wait 1 s, save again and
        /// redraw the list.
        /// </summary>
        private void SM_KeyUp_ReceiverNotFounding(KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    case Key.MenuSelect:
                    // stacco hotkey su mission per richiesta chiamata fuori missione
                    case Key.VRButton:
                        ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_031_ReceiverNotFoundNoScroll"]).TryWrite();

                        string txtMissionID;
                        string txtToSend;

                        txtMissionID = _MissionsArrayList[_MissionInProgress].Id;
                        txtToSend = _MissionsStateArrayList[_iChangeMissionStatusMenuItem].ToString();
                        _MissionInProgress = -1;

                        // Save the update info
                        SaveMissionsData();

                        if ( ModemManager.IsModemReadyToSend == true )
                            SendMissionTextMessageToCC( txtMissionID, txtToSend );
                        else
                            ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_047_AswerNoSent"]).TryWrite();
                        System.Threading.Thread.Sleep(1000);

                        _MissionInProgress = -1;

                        // Save the update info
                        SaveMissionsData();

                        KeyMissionHandler();

                        break;
                    case Key.Menu:
                        KeyMissionHandler();
                        break;
                    default:
                        break;
                }
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLine("[Missions::SM_KeyUp_ReceiverNotFounding] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Confirmation for a custom state: sends the highlighted text for the mission in progress
        /// and keeps it in progress. Data are saved before and after sending, then the list is
        /// redrawn.
        /// </summary>
        private void SM_KeyUp_SendingProvisioned(KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    case Key.MenuSelect:
                    // stacco hotkey su mission per richiesta chiamata fuori missione
                    case Key.VRButton:
                        ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_082_InfoTx_QM"]).TryWrite();
                        string txtMissionID;
                        string txtToSend;

                        txtMissionID = _MissionsArrayList[_MissionInProgress].Id;
                        txtToSend = _MissionsStateArrayList[_iChangeMissionStatusMenuItem].ToString();

                        // Save the mission update before sending
                        SaveMissionsData();

                        if ( ModemManager.IsModemReadyToSend == true )
                            SendMissionTextMessageToCC( txtMissionID, txtToSend );
                        else
                            ((DisplayMessage)MenuManager.Instance.HMIPanel.Resources["HMI_047_AswerNoSent"]).TryWrite();
                        System.Threading.Thread.Sleep(1000);

                        // Save the update info
                        SaveMissionsData();

                        KeyMissionHandler();

                        break;
                    case Key.Menu:
                        KeyMissionHandler();
                        break;
                    default:
                        break;
                }
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLine("[Missions::SM_KeyUp_SendingProvisioned] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Speaks Str in a new dialog; myAnn_Ended then saves the missions, closes the dialog,
        /// beeps and returns to the main menu.
        /// </summary>
        private void ReadString(string Str)
        {
            _MissionsDialog = new SpeechDialog();

            Announcer myAnn = new Announcer(Str);

            myAnn.Ended += new SpeechInteractionEndedEventHandler(myAnn_Ended);

            _MissionsDialog.Enqueue(myAnn);

            _MissionsDialog.Start();
        }

        /// <summary>
        /// Unhooks itself, saves, disposes and ends the dialog, beeps, hides the window and shows
        /// the main menu.
        /// </summary>
        private void myAnn_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= new SpeechInteractionEndedEventHandler(myAnn_Ended);
            SaveMissionsData();
            _MissionsDialog.Dispose();
            _MissionsDialog.End();
            _MyMsgDisplay.PlayBeep(); // Do bip sound	
            _mainWindow.Hide();
            MainMenu.Current.Show(false, false);
        }

        /// <summary>
        /// Unhooks itself, disposes the dialog, hides the window, beeps and returns to the main
        /// menu.
        /// </summary>
        private void myAnn20_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= new SpeechInteractionEndedEventHandler(myAnn20_Ended);
            _MissionsDialog.Dispose();
            _mainWindow.Hide();
            _MyMsgDisplay.PlayBeep(); // Do bip sound
            MainMenu.Current.Show(false, false);
        }

        /// <summary>
        /// Unhooks itself, disposes the dialog, beeps before hiding the window, and returns to the
        /// main menu.
        /// </summary>
        private void myAnn10_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= new SpeechInteractionEndedEventHandler(myAnn10_Ended);
            _MissionsDialog.Dispose();
            _MyMsgDisplay.PlayBeep(); // Do bip sound
            _mainWindow.Hide();
            MainMenu.Current.Show(false, false);
        }

        /// <summary>
        /// Unhooks itself, disposes the dialog and hides the window without showing the main menu.
        /// </summary>
        private void myAnn11_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= new SpeechInteractionEndedEventHandler(myAnn11_Ended);
            _MissionsDialog.Dispose();
            _mainWindow.Hide();
        }

        #endregion
    }
}
