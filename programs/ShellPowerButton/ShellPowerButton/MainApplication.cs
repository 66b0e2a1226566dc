/*
 * Runs a background shell application that, while the ignition is off, lets the power button and
 * the TEL key open a small on-screen menu for launching other applications or services. Startup
 * wires power, keep-alive, message-queue, SMS and hotkey events, then takes the TEL hotkey.
 * Pressing TEL in the IDLE state hooks window key input and shows the first main-menu entry. The
 * string field `stato` is the state every handler reads and writes, and `bGiaFatto` blocks further
 * power-button handling until key-off, keep-alive end or the control timer clears it. A periodic
 * control timer and a watchdog refresh thread run beside the event handlers.
 */
using System;
using Microsoft.Automotive;
using Microsoft.Automotive.Reliability;
using Microsoft.Automotive.Power;
using Microsoft.Automotive.Shell;
using Microsoft.Automotive.Speech;
using Microsoft.Automotive.Telephony;
using Microsoft.Automotive.Windows;
using Microsoft.Automotive.Windows.Controls;
using Microsoft.Automotive.Windows.Input;
using Microsoft.Automotive.Display;
using Microsoft.Automotive.Windows.Serialization;
using System.Threading;
using Fenvilia.Convergence.VehiclePerformanceRecord;
using Fenvilia.Convergence.Logging;
using BRARITIA.Utils;
using BRARITIA.Utils.ICP;
using System.Diagnostics;
using System.IO;
using System.Collections;


namespace ShellPowerButton
{
     class MainApplication : Microsoft.Automotive.Windows.Application
    {
        //Watchdog
        private static WatchdogTimer WatchDog = null;

        /// <summary>
        /// Panel returned by MenuManager.LoadApplicationInfo. Its Resources map menu names to
        /// DisplayMessage objects that are written to the display. It is reloaded on power-button
        /// press, menu click, culture change and voice recognition.
        /// </summary>
        private NonVisualPanel _mainPanel;
        /// <summary>
        /// Speech resources read from SpeechPB.xml when the speech service starts. It stays null if
        /// the file was never found, which changes the third hidden-menu step.
        /// </summary>
        private NonVisualPanel _SpeechPanel;
        private Window _mainWindow;
        
        /// <summary>
        /// Values in use are null (before any event), INIT, IDLE, MENU, OUT, HIDDEN and END. They
        /// are compared with ==, so the exact spelling matters.
        /// </summary>
        string stato;
             
        enum MenuType {Main,Services};
        /// <summary>
        /// Selects which list CurrentMenuIndex points into: MainMenuItems for Main,
        /// ServicesMenuItems for Services.
        /// </summary>
        MenuType CurrentMenutype;
        private int CurrentMenuIndex;
        /// <summary>
        /// Counts PageUp presses made at index 0 of an empty services menu. Once it is above 2, TEL
        /// opens the hidden menu.
        /// </summary>
        private static int DownKeycounter=0;

        /// <summary>
        /// Kept in a field so KeyAssignment can remove and re-add the same delegate instead of
        /// stacking duplicate subscriptions.
        /// </summary>
        private Microsoft.Automotive.Windows.Application.HotkeyEventHandler HotkeyHandler;

        private System.Threading.Timer ControlTimer;
        private TimerCallback ControltimerCallBack;
        /// <summary>
        /// Set true once a power-button press has been handled. Key-off, keep-alive end and the
        /// control timer clear it so that the next press is accepted.
        /// </summary>
        bool bGiaFatto;

        private SignalAbstraction SignalAbs;

        // Main entry point
        static void Main(string[] args)
        {
            MainApplication app = new MainApplication();
            app.Run();
        }


       
        public MainApplication()
        {
            _mainWindow = new Window();
            // Subscribed in the constructor, which runs before OnStartingUp calls
            // SpeechService.Initialize.
            SpeechService.Started += new CultureChangedEventHandler(SpeechService_Started);
            MainWindow = _mainWindow;
        }


        protected override void OnStartingUp(StartingUpCancelEventArgs e)
        {
            // Logging is set up first so that failures in the later startup steps can be written.
            LogManager.Initialize("POTR", ModemManager.DeviceID, "SPB");
            // Parameters must be loaded before the watchdog is created, because its period comes
            // from SPBParameters.
            LoadApplicationParameters();
            SpeechService.Initialize();
            try
            {
                // If creation or start throws, the exception is logged and startup continues
                // without a watchdog.
                WatchDog = WatchdogTimer.Create("SPBWatchDog", SPBParameters.WATCHDOG_PERIOD, 10000, WatchdogTimer.Action.Reset, WatchdogTimer.OperatingZone.CarPC | WatchdogTimer.OperatingZone.OperatingSystem | WatchdogTimer.OperatingZone.ResumeFromSleep);
                WatchDog.Start();
                Thread WatchDogRefreshingThread = new Thread(new ThreadStart(MainApplication.WatchDogRefreshingThread));
                // As a background thread, the endless refresh loop does not keep the process alive
                // at exit.
                WatchDogRefreshingThread.IsBackground = true;
                WatchDogRefreshingThread.Start();
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[OnStartingUp]Error during WatchDog creation: " + ex.Message);
            }

            LoadUIResources();

            // The panel is set as window content only after LoadUIResources has filled it.
            _mainWindow.Content = _mainPanel;

            SignalAbs = SignalAbstraction.Instance;
            SignalAbs.Init();
            HotkeyHandler = new Microsoft.Automotive.Windows.Application.HotkeyEventHandler(SPB_Hotkey);
            Microsoft.Automotive.Windows.Application.Current.Hotkey += HotkeyHandler;
            bGiaFatto = false;
            UICultureChanged += new CultureChangedEventHandler(MainApplication_UICultureChanged);
            // Removing the handler before adding it keeps a single subscription if this code runs
            // again.
            PowerEventDispatcher.KeyOn -= new PowerEventDispatcher.KeyOnEventHandler(PowerEventDispatcher_KeyOn);
            PowerEventDispatcher.KeyOn += new PowerEventDispatcher.KeyOnEventHandler(PowerEventDispatcher_KeyOn);

            PowerEventDispatcher.KeyOff -= new PowerEventDispatcher.KeyOffEventHandler(PowerEventDispatcher_KeyOff);
            PowerEventDispatcher.KeyOff += new PowerEventDispatcher.KeyOffEventHandler(PowerEventDispatcher_KeyOff);

            PowerEventDispatcher.Init(true);     // init odometro/power signals

            PowerButtonManager.PowerButton.OnPowerButton += new PowerButtonManager.PowerButtonEventHandler(PowerButtonKeyUp);
            // Result is reused below for the message-queue initialisation and the key state check.
            Boolean Result = PowerButtonManager.PowerButton.Start(PowerButtonManager.PowerButtonNotificationTrigger.OnPowerButtonUp, PowerButtonManager.PowerStateNotificationTrigger.OnKeyOff);
            if (!Result)
            {
                LogManager.WriteLine("[MainApp::OnStartingUp]Errore PowerButton start");
            }

            // add here handler for KeepalivewEnded
            KeepAlive.OnKeepAliveEnd += new VoidEventHandler(KeepAlive_OnKeepAliveEnd);
            
            // Add here handler for MessageQueues
            MsgQAbstraction.OnMessageReceived += new BRARITIA.Utils.ICP.ReceivingDelegate(OnMessageReceived);
            Result = MsgQAbstraction.Init("SPB");
            if (!Result)
            {
                LogManager.WriteLine("[MainApp::OnStartingUp]Errore inizializzazione Message Queue");
            }

            this.ControltimerCallBack = new TimerCallback(ControlMethod);
            // The first ControlMethod call comes after 60000 ms, then one every 30000 ms, on a
            // thread-pool thread.
            this.ControlTimer = new Timer(ControltimerCallBack, null, 60000, 30000);


            //Register for TextSmsReceived event
            ModemManager.TextSMSReceived -= new ModemManager.TextSmsReceivedEventHandler(ModemManager_TextSMSReceived);
            ModemManager.TextSMSReceived += new ModemManager.TextSmsReceivedEventHandler(ModemManager_TextSMSReceived);
            //Initialize Modem
            ModemManager.Init("SPB", "SPB");

            // If the ignition is already off at startup, the TEL key is taken at once instead of
            // waiting for a key-off event.
            Result = PowerButtonManager.PowerButton.IsKeyOn;
            if (!Result)
                KeyAssignment();
        }

        //SMS Log Activation event handler
        private void ModemManager_TextSMSReceived(TextSmsReceivedEventArgs e)
        {

            // Only log-control texts are handled; every other SMS is ignored.
            if (e.Text.StartsWith("SPB LOG") || e.Text.StartsWith("SPB GET LOG"))
            {
                // Replace removes every "SPB " occurrence. For example, "SPB GET LOG" becomes "GET
                // LOG" before it reaches the log manager.
                LogManager.HandleDebugMessage(e.Text.Replace("SPB ", ""));
            }
            return;
        }

        //Power state management Event Handler
        private void PowerEventDispatcher_KeyOff(EventArgs e) 
        {
                        LogManager.WriteLine("[MainApp::KeyOff]KeyOFF");
            // Clearing bGiaFatto lets the next power-button press run its full sequence.
            bGiaFatto = false;
            KeyAssignment();
        }

        private void PowerEventDispatcher_KeyOn(EventArgs e) 
        {
                      // With the ignition on, the menu is withdrawn and keep-alive stops. Hiding,
                      // hotkey release and the active-load change are each wrapped, so a failure
                      // is logged and the later steps still run.
                      stato = "INIT";
	KeepAlive.Stop();
	
		
	try 
	    {		
	    	MyHide();
	   } 
	catch 
	{
		LogManager.WriteLine("[MainApp::KeyOn]Exception on  MyHide()");	
	}
	// Detaching stops window keys from driving the menu while the ignition is on.
	_mainWindow.Content.KeyDown -= new Microsoft.Automotive.Windows.Input.KeyEventHandler(Content_KeyDown);
	
	LogManager.WriteLine("KeyON ");
	
     	try 
	{
		Microsoft.Automotive.Windows.Application.Current.UnregisterHotkey(Key.TEL);
	}
     	catch 
	{
		LogManager.WriteLine("[MainApp::KeyOn]Error during unregisterHotKey");
    	}
    	
	try 
	{
		SignalAbs.ActiveLoad = false;
		LogManager.WriteLine("[MainApp::KeyOn]ActiveloadOk");
	} 
	catch 
	{
		LogManager.WriteLine("[MainApp::KeyOn]Errore Signal.Activeload");
	}

        }


        //Keep Alive End time event Handler
        void KeepAlive_OnKeepAliveEnd()
        {
            LogManager.WriteLine("[MainApp::KeepAliveEnd]Keep Alive ended");
            try
            {
                // END lets ControlMethod reassign the TEL key on its next tick if the ignition is
                // still off. Clearing bGiaFatto re-enables the power button.
                stato = "END";
                SignalAbs.ActiveLoad = false;
                bGiaFatto = false;
            }
            catch
            {
                       LogManager.WriteLine("[MainApp::KeepAliveEnd]Errore Signal.Activeload");
            }

        }
        
        // UI culture changed event handler
        private void MainApplication_UICultureChanged(object sender, CultureChangedEventArgs e)
        {
            try
            {
                // The entry added from the current panel is removed before LoadUIResources adds
                // the one from the reloaded panel, so only the reloaded entry remains.
                MainMenu.Current.MenuItems.Remove((MenuItem)_mainPanel.FindResource("ActiveServicesMenu"));
                
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[MainApplicatrion::UICultureChanged] Exception: " + ex.Message);
            }
            LoadUIResources();
            _mainWindow.Content = _mainPanel;

        }
        //on Application deactivated event handler
        protected override void OnDeactivate(EventArgs e)
        {
            // When the window loses focus with the ignition off, TEL is taken back and the state
            // becomes IDLE. This is skipped if an item was just handed off (OUT) or the
            // power-button sequence is still in progress (INIT).
            Boolean IsKeyOn = PowerButtonManager.PowerButton.IsKeyOn;
            if (!IsKeyOn)
            {
                LogManager.WriteLine("[MAIN::OnDeactivate] Deactivation in keyOff");
                IsKeyOn = (stato == "OUT") || (stato == "INIT");

                if (!IsKeyOn)
                {
                    KeyAssignment();
                    stato = "IDLE";
                }
            }
        }
        //wait 6 seconds before to exit, in case of some menu item might not be yet loaded
        private void firstTimeThread() 
        {
            // Runs on the background thread started by PowerButtonKeyUp. After 6000 ms, if the
            // ignition is still off, TEL is assigned again and the state becomes IDLE.
            System.Threading.Thread.Sleep(6000);
            if (!PowerEventDispatcher.IsKeyOn) {
                KeyAssignment();
                stato = "IDLE";
                LogManager.WriteLine("[MainApp::FirstTimeThread]6 Seconds passed out");
            }
        }

        //Power button pressed event handler
        public void PowerButtonKeyUp()
        {
            LogManager.WriteLine("[MainApp::PowerButtonKeyUp]Power button pressed");

            // A press is accepted only once per cycle (bGiaFatto), not while a handed-off item is
            // active (OUT), and only with the ignition off. Anything else is logged as spurious.
            if ((!bGiaFatto && stato != "OUT") && !PowerButtonManager.PowerButton.IsKeyOn)
            {
                stato = "INIT";
                AutomotivePowerNotifications.SetSystemPowerState(PowerStates.On, ExtendedAutomotivePowerState.Off, PowerStateOption.Force);
                try
                {
                    SignalAbs.ActiveLoad = true;
                }
                catch
                {
                    LogManager.WriteLine("[MainApp::PowerButtonKeyUp]Errore Signal.Activeload");
                }
                // the system must first load itself correctly and assign all the apps
                System.Threading.Thread.Sleep(1000);
                // firstTimeThread repeats the TEL assignment 6 s later, covering items still
                // loading during the KeyAssignment call below.
                System.Threading.Thread firstTime = new System.Threading.Thread(new System.Threading.ThreadStart(firstTimeThread));
                firstTime.IsBackground = true;
                firstTime.Start();
                _mainPanel = MenuManager.LoadApplicationInfo();
                // Starts the key-off keep-alive period. When it runs out, KeepAlive_OnKeepAliveEnd
                // resets the state.
                KeepAlive.Start(SPBParameters.KEYOFFTIMEOUT);
                CurrentMenutype = MenuType.Main;
                CurrentMenuIndex = 0;

                
                KeyAssignment();
                LogManager.WriteLine("[MainApp::PowerButtonKeyUp]Power button pressed-->3");

                bGiaFatto = true;
            }
            else
            {
                LogManager.WriteLine("[MainApp::PowerButtonKeyUp]---- Discharged Spurious Power Button event ----");
            }
        }

        //Hotkey pressed event handler
        public void SPB_Hotkey(object sender, HotkeyEventArgs e)
        {
            LogManager.WriteLine("[MainApp::SPB_HotKey]******************");
            LogManager.WriteLine("[MainApp::SPB_HotKey]HOtkey pressed-->" + e.Key.ToString());
            LogManager.WriteLine("[MainApp::SPB_HotKey]******************");
            // Only TEL is acted on; other hotkeys are just logged.
            switch (e.Key)
            {
                case Key.TEL:
                    // In IDLE, TEL opens the menu. The hotkey is released so that later TEL
                    // presses arrive through Content_KeyDown, and the first main-menu entry is
                    // displayed. In any other state, TEL just sets IDLE.
                    if (stato == "IDLE")
                    {
                        stato = "MENU";
                        // Removing before adding attaches the handler once, however often the menu
                        // is opened.
                        _mainWindow.Content.KeyDown -= Content_KeyDown;
                        _mainWindow.Content.KeyDown += Content_KeyDown;
                        Microsoft.Automotive.Windows.Application.Current.UnregisterHotkey(Key.TEL);
                        KeepAlive.Continue();
                        CurrentMenutype = MenuType.Main;
                        CurrentMenuIndex = 0;
                        MyRequestActivation();
                        ((DisplayMessage)_mainPanel.Resources[MenuManager.MainMenuItems[CurrentMenuIndex].strName]).TryWrite();
                        LogManager.WriteLine("[MainApp::SPB_HotKey]DeregisterHotkey");
                    }
                    else
                    {
                        stato = "IDLE";
                    }

                    break;
            }
        }
        
        //Windows Content KeyDown eveent handler
        private void Content_KeyDown(System.Object sender, KeyEventArgs e)
        {
            // Any key press extends the keep-alive period, even one that is then discarded.
            KeepAlive.Continue();
            LogManager.WriteLine("[MainApp::Content_KeyDown]Button pressed-----> " + e.Key.ToString());
            // Events with this bit set in Data are dropped as spurious, as the log line records.
            if ((e.Data & 0x40000000) > 0)
            {
                LogManager.WriteLine("[MainApp::Content_KeyDown]---- Discharged Spurious Key event ----" + e.Key.ToString());
                return;
            }
            
            // Once an item has been handed off, keys are ignored until another handler changes the
            // state.
            if (stato == "OUT")
            {
                return;
            }

            switch (e.Key)
            {
                case Key.TEL:

                    switch (CurrentMenutype)
                    {
                        case MenuType.Main:
                            // The services entry opens the services submenu in place; any other
                            // entry is sent to its application.
                            if (MenuManager.MainMenuItems[CurrentMenuIndex].strName == "SH_01_POWERBUTTON_SERVICES")
                            {
                                CurrentMenuIndex = 0;
                                CurrentMenutype = MenuType.Services;
                                MenuNavigation(Direction.None);
                            }
                            else
                            {
                                // OUT is set before sending, and SendWithACK is given 2000 as its
                                // wait limit. On acknowledgement the window hides and keep-alive
                                // stops. On failure the state returns to MENU so the menu stays
                                // usable.
                                stato = "OUT";
                                if (MsgQAbstraction.SendWithACK(MenuManager.MainMenuItems[CurrentMenuIndex].AppId, MenuManager.MainMenuItems[CurrentMenuIndex].strName, 2000))
                                {
                                    MyHide();
                                    KeepAlive.Stop();

                                }
                                else
                                {
                                    stato = "MENU";
                                    LogManager.WriteLine("[MainApp::Content_KeyDown]Error on messageQ send with ACK");
                                }
                            }
                            break;
                        case MenuType.Services:
                            // The hidden menu opens only with no services, the ignition on and
                            // DownKeycounter above 2, that is, after three PageUp presses at index
                            // 0 (see MenuNavigation). It first shows the carrier name.
                            if (!MenuManager.AnyServices && PowerEventDispatcher.IsKeyOn && DownKeycounter > 2)
                            {
                                LogManager.WriteLine("[MainApp::Content_KeyDown]Enter to Hidden Menu");
                                stato = "HIDDEN";
                                DisplayMessage menuMessage = new DisplayMessage();
                                DisplayConfig configLine1 = new DisplayConfig(InformationLayoutType.SingleCentered);
                                menuMessage.Configs.Add(configLine1);
                                configLine1.Lines.Add(new DisplayLine(RetrieveCarrierName()));
                                menuMessage.TryWrite();
                                // Set to 1 so that the next Back press shows the first hidden
                                // step.
                                HiddenMenuIndex = 1;
                                DownKeycounter = 0;
                            }

                            break;

                    }
                    break;
                case Key.PageUp:
                    MenuNavigation(Direction.Up);
                    break;
                case Key.Enter:
                case Key.Escape:

                    // Enter and Escape close the main menu. In the services menu they close it if
                    // the ignition is on; otherwise they return to main index 0.
                    switch (CurrentMenutype)
                    {
                        case MenuType.Main:

                            MyHide();
                            
                            break;
                        case MenuType.Services:
                            if (PowerEventDispatcher.IsKeyOn)
                                MyHide();
                            else
                            {
                                CurrentMenutype = MenuType.Main;
                                CurrentMenuIndex = 0;
                                MenuNavigation(Direction.None);
                            }
                            break;

                    }
                    break;

                

                case Key.Back:

                    // In HIDDEN, Back steps through pages instead of moving down. Index 1 shows
                    // SIM status, 2 shows signal strength, and 3 shows signal strength plus an
                    // announcement, after which srAsleepAnnouncer_Ended hides and resets. Any
                    // other index hides and returns to IDLE.
                    if (stato == "HIDDEN")
                    {
                        MyRequestActivation();
                        DisplayMessage displayMors = new DisplayMessage();
                        DisplayConfig dysConfig = new DisplayConfig(InformationLayoutType.SingleCentered);
                        displayMors.Configs.Add(dysConfig);
                        switch (HiddenMenuIndex)
                        {
                            case 1:
                                dysConfig.Lines.Add(new DisplayLine(RetrieveSIMStatus()));
                                break;
                            case 2:
                                dysConfig.Lines.Add(new DisplayLine(RetrieveSignalStrength()));
                                break;

                            case 3:
                                // Without speech resources, step 3 hides at once. The index is set
                                // to 0 here and becomes 1 after the increment below.
                                if (_SpeechPanel != null)
                                {
                                    dysConfig.Lines.Add(new DisplayLine(RetrieveSignalStrength()));
                                    Announcer srAsleepAnnouncer = new Announcer((string)_SpeechPanel.Resources["3earconSrAsleep"]);
                                    srAsleepAnnouncer.Ended += new SpeechInteractionEndedEventHandler(srAsleepAnnouncer_Ended);
                                    SpeechService.Enqueue(srAsleepAnnouncer, SpeechPriority.Critical);
                                }
                                else
                                {
                                    MyHide();
                                    stato = "IDLE";
                                    HiddenMenuIndex = 0;
                                    
                                }
                                break;

                            default:
                                MyHide();
                                stato = "IDLE";
                                break;
                        }
                        // Runs after every branch. For example, after step 1 the index is 2, so
                        // the next Back shows signal strength.
                        HiddenMenuIndex++;
                        displayMors.TryWrite();
                    }
                    else MenuNavigation(Direction.Down);
                    break;

                default:
                    break;
            }
        

        }



        /// <summary>
        /// Called when the step-3 announcement finishes; it closes the hidden menu and resets its
        /// index to 0.
        /// </summary>
        void srAsleepAnnouncer_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            MyHide();
            stato = "IDLE";
            HiddenMenuIndex = 0;
        }

        //Loading of menuItem for UI set
        private void LoadUIResources()
        {
            // A NullReferenceException from loading is logged and the previous panel, if any, is
            // kept. Execution then continues with the menu setup below.
            try
            {
                _mainPanel = MenuManager.LoadApplicationInfo();
            }
            catch (NullReferenceException)
            {
                LogManager.WriteLine("[MainApp::LoadUIResources]ERROR during menu items Loading");
            }
            LogManager.WriteLine("[MainApp::LoadUIResources]Resource Loaded, set the main menu entry!!");
            // Adds the panel's ActiveServicesMenu resource to the shell main menu.
            MainMenu.Current.MenuItems.Add((MenuItem)_mainPanel.FindResource("ActiveServicesMenu"));

            LogManager.WriteLine("[MainApp::LoadUIResources]----------------------1");
            // Looks up the entry by the fixed id 89 so that a click on it reaches item_Click.
            MenuItem item = MainMenu.Current.FindItem(89);
            LogManager.WriteLine("[MainApp::LoadUIResources]----------------------2");
            item.Click += new MenuItemEventHandler(item_Click);
            LogManager.WriteLine("[MainApp::LoadUIResources] OK!!!!");
        }

        /// <summary>
        /// Opens the services submenu from the shell menu. It reloads the panel and stops if that
        /// is null, then takes focus, hooks keys once, resets DownKeycounter and shows the first
        /// services entry.
        /// </summary>
        private void item_Click(object sender, MenuItemEventArgs e)
        {
            _mainPanel = MenuManager.LoadApplicationInfo();
            if (_mainPanel == null)
            {
                return;
            }
            MyRequestActivation();
            _mainWindow.Content.KeyDown -= Content_KeyDown;
            _mainWindow.Content.KeyDown += Content_KeyDown;
            DownKeycounter = 0;
            CurrentMenuIndex = 0;
            CurrentMenutype = MenuType.Services;
            MenuNavigation(Direction.None);

        }
        //takes focus event handler
        private void MyRequestActivation()
        {
            LogManager.WriteLine("[SPB::MYREQUESTACTIVATION]Activation request");
            // The call is marshalled through the application UI context when one exists; otherwise
            // the callback runs on the calling thread.
            if (Microsoft.Automotive.Windows.Application.Current.Context == null)
                RequestActivationCallback(null);
            else
                Microsoft.Automotive.Windows.Application.Current.Context.Invoke(new Microsoft.Automotive.Threading.UIContextOperationCallback(RequestActivationCallback), null);
        }

        /// <summary>
        /// Matches the UIContextOperationCallback signature, and the argument is returned
        /// unchanged.
        /// </summary>
        private object RequestActivationCallback(object arg)
        {
            _mainWindow.RequestActivation();
            return arg;
        }

        //loses focus event handler
        private void MyHide()
        {
            LogManager.WriteLine("[SPB::MYHIDE]HIDE request");
            // Uses the same marshalling pattern as MyRequestActivation.
            if (Microsoft.Automotive.Windows.Application.Current.Context == null)
                HideCallback(null);
            else
                Microsoft.Automotive.Windows.Application.Current.Context.Invoke(new Microsoft.Automotive.Threading.UIContextOperationCallback(HideCallback), null);
        }


        private object HideCallback(object arg)
        {
            _mainWindow.Hide();
            return arg;
        }


        //Shuttong down event handler
        protected override void OnShuttingDown(ShuttingDownEventArgs e)
        {
            LogManager.WriteLine("[MainApp::OnShuttingDown]ON Shutting down #########");
           // Releases the TEL key, the hotkey handler and the power-button monitor on shutdown.
           Microsoft.Automotive.Windows.Application.Current.UnregisterHotkey(Key.TEL);
           Microsoft.Automotive.Windows.Application.Current.Hotkey -= SPB_Hotkey; 
           PowerButtonManager.PowerButton.Stop();
        }

        //Messaggio arrivato su Q 
        private void OnMessageReceived(ICPMessage msg)
        {
            LogManager.WriteLine("[MainApp::OnMessageReceived]Message received from the message Q");
            // Both payloads are honoured only with the ignition off. Deactivate returns to IDLE,
            // restarts keep-alive and reassigns TEL. Activate sets OUT, stops keep-alive and
            // releases TEL. Other payloads are ignored.
            if (msg.Payload == "Deactivate" && !PowerButtonManager.PowerButton.IsKeyOn)
            {
                stato = "IDLE";
                KeepAlive.Start(SPBParameters.KEYOFFTIMEOUT);
                MyRequestActivation();
                KeyAssignment();
                MyHide();
            }
            else
                if (msg.Payload == "Activate" && !PowerButtonManager.PowerButton.IsKeyOn)
                {
                    stato = "OUT";
                    KeepAlive.Stop();
                    Microsoft.Automotive.Windows.Application.Current.UnregisterHotkey(Key.TEL);
                }

        }
        // MenuItems Navigation method
        private void MenuNavigation(Direction d)
        {
            // Navigation wraps in both directions. For example, with 4 main items, Up at index 0
            // gives 3 and Down at 3 gives 0. None just redraws the current entry.
            switch(d)
            {
                case Direction.Up:
                    if (CurrentMenuIndex == 0)
                        switch (CurrentMenutype)
                        {
                            case MenuType.Main:
                                CurrentMenuIndex = MenuManager.MainMenuItems.Count - 1;
                                break;
                            case MenuType.Services:
                                // With an empty services list, Up at index 0 counts toward the
                                // hidden menu instead of moving.
                                if (MenuManager.AnyServices)
                                {
                                    CurrentMenuIndex = MenuManager.ServicesMenuItems.Count - 1;
                                }
                                else
                                {
                                    LogManager.WriteLine("[MainApp::MenuNavigation]Increment DownKEyCounter value: " + DownKeycounter);
                                    DownKeycounter++;
                                }
                                break;
                        }
                    else
                        CurrentMenuIndex--;

                    break;
                case Direction.Down:
                    switch (CurrentMenutype)
                    {
                        case MenuType.Main:
                            if (CurrentMenuIndex == MenuManager.MainMenuItems.Count - 1)
                                CurrentMenuIndex = 0;
                            else
                                CurrentMenuIndex++;
                            break;
                        case MenuType.Services:
                            if (CurrentMenuIndex == MenuManager.ServicesMenuItems.Count - 1)
                                CurrentMenuIndex = 0;
                            else
                                CurrentMenuIndex++;
                            break;
                    }
                    break;
                case Direction.None: // Display Menu.items[currentitem] 
                    break;
            }
            // Services entries are used directly as resource keys; main entries are looked up
            // through their strName.
            switch (CurrentMenutype)
            {
                case MenuType.Main:
                    ((DisplayMessage)_mainPanel.Resources[MenuManager.MainMenuItems[CurrentMenuIndex].strName]).TryWrite();
                    break;
                case MenuType.Services:
                    ((DisplayMessage)_mainPanel.Resources[MenuManager.ServicesMenuItems[CurrentMenuIndex]]).TryWrite();
                    break;
            }

            return;
        }
        //ControlTimer methods
        private void ControlMethod(Object State)
        {
            LogManager.WriteLine("[MainApp::ControlMethod]Control Timer Invoked stato--->" + stato + " keyOn--->" + PowerButtonManager.PowerButton.IsKeyOn);
            // True when the ignition is off and the state is END, INIT or IDLE; bGiaFatto is then
            // cleared and TEL reassigned. With MENU, OUT, HIDDEN or null, nothing is done.
            if (!(PowerButtonManager.PowerButton.IsKeyOn || ((stato != "END") && (stato != "INIT") && (stato != "IDLE"))))
            {
                this.bGiaFatto = false;
                KeyAssignment();
            }

            // With the ignition on, the TEL hotkey is released on every tick, and errors are
            // ignored.
            if (PowerButtonManager.PowerButton.IsKeyOn)
            {
                try
                {
                    Microsoft.Automotive.Windows.Application.Current.UnregisterHotkey(Key.TEL);
                }
                catch
                {
                }
            }



        }

        //method for assign the TEL Key to SPB
        private void KeyAssignment()
        {
            try
            {
                AutomotivePowerNotifications.SetSystemPowerState(PowerStates.On, ExtendedAutomotivePowerState.Off, PowerStateOption.Force);
            }
            catch
            {
                LogManager.WriteLine("[MainApp::KeyAssignment] Error on SetSystemPowerState");
            }
            Boolean bProceed = false;
            // Remove-then-add keeps exactly one HotkeyHandler subscription.
            Microsoft.Automotive.Windows.Application.Current.Hotkey -= HotkeyHandler;
            LogManager.WriteLine("[MainApp::KeyAssignment] Assegnazione Evento Hotkey");
            Microsoft.Automotive.Windows.Application.Current.Hotkey += HotkeyHandler;
           
            try
            {
                // TEL is unregistered up to 10 times; the first exception ends the loop and is
                // logged.
                for (int i = 0; i < 10; i++)
                {
                    Microsoft.Automotive.Windows.Application.Current.UnregisterHotkey(Key.TEL);
                }
            }
            catch
            {
                LogManager.WriteLine("[MainApp::KeyAssignment] Cannot Unregister TEL key!");
            }
           
            // Registration repeats until RegisterHotkey throws. Only then does bProceed become
            // true, so the method continues only after a register call has failed.
            while (!bProceed)
            {
                try
                {
                    
                    Microsoft.Automotive.Windows.Application.Current.RegisterHotkey(Key.TEL, HotkeyModifiers.None);
                    LogManager.WriteLine("[MainApp::KeyAssignment] RegiseterHotkey OK");
                }
                catch (Exception ex)
                {
                    LogManager.WriteLine("[MainApp::KeyAssignment] Exception:"+ex.Message);
                    bProceed = true;
                }

            }
            // Window key input is hooked once here, so TEL presses that arrive as keys are
            // handled.
            _mainWindow.Content.KeyDown -= Content_KeyDown;
            _mainWindow.Content.KeyDown += Content_KeyDown;
        }


        // Event hanlder for retakes of the focus
        protected override void OnActivate(EventArgs e)
        {
            LogManager.WriteLine("[SPB::ACTIVATE]GET FOCUS");
        }

        // Loading of parameters on ShellPowerButton.Config
        private void LoadApplicationParameters()
        {
            try
            {
                // Reads ShellPowerButton.config from the start directory and fills both parameter
                // classes. Any exception is only logged, and startup continues.
                BRARITIA.Utils.ParameterManager.LoadParameters(StartingDirectory + "ShellPowerButton.config");
                BRARITIA.Utils.ParameterManager.FillParameters(typeof(BRARITIA.Utils.UtilsParameters));
                BRARITIA.Utils.ParameterManager.FillParameters(typeof(SPBParameters));
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[MainApplication::LoadApplicationParameters] Exception: " + ex.Message);
            }
        }

        // Periodic refresh of the watchdog
        private static void WatchDogRefreshingThread()
        {
            // Refreshes at half the watchdog period; for example, 10000 gives a refresh every 5000
            // ms, since Thread.Sleep takes milliseconds.
            int sleepTime = SPBParameters.WATCHDOG_PERIOD / 2;
            while (true)
            {
                System.Threading.Thread.Sleep(sleepTime);
                if (WatchDog != null)
                {
                    LogManager.WriteLine("[MainApplication::WatchDogRefreshingThread] Refreshing watchDog");
                    WatchDog.Refresh();
                }
            }
        }

        private static string RetrieveSIMStatus()
        {
            string strSIM;
            // Returns "SIM: OK" when the SIM is ready, otherwise the SimState name.
            if (Microsoft.Automotive.Telephony.SimStatus.Value == SimState.Ready)
                strSIM = "SIM: OK";
            else strSIM = SimStatus.Value.ToString();
            return strSIM;
        }

        private static string CalculateSignalStrength(NetworkStatus networkStatus, string strSignal)
        {
            // Appends one X per level, from "X" for NoSignal up to "XXXXX" for Excellent or
            // Excellent2, so Fair gives "SIG:XXX". Any value not listed leaves the prefix
            // unchanged.
            switch(networkStatus.SignalStrength)
                   {
                      case Microsoft.Automotive.Telephony.SignalStrength.NoSignal:
                          strSignal += "X";
                          break;
                      case Microsoft.Automotive.Telephony.SignalStrength.Poor:
                          strSignal += "XX";
                          break;
                      case Microsoft.Automotive.Telephony.SignalStrength.Fair:
                          strSignal += "XXX";
                          break;
                      case Microsoft.Automotive.Telephony.SignalStrength.Good:
                          strSignal += "XXXX";
                          break;
                      case Microsoft.Automotive.Telephony.SignalStrength.Excellent:
                      case Microsoft.Automotive.Telephony.SignalStrength.Excellent2:
                          strSignal += "XXXXX";
                          break;
                   }
            return strSignal;
        }
                   
        private static string RetrieveSignalStrength()
        {
            string strSignal = "SIG:";
            PhoneAppDialer phoneAppDialer = PhoneAppDialer.Value;
            NetworkStatus networkStatus1 = phoneAppDialer.GetPhoneNetworkStatus(Device.Phone);
            strSignal = CalculateSignalStrength(networkStatus1, strSignal);
            return strSignal;
        }

        /// <summary>
        /// Supplies the carrier name shown on entering the hidden menu.
        /// </summary>
        private static string RetrieveCarrierName()
        {
            PhoneAppDialer phoneAppDialer = PhoneAppDialer.Value;
            NetworkStatus networkStatus = phoneAppDialer.GetPhoneNetworkStatus(Device.Phone);
            return networkStatus.CarrierName;
        }
        /// <summary>
        /// Hidden-menu step; it is shared between Content_KeyDown and srAsleepAnnouncer_Ended.
        /// </summary>
        private static int HiddenMenuIndex = 0;

        private void SpeechService_Started(object sender, CultureChangedEventArgs e)
        {
            try
            {
                // The using block closes the file after parsing. A missing file writes a debug
                // line and leaves _SpeechPanel as it was.
                using (FileStream stream = new FileStream(StartingDirectory + "SpeechPB.xml", FileMode.Open, FileAccess.Read))
                {
                    _SpeechPanel = (NonVisualPanel)Parser.LoadXml(stream);
                }
            }
            catch (FileNotFoundException)
            {
                Debug.WriteLine("No resources found for the Speech culture: " + e.Culture.NativeName);
            }
            return;
        }

        void globalGrammar_Recognition(object sender, EventArgs e)
        {
            // With the ignition on, opens the services submenu the same way as item_Click; with it
            // off, nothing happens.
            if (PowerEventDispatcher.IsKeyOn)
            {
                
                _mainPanel = MenuManager.LoadApplicationInfo();
                if (_mainPanel == null)
                {
                    return;
                }
                MyRequestActivation();
                _mainWindow.Content.KeyDown -= Content_KeyDown;
                _mainWindow.Content.KeyDown += Content_KeyDown;
                DownKeycounter = 0;
                CurrentMenuIndex = 0;
                CurrentMenutype = MenuType.Services;
                MenuNavigation(Direction.None);
            }
			else
				return;
        }
    }
}
