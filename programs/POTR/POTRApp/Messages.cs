/*
 * Keeps the list of received SMS for the messages menu and saves it, with the notice setting, to
 * an XML file. It lets the driver browse, delete, answer and hear messages by key pad or by voice.
 * New messages come in through the modem event, go first in the list, are saved, and are announced
 * by a background thread once the display is idle and the key is on. Key events from the HMI panel
 * drive a small state machine held in _StateMachine, while voice flows chain speech announcers
 * whose Ended handlers start the next step. Calibration, activation and UI culture events add or
 * remove the menu entry and the messages grammar, and OnStartingUp must run before the window,
 * focus and speech handlers can be used.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Fenvilia.Convergence.Logging;
using Microsoft.Automotive;
using Microsoft.Automotive.Shell;
using Microsoft.Automotive.Threading;
using Microsoft.Automotive.Windows;
using Microsoft.Automotive.Windows.Input;
using Microsoft.Automotive.Speech;
using Microsoft.Automotive.Display;
using Microsoft.Automotive.Safety;

using System.Globalization;
using System.Xml.Serialization;
using System.IO;
using System.Collections;

namespace POTRApp
{
    /// <summary>
    /// Manage the Messages section
    /// Subscribes for the ReceivedMessagesMenu click
    /// </summary>
    public sealed partial class Messages
    {
        private const int _ConstScrollTime = 130;

        /// <summary>
        /// True if last instance of Messages menu has been exited (this is used to stop scrolling)
        /// </summary>
        public bool bExitMessages = true;

        /// <summary>
        /// Index of the SMS that must be shown
        /// </summary>
        private int _iSMSIndex = 0;

        /// <summary>
        /// True if the user has activeted the application from a hot key
        /// </summary>
        public bool FromHotKey = false;

        private const bool _bSendSMS = false;

        /// <summary>
        /// Shared Display singleton taken in the constructor; every scroll, stop, envelope icon and
        /// beep in this class goes through it, and its IsScrolling and UserIsInteracting flags
        /// decide whether a new message may be announced.
        /// </summary>
        private Display _MyMsgDisplay;

        /// <summary>
        /// Speech dialog of the current voice step. Most spoken steps replace it with a new
        /// SpeechDialog before enqueuing their announcer, and the Ended handlers dispose it, so a
        /// handler acts on the dialog of the latest step.
        /// </summary>
        private SpeechDialog _MessagesDialog;

        /// <summary>
        /// Hidden window created in OnStartingUp. Menu entry points set its Content to the HMI
        /// panel and request activation to bring the messages screens up; Hide gives control back,
        /// usually followed by showing the main menu. Methods that touch it before OnStartingUp
        /// meet a null reference.
        /// </summary>
        private Window _mainWindow;
        /// <summary>
        /// The list of received SMS.
        /// </summary>
        private List<TextSmsReceived> _SMSList;

        /// <summary>
        /// A dictionary to handle the reply messages per supported system language.
        /// </summary>
        private Dictionary<string, System.Collections.ArrayList> _ReplyMessages = new Dictionary<string, System.Collections.ArrayList>();

        /// <summary>
        /// List of replies available when answering an SMS.
        /// </summary>
        private System.Collections.ArrayList _SMSReplyList;

        /// <summary>
        /// Stores the string to scroll.
        /// </summary>
        private string _stringToScroll;

        /// <summary>
        /// Specific Speech Dialog to avoid conflicts against Menu's unique instance.
        /// </summary>
        private SpeechDialog _myGenericSpeechDlg;

        /// <summary>
        /// True if verificate that we are activated from vr Menu
        /// </summary>
        private bool _bVoiceActivated = false;

        /// <summary>
        /// True if the user has registered to Key events
        /// </summary>
        private bool _bEventsRegistered = false;

        /// <summary>
        /// Current key-pad state. Key down is only handled in FIRST_MENU; the other states are set
        /// by the menu entry points, the long-press timer, ActivateSpecificMenuFunction and
        /// KeyHandlerNoticeOption, and by MessageBySMSReceived (NOTIFICATION_MENU) when a message
        /// arrives while the display is idle.
        /// </summary>
        private hMessagesStateMachine _StateMachine = hMessagesStateMachine.IDLE;

        /// <summary>
        /// True once the first key release of the notice option menu has been ignored
        /// </summary>
        private bool _flagDebounce = false;

        /// <summary>
        /// Culture name reported when the speech service starts; ScrollAndReadSMS reads a message
        /// aloud only when the message culture name equals it exactly, so "en-GB" and "en-US" count
        /// as different.
        /// </summary>
        private string _speechCulture;

        /// <summary>
        /// Gets or sets the speech culture.
        /// </summary>
        /// <value>The speech culture.</value>
        public string SpeechCulture
        {
            get
            { return _speechCulture; }
            set
            { _speechCulture = value; }
        }

        /// <summary>
        /// Created in OnStartingUp with its Notify event routed to OnStateChanged, which does
        /// nothing; DriverDistractionCheck consults the static DriverDistractionState.IsDistracted
        /// instead.
        /// </summary>
        private DriverDistractionState _distractionState;

        //START ---------- DEFINES FOR THE KEY PAD
        /// <summary>
        /// int value corresponding to the menu item "Show"
        /// </summary>
        private int _iSpecificMenuItem;
        /// <summary>
        /// int value corresponding to the menu item "Answer"
        /// </summary>
        private int _iAnswrMenuItem;

        /// <summary>
        /// Timer to simulate long pressure key press event
        /// </summary>
        public UITimer _LongPressureKeyTimer;
        /// <summary>
        /// Set by the long-press timer tick so that the release of the same Menu key, which arrives
        /// after the state has become OPTION_MENU, is swallowed once by SM_KeyUp_ScrollingOption
        /// instead of activating the highlighted option.
        /// </summary>
        bool _bDebounceOnLongKeyPressure = false;
        //END -----------DEFINES FOR THE KEY PAD

        private int _Answertodisp;
        /// <summary>
        /// Stops MessageBySMSReceived from starting a second notification thread; set before the
        /// thread starts and cleared by the thread itself once it has announced or found nothing to
        /// announce.
        /// </summary>
        private bool _bIsSMSNotificationThreadRunning = false;
        /// <summary>
        /// Thread running ThreadSMSNotification; it is marked as a background thread, so it does
        /// not keep the process alive.
        /// </summary>
        private Thread _SMSNotificationThread;

        /// <summary>
        /// True once saved data has been loaded or the reply list has been built by InitMessages;
        /// InitMessages rebuilds the two system replies only while it is false, and both delete
        /// methods reset it.
        /// </summary>
        private bool _bOldSMSLoaded = false;

        /// <summary>
        /// Separator between position and total in the "n/total" counters; for example index 2 of 5
        /// messages is shown as "3/5".
        /// </summary>
        private string _sTemp;

        /// <summary>
        /// Set by the received-messages entry points; while it is set, ScrollAndReadSMS loads
        /// QST_006_ActionOnMessage, otherwise QST_007_ActionOnMessageSilence.
        /// </summary>
        private bool _bFlagFirstTime;
        /// <summary>
        /// Set when the list is opened so that SM_KeyUp_FirstMenu ignores the first Menu or
        /// ServicePressed release, which belongs to the press that opened the menu, instead of
        /// scrolling a message.
        /// </summary>
        private bool _bFlagFirstTime2;
        private bool _bFlagFirstTime3 = true;

        /// <summary>
        /// Positions in _SMSReplyList of the fixed system replies. Every slot starts at -1;
        /// InitReplyList and InitMessages fill slots 0 and 1 from ArrayList.Add, which returns the
        /// new index, so after a Clear they hold 0 and 1. NumOfSystemRepliesToSMS must therefore be
        /// at least 2.
        /// </summary>
        private int[] _SystemReplyIndexes;

        /// <summary>
        /// The grammar of the messages voice menu.
        /// </summary>
        public Grammar _MainVRCGrammar;

        /// <summary>
        /// The type of notice used when a new SMS is received.
        /// </summary>
        public hTypeOfNotice _TypeOfNotice = hTypeOfNotice.ANNOUNCED;

        private bool _b1 = true;
        private bool _b2 = true;
        private bool _b3 = true;
        private bool _b4 = true;
        private bool _b5 = true;

        /// <summary>
        /// Selects the branch in ScrollAndReadSMS: false reads the text and then asks the follow-up
        /// question, true reads only the text and goes back to the main menu when it ends.
        /// annSMSReader_Ended sets it back to false.
        /// </summary>
        private bool _ReceivedMessageAnnounced = false;
        /// <summary>
        /// True while the messages grammar is committed with the recognition handler attached; it
        /// prevents a second registration and lets RemoveVRCMessagesMenu return when nothing was
        /// loaded. Speech shutdown clears it.
        /// </summary>
        private bool _bMessagesGrammarLoaded = false;
        /// <summary>
        /// True while the Messages entry is in the main menu; it makes LoadMessagesMenu and
        /// UnLoadMessagesMenu do nothing on a repeated call, so Click handlers are not attached
        /// twice.
        /// </summary>
        private bool _bMessagesMenuLoaded = false;

        /// <summary>
        /// Date and time formats used to show the SMS arrival time.
        /// </summary>
        public string[] format = new string[] { "d", "D", "f", "F", "g", "G", "dd/MM", "MM/dd", "s", "t", "T", "u", "U", "y", "dddd, MMMM dd yyyy", "ddd, MMM d \"'\"yy", "dddd, MMMM dd", "M/yy", "dd-MM-yy" };

        /// <summary>
        /// Gets the singleton instance for this service, Created when this getter is first called.
        /// </summary>
        public static Messages Instance
        {
            get
            {
                // return the singleton instance
                return Nested.instance_Messages;
            }
        }

        /// <summary>
        /// Occurs when a [received messages menu clicked].
        /// </summary>
        public event EventHandler<MenuItemEventArgs> ReceivedMessagesMenuClicked;
        /// <summary>
        /// Occurs when a [notify options menu clicked].
        /// </summary>
        public event EventHandler<MenuItemEventArgs> NotifyOptionsMenuClicked;

        /// <summary>
        /// Initializes a new instance of the <see cref="Messages"/> class.
        /// </summary>
        public Messages()
        {
            // Display is a singleton, so this instance shares scroll and icon state with the rest
            // of the application.
            _MyMsgDisplay = Display.Instance;
            _sTemp = "/";

            _SMSList = new List<TextSmsReceived>();
            _SMSReplyList = new System.Collections.ArrayList();
            // One slot per system reply, each set to -1 until the reply list is built.
            _SystemReplyIndexes = new int[POTRApplicationParameters.NumOfSystemRepliesToSMS];
            for (int i = 0; i < POTRApplicationParameters.NumOfSystemRepliesToSMS; i++)
                _SystemReplyIndexes[i] = -1;
            _iSMSIndex = 0;

            // When AddFakeMessages is on, two sample Italian messages are put in the list during
            // construction.
            if (POTRApplicationParameters.AddFakeMessages)
            {
                TextSmsReceived Temp = new TextSmsReceived();

                Temp.Culture = new System.Globalization.CultureInfo("it-IT");
                Temp.Text = "piccolo messaggio di prova";
                Temp.TimeOfArrival = new DateTime(2007, 6, 1, 12, 0, 0, 0);
                _SMSList.Add(Temp);

                Temp.Text = "un altro piccolo sms";
                Temp.Culture = new CultureInfo("it-IT");
                Temp.TimeOfArrival = new DateTime(2007, 6, 3, 9, 30, 0, 0);
                _SMSList.Add(Temp);
            }

            // Provisioning runs here and again each time the received-messages list is opened.
            ProvisioningManager.ProvisioningMessaggiByXML();
            // From here on every incoming text SMS reaches MessageBySMSReceived, even before
            // OnStartingUp has run.
            ModemManager.TextSMSReceived += this.MessageBySMSReceived;
        }

        /// <summary>
        /// Called on startup
        /// </summary>
        public void OnStartingUp()
        {
            //Generic activation
            Activation ActivationMessages = Activation.Instance;
            // The window starts hidden; the menu entry points bring it up by requesting
            // activation.
            _mainWindow = new Window();
            _mainWindow.Hide();

            // Speech start records the culture and may load the grammar; shutdown only marks the
            // grammar unloaded, so the next start or activation loads it again.
            SpeechService.Started += this.OnSpeechServiceStarted;
            SpeechService.Shutdown += this.OnSpeechServiceShutdown;
            Application.Current.UICultureChanged += OnUICultureChanged;

            // Activation loads the saved SMS, the grammar and the menu entry; deactivation removes
            // them and deletes the saved file.
            ActivationMessages.ApplicationActivated += this.OnApplicationActivated;
            ActivationMessages.ApplicationDeactivated += this.OnApplicationDeactivated;

            // Calibration changes switch the messages menu on or off according to
            // ApplicationMessagesMenu.
            CalibrationManager.Instance.ConfigurationUpdated += this.OnCalibrationUpdated;

            // HMIPanel comes from these resources and must exist before its focus events are
            // subscribed just below.
            MenuManager.Instance.LoadHMIResource(Application.Current.StartingDirectory);

            ((UIElement)MenuManager.Instance.HMIPanel).GotFocus += this.OnHmiPanelGotFocus;
            ((UIElement)MenuManager.Instance.HMIPanel).LostFocus += this.OnHmiPanelLostFocus;

            _distractionState = new DriverDistractionState();
            _distractionState.Notify += this.OnStateChanged;
        }

        /// <summary>
        /// Losing focus marks the messages screens as exited and clears them; a failure is only
        /// logged, and the final log line is written in both cases.
        /// </summary>
        private void OnHmiPanelLostFocus(object sender, EventArgs e)
        {
            try
            {
                bExitMessages = true;
                ClearScreen();
            }
            catch (Exception exc)
            {
                LogManager.WriteLine("[Mesages::OnHmiPanelLostFocus] Exception: " + exc.Message);
            }
            LogManager.WriteLine("[Mesages::OnHmiPanelLostFocus] HMI Lost focus");
        }

        /// <summary>
        /// Gaining focus turns key handling back on; RegisterKeysEvents does nothing if the
        /// handlers are already attached.
        /// </summary>
        private void OnHmiPanelGotFocus(object sender, EventArgs e)
        {
            bExitMessages = false;
            RegisterKeysEvents();
            LogManager.WriteLine("[Messages::OnHmiPanelGotFocus] HMI got focus");
        }

        /// <summary>
        /// Called when [calibration updated].
        /// </summary>
        private void OnCalibrationUpdated(CalibrationParametersStruct oldCalibration)
        {
            try
            {
                // With the menu enabled, InitMessages runs only when LoadMessagesMenu reports a
                // fresh load, so repeated calibration updates do not start the notification step
                // again.
                if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationMessagesMenu == 1)
                {
                    if (LoadMessagesMenu())
                        InitMessages();
                }
                else
                {
                    UnLoadMessagesMenu();
                }
                // The envelope icon is refreshed whether the menu was loaded or removed.
                CheckAndSetEnvelopeIcon();

            }
            catch (Exception exc)
            {
                LogManager.WriteLine("[Messages::OnCalibrationUpdated] Exception: " + exc.Message);
            }
        }

        /// <summary>
        /// Handles the Started event of the _Speech control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Microsoft.Automotive.Windows.CultureChangedEventArgs"/> instance containing the event data.</param>
        private void OnSpeechServiceStarted(object sender, CultureChangedEventArgs e)
        {
            // This name is later compared with each message culture before the message is read
            // aloud.
            SpeechCulture = e.Culture.Name;
            //Generic activation
            Activation ActivationMessages = Activation.Instance;

            // SpeechPanel, read below, comes from these freshly loaded resources.
            MenuManager.Instance.LoadHMIResource(Application.Current.StartingDirectory);


            // The grammar is hooked here only when the application is activated, the grammar is
            // not loaded yet, the menu is enabled and a speech panel exists; otherwise
            // RegisterVRCMessagesMenu loads it on activation.
            if (ActivationMessages.IsActivated && !_bMessagesGrammarLoaded)
            {
                if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationMessagesMenu == 1)
                {
                    //messages speech grammar
                    if (MenuManager.Instance.SpeechPanel != null)
                    {
                        // The messages grammar is taken from the speech panel resources by key,
                        // its recognition handler is attached, and only then is it committed.
                        _MainVRCGrammar = (Grammar)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["GRM_004_MessagesGrammar"];
                        _MainVRCGrammar.Recognition += this.OnMessagesGrammarRecognition;
                        _MainVRCGrammar.Commit();
                        _bMessagesGrammarLoaded = true;
                    }
                }
            }
        }

        /// <summary>
        /// Notifies that the entire screen needs to be cleared.
        /// </summary>
        public void ClearScreen()
        {
            // Stops any scroll first, then hides the messages window and shows the main menu;
            // every exception is swallowed, for example when _mainWindow is still null before
            // OnStartingUp.
            try
            {
                if (_MyMsgDisplay.IsScrolling)
                    _MyMsgDisplay.StopScroll();

                bExitMessages = true;
                _mainWindow.Hide();
                MainMenu.Current.Show(false, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called when [messages grammar recognition].
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void OnMessagesGrammarRecognition(object sender, EventArgs e)
        {
            _bVoiceActivated = true;
            Grammar g = (Grammar)sender;

            _bVoiceActivated = true;
            // The messages window is brought up before dispatching on the rule: 1 opens the second
            // voice level, 2 the received list, 3 shows the notifications title and opens the
            // notice options. Passing null event args makes the item handlers take their voice
            // path.
            _mainWindow.RequestActivation();
            switch (g.RecognitionResult.RuleId)
            {
                case 1:
                    MessagesMenuSecondLevel();
                    break;
                case 2:
                    ReceivedMessagesItem(sender, null);
                    break;
                case 3:
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_099_Notifications"]).TryWrite();
                    NotifyOptionsItem(sender, null);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Called when [speech service shutdown].
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void OnSpeechServiceShutdown(object sender, EventArgs e)
        {
            // Only the flag is cleared; the handler stays attached to the grammar, and
            // InitializeGrammarReco removes it before adding it again.
            _bMessagesGrammarLoaded = false;
        }

        /// <summary>
        /// On deactivation the configuration handler is detached, and after a half-second pause the
        /// menu entry is removed, the saved SMS file and lists are deleted and the grammar is
        /// disabled, in that order.
        /// </summary>
        void OnApplicationDeactivated(EventArgs e)
        {
            CalibrationManager.Instance.ConfigurationUpdated -= this.OnConfigurationUpdated;
            Thread.Sleep(500);

            UnLoadMessagesMenu();
            DeleteSavedData();
            RemoveVRCMessagesMenu();
        }


        /// <summary>
        /// Removes the VRC messages menu.
        /// </summary>
        private void RemoveVRCMessagesMenu()
        {
            // because of scenarios where 
            // unload comes before load.
            if (!_bMessagesGrammarLoaded)
                return;

            //messages speech grammar
            if (_MainVRCGrammar != null)
                _MainVRCGrammar.Recognition -= this.OnMessagesGrammarRecognition;
            // use context-schedule for Grammar-disabling.
            Application.Current.Context.Invoke(this.SetActiveVRCGrammarToFalse, null);
            // Cleared right after scheduling the disable, so a later RegisterVRCMessagesMenu loads
            // the grammar again.
            _bMessagesGrammarLoaded = false;
        }

        /// <summary>
        /// Runs through Application.Current.Context.Invoke; the object parameter and return value
        /// only fit that callback shape and are passed through unchanged.
        /// </summary>
        private object SetActiveVRCGrammarToFalse(object arg)
        {
            _MainVRCGrammar.Active = false;
            return arg;
        }

        /// <summary>
        /// setting grammar up must be called from UI context.
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public object InitializeGrammarReco(object arg)
        {
            // Scheduled through Context.Invoke so it runs on the UI context; the grammar is
            // fetched again from the speech panel so the currently loaded resources are used.
            Application.Current.MainWindow.RequestActivation();
            //messages speech grammar
            _MainVRCGrammar = (Grammar)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["GRM_004_MessagesGrammar"];

            _MainVRCGrammar.Commit();
            // Removing before adding keeps exactly one recognition handler attached even when this
            // runs more than once.
            _MainVRCGrammar.Recognition -= this.OnMessagesGrammarRecognition;
            _MainVRCGrammar.Recognition += this.OnMessagesGrammarRecognition;
            _bMessagesGrammarLoaded = true;
            _MainVRCGrammar.Active = true;
            SpeechService.Initialize();

            return arg;
        }

        /// <summary>
        /// Called when [application activated].
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void OnApplicationActivated(EventArgs e)
        {
            // Removing first keeps a single subscription across repeated activations.
            CalibrationManager.Instance.ConfigurationUpdated -= this.OnConfigurationUpdated;
            CalibrationManager.Instance.ConfigurationUpdated += this.OnConfigurationUpdated;
            if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationMessagesMenu == 1)
            {
                // Grammar, saved messages and menu entry are set up, in this order, only when the
                // calibration enables the messages menu.
                RegisterVRCMessagesMenu();
                LoadSMSData();
                LoadMessagesMenu();
            }
        }

        /// <summary>
        /// Registers the VRC messages menu.
        /// </summary>
        private void RegisterVRCMessagesMenu()
        {
            // Without a speech panel nothing is registered. The flag is also set here, right after
            // scheduling, so a second call made before the scheduled callback runs does not
            // schedule it again.
            if (MenuManager.Instance.SpeechPanel != null)
            {
                if (!_bMessagesGrammarLoaded)
                {
                    Application.Current.Context.Invoke(InitializeGrammarReco, null);
                    _bMessagesGrammarLoaded = true;
                }
            }
        }

        /// <summary>
        /// Called when [configuration updated].
        /// </summary>
        private void OnConfigurationUpdated(CalibrationParametersStruct oldCalibration)
        {
            // Any value other than 1 removes both the menu entry and the grammar; 1 adds both, and
            // each step skips itself when it is already done.
            if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationMessagesMenu != 1)
            {
                UnLoadMessagesMenu();
                RemoveVRCMessagesMenu();
            }
            else
            {
                LoadMessagesMenu();
                RegisterVRCMessagesMenu();
            }

        }

        /// <summary>
        /// Waits three seconds, removes the menu entry and reloads the HMI resources; then, if
        /// activated and enabled, adds the entry again and rebuilds the reply list, which picks
        /// provisioned replies by the current culture's two-letter language.
        /// </summary>
        private void OnUICultureChanged(object sender, CultureChangedEventArgs e)
        {
            System.Threading.Thread.Sleep(3000);
            Activation ActivationMessages = Activation.Instance;
            UnLoadMessagesMenu();
            MenuManager.Instance.LoadHMIResource(Application.Current.StartingDirectory);

            if (ActivationMessages.IsActivated && CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationMessagesMenu == 1)
            {
                LoadMessagesMenu();
                InitReplyList();
            }

        }

        /// <summary>
        /// Reads the choice from the first semantic property instead of the rule id and detaches
        /// itself, so it handles one recognition only: 1 opens the received list, 2 the notice
        /// options, other values are ignored.
        /// </summary>
        void OnMessagesMenuRecognition(object sender, EventArgs e)
        {
            Grammar g = (Grammar)sender;
            int rule = g.RecognitionResult.Properties[0].Value;
            g.Recognition -= this.OnMessagesMenuRecognition;
            switch (rule)
            {
                case 1:
                    ReceivedMessagesItem(sender, null);
                    break;
                case 2:
                    NotifyOptionsItem(sender, null);
                    break;
                default:
                    break;
            }
        }

        private void OnMessagesMenuQuestionEnded(object sender, SpeechDialogEndedEventArgs e)
        {
        }

        private void OnMessagesMenuQuestionCancel(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Adds the messages menu to the main menu.
        /// </summary>
        /// <returns>True if the menu has been loaded now, false if it was already loaded.</returns>
        public bool LoadMessagesMenu()
        {
            // The icon is refreshed even when the menu is already loaded, before the early return.
            CheckAndSetEnvelopeIcon();
            if (_bMessagesMenuLoaded)
                return false;

            MenuItem item = null;
            LogManager.WriteLine("[Messages::LoadMessagesMenu] Loading Messages menu");
            // The Messages entry is added from the HMI panel resources; items 80 and 81 are looked
            // up afterwards and used without a null check, so the added entry must provide them.
            MainMenu.Current.MenuItems.Add((MenuItem)((FrameworkElement)MenuManager.Instance.HMIPanel).FindResource("Messages"));

            item = MainMenu.Current.FindItem(80);
            // Removing then adding keeps a single Click handler on item 80.
            item.Click -= this.ReceivedMessagesItem;
            item.Click += this.ReceivedMessagesItem;

            item = MainMenu.Current.FindItem(81);
            item.Click += this.NotifyOptionsItem;

            _bMessagesMenuLoaded = true;
            LogManager.WriteLine("[Messages::LoadMessagesMenu] Messages menu Loaded");
            return true;
        }

        /// <summary>
        /// Removes the messages menu from the main menu.
        /// </summary>
        public void UnLoadMessagesMenu()
        {
            // Returns at once when the entry was never added, so every teardown path can call it
            // without effect when nothing is loaded.
            if (!_bMessagesMenuLoaded)
                return;

            MenuItem item = null;
            item = MainMenu.Current.FindItem(80);
            // Items are checked for null here before their handlers are detached.
            if (item != null)
                item.Click -= this.ReceivedMessagesItem;

            item = MainMenu.Current.FindItem(81);
            if (item != null)
                item.Click -= this.NotifyOptionsItem;

            MainMenu.Current.MenuItems.Remove((MenuItem)((FrameworkElement)MenuManager.Instance.HMIPanel).FindResource("Messages"));
            LogManager.WriteLine("[Messages::UnLoadMessagesMenu] Messages menu removed");
            _bMessagesMenuLoaded = false;
        }

        /// <summary>
        /// Raises the ReceivedMessagesMenuClicked event.
        /// </summary>
        public void ReceivedMessagesMenuClick(object sender, MenuItemEventArgs e)
        {
            if (ReceivedMessagesMenuClicked != null)
                ReceivedMessagesMenuClicked(sender, e);
        }

        /// <summary>
        /// Raises the NotifyOptionsMenuClicked event.
        /// </summary>
        public void NotifyOptionsMenuClick(object sender, MenuItemEventArgs e)
        {
            if (NotifyOptionsMenuClicked != null)
                NotifyOptionsMenuClicked(sender, e);
        }

        void OnStateChanged(object sender, DriverDistractionStateEventArgs e)
        {

        }

        /// <summary>
        /// Simplifies the SMS list.
        /// </summary>
        /// <returns></returns>
        private List<TextSmsReceivedSimplified> SimplifySMSList()
        {
            // Converts each message to the serializable form, copying text, arrival time, read
            // flag and only the two-letter language of its culture; the request id is not copied.
            // An empty list gives an empty result.
            TextSmsReceivedSimplified Temp = new TextSmsReceivedSimplified();
            List<TextSmsReceivedSimplified> ListOfSmsReceived = new List<TextSmsReceivedSimplified>();
            for (int i = 0; i < _SMSList.Count; i++)
            {
                Temp.Text = _SMSList[i].Text;
                Temp.TimeOfArrival = _SMSList[i].TimeOfArrival;
                // Every message must have a Culture, since its language name is read directly.
                Temp.Culture = _SMSList[i].Culture.TwoLetterISOLanguageName;
                Temp.IsNotified = _SMSList[i].IsNotified;
                ListOfSmsReceived.Add(Temp);
            }
            return ListOfSmsReceived;
        }

        /// <summary>
        /// Desimplifies the SMS list.
        /// </summary>
        /// <param name="SimpleSMSList">The simple SMS list.</param>
        /// <returns></returns>
        private List<TextSmsReceived> DesimplifySMSList(List<TextSmsReceivedSimplified> SimpleSMSList)
        {
            TextSmsReceived Temp = new TextSmsReceived();
            List<TextSmsReceived> ListOfSmsReceived = new List<TextSmsReceived>();
            for (int i = 0; i < SimpleSMSList.Count; i++)
            {
                Temp.Text = SimpleSMSList[i].Text;
                Temp.TimeOfArrival = SimpleSMSList[i].TimeOfArrival;
                Temp.IsNotified = SimpleSMSList[i].IsNotified;

                // Maps the stored language back to one fixed culture: "de" becomes de-DE and "en"
                // becomes en-GB, so a message received as en-US reloads as en-GB. Any language not
                // listed, and a null value, falls to the default it-IT.
                switch (SimpleSMSList[i].Culture)
                {
                    case "it":
                        Temp.Culture = new CultureInfo("it-IT");
                        break;
                    case "pl":
                        Temp.Culture = new CultureInfo("pl-PL");
                        break;
                    case "pt":
                        Temp.Culture = new CultureInfo("pt-PT");
                        break;
                    case "en":
                        Temp.Culture = new CultureInfo("en-GB");
                        break;
                    case "de":
                        Temp.Culture = new CultureInfo("de-DE");
                        break;
                    case "es":
                        Temp.Culture = new CultureInfo("es-ES");
                        break;
                    case "fr":
                        Temp.Culture = new CultureInfo("fr-FR");
                        break;
                    case "nl":
                        Temp.Culture = new CultureInfo("nl-NL");
                        break;
                    case "br":
                        Temp.Culture = new CultureInfo("pt-BR");
                        break;

                    default:
                        Temp.Culture = new CultureInfo("it-IT");
                        break;
                }

                ListOfSmsReceived.Add(Temp);
            }
            return ListOfSmsReceived;
        }

        /// <summary>
        /// Writes the whole list and the notice type to the fixed XML path, then refreshes the
        /// icon. Nothing is caught here, so an I/O or serialization failure reaches the caller.
        /// </summary>
        public void SaveSMSData()
        {
            SmsDataToSave smsdata = new SmsDataToSave();
            smsdata.ListOfReceivedSmsSimplified = SimplifySMSList();
            smsdata.NoticeType = _TypeOfNotice;

            // File.Create truncates an existing file, so the file holds only the current list and
            // setting.
            using (Stream fStream = File.Create("\\POTR\\POTRSms.xml"))
            {
                XmlSerializer xs = new XmlSerializer(typeof(SmsDataToSave));
                xs.Serialize(fStream, smsdata);
                fStream.Close();
            }

            CheckAndSetEnvelopeIcon();
        }

        /// <summary>
        /// Removes the saved file and empties both the SMS and reply lists; clearing _bOldSMSLoaded
        /// makes the next InitMessages rebuild the system replies. Errors are logged, not thrown.
        /// </summary>
        public void DeleteSavedData()
        {
            try
            {
                if (File.Exists("\\POTR\\POTRSms.xml"))
                    File.Delete("\\POTR\\POTRSms.xml");

                _SMSList.Clear();
                _SMSReplyList.Clear();
                _bOldSMSLoaded = false;
                _iSMSIndex = 0;
                CheckAndSetEnvelopeIcon();
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[Messages::DeleteSavedData] Cannot delete old Sms data" + e.Message);
            }
        }
        /// <summary>
        /// Clears only the replies and the loaded flag; the messages and the saved file stay.
        /// </summary>
        public void DeleteReplyListSaved()
        {
            try
            {
                _SMSReplyList.Clear();
                _bOldSMSLoaded = false;
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[Messages::DeleteReplyListSaved] Cannot delete old SmsReplyList data" + e.Message);
            }
        }
        /// <summary>
        /// Reads the saved XML back. On success the list is replaced, the notice type restored and
        /// the index reset to the first message; any failure, such as a missing file, leaves the
        /// current list as it was and resets the notice type to ANNOUNCED.
        /// </summary>
        public void LoadSMSData()
        {
            SmsDataToSave smsdata = new SmsDataToSave();
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(SmsDataToSave));
                using (Stream fStream = new FileStream("\\POTR\\POTRSms.xml", System.IO.FileMode.Open))
                {
                    smsdata = (SmsDataToSave)xs.Deserialize(fStream);
                    fStream.Close();
                }

                _SMSList = DesimplifySMSList(smsdata.ListOfReceivedSmsSimplified);
                _TypeOfNotice = (hTypeOfNotice)smsdata.NoticeType;

                string log = "[Messages::LoadSMSData] " + _SMSList.Count.ToString() + " Sms loaded";
                LogManager.WriteLine(log);
                _bOldSMSLoaded = true;
                CheckAndSetEnvelopeIcon();
                //Reset the _iSMSIndex 
                _iSMSIndex = 0;
            }
            catch
            {
                _bOldSMSLoaded = false;
                _TypeOfNotice = hTypeOfNotice.ANNOUNCED;
                LogManager.WriteLine("[Messages::LoadSMSData] Cannot load old Sms data");
            }
        }

        /// <summary>
        /// Checks whether there is unread sms or not !
        /// </summary>
        /// <returns></returns>
        public bool IsUnreadSMS()
        {
            // An empty list gives false; otherwise the first entry with IsNotified false gives
            // true.
            if (_SMSList.Count == 0)
                return false;

            for (int i = 0; i < _SMSList.Count; i++)
            {
                if (_SMSList[i].IsNotified == false)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Handles each SMS from the modem: builds the entry as unread, puts it first, saves,
        /// updates the icon and starts the notification thread if none is running.
        /// </summary>
        private void MessageBySMSReceived(TextSmsReceivedEventArgs e)
        {
            LogManager.WriteLine("[Messages::MessageBySMSReceived] Message Received from CC");

            TextSmsReceived received = new TextSmsReceived();
            received.Culture = e.Culture;
            received.Text = e.Text;
            received.TimeOfArrival = e.SMS.TimeStamp;
            received.IsNotified = false;
            received.ReqID = e.SMS.ReqId;

            // Switches to NOTIFICATION_MENU only when nobody is using the display; otherwise the
            // current state is kept.
            if (Application.Current.IsDisplayIdle && !_MyMsgDisplay.UserIsInteracting && !_MyMsgDisplay.IsScrolling)
                _StateMachine = hMessagesStateMachine.NOTIFICATION_MENU;
            RegisterKeysEvents();

            // keep at most 100 messages: drop the oldest one
            try
            {
                // New messages go to index 0, so the last index holds the oldest. With 100 entries
                // the last one is dropped and the insert brings the count back to 100, so the list
                // never grows past 100.
                if (_SMSList.Count > 99)
                {
                    _SMSList.RemoveAt(_SMSList.Count - 1);
                }
            }
            catch (Exception exc)
            {
                LogManager.WriteLine("[Messages::MessageBySMSReceived] Exception: " + exc.Message);
            }

            _SMSList.Insert(0, received);
            // The index points at the newest message.
            _iSMSIndex = 0;
            SaveSMSData();
            CheckAndSetEnvelopeIcon();

            //Use a thread to wait for Display idle and notify new message
            if (!_bIsSMSNotificationThreadRunning)
            {
                // The flag is set before Start, so a message arriving meanwhile sees it and does
                // not start another thread; the running thread counts all unread messages,
                // including later ones.
                _bIsSMSNotificationThreadRunning = true;
                _SMSNotificationThread = new Thread(
                    new ThreadStart(this.ThreadSMSNotification));
                _SMSNotificationThread.IsBackground = true;
                _SMSNotificationThread.Start();
            }
        }

        public bool SmsNotificationThreadRunning
        {
            get
            {
                return _bIsSMSNotificationThreadRunning;
            }
        }


        /// <summary>
        /// Loops until it has announced or found nothing pending. Each pass waits 10 s (Join on the
        /// current thread with a timeout only blocks), then, with key on or power button pressed,
        /// counts unread messages: 1 plays the single notice, more than 1 the count notice, 0 ends
        /// after one more 10 s wait. A busy display costs an extra 5 s wait and another pass. With
        /// key off it keeps polling, and exceptions are logged without ending the loop.
        /// </summary>
        private void ThreadSMSNotification()
        {
            bool AlreadyNotified = false;
            PowerStatesManager instance = PowerStatesManager.Instance;

            while (!AlreadyNotified)
            {
                try
                {
                    Thread.CurrentThread.Join(10000);
                    if ((instance.IsKeyOn) || (instance.PowerButtonPressed))
                    {
                        // The count is taken again for each check, so a message arriving between
                        // checks can move the same pass from the single branch to the multiple
                        // one.
                        if (CountPendingSMSToAnnounce() == 1)
                        {
                            if (!Application.Current.IsDisplayIdle || _MyMsgDisplay.UserIsInteracting || _MyMsgDisplay.IsScrolling)
                            {
                                LogManager.WriteLine("[Messages::ThreadSMSNotification] Waiting for Display to notify new single SMS");
                                Thread.CurrentThread.Join(5000);
                            }
                            else
                            {
                                // Power state is checked again right before announcing.
                                if ((instance.IsKeyOn) || (instance.PowerButtonPressed))
                                {
                                    AcousticNotifyOfReceivedSMS();
                                    AlreadyNotified = true;
                                    _bIsSMSNotificationThreadRunning = false;
                                }
                            }
                        }
                        if (CountPendingSMSToAnnounce() > 1)
                        {
                            if (!Application.Current.IsDisplayIdle || _MyMsgDisplay.UserIsInteracting || _MyMsgDisplay.IsScrolling)
                            {
                                LogManager.WriteLine("[Messages::ThreadSMSNotification] Waiting for Display to notify new multiple SMS");
                                Thread.CurrentThread.Join(5000);
                            }
                            else
                            {
                                if ((instance.IsKeyOn) || (instance.PowerButtonPressed))
                                {
                                    AcousticNotifyOfReceivedSMS(CountPendingSMSToAnnounce());
                                    AlreadyNotified = true;
                                    _bIsSMSNotificationThreadRunning = false;
                                }
                            }
                        }
                        // With nothing unread the thread clears its running flag and ends after
                        // this last wait.
                        if (CountPendingSMSToAnnounce() == 0)
                        {
                            LogManager.WriteLine("[Messages::ThreadSMSNotification] No SMS to notify");
                            Thread.CurrentThread.Join(10000);
                            AlreadyNotified = true;
                            _bIsSMSNotificationThreadRunning = false;
                            continue;
                        }
                    }
                }
                catch (Exception e)
                {
                    LogManager.WriteLine("[Messages::ThreadSMSNotification] Exception: " + e.Message);
                    LogManager.WriteLine("[Messages::ThreadSMSNotification] Stack: " + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Counts entries whose IsNotified is false; in this class only reading a message, by key
        /// or voice, sets it, so an announced but unread message is counted again by later
        /// notifications.
        /// </summary>
        private int CountPendingSMSToAnnounce()
        {
            int count = 0;

            for (int i = 0; i < _SMSList.Count; i++)
            {
                if (_SMSList[i].IsNotified == false)
                    count++;
            }

            return count;
        }

        private void AcousticNotifyOfReceivedSMS()
        {
            AcousticNotifyOfReceivedSMS(1);
        }

        /// <summary>
        /// Shows and speaks the notice for new messages. For more than one, the count fills the
        /// display text and the TTS_051 template through string.Format, so 3 replaces {0} with 3,
        /// and the end handler disposes the dialog, beeps and hides. For one, the fixed
        /// single-message texts are used. The list is saved afterwards and errors are logged.
        /// </summary>
        private void AcousticNotifyOfReceivedSMS(int iNumOfSMS)
        {
            try
            {
                string s = string.Empty;
                _MessagesDialog = new SpeechDialog();

                Announcer ann;

                if (iNumOfSMS > 1)
                {
                    MyRequestActivation();
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_090_NewMultipleSMSReceived_EM"]).Write(new object[] { iNumOfSMS });

                    s = string.Format((string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_051_NewMultipleSMSReceived"], iNumOfSMS);

                    ann = new Announcer(s);
                    ann.Ended += this.NewMultipleSMSAnnouncerEnded;
                    MessageDialogEnqueue(ann);
                }
                else
                {
                    MyRequestActivation();
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_091_NewSMSReceived"]).Write();

                    ann = new Announcer((string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_050_NewSMSReceived"]);
                    ann.Ended += this.NewSMSAnnouncerEnded;
                    MessageDialogEnqueue(ann);
                }
                SaveSMSData();
            }
            catch (Exception exc)
            {
                LogManager.WriteLine("[POTR --- Messages.cx --- AcousticNotifyOfReceivedSMS] " + exc.Message);
            }

        }

        /// <summary>
        /// Without an application context the announcer is queued directly on the calling thread;
        /// otherwise the queuing goes through Context.Invoke, since the notification thread calls
        /// this.
        /// </summary>
        private void MessageDialogEnqueue(Announcer Ann)
        {
            if (Application.Current.Context == null)
                MyEnqueue(Ann);
            else
                Application.Current.Context.Invoke(MyEnqueue, Ann);
        }

        /// <summary>
        /// Queues the announcer on _MessagesDialog, which the caller must have created just before,
        /// and starts it; failures are logged.
        /// </summary>
        private object MyEnqueue(object arg)
        {
            try
            {
                _MessagesDialog.Enqueue((Announcer)arg);
                _MessagesDialog.Start();
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[POTR --- Messages.cs --- MyEnqueue] " + e.Message);
            }
            return arg;
        }

        /// <summary>
        /// Same pattern as MessageDialogEnqueue: activation runs directly without a context,
        /// otherwise through Context.Invoke.
        /// </summary>
        private void MyRequestActivation()
        {
            if (Application.Current.Context == null)
                RequestActivationCallback(null);
            else
                Application.Current.Context.Invoke(RequestActivationCallback, null);
        }

        private object RequestActivationCallback(object arg)
        {
            _mainWindow.RequestActivation();

            return arg;
        }


        /// <summary>
        /// End of the multiple-message notice: frees the dialog, beeps and hides the window.
        /// </summary>
        private void NewMultipleSMSAnnouncerEnded(object sender, SpeechInteractionEndedEventArgs e)
        {
            _MessagesDialog.Dispose();
            _MyMsgDisplay.PlayBeep();
            _mainWindow.Hide();
        }

        private void annSMSReader_Ended2(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= this.annSMSReader_Ended2;

            _MessagesDialog.Dispose();
            _MyMsgDisplay.PlayBeep();
            _mainWindow.Hide();
        }

        /// <summary>
        /// Handles one answer and detaches itself. Rule 100 starts voice reading from the first
        /// message; any other rule ends the dialog with a beep and hides the window.
        /// </summary>
        private void ConfirmReadingHandler(object sender, EventArgs e)
        {
            Grammar g = (Grammar)sender;
            g.Recognition -= this.ConfirmReadingHandler;
            _b5 = false;
            if (g.RecognitionResult.RuleId == 100)
            {
                _iSMSIndex = 0;
                _bVoiceActivated = true;
                ReadReceivedSMS();
            }
            else
            {
                _MessagesDialog.Dispose();
                _MyMsgDisplay.PlayBeep();
                _mainWindow.Hide();
            }
        }

        /// <summary>
        /// Add reply messages to the internal dynamic array list to store all possible replies to a received SMS.
        /// </summary>
        /// <param name="strMessageText"></param>
        /// <returns>New total amount of replies inside the list</returns>
        public int AddReplyMessages(string strMessageText)
        {
            // Appends without a duplicate check; the result is the new size, for example 3 after
            // adding to a list of 2.
            _SMSReplyList.Add(strMessageText);
            return _SMSReplyList.Count;
        }

        /// <summary>
        /// Reads and returns a string inside the replies list for an incoming Message.
        /// </summary>
        /// <param name="indice"></param>
        /// <returns></returns>
        public string ReadMessagestring(int indice)
        {
            // An index outside 0 to NumOfMessages - 1 makes ArrayList throw
            // ArgumentOutOfRangeException.
            return _SMSReplyList[indice].ToString();
        }

        /// <summary>
        /// Stores the amount of possible reply SMS.
        /// </summary>
        /// <returns></returns>
        public int NumOfMessages
        {
            get { return _SMSReplyList.Count; }
        }

        /// <summary>
        /// This method subscribes to key events if not already subscribed.
        /// </summary>
        public void RegisterKeysEvents()
        {
            // The flag keeps a single KeyUp and a single KeyDown subscription; callers that want a
            // fresh pair call UnregisterKeysEvents first.
            if (!_bEventsRegistered)
            {
                ((UIElement)MenuManager.Instance.HMIPanel).KeyUp += this.KeyUpPressedEventHandler;
                ((UIElement)MenuManager.Instance.HMIPanel).KeyDown += this.KeyDownPressedEventHandler;
                _bEventsRegistered = true;
            }
        }

        /// <summary>
        /// This method unsubscribes to key events if already subscribed.
        /// </summary>
        public void UnregisterKeysEvents()
        {
            if (_bEventsRegistered)
            {
                ((UIElement)MenuManager.Instance.HMIPanel).KeyUp -= this.KeyUpPressedEventHandler;
                ((UIElement)MenuManager.Instance.HMIPanel).KeyDown -= this.KeyDownPressedEventHandler;
                _bEventsRegistered = false;
            }
        }

        /// <summary>
        /// Handles driver distraction events.
        /// Every driver related event must call this method.
        /// </summary>
        /// <returns>
        /// True if the driver is distracted and the function has been blocked.
        /// </returns>
        private bool DriverDistractionCheck()
        {
            // When distracted it speaks and shows the unavailable notice, detaches the key
            // handlers, hides the window and shows the main menu, then returns true so the key
            // handler stops there. The local dialog ends through OnSpeechServiceEnded.
            if (DriverDistractionState.IsDistracted)
            {
                Announcer _speechDialog = new Announcer((string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_082_FunctionUnavailableWhileMoving"]);
                _speechDialog.Ended += OnSpeechServiceEnded;

                SpeechDialog _mydialog = new SpeechDialog();
                _mydialog.Enqueue(_speechDialog);
                _mydialog.Start();
                UnregisterKeysEvents();
                _mainWindow.Hide();
                MainMenu.Current.Show(false, false);

                DisplayMessage _NotAvailWhileDriving = null;
                if (_NotAvailWhileDriving == null)
                    _NotAvailWhileDriving = (DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_108_FunctionUnavailableWhileMoving"];

                MenuManager.Instance.AlertOnDisplay(_NotAvailWhileDriving, true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hides the menu through MenuManager and detaches itself from the announcer that ended.
        /// </summary>
        public void OnSpeechServiceEnded(object sender, SpeechInteractionEndedEventArgs e)
        {
            MenuManager.Instance.MyHide();
            ((Announcer)sender).Ended -= this.OnSpeechServiceEnded;
        }



        /*
         * STATE MACHINE 
         * SM_[ KeyDown | KeyUp][ << status where the statement is valdi, if no status specified it is global statement >>]
         */

        private void KeyDownPressedEventHandler(object sender, KeyEventArgs e)
        {
            LogManager.WriteLine(" Messagess.cs  KeyDown PRESSED");
            // Every key press passes the distraction check first; when it blocks, no state
            // handling happens.
            if (DriverDistractionCheck())
                return;

            // Key down only matters in FIRST_MENU, where the Menu key may start a long press; the
            // other states act on key release.
            switch (_StateMachine)
            {
                case (hMessagesStateMachine.FIRST_MENU):
                    SM_KeyDown_ShowOption(e);
                    return;
            }
        }
        /// <summary>
        /// SM_KeyDown_ShowOption: This is the KeyDown state machine for pressing key down in MessagesStateMachine.FIRST_MENU
        /// this method remove the right option.
        /// </summary>
        /// <param name="e"></param>
        private void SM_KeyDown_ShowOption(KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Pressing Menu starts a 1000 ms timer; if it ticks, the press counts as long and
                // opens the option menu.
                case Key.Menu:
                    _LongPressureKeyTimer = new UITimer(1000);
                    _LongPressureKeyTimer.Interval = 1000;
                    _LongPressureKeyTimer.Tick += _LongPressureKeyTimer_Tick;
                    _LongPressureKeyTimer.Start();
                    break;

                // Back stops any scroll and leaves to the main menu.
                case Key.Back:
                    if (_MyMsgDisplay.IsScrolling)
                        _MyMsgDisplay.StopScroll();
                    _mainWindow.Hide();
                    MainMenu.Current.Show(false, false);
                    break;
            }
        }
        /// <summary>
        /// Fires once per long press: stops and detaches the timer, arms the debounce for the
        /// pending release, moves to OPTION_MENU, stops scrolling and shows the first option.
        /// </summary>
        public void _LongPressureKeyTimer_Tick(object sender, System.EventArgs e)
        {
            _LongPressureKeyTimer.Stop();
            _LongPressureKeyTimer.Tick -= _LongPressureKeyTimer_Tick;
            _bDebounceOnLongKeyPressure = true;

            _StateMachine = hMessagesStateMachine.OPTION_MENU;
            if (_MyMsgDisplay.IsScrolling)
                _MyMsgDisplay.StopScroll();
            ShowFirstOption();

        }




        //show -> delete
        private void ShowFirstOption()
        {
            // While a scroll runs its end handler is detached, so the message counter is not
            // written over the option when the scroll ends.
            if (_MyMsgDisplay.IsScrolling)
            {
                _MyMsgDisplay.ScrollEnded -= ShowOnEndScroll;
            }
            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_043_RemoveMsg"]).TryWrite();
            // 2 means the Remove option is highlighted; Up and Down toggle it with 1, Answer.
            _iSpecificMenuItem = 2;
            ((UIElement)MenuManager.Instance.HMIPanel).LostFocus += _HmiPanel_LostFocus;
        }

        private void _HmiPanel_LostFocus(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Shows the number of the current SMS when its scrolling has ended.
        /// </summary>
        private void ShowOnEndScroll(System.EventArgs e)
        {
            // Writes the counter only when the display has stopped scrolling; '#' marks an unread
            // message and a space a read one, and a single message uses the no-scroll layout.
            if (!_MyMsgDisplay.IsScrolling)
            {
                char c = '#';
                if (_SMSList[_iSMSIndex].IsNotified)
                    c = ' ';

                if (_SMSList.Count == 1)
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_036_MessageNumberNoScroll"]).TryWrite(new object[] { (_iSMSIndex + 1) + _sTemp + _SMSList.Count.ToString(), c });
                else
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_033_MessageNumber"]).TryWrite(new object[] { (_iSMSIndex + 1) + _sTemp + _SMSList.Count.ToString(), c });
            }
            // Detaches itself in every case, so each scroll triggers it at most once.
            _MyMsgDisplay.ScrollEnded -= this.ShowOnEndScroll;
        }

        /// <summary>
        /// Callback in the Context.Invoke shape: disposes the current dialog while ignoring any
        /// error, such as a null or already disposed dialog, hides the window and shows the main
        /// menu.
        /// </summary>
        public object ReturnIDLECallback(object arg)
        {
            try
            {
                _MessagesDialog.Dispose();
            }
            catch
            {
            }
            _mainWindow.Hide();
            MainMenu.Current.Show(false, false);
            return arg;
        }

        /// <summary>
        /// Shows the number of the current reply when its scrolling has ended.
        /// </summary>
        private void ShowReplayMessagesOnEndScroll(EventArgs e)
        {
            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_048_AnswerNumber"]).TryWrite(new object[] { _iAnswrMenuItem + 1 + _sTemp + _SMSReplyList.Count.ToString() });
            // Detaches itself after writing, so it runs once per scroll.
            _MyMsgDisplay.ScrollEnded -= this.ShowReplayMessagesOnEndScroll;
        }

        /// <summary>
        /// Scrolls the text of the SMS with its date-time and marks it as read.
        /// </summary>
        private void ScrollTextSMS(int iSMSIndex)
        {
            // Does nothing while another scroll runs.
            if (_MyMsgDisplay.IsScrolling)
                return;

            string s = string.Empty;
            // Index into format: 6 is "dd/MM" and 7, used for en-US, is "MM/dd"; index 9 is "t",
            // and with invariant info it gives the 24-hour "HH:mm".
            int len = 6;
            if (CultureInfo.CurrentUICulture.Name == "en-US")
                len = 7;
            int i = iSMSIndex + 1;
            TextSmsReceived temp;

            // The HEAVY device shows the "n/total" counter in a separate field of the 4-line
            // layout; other devices put it in front of the scrolled text, for example "2/5 :"
            // followed by the text, date and time.
            if (VprManager.Instance.Device == "HEAVY")
            {
                s = i.ToString() + "/" + _SMSList.Count;
                _stringToScroll = _SMSList[iSMSIndex].Text + " " + _SMSList[iSMSIndex].TimeOfArrival.ToString(format[len]) + " " + _SMSList[iSMSIndex].TimeOfArrival.ToString(format[9], DateTimeFormatInfo.InvariantInfo);
            }
            else
            {
                _stringToScroll = i.ToString() + "/" + _SMSList.Count + " :" + _SMSList[iSMSIndex].Text + " " + _SMSList[iSMSIndex].TimeOfArrival.ToString(format[len]) + " " + _SMSList[iSMSIndex].TimeOfArrival.ToString(format[9], DateTimeFormatInfo.InvariantInfo);
            }

            _MyMsgDisplay.SetMainWindow(_mainWindow);
            if (VprManager.Instance.Device == "HEAVY")      //Heavy VPR 
                _MyMsgDisplay.WriteString(_stringToScroll, Display.DisplayMode.SCROLLED,
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_034_ScrollMessageTextOn4Lines"]), s);
            else
                _MyMsgDisplay.WriteString(_stringToScroll, Display.DisplayMode.SCROLLED);

            // The counter comes back once the scroll ends.
            _MyMsgDisplay.ScrollEnded += this.ShowOnEndScroll;

            // The entry is taken out, flagged as read and put back at the same index, which keeps
            // the order; then the icon and the saved file are updated.
            temp = _SMSList[iSMSIndex];
            _SMSList.RemoveAt(iSMSIndex);
            temp.IsNotified = true;
            _SMSList.Insert(iSMSIndex, temp);
            CheckAndSetEnvelopeIcon();
            SaveSMSData();
            _mainWindow.RequestActivation();
        }

        /// <summary>
        /// Shows the envelope icon when there are unread SMS.
        /// </summary>
        public void CheckAndSetEnvelopeIcon()
        {
            _MyMsgDisplay.SetIconSms(IsUnreadSMS());
        }

        /// <summary>
        /// SM_KeyUp_FirstMenu: KeyUp state machine in MessagesStateMachine.FIRST_MENU.
        /// Shows the current message or moves to the next or previous one.
        /// </summary>
        /// <param name="e"></param>
        private void SM_KeyUp_FirstMenu(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Menu:
                case Key.ServicePressed:
                    // From a hot key the message scrolls at once and the flag is cleared. After
                    // that the first release since the list opened is swallowed, and later
                    // releases scroll the current message.
                    if (FromHotKey)
                    {
                        ScrollTextSMS(_iSMSIndex);
                        FromHotKey = false;
                    }
                    if (_bFlagFirstTime2)
                    {
                        _bFlagFirstTime2 = false;
                        break;
                    }
                    ScrollTextSMS(_iSMSIndex);
                    break;

                // Escape and Back stop a running scroll and bring the counter back; with no scroll
                // they hide the window.
                case Key.Escape:
                case Key.Back:
                    if (_MyMsgDisplay.IsScrolling)
                    {
                        _MyMsgDisplay.StopScroll();
                        KeyHandlerListaSMS();
                    }
                    else
                    {
                        _mainWindow.Hide();
                    }
                    break;

                case Key.Down:
                    if (_MyMsgDisplay.IsScrolling)
                        _MyMsgDisplay.StopScroll();
                    // Down wraps to the first message: with 4 messages index 3 becomes 4, which is
                    // not below 4, so it becomes 0.
                    _iSMSIndex++;
                    if (!(_iSMSIndex < _SMSList.Count))
                        _iSMSIndex = 0;
                    KeyHandlerListaSMS();
                    break;

                case Key.Up:
                    if (_MyMsgDisplay.IsScrolling)
                        _MyMsgDisplay.StopScroll();
                    // Up wraps to the last: index 0 becomes -1 and then Count - 1. With an empty
                    // list this gives -1, and KeyHandlerListaSMS then takes its empty-list branch.
                    _iSMSIndex--;
                    if (_iSMSIndex < 0)
                        _iSMSIndex = _SMSList.Count - 1;
                    KeyHandlerListaSMS();
                    break;
            }
        }

        /// <summary>
        /// SM_KeyUp_ScrollingOption: KeyUp state machine in MessagesStateMachine.OPTION_MENU.
        /// Switches between the "Remove" and "Answer" options.
        /// </summary>
        /// <param name="e"></param>
        private void SM_KeyUp_ScrollingOption(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                case Key.Down:
                    // Toggles between 2 (Remove) and 1 (Answer) and writes the matching label.
                    switch (_iSpecificMenuItem)
                    {
                        case 1:
                            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_043_RemoveMsg"]).TryWrite();
                            _iSpecificMenuItem = 2;
                            break;
                        case 2:
                            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_044_Answer"]).TryWrite();
                            _iSpecificMenuItem = 1;
                            break;
                    }
                    break;

                case Key.Back:
                    if (_MyMsgDisplay.IsScrolling)
                        _MyMsgDisplay.StopScroll();
                    _mainWindow.Hide();
                    MainMenu.Current.Show(false, false);
                    break;

                // Escape during a scroll stops it and shows the Answer label with item 1; without
                // a scroll it goes back to the message counter.
                case Key.Escape:
                    if (_MyMsgDisplay.IsScrolling)
                    {
                        _MyMsgDisplay.StopScroll();
                        ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_044_Answer"]).TryWrite();
                        _iSpecificMenuItem = 1;
                    }
                    else
                        KeyHandlerListaSMS();
                    break;

                case Key.Menu:
                case Key.ServicePressed:
                    // The first release after a long press is swallowed and the flag cleared; the
                    // next release activates the highlighted option.
                    if (!_bDebounceOnLongKeyPressure)
                        ActivateSpecificMenuFunction(_iSpecificMenuItem);
                    else
                        _bDebounceOnLongKeyPressure = false;
                    break;
            }
        }

        /// <summary>
        /// Activates the chosen option of the messages menu.
        /// </summary>
        /// <param name="iMenuItemNumber">1 answer, 2 remove, 3 next message, 4 previous message.</param>
        private void ActivateSpecificMenuFunction(int iMenuItemNumber)
        {
            // The first reply is read before any branch, so the reply list must not be empty, even
            // for Remove; the answer cursor restarts at 0 and the displayed number at 1.
            string firstReply = (string)_SMSReplyList[0];
            _iAnswrMenuItem = 0;
            _Answertodisp = _iAnswrMenuItem + 1;

            switch (iMenuItemNumber)
            {
                // Answer: enters ANSWER_MENU, shows "1/total" and after half a second scrolls the
                // first reply.
                case 1:
                    _StateMachine = hMessagesStateMachine.ANSWER_MENU;
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_048_AnswerNumber"]).TryWrite(new object[] { _iAnswrMenuItem + 1 + _sTemp + _SMSReplyList.Count.ToString() });
                    Thread.Sleep(500);
                    ScrollReplaySMS(_iAnswrMenuItem);
                    break;
                // Remove: enters DELETING_STATUS and asks for confirmation, which the next key
                // release handles.
                case 2:
                    _StateMachine = hMessagesStateMachine.DELETING_STATUS;
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_049_RemoveSMS"]).TryWrite(new object[] { _Answertodisp.ToString() });
                    break;
                // 3 and 4 wrap the message index the same way as Down and Up in the first menu.
                case 3:
                    _iSMSIndex++;
                    if (!(_iSMSIndex < _SMSList.Count))
                        _iSMSIndex = 0;
                    KeyHandlerListaSMS();
                    break;
                case 4:
                    _iSMSIndex--;
                    if (_iSMSIndex < 0)
                        _iSMSIndex = _SMSList.Count - 1;
                    KeyHandlerListaSMS();
                    break;
            }
        }

        /// <summary>
        /// SM_KeyUp_DeletingSMSMenu: KeyUp state machine in MessagesStateMachine.DELETING_STATUS.
        /// </summary>
        /// <param name="e"></param>
        private void SM_KeyUp_DeletingSMSMenu(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Menu:
                case Key.ServicePressed:
                    // Confirming removes the current message; the index steps back unless it is 0,
                    // so deleting index 2 of 3 leaves index 1, and deleting the only message
                    // leaves an empty list for KeyHandlerListaSMS to report.
                    _SMSList.Remove(_SMSList[_iSMSIndex]);
                    if (_iSMSIndex > 0)
                        _iSMSIndex--;
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_051_SMSRemoved"]).TryWrite(new object[] { _Answertodisp.ToString() });
                    CheckAndSetEnvelopeIcon();
                    SaveSMSData();
                    // The one-second pause keeps the removed notice on screen before the list
                    // counter replaces it.
                    Thread.Sleep(1000);
                    KeyHandlerListaSMS();
                    break;

                case Key.Back:
                    if (_MyMsgDisplay.IsScrolling)
                        _MyMsgDisplay.StopScroll();
                    _mainWindow.Hide();
                    MainMenu.Current.Show(false, false);
                    break;

                case Key.Escape:
                    if (_MyMsgDisplay.IsScrolling)
                        _MyMsgDisplay.StopScroll();
                    KeyHandlerListaSMS();
                    break;
            }
        }

        /// <summary>
        /// Scrolls the text of a reply.
        /// </summary>
        private void ScrollReplaySMS(int iSMSIndex)
        {
            // Like ScrollTextSMS, the call is ignored while a scroll runs.
            if (_MyMsgDisplay.IsScrolling)
                return;

            _stringToScroll = _SMSReplyList[iSMSIndex].ToString();
            // The "n/total" counter, such as "2/4", is only used in the separate field of the
            // HEAVY layout.
            string s = (iSMSIndex + 1).ToString() + "/" + _SMSReplyList.Count.ToString();
            _MyMsgDisplay.SetMainWindow(_mainWindow);
            if (VprManager.Instance.Device == "HEAVY")      //Heavy VPR 
                _MyMsgDisplay.WriteString(_stringToScroll, Display.DisplayMode.SCROLLED,
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_035_ScrollMessageReplyOn4Lines"]), s);
            else
                _MyMsgDisplay.WriteString(_stringToScroll, Display.DisplayMode.SCROLLED);

            _MyMsgDisplay.ScrollEnded += this.ShowReplayMessagesOnEndScroll;
            _mainWindow.RequestActivation();
        }

        /// <summary>
        /// SM_KeyUp_ScrollingAnswerOption: KeyUp state machine in MessagesStateMachine.ANSWER_MENU.
        /// Browses the replies and sends the chosen one.
        /// </summary>
        /// <param name="e"></param>
        private void SM_KeyUp_ScrollingAnswerOption(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                    // Down and Up wrap over the replies like the message index: with 4 replies, 3
                    // goes to 0 and 0 goes to 3; the counter stays for a second before the reply
                    // scrolls.
                    _iAnswrMenuItem++;
                    if (!(_iAnswrMenuItem < _SMSReplyList.Count))
                        _iAnswrMenuItem = 0;
                    _Answertodisp = _iAnswrMenuItem + 1;
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_048_AnswerNumber"]).TryWrite(new object[] { _iAnswrMenuItem + 1 + _sTemp + _SMSReplyList.Count.ToString() });
                    Thread.Sleep(1000);
                    ScrollReplaySMS(_iAnswrMenuItem);
                    break;

                case Key.Up:
                    _iAnswrMenuItem--;
                    if (_iAnswrMenuItem < 0)
                        _iAnswrMenuItem = _SMSReplyList.Count - 1;
                    _Answertodisp = _iAnswrMenuItem + 1;
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_048_AnswerNumber"]).TryWrite(new object[] { _iAnswrMenuItem + 1 + _sTemp + _SMSReplyList.Count.ToString() });
                    Thread.Sleep(1000);
                    ScrollReplaySMS(_iAnswrMenuItem);
                    break;

                // Send: stops scrolling, sends when the modem is ready, then after 1.5 s shows the
                // message counter again.
                case Key.Menu:
                case Key.ServicePressed:
                    if (_MyMsgDisplay.IsScrolling)
                        _MyMsgDisplay.StopScroll();
                    ActivateAnswer();
                    Thread.Sleep(1500);
                    KeyHandlerListaSMS();
                    break;

                case Key.Back:
                    if (_MyMsgDisplay.IsScrolling)
                        _MyMsgDisplay.StopScroll();
                    _mainWindow.Hide();
                    MainMenu.Current.Show(false, false);
                    break;

                case Key.Escape:
                    if (_MyMsgDisplay.IsScrolling)
                    {
                        _MyMsgDisplay.StopScroll();
                        ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_048_AnswerNumber"]).TryWrite(new object[] { _iAnswrMenuItem + 1 + _sTemp + _SMSReplyList.Count.ToString() });
                    }
                    else
                        KeyHandlerListaSMS();
                    break;
            }
        }

        /// <summary>
        /// Sends the chosen reply if the modem is ready.
        /// </summary>
        private void ActivateAnswer()
        {
            // When the modem is not ready only the not-sent message is shown and nothing is
            // queued.
            if (ModemManager.IsModemReadyToSend)
            {
                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_045_AswerSent"]).TryWrite();
                SendTextMessageToCC((string)_SMSReplyList[_iAnswrMenuItem]);
            }
            else
            {
                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_046_AswerSMSNoSent"]).TryWrite();
            }
        }

        /// <summary>
        /// Sets the provisioned replies for all supported languages.
        /// </summary>
        /// <param name="ReplyMessages">Replies per language.</param>
        public void SetReplyListInAllSupportedLanguages(Dictionary<string, System.Collections.ArrayList> ReplyMessages)
        {
            // The caller's dictionary is kept as given; InitReplyList looks it up by two-letter
            // language code.
            _ReplyMessages = ReplyMessages;
        }

        /// <summary>
        /// Sets the display and sound notification options.
        /// </summary>
        /// <param name="msgDisplay">Displayed message.</param>
        /// <param name="txtSpeech">Spoken message.</param>
        /// <param name="bBackToMainMenu">If set to true menu is closed after notification.</param>
        public void DisplayAndPronounce(DisplayMessage msgDisplay, string txtSpeech, bool bBackToMainMenu)
        {
            // The window is brought up only when there is something to display; speech is handled
            // in PronounceWhileDisplaying in either case.
            if (msgDisplay != null)
            {
                _mainWindow.RequestActivation();
                if (VprManager.Instance.Device == "HEAVY")
                {
                    msgDisplay.TryWrite();
                }
                else
                {
                    msgDisplay.TryWrite();
                }
            }
            PronounceWhileDisplaying(msgDisplay, txtSpeech, bBackToMainMenu);
        }
        /// <summary>
        /// This method enqueues speech dialog to pronounce and optionally closes the menu in background
        /// </summary>
        /// <param name="msgDisplay"></param>
        /// <param name="txtSpeech"></param>
        /// <param name="bBackToMainMenu"></param>
        private void PronounceWhileDisplaying(DisplayMessage msgDisplay, string txtSpeech, bool bBackToMainMenu)
        {
            // With text, a fresh dialog speaks it; its end handler disposes the dialog and hides
            // the window when bBackToMainMenu is true, otherwise it only detaches itself. Without
            // text, a displayed message stays for half a second.
            if (txtSpeech != null)
            {
                //Load just the dialog that is going to use...
                _myGenericSpeechDlg = new SpeechDialog();

                Announcer myMsgAnnouncGoBack;
                myMsgAnnouncGoBack = new Announcer(txtSpeech);

                if (bBackToMainMenu)
                {

                    myMsgAnnouncGoBack.Ended += this.myMsgAnnouncGoBack_Ended;
                }
                else
                {
                    myMsgAnnouncGoBack.Ended += this.myMsgAnnouncDontGoBack_Ended;
                }

                _myGenericSpeechDlg.Enqueue(myMsgAnnouncGoBack);
                _myGenericSpeechDlg.Start();
            }
            else
            {
                if (msgDisplay != null)
                    Thread.Sleep(500);
            }

        }

        // Speech Dialog under control for potential conflict against Main Menu's unique instance...
        private void myMsgAnnouncDontGoBack_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= this.myMsgAnnouncDontGoBack_Ended;
        }

        /// <summary>
        /// Frees the generic dialog, hides the window and detaches itself.
        /// </summary>
        private void myMsgAnnouncGoBack_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            _myGenericSpeechDlg.Dispose();
            _mainWindow.Hide();
            ((Announcer)sender).Ended -= this.myMsgAnnouncGoBack_Ended;
        }

        /// <summary>
        /// Voice only: shows the reply counter and speaks its number followed by a short silence;
        /// when that ends, annReadReplayNumber_Ended scrolls and reads the reply itself.
        /// </summary>
        public void ReadReplySMS()
        {
            if (!_bVoiceActivated)
                return;
            _MessagesDialog = new SpeechDialog();
            int count = _SMSReplyList.Count;
            string s = string.Empty;

            _mainWindow.RequestActivation();

            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_048_AnswerNumber"]).TryWrite(new object[] { _iAnswrMenuItem + 1 + _sTemp + _SMSReplyList.Count.ToString() });

            // The TTS_047 template gets the 1-based number, so cursor 0 is spoken as 1.
            s = string.Format((string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_047_ReplyNumber"], _iAnswrMenuItem + 1);
            s = s + (string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_019_Silence500"];

            Announcer annReadReplayNumber;
            annReadReplayNumber = new Announcer(s);

            annReadReplayNumber.Ended += this.annReadReplayNumber_Ended;
            _MessagesDialog.Enqueue(annReadReplayNumber);

            _MessagesDialog.Start();
        }

        /// <summary>
        /// Wraps the reply in a protocol text message, queues it for sending and saves the queue.
        /// When GPRS replies are not allowed nothing is queued, and true is still returned.
        /// </summary>
        private bool SendTextMessageToCC(string txtToSend)
        {
            bool bReturn;
            string sConvertedMessage;

            XMLApplicationProtocol oProtocol = XMLApplicationProtocol.Instance;
            sConvertedMessage = oProtocol.ComposeTextMessage(txtToSend);

            //Meark to send messages only if gprs permitted
            if (POTRApplicationParameters.AllowSMSAndMissionReplyGPRS)
            {
                bReturn = ModemManager.PutStringIntoSendQueue(sConvertedMessage, "cdr", "fleet_client");
                ModemManager.SaveSendingQueue();
            }
            else
                bReturn = true;

            return bReturn;
        }

        /// <summary>
        /// Sends a read notification for one message, keyed by its request id. Messages without an
        /// id, and ids for which the protocol gives no text, are skipped with a log line.
        /// </summary>
        internal void SendSMSNotificationToCC(TextSmsReceived textSmsReceived)
        {
            if (string.IsNullOrEmpty(textSmsReceived.ReqID))
            {
                LogManager.WriteLine("[Messages::SendSMSNotificationToCC] Read notification won't be sent due to ID unavailability.");
                return;
            }

            XMLApplicationProtocol oProtocol = XMLApplicationProtocol.Instance;
            string sConvertedMessage = oProtocol.ComposeSMSReadNotificationMessage(textSmsReceived.ReqID);

            if (string.IsNullOrEmpty(sConvertedMessage))
            {
                LogManager.WriteLine("[Messages::SendSMSNotificationToCC] Skipping SMS notification message...");
                return;
            }

            LogManager.WriteLine("[Messages::SendSMSNotificationToCC] Ready to send read notification for ID " + textSmsReceived.ReqID + ".");
            ModemManager.PutStringIntoSendQueue(sConvertedMessage, "cdr", "fleet_client", true);
        }

        /// <summary>
        /// Initializes this message box reply list with two default invariable values
        /// "request info" and "yes ok" obtained from displays. Then it also adds all
        /// the provisioned replies for the current language.
        /// </summary>
        public void InitReplyList()
        {
            // Rebuilds the replies: the two system texts first, at positions 0 and 1 recorded in
            // _SystemReplyIndexes, then the provisioned replies for the current culture's
            // two-letter language, for example "de" for de-DE. A language with no entry leaves
            // just the two. Errors are logged and can leave the list partly filled.
            string strSupport = string.Empty;

            try
            {
                if (_SMSReplyList == null)
                    _SMSReplyList = new System.Collections.ArrayList();

                _SMSReplyList.Clear();

                strSupport = ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_060_RespReqInfo"]).GetText();
                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_060_RespReqInfo"]).Update();
                _SystemReplyIndexes[0] = _SMSReplyList.Add(strSupport);

                strSupport = ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_061_RespYesOK"]).GetText();
                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_061_RespYesOK"]).Update();
                _SystemReplyIndexes[1] = _SMSReplyList.Add(strSupport);

                System.Collections.ArrayList list = null;
                if (_ReplyMessages.TryGetValue(System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName, out list))
                {
                    foreach (string msg in list)
                        _SMSReplyList.Add(msg);
                }
            }
            catch (Exception exc)
            {
                LogManager.WriteLine("[Messages::InitReplyList Exception: " + exc.Message);
            }
        }

        /// <summary>
        /// Initializes the messages menu and starts the notification of the pending SMS.
        /// </summary>
        public void InitMessages()
        {
            string strSupport = string.Empty;

            // Only when no saved data was loaded: the reply list gets the two system texts alone,
            // without provisioned ones, the file is saved and the flag set, so this runs once
            // until the data is deleted.
            if (!_bOldSMSLoaded)
            {
                _SMSReplyList.Clear();

                strSupport = ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_060_RespReqInfo"]).GetText();
                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_060_RespReqInfo"]).Update();
                _SystemReplyIndexes[0] = _SMSReplyList.Add(strSupport);

                strSupport = ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_061_RespYesOK"]).GetText();
                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_061_RespYesOK"]).Update();
                _SystemReplyIndexes[1] = _SMSReplyList.Add(strSupport);

                SaveSMSData();
                _bOldSMSLoaded = true;
            }

            // A notification thread is started directly whenever unread messages exist.
            if (CountPendingSMSToAnnounce() > 0)
            {
                //Use a thread to wait for Display idle and notify new message
                _SMSNotificationThread = new Thread(
                new ThreadStart(this.ThreadSMSNotification));
                _SMSNotificationThread.IsBackground = true;
                _SMSNotificationThread.Start();
            }
        }

        /*START------ EXPLICIT IMPLEMENTATION ---------------START*/
        public void ReceivedMessagesItemButton(Object sender)
        {
            // Key-pad entry point: attaches the focus handlers once, drops voice and key handlers,
            // puts the panel in the window, arms the first-release debounce, enters FIRST_MENU,
            // runs provisioning and shows the counter of the first message.
            LogManager.WriteLine("  ReceivedMessagesItemButton");

            ((UIElement)MenuManager.Instance.HMIPanel).GotFocus -= this.OnHmiPanelGotFocus;
            ((UIElement)MenuManager.Instance.HMIPanel).LostFocus -= this.OnHmiPanelLostFocus;
            ((UIElement)MenuManager.Instance.HMIPanel).GotFocus += this.OnHmiPanelGotFocus;            
            ((UIElement)MenuManager.Instance.HMIPanel).LostFocus += this.OnHmiPanelLostFocus;

            UnregisterVoiceEventHandler();
            UnregisterKeysEvents();
            _mainWindow.RequestActivation();
            _mainWindow.Content = (FrameworkElement)MenuManager.Instance.HMIPanel;

            // to clear bodypressed when returning from bodypressed and idle
            _bFlagFirstTime = true;
            _bFlagFirstTime2 = true;
            _StateMachine = hMessagesStateMachine.FIRST_MENU;

            //loading provisioning here, because otherwise the strings in HMI_Messages folder are not set
            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_062_Provisioning"]).TryWrite();
            ProvisioningManager.ProvisioningMessaggiByXML();

            _iSMSIndex = 0;
            _bVoiceActivated = false;
            KeyHandlerListaSMS();
        }


        /*---------------EXPLICIT IMPLEMENTATION --------------- */
        public void ReceivedMessagesItem(Object sender, MenuItemEventArgs e)
        {
            UnregisterVoiceEventHandler();
            UnregisterKeysEvents();
            _mainWindow.Content = (FrameworkElement)MenuManager.Instance.HMIPanel;
            MyRequestActivation();

            // to clear bodypressed when returning from bodypressed
            _bFlagFirstTime = true;
            _bFlagFirstTime2 = true;

            //loading provisioning here, because otherwise the strings in HMI_Messages folder are not set
            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_062_Provisioning"]).TryWrite();
            ProvisioningManager.ProvisioningMessaggiByXML();

            _iSMSIndex = 0;
            // Null args, as passed by the grammar handlers, or a voice-activated click take the
            // spoken path; a plain click takes the key-pad path. Both start from the first
            // message.
            if ((e == null) || (e.VoiceActivated))
            {
                _bVoiceActivated = true;
                VoiceHandlerListaSMS();
            }
            else
            {
                _bVoiceActivated = false;
                KeyHandlerListaSMS();
            }
        }

        public void VoiceHandlerListaSMS()
        {
            // This overload always starts from the first message.
            VoiceHandlerListaSMS(true);
        }

        /// <summary>
        /// Starts the spoken list. Key handlers are attached afresh, a new dialog is created and,
        /// unless told to keep the index, the first message is selected. An empty list speaks the
        /// no-messages text and ends with a beep; otherwise the count is spoken, with a singular
        /// text for one, and annSMSNumber_Ended goes on to read the current message.
        /// </summary>
        public void VoiceHandlerListaSMS(bool ResetIndex)
        {
            _flagDebounce = false;
            UnregisterKeysEvents();
            RegisterKeysEvents();
            int count;
            string s = string.Empty;
            LogManager.WriteLine(" SMS ricevuti");
            _MessagesDialog = new SpeechDialog();
            if (ResetIndex)
                _iSMSIndex = 0;
            count = _SMSList.Count;
            if (count == 0)
            {
                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_053_NoSMSVoice"]).TryWrite();
                Announcer myAnn;
                myAnn = new Announcer((string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_030_NoSMSReceived"]);
                myAnn.Ended += this.myAnn_Ended;
                _MessagesDialog.Enqueue(myAnn);
                _MessagesDialog.Start();
            }
            else
            {
                if (count > 1)
                    s = string.Format((string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_031_NumberOfSMSReceived"], count);
                else
                    s = (string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_032_NumberOfSMSReceived_1"];
                
                _StateMachine = hMessagesStateMachine.FIRST_MENU;

                Announcer annSMSNumber;
                annSMSNumber = new Announcer(s);
                annSMSNumber.Ended += this.annSMSNumber_Ended;

                _MessagesDialog.Enqueue(annSMSNumber);

                _MessagesDialog.Start();
            }
        }

        /// <summary>
        /// Key-pad view of the list: with no messages it shows the empty notice for three seconds
        /// and hides the window; otherwise it resets the index to 0 if it is past the end, shows
        /// "n/total" with '#' for unread, and enters FIRST_MENU with item 1 selected.
        /// </summary>
        public void KeyHandlerListaSMS()
        {
            _flagDebounce = false;
            RegisterKeysEvents();
            MyRequestActivation();
            //SE non ci sono messaggi nella lista stampo messaggio di non ce ne sono e resetto
            if (_SMSList.Count == 0)
            {
                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_052_NoSMS"]).TryWrite();
                Thread.Sleep(3000);
                _mainWindow.Hide();
            }
            else
            {
                char c = '#';
                if (_iSMSIndex >= _SMSList.Count)
                    _iSMSIndex = 0;
                if (_SMSList[_iSMSIndex].IsNotified)
                    c = ' ';


                if (_SMSList.Count == 1)
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_036_MessageNumberNoScroll"]).TryWrite(new object[] { (_iSMSIndex + 1) + _sTemp + _SMSList.Count.ToString(), c });
                else
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_033_MessageNumber"]).TryWrite(new object[] { (_iSMSIndex + 1) + _sTemp + _SMSList.Count.ToString(), c });

                _StateMachine = hMessagesStateMachine.FIRST_MENU;
                _iSpecificMenuItem = 1;
            }
        }


        /*--------------------EXPLICIT IMPLEMENTATION ---------------------*/
        /*START:------NOTICE PROCEUDRE ---------------*/
        public void NotifyOptionsItem(Object sender, MenuItemEventArgs e)
        {
            UnregisterVoiceEventHandler();
            UnregisterKeysEvents();
            _mainWindow.Content = (FrameworkElement)MenuManager.Instance.HMIPanel;
            _mainWindow.RequestActivation();
            // Null args or a voice click use the voice path, otherwise the key-pad path.
            if ((e == null) || (e.VoiceActivated))
            {
                _bVoiceActivated = true;
                VoiceHandlerNoticeOption();
            }
            else
            {
                _bVoiceActivated = false;
                KeyHandlerNoticeOption();
            }

        }

        /// <summary>
        /// Voice choice of the notice type from the first semantic property: 1 sets acoustic and 2
        /// announced, each confirmed by display and speech before returning to the main menu; the
        /// file is saved only when the value changed.
        /// </summary>
        private void Messages_NoticeOption(object sender, EventArgs e)
        {
            Grammar g = (Grammar)sender;
            hTypeOfNotice oTemp = hTypeOfNotice.ACOUSTIC;

            int rule = g.RecognitionResult.Properties[0].Value;
            g.Recognition -= this.Messages_NoticeOption;
            _b1 = false;
            oTemp = _TypeOfNotice;
            switch (rule)
            {
                case 1:
                    //Acoustic notice
                    DisplayAndPronounce(
                        (DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_058_Acustic_EM"],
                        (string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_048_AcusticNotice"],
                        true);
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_058_Acustic_EM"]).Update();
                    _TypeOfNotice = hTypeOfNotice.ACOUSTIC;
                    break;
                case 2:
                    //Announced notice
                    DisplayAndPronounce(
                        (DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_059_Announced_EM"],
                        (string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_049_AnnouncedNotice"],
                        true);
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_059_Announced_EM"]).Update();
                    _TypeOfNotice = hTypeOfNotice.ANNOUNCED;
                    break;
                default:
                    break;
            }

            if (_TypeOfNotice != oTemp)
                SaveSMSData();

        }

        /// <summary>
        /// Shows the current setting and enters OPTION_NOTICE_MENU with item 1 for acoustic or 2
        /// for announced; the debounce is armed again so the first Menu release is ignored.
        /// </summary>
        public void KeyHandlerNoticeOption()
        {
            UnregisterKeysEvents();
            RegisterKeysEvents();
            _flagDebounce = false;
            switch (_TypeOfNotice)
            {
                case hTypeOfNotice.ACOUSTIC:
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_056_ST_Acustic"]).TryWrite();
                    _StateMachine = hMessagesStateMachine.OPTION_NOTICE_MENU;
                    _iSpecificMenuItem = 1;
                    break;
                case hTypeOfNotice.ANNOUNCED:
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_057_ST_Announced"]).TryWrite();
                    _StateMachine = hMessagesStateMachine.OPTION_NOTICE_MENU;
                    _iSpecificMenuItem = 2;
                    break;
                default:
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_055_Announced"]).TryWrite();
                    _StateMachine = hMessagesStateMachine.OPTION_NOTICE_MENU;
                    _iSpecificMenuItem = 2;
                    break;
            }
        }

        private void SM_KeyUp_NoticeOptionMenu(KeyEventArgs e)
        {
            hTypeOfNotice oTemp;

            switch (e.Key)
            {
                case Key.Up:
                case Key.Down:
                    // Toggle: from item 1 it shows the announced option, from item 2 the acoustic
                    // one, using the label variant reserved for the stored setting when the shown
                    // option matches it.
                    switch (_iSpecificMenuItem)
                    {
                        case 1:
                            if (_TypeOfNotice == hTypeOfNotice.ANNOUNCED)
                                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_057_ST_Announced"]).TryWrite();
                            else
                                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_055_Announced"]).TryWrite();
                            _iSpecificMenuItem = 2;
                            break;
                        case 2:
                            if (_TypeOfNotice == hTypeOfNotice.ACOUSTIC)
                                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_056_ST_Acustic"]).TryWrite();
                            else
                                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_054_Acustic"]).TryWrite();
                            _iSpecificMenuItem = 1;
                            break;
                    }
                    break;

                case Key.Menu:
                case Key.ServicePressed:
                    // The first release after opening only sets the flag; the second one confirms.
                    if (!_flagDebounce)
                    {
                        _flagDebounce = true;
                        break;
                    }
                    oTemp = hTypeOfNotice.ACOUSTIC;
                    oTemp = _TypeOfNotice;
                    // Item 1 applies ACOUSTIC and item 2 ANNOUNCED; the file is saved only on a
                    // change, then after one second the window closes and the main menu is shown
                    // with true as its first argument.
                    switch (_iSpecificMenuItem)
                    {
                        case 1:
                            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_058_Acustic_EM"]).TryWrite();
                            _TypeOfNotice = hTypeOfNotice.ACOUSTIC;
                            break;
                        case 2:
                            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_059_Announced_EM"]).TryWrite();
                            _TypeOfNotice = hTypeOfNotice.ANNOUNCED;
                            break;
                    }

                    if (_TypeOfNotice != oTemp)
                        SaveSMSData();

                    Thread.Sleep(1000);
                    _mainWindow.Hide();
                    UnregisterKeysEvents();
                    MainMenu.Current.Show(true, false);
                    break;

                // Escape and Back both close the menu; they differ only in the first argument
                // passed to MainMenu.Current.Show.
                case Key.Escape:
                    if (_MyMsgDisplay.IsScrolling)
                        _MyMsgDisplay.StopScroll();
                    _mainWindow.Hide();
                    LogManager.WriteLine(" Messaggi Torno ai messaggi");
                    //--PER ADESSO IL BACK! va indietro di un livello
                    MainMenu.Current.Show(true, false);
                    break;

                case Key.Back:
                    if (_MyMsgDisplay.IsScrolling)
                        _MyMsgDisplay.StopScroll();
                    _mainWindow.Hide();
                    MainMenu.Current.Show(false, false);
                    break;

                // Any other key attaches the handlers again, leaving exactly one subscription.
                default:
                    UnregisterKeysEvents();
                    RegisterKeysEvents();
                    break;
            }
        }

        /// <summary>
        /// Voice answer handler for one recognition. 0 sends the current reply if the modem is
        /// ready and confirms, otherwise reports the refusal, then after two seconds resumes the
        /// list at the same message; 1 and 2 move the reply cursor with wraparound and read the
        /// reply.
        /// </summary>
        private void Messages_Answering(object sender, EventArgs e)
        {
            Grammar g = (Grammar)sender;
            int rule = g.RecognitionResult.Properties[0].Value;
            g.Recognition -= this.Messages_Answering;
            _b4 = false;
            switch (rule)
            {
                case 0:
                    // Send Message -- replay to the message.
                    if (_MyMsgDisplay.IsScrolling)
                        _MyMsgDisplay.StopScroll();
                    if (ModemManager.IsModemReadyToSend)
                    {
                        DisplayAndPronounce(
                            (DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_045_AswerSent"],
                            (string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_034_MessageConfirmed"],
                            true);
                        ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_045_AswerSent"]).Update();
                        SendTextMessageToCC((string)_SMSReplyList[_iAnswrMenuItem]);
                    }
                    else
                    {
                        DisplayAndPronounce(
                            (DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_046_AswerSMSNoSent"],
                            (string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_035_MessageRefused"],
                            true);
                        ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_046_AswerSMSNoSent"]).Update();
                    }
                    Thread.Sleep(2000);
                    VoiceHandlerListaSMS(false);		//continue with received messages menu
                    break;
                case 1:
                    _iAnswrMenuItem++;
                    if (!(_iAnswrMenuItem < _SMSReplyList.Count))
                        _iAnswrMenuItem = 0;
                    if (_MyMsgDisplay.IsScrolling)
                        _MyMsgDisplay.StopScroll();

                    ReadReplySMS();
                    break;
                case 2:
                    _iAnswrMenuItem--;
                    if (_iAnswrMenuItem < 0)
                        _iAnswrMenuItem = _SMSReplyList.Count - 1;
                    if (_MyMsgDisplay.IsScrolling)
                        _MyMsgDisplay.StopScroll();

                    ReadReplySMS();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Rule 100 removes the current message, steps the index back unless it is 0, confirms by
        /// display and speech and saves; OnMsgDialogSMSDeletedEnded then resumes the list at the
        /// adjusted index. Any other rule resumes the list without deleting.
        /// </summary>
        private void Messages_Deleting(object sender, EventArgs e)
        {
            Grammar g = (Grammar)sender;
            g.Recognition -= this.Messages_Deleting;
            _b2 = false;

            switch (g.RecognitionResult.RuleId)
            {
                case 100:
                    _SMSList.Remove(_SMSList[_iSMSIndex]);
                    if (_iSMSIndex > 0)
                        _iSMSIndex--;
                    CheckAndSetEnvelopeIcon();
                    _mainWindow.RequestActivation();

                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_051_SMSRemoved"]).TryWrite(new object[] { _Answertodisp.ToString() });

                    Announcer myAnn;
                    myAnn = new Announcer((string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_081_SMSRemoved"]);
                    _MessagesDialog = new SpeechDialog();

                    myAnn.Ended += this.OnMsgDialogSMSDeletedEnded;
                    _MessagesDialog.Enqueue(myAnn);
                    _MessagesDialog.Start();

                    SaveSMSData();
                    break;
                default:
                    VoiceHandlerListaSMS(false);
                    break;
            }
        }

        private void OnMsgDialogSMSDeletedEnded(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= OnMsgDialogSMSDeletedEnded;
            Thread.Sleep(1000);
            VoiceHandlerListaSMS(false);
        }

        private void annSMSNumber_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= this.annSMSNumber_Ended;

            ReadReceivedSMS();
        }

        /// <summary>
        /// End of the no-messages speech: frees the dialog and hides the window; the beep plays
        /// only if the list is still empty.
        /// </summary>
        private void myAnn_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            _MessagesDialog.Dispose();
            _mainWindow.Hide();
            ((Announcer)sender).Ended -= this.myAnn_Ended;
            if (_SMSList.Count == 0)
                _MyMsgDisplay.PlayBeep();
        }

        public void ReadReceivedSMS()
        {
            // Voice-only step; in key-pad use it returns at once.
            if (!_bVoiceActivated)
                return;

            _MessagesDialog = new SpeechDialog();
            int count = _SMSList.Count;
            string s = string.Empty;

            _mainWindow.RequestActivation();
            char c = '#';

            if (_SMSList[_iSMSIndex].IsNotified)
                c = ' ';

            if (_SMSList.Count == 1)
            {
                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_036_MessageNumberNoScroll"]).TryWrite(new object[] { (_iSMSIndex + 1) + _sTemp + _SMSList.Count.ToString(), c });
            }
            else
            {
                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_033_MessageNumber"]).TryWrite(new object[] { (_iSMSIndex + 1) + _sTemp + _SMSList.Count.ToString(), c });
            }

            // Speaks "message n" with the 1-based index, followed by the 500 ms silence resource.
            s = string.Format((string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_033_SMSNumber"], _iSMSIndex + 1);
            s = s + (string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_019_Silence500"];

            // The message is marked read and saved before its text is spoken, with the same
            // take-out and put-back as in ScrollTextSMS.
            TextSmsReceived temp = _SMSList[_iSMSIndex];
            temp.IsNotified = true;
            _SMSList.RemoveAt(_iSMSIndex);
            _SMSList.Insert(_iSMSIndex, temp);
            CheckAndSetEnvelopeIcon();
            SaveSMSData();

            Announcer annReadSMSNumber;
            annReadSMSNumber = new Announcer(s);
            annReadSMSNumber.Ended += this.annReadSMSNumber_Ended;

            _MessagesDialog.Enqueue(annReadSMSNumber);

            _MessagesDialog.Start();
        }

        private void annReadSMSNumber_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= this.annReadSMSNumber_Ended;

            ScrollAndReadSMS(_iSMSIndex);
        }

        private void annReadReplayNumber_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= annReadReplayNumber_Ended;

            ScrollAndReadReplay(_iAnswrMenuItem);
        }


        #region GRAPHICAL INTERFACE
        /// <summary>
        /// Shows a static line: on the HEAVY device through the 4-line resource with the "n/total"
        /// counter of iIndex, elsewhere through a one-line message built here in the requested
        /// layout. Errors are logged.
        /// </summary>
        private void DisplayPrintString(string str, InformationLayoutType type, int iIndex)
        {
            try
            {
                if (VprManager.Instance.Device == "HEAVY")      //Heavy and Plus VPR
                {
                    string count = (iIndex + 1).ToString() + "/" + _SMSList.Count;
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_034_ScrollMessageTextOn4Lines"]).TryWrite(new object[] { count, str });
                }
                else
                {
                    DisplayMessage msg = new DisplayMessage();
                    DisplayConfig conf = new DisplayConfig(type);
                    msg.Configs.Add(conf);
                    conf.Lines.Add(new DisplayLine(str));
                    msg.TryWrite();
                }
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[Messages::DisplayPrintString] Exception: " + e.Message);
            }
        }
        #endregion

        /// <summary>
        /// After only the text was read: resets the announced flag, beeps, goes back to the main
        /// menu, detaches the keys and tears down the dialog, detaching its Cancel handler first.
        /// </summary>
        private void annSMSReader_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= this.annSMSReader_Ended;
            _ReceivedMessageAnnounced = false;

            _MyMsgDisplay.PlayBeep();
            _mainWindow.Hide();
            MainMenu.Current.Show(false, false);
            UnregisterKeysEvents();

            if (_MessagesDialog != null)
            {
                _MessagesDialog.Cancel -= this._MessagesDialog_Cancel;
                _bVoiceActivated = false;
                _MessagesDialog.Dispose();
                _MessagesDialog.End();
                _MessagesDialog = null;
            }
        }

        /// <summary>
        /// Last voice step for a message: shows its date and time, then reads the text when the
        /// message culture matches the speech culture, or a not-in-system-language notice
        /// otherwise.
        /// </summary>
        public void ScrollAndReadSMS(int iIndexSMS)
        {
            if (!_bVoiceActivated)
                return;

            CheckAndSetEnvelopeIcon();

            // Same format choice as ScrollTextSMS: "dd/MM", or "MM/dd" for en-US, plus the
            // invariant "t".
            int len = 6;
            if (CultureInfo.CurrentUICulture.Name == "en-US")
                len = 7;
            _mainWindow.Content = (FrameworkElement)MenuManager.Instance.HMIPanel;
            _mainWindow.RequestActivation();
            _MessagesDialog = new SpeechDialog();

            Announcer annSMSReader;
            int i = iIndexSMS + 1;
            _stringToScroll = _SMSList[iIndexSMS].TimeOfArrival.ToString(format[len]) + " " + _SMSList[iIndexSMS].TimeOfArrival.ToString(format[9], DateTimeFormatInfo.InvariantInfo);//format "t"

            DisplayPrintString(_stringToScroll, InformationLayoutType.Map, iIndexSMS);

            if (_SMSList[iIndexSMS].Culture.Name == SpeechCulture)
            {
                if (!_ReceivedMessageAnnounced)
                {
                    annSMSReader = new Announcer(_SMSList[iIndexSMS].Text);

                    _MessagesDialog.Enqueue(annSMSReader);
                    if (_bFlagFirstTime)
                        CaricaQuestion("QST_006_ActionOnMessage", 9);
                    else
                        CaricaQuestion("QST_007_ActionOnMessageSilence", 9);
                    _MessagesDialog.Cancel += this._MessagesDialog_Cancel;
                }
                else
                {
                    annSMSReader = new Announcer(_SMSList[iIndexSMS].Text);
                    annSMSReader.Ended += this.annSMSReader_Ended;
                    _MessagesDialog.Enqueue(annSMSReader);
                }

                _MessagesDialog.Start();
            }
            else
            {
                if (!_ReceivedMessageAnnounced)
                {
                    Announcer annNotLanguageMessage;
                    annNotLanguageMessage = new Announcer(String.Format((string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_052_NoSystemLangSMSReceived"]));
                    _MessagesDialog.Enqueue(annNotLanguageMessage);

                    if (_bFlagFirstTime)
                        CaricaQuestion("QST_006_ActionOnMessage", 9);
                    else
                        CaricaQuestion("QST_007_ActionOnMessageSilence", 9);
                    _MessagesDialog.Cancel += this._MessagesDialog_Cancel;
                }
                else
                {
                    // A foreign-language message that was already announced is not read; the
                    // window closes and the main menu returns, though the new dialog is still
                    // started below.
                    _ReceivedMessageAnnounced = false;
                    _mainWindow.Hide();
                    MainMenu.Current.Show(false, false);
                    UnregisterKeysEvents();
                }

                _MessagesDialog.Start();
            }
        }

        /// <summary>
        /// Scrolls the selected reply and speaks it at the same time; the counter comes back when
        /// the scroll ends.
        /// </summary>
        public void ScrollAndReadReplay(int iIndexSMS)
        {
            if (!_bVoiceActivated)
                return;
            _mainWindow.Content = (FrameworkElement)MenuManager.Instance.HMIPanel;
            _mainWindow.RequestActivation();
            _MessagesDialog = new SpeechDialog();


            _MyMsgDisplay.SetMainWindow(_mainWindow);
            _stringToScroll = (string)_SMSReplyList[iIndexSMS];
            string s = (iIndexSMS + 1).ToString() + "/" + _SMSReplyList.Count.ToString();
            if (VprManager.Instance.Device == "HEAVY")      //Heavy VPR 
                _MyMsgDisplay.WriteString(_stringToScroll, Display.DisplayMode.SCROLLED,
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_035_ScrollMessageReplyOn4Lines"]), s);
            else
                _MyMsgDisplay.WriteString(_stringToScroll, Display.DisplayMode.SCROLLED);

            _MyMsgDisplay.ScrollEnded += this.ShowReplayMessagesOnEndScroll;
            _mainWindow.RequestActivation();

            Announcer annReplayReader;
            annReplayReader = new Announcer((string)_SMSReplyList[iIndexSMS]);
            annReplayReader.Ended += this.annReplayReader_Ended;

            _MessagesDialog.Enqueue(annReplayReader);

            _MessagesDialog.Start();
        }

        /// <summary>
        /// Detaches itself from the current dialog and reads the reply number again.
        /// </summary>
        void MessageRecognitionEnded(object sender, SpeechDialogEndedEventArgs e)
        {
            _MessagesDialog.Ended -= this.MessageRecognitionEnded;
            ReadReplySMS();
        }
    }
}
