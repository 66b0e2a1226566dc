namespace POTRApp
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;
    using System.Text;
    using Microsoft.Automotive;
    using Microsoft.Automotive.Display;
    using Microsoft.Automotive.Shell;
    using Microsoft.Automotive.Speech;
    using Microsoft.Automotive.Telephony;
    using Microsoft.Automotive.Windows;
    using Microsoft.Automotive.Windows.Controls;
    using Microsoft.Automotive.Windows.Input;
    using Microsoft.Win32;

    using Fenvilia.Convergence.Logging;
    using Fenvilia.Convergence.RegistryManager;
    using Fenvilia.Convergence.ActivationManager;
    using Fenvilia.Convergence.InfoManager;
    
    using ELLEDEX.Automotive.ManageBuildInfo;
     


    /// <summary>
    /// The Activation class manages the activation of the application based on the presence of a USB key.
    /// </summary>
    public sealed class Activation
    {
       #region Members
        public const string APP_SETTINGS_KEY = @"Software\Fenvilia\POTR";

        /// <summary>
        /// Defines ApplicationActivatedEventHandler as a delegate.
        /// </summary>
        /// <param name="e"> System.EventArgs </param>
        public delegate void ApplicationActivatedEventHandler(EventArgs e);

        /// <summary>
        /// Defines ApplicationDeactivatedEventHandler as a delegate.
        /// </summary>
        /// <param name="e"> System.EventArgs </param>
        public delegate void ApplicationDeactivatedEventHandler(EventArgs e);

        /// <summary>
        /// Defines Activation object.
        ///  New Code POTR V1.0.7 06 Jul 2009
        /// </summary>
        public static Activation Instance
        {
            get {return Nested.instance_Activation;}
        }

        /// <summary>
        /// Define a event to catch the click events on the application's main menu entry.
        /// </summary>
        public event EventHandler<MenuItemEventArgs> ServiceMenuClicked
        {
            add { servicesMenuClick += value; }
            remove { servicesMenuClick -= value; }
        }

        /// <summary>
        /// Define a event to notify the application has been activated.
        /// </summary>
        public event ApplicationActivatedEventHandler ApplicationActivated
        {
            add { applicationActivated += value; }
            remove { applicationActivated -= value; }
        }

        /// <summary>
        /// Define a event to notify the application has been deactivated.
        /// </summary>
        public event ApplicationDeactivatedEventHandler ApplicationDeactivated
        {
            add { applicationDeactivated += value; }
            remove { applicationDeactivated -= value; }
        }

        /// <summary>
        /// Defines if the application has been activated.
        /// </summary>
        private bool _bIsActivated = false;
        
        /// <summary>
        /// Defines if the check USB key thread has been terminated.
        /// </summary>
        private bool _bTerminateCheckUsbThread = false;
       
        /// <summary>
        /// Defines the service index in the service array.
        /// </summary>
        private int _iServiceIndex = 0;

        /// <summary>
        /// Defines the service index in the service array.
        /// </summary>
        private int _iVoiceServicesIndex = 0;
        
        /// <summary>
        /// Support variable for key counter
        /// </summary>
        private int _iModemCheckKeyCounter = 0;

        /// <summary>
        /// Support variable for key steps
        /// </summary>
        private int _iModemDiagNextStep = 0;
        
        /// <summary>
        /// Boolean for avoid double registration of event handler
        /// </summary>
        private bool _bKeyHandlerLoaded = false;
        
        /// <summary>
        /// Boolean for avoid double add of program specific menu
        /// </summary>
        private bool _bServicesMenuLoaded = false;

        /// <summary>
        /// Define a event to catch the click event on the specific application's menu entry.
        /// </summary>
        private EventHandler<MenuItemEventArgs> servicesMenuClick;

        /// <summary>
        /// Defines the thread to check whether the USB working key is connected.
        /// </summary>
        private Thread _PollingThread;

        /// <summary>
        /// Defines the object used for managing the components of speech.
        /// </summary>
        private Announcer _myAnn;

        /// <summary>
        /// Defines the object used for managing the dialog structure of speech.
        /// </summary>
        private SpeechDialog _ActivationDialog;

        /// <summary>
        /// Defines the object used as a window main.
        /// </summary>
        private Window _mainWindow;

        private ApplicationActivatedEventHandler applicationActivated;

        private ApplicationDeactivatedEventHandler applicationDeactivated;

        //New Code Release 3.1.1.3
        public object __sender;
        public MenuItemEventArgs __e;
        //End

        private string _speechCulture;

        /// <summary>
        /// Gets or sets the culture of the speech service.
        /// </summary>
        public string SpeechCulture
        {
            get { return _speechCulture; }
            set { _speechCulture = value; }
        }

        #endregion Members

        #region Methods
		/// <summary>
        /// Catch OnStartingUp event from MainMenu. Start listening for Speech and UICulture event.
        /// </summary>
        #region OnStartingUp(Method)
        public void OnStartingUp()
        {
            _mainWindow = new Window();
            _mainWindow.Hide();

            // Attach to the UI changed event
            SpeechService.Started +=new CultureChangedEventHandler(OnSpeechServiceStarted);
            SpeechService.Shutdown += new EventHandler(OnSpeechServiceShutdown);
            Application.Current.UICultureChanged += new CultureChangedEventHandler(OnUICultureChanged);

            ((UIElement)MenuManager.Instance.HMIPanel).GotFocus += new EventHandler(OnHmiPanelGotFocus);
            ((UIElement)MenuManager.Instance.HMIPanel).LostFocus += new EventHandler(OnHmiPanelLostFocus);
            MenuManager menuPool = MenuManager.Instance;			
			menuPool.ServiceMenuClicked +=new EventHandler<MenuItemEventArgs>(OnActivationMenuClick);
			
            // Make sure that the services menu is loaded
            LoadActiveServicesMenu();

            // Start checking for activation
            StartCheckingForActivation();
			
			//New Code POTR V1.0.7 06 Jul 2009
            CalibrationManager.Instance.ConfigurationUpdated +=
                new CalibrationManager.ConfigurationUpdatedEventHandler(
                        OnCalibrationUpdated);
            //End
        }
        #endregion OnStartingUp

        private void OnHmiPanelLostFocus(object sender, EventArgs e)
        {
            LogManager.WriteLine("[Activation::OnHmiPanelLostFocus] HMI Lost focus");
            ClearScreen();
        }
        public void ClearScreen()
        {
            try
            {
                _mainWindow.Hide();

                // Added to show the menu when the HMI Panel loses focus
                ((Menu)MainMenu.Current).Show(false, false);
            }
            catch { }
        }

        private void OnHmiPanelGotFocus(object sender, EventArgs e)
        {
            LogManager.WriteLine("[Activation::OnHmiPanelLostFocus] HMI Got focus");
        }

        /// <summary>
        /// Catch OnUICultureChanged event from shell. Update Services Menu language.
        /// </summary>
        /// <param name="sender">Sender informs to Subscribers about the event</param>
        /// <param name="e">Current Culture information.</param>
        #region OnUICultureChanged(Method)

        private void OnUICultureChanged(object sender, CultureChangedEventArgs e)
        {
            LogManager.WriteLine("[Activation::OnUICultureChanged] OnUICultureChanged 'Activation'");

            // Remove services menu
            UnLoadActiveServicesMenu();

            //Load new resources
            MenuManager.Instance.LoadHMIResource(Application.Current.StartingDirectory);

            // Add menu
            LoadActiveServicesMenu();
        }
        #endregion OnUICultureChanged

        #endregion Methods

        #region SpeechService
        /// <summary>
        /// Catch OnSpeechServiceStarted event from Speech Server. Update culture for HMI language
        /// </summary>
        /// <param name="sender">Sender informs to Subscribers about the event</param>
        /// <param name="e">Current culture</param>
        private void OnSpeechServiceStarted(object sender, CultureChangedEventArgs e)
        {
            LogManager.WriteLine("[Activation::OnSpeechServiceStarted]");
            //Added as per POTR Speech Integration
            SpeechCulture = e.Culture.Name;
            VprManager.Instance.TTSLanguage = e.Culture.TwoLetterISOLanguageName;
        }
        
        //Not to be called
        private void OnServicesGrammarRecognition(object sender, EventArgs e)
        {
            //New Code POTR V1.0.9
            ReadString((string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_018_Servizi"]);
            //End
        }

        /// <summary>
        /// Catch OnSpeechServiceShutdown event from Speech Server. 
        /// </summary>
        /// <param name="sender">Sender informs to Subscribers about the event</param>
        /// <param name="e">Current culture</param>
        private void OnSpeechServiceShutdown(object sender, EventArgs e)
        {
        }

        #endregion SpeechService
        #region ServicesMenuManager

        /// <summary>
        /// Loads the active services menu without scrolling on start-up
        /// </summary>
        #region LoadActiveServicesMenu(Method)

        public void LoadActiveServicesMenu()
        {
        }
        #endregion LoadActiveServicesMenu

        /// <summary>
        /// Removes the active services menu
        /// </summary>
        #region UnLoadActiveServicesMenu(Method)
        public void UnLoadActiveServicesMenu()
        {
            if (! _bServicesMenuLoaded)
                return;
            MenuItem _Menu_ = null;
            _Menu_ = ((Menu)MainMenu.Current).FindItem(89);
            if (_Menu_ != null)
            {
                _Menu_.Click -= new MenuItemEventHandler(OnServicesMenuClick);
                ((Menu)MainMenu.Current).MenuItems.Remove((MenuItem)((FrameworkElement)MenuManager.Instance.HMIPanel).FindResource("ActiveServicesMenu"));
                LogManager.WriteLine("[Activation::UnLoadActiveServicesMenu] Active services menu removed");

            }
            _bServicesMenuLoaded = false;
        }
        #endregion UnLoadActiveServicesMenu
        #endregion ServicesMenuManager

        #region ActivationManager

        /// <summary>
        /// Receive notification of the ServicesMenuClick event from Menu Manager. Notify to the subscribers.
        /// </summary>
        /// <param name="sender">Sender informs to Subscribers about the event</param>
        /// <param name="e">Menu items event data</param>
        #region OnServicesMenuClick(Method)
        private void OnServicesMenuClick(object sender, MenuItemEventArgs e)
        {
            if (servicesMenuClick != null)
                servicesMenuClick(sender, e);
        }
        #endregion OnServicesMenuClick

        #region IsActivated (Property)

        /// <summary>
        /// Gets if the application has been activated.
        /// </summary>
        /// <value>bool</value>
        public bool IsActivated
        {
            get
            {
                return (_bIsActivated);
            }
        }
        #endregion IsActivated (Property)

        #region DeactivateApplication (Method)
        /// <summary>
        /// Deactivates the application.
        /// </summary>
        public void DeactivateApplication()
        {
            EventArgs empty = new EventArgs();
            try
            {
                ActivationManager.SetDisabledState("POTR");
                if (_bIsActivated)
                {
                    _bIsActivated = false;
                    OnApplicationDeactivated();
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[Activation::DeactivateApplication] Exception: " + ex.Message);
            }
            StartCheckingForActivation();
        }
        #endregion DeactivateApplication

        #region ActivateApplication (Method)
        /// <summary>
        /// Activates the application.
        /// </summary>
        public void ActivateApplication()
        {
            EventArgs empty = new EventArgs();
            try
            {
                if (!_bIsActivated)
                {
                    _bIsActivated = true;
                    ActivationManager.SetActiveState("POTR");
                    OnApplicationActivated();
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[Activation::ActivateApplication] Exception: " + ex.Message);
            }
        }
        #endregion ActivateApplication

        #region KillCheckingForActivationThread (Method)
        /// <summary>
        /// Kills the thread check USB key.
        /// </summary>
        public void KillCheckingForActivationThread()
        {
            _bTerminateCheckUsbThread = true;
        }
        #endregion KillCheckingForActivationThread

        #region StartCheckingForActivation (Method)
        /// <summary>
        /// Starts checking for activation.
        /// </summary>
        public void StartCheckingForActivation()
        {
            try
            {
                if (POTRApplicationParameters.ApplicationAlwaysActive)
                    _bIsActivated = true;
                else
                    _bIsActivated = ActivationManager.IsActive("POTR");
            }
            catch { _bIsActivated = false; }

            if (!_bIsActivated)
            {
                _PollingThread = new Thread(StartThreadUsbKey);
                _PollingThread.IsBackground = true;
                _PollingThread.Start();
            }
            else
            {
                EventArgs empty = new EventArgs();
                LogManager.WriteLine("[Activation::StartCheckingForActivation] Application already activated");
                _bIsActivated = true;
                OnApplicationActivated();
                ActivationManager.SetActiveState("POTR");
            }
        }
        #endregion StartCheckingForActivation

        #region OnApplicationActivated (Method)
        /// <summary>
        /// Handle the application activated event.
        /// </summary>

        private void OnApplicationActivated()
        {
            try
            {
                if (applicationActivated != null)
                {
                    EventArgs empty = new EventArgs();
                    applicationActivated(empty);
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[Activation::OnApplicationActivated] Exception: " + ex.Message);
            }
            UpdateServicesMenu();
        }
        #endregion OnApplicationActivated

        #region OnApplicationDeactivated (Method)
        /// <summary>
        /// Handles the application deactivated event.
        /// </summary>
        private void OnApplicationDeactivated()
        {
            try
            {
                if (applicationDeactivated != null)
                {
                    EventArgs empty = new EventArgs();
                    applicationDeactivated(empty);
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[Activation::OnApplicationActivated] Exception: " + ex.Message);
            }
            UpdateServicesMenu();
        }
        #endregion OnApplicationDeactivated
        #endregion ActivationManager

        #region ThreadProcedure

        /// <summary>
        /// Starts the thread USB key: check USB key presence.
        /// </summary>
        #region StartThreadUsbKey (Method)
        private void StartThreadUsbKey()
        {
            EventArgs empty = new EventArgs();
            _bIsActivated = ActivationManager.IsActive("POTR");
            while ((!_bIsActivated) && (!_bTerminateCheckUsbThread))
            {
                LogManager.WriteLine("[Activation::StartThreadUsbKey] Waiting for activation");
                Thread.CurrentThread.Join(5000);
                if (ActivationManager.IsActive("POTR")) ActivateApplication();
            }
            if (_bTerminateCheckUsbThread == false)
                LogManager.WriteLine("[Activation::StartThreadUsbKey] Activated !!!");
        }
        #endregion StartThreadUsbKey
        #endregion ThreadProcedure

        #region Voice Services Menu

        /// <summary>
        /// Read the services menu.
        /// </summary>
        /// <param name="Str">String to read</param>
        #region ReadString (Method)
        private void ReadString(string Str)
        {
            //Bring POTR to Foreground by requesting Activation
            _mainWindow.RequestActivation();

            _mainWindow.Content = (FrameworkElement)MenuManager.Instance.HMIPanel;
            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_089_ServicesOn"]).TryWrite();
            _ActivationDialog = new SpeechDialog();

            Announcer m_Announcer = new Announcer(Str);
            m_Announcer.Ended += new SpeechInteractionEndedEventHandler(myAnn_Ended);
            _ActivationDialog.Enqueue(m_Announcer);
            _ActivationDialog.Start();
        }
        #endregion ReadString

        /// <summary>
        /// Event after text to speech has ended.
        /// </summary>
        /// <param name="sender">Sender informs to Subscribers about the event</param>
        /// <param name="e">Speech interaction event data</param>
        #region myAnn_Ended (Method)
        private void myAnn_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= new SpeechInteractionEndedEventHandler(myAnn_Ended);
            
            _ActivationDialog.Dispose();
            _mainWindow.Hide();
            //Now call the activation menu click
            ((Menu)MainMenu.Current).Show(false, false);
            ActivationMenu_Click2(__sender, __e);
        }
        #endregion myAnn_Ended

        /// <summary>
        /// This method is called when you press HF key or say TELEFONO SERVIZI.
        /// Speak out loud the messages and write the messages in display for active or no services
        /// If it is HF key, then no beep is called.
        /// </summary>
        /// <param name="sender">Sender informs to Subscribers about the event</param>
        /// <param name="e">Menu items event data</param>
        #region OnActivationMenuClick (Method)
        public void OnActivationMenuClick(object sender, MenuItemEventArgs e)
        {
            if (e.VoiceActivated)
            {
                 //New Code POTR V1.0.8
                ReadString((string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_018_Servizi"]);
                __sender = sender;
                __e = e;
                //End
            }
            else
                ActivationMenu_Click2(sender, e);
        }
        #endregion OnActivationMenuClick

        #region Key
        /// <summary>        
        /// Unregister key events                                //Added for Key Up handling in this method for HF log services ON
        /// </summary>
        public void UnregisterKeysEvents()
        {
            try
            {
                _iModemDiagNextStep = 0;
                _bKeyHandlerLoaded = false;

                //For HF Log services On
                Microsoft.Automotive.Windows.Controls.NonVisualPanel HMIPanelTemp = MenuManager.Instance.HMIPanel;
                HMIPanelTemp.KeyUp -= new KeyEventHandler(OnKeyUpCancelKeyPressed);
                HMIPanelTemp.KeyUp -= new KeyEventHandler(OnKeyUpModemDiagnosis);
                HMIPanelTemp.KeyUp -= new KeyEventHandler(OnKeyUpServicesScrolling);
                HMIPanelTemp.KeyUp -= new KeyEventHandler(OnKeyUpModemDiagnosisSim);
                HMIPanelTemp.KeyUp -= new KeyEventHandler(OnKeyUpModemDiagnosisNextStep);
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[Activation::UnregisterKeysEvents] " + ex.Message.ToString());
            }
        }

        #region MenuServiceFromTELKey
        /// <summary>
        /// Checks the services and reads the services if Services is active or no services.
        /// </summary>
        /// <param name="sender">Sender informs to Subscribers about the event</param>
        public void MenuServiziFromTELKey(object sender)
        {
            _mainWindow.Content = (FrameworkElement)MenuManager.Instance.HMIPanel;

            UnregisterKeysEvents();
            // Set the HMI display and hide voice grammar recognition, depending on whether the application has been activated.
            if (_bIsActivated)
            {
                KeyServicesActive();
            }
            else
            {
                KeyNoServices();
            }
        }
        #endregion MenuServiziFromTELKey

        #endregion Key
        #region Voice

        #region ActivationMenu_Click
        /// <summary>
        /// This method is used to check if the Application has been activated and displays/speaksout
        /// "Applicazione Attiva" or "No Services" depending on the activation state.
        /// </summary>
        /// <param name="sender">Sender informs to Subscribers about the event</param>
        /// <param name="e">Menu items event data</param>
        #region ContextMenuClick_Click
        private void ActivationMenu_Click2(object sender, MenuItemEventArgs e)
        {
            _mainWindow.Content = (FrameworkElement)MenuManager.Instance.HMIPanel;

            // Method call from TEL Key handling
            if (e == null)
            {
                if (_bIsActivated)
                {
                    VoiceServicesActive();
                }
                else
                {
                    VoiceNoServices();
                }
            }
            // Method called from TOTAL MENU
            else
            {
                // Unregistering key events
                UnregisterKeysEvents();

                // Set the HMI display and hide voice grammar recognition, depending on whether the application has been activated.
                if (_bIsActivated)
                {
                    KeyServicesActive();
                }
                else
                {
                    KeyNoServices();
                }
            }
        }
        #endregion ContextMenuClick_Click
        #endregion ActivationMenu_Click

        #region VoiceNoServices
        /// <summary>
        ///  This method sets up the services menu voice output with no services and display the 
        ///  messages MSG_NO_SERVICE_VRC_EM.
        /// </summary>
        #region VoiceNoServices(Method)
        public void VoiceNoServices()
        {
            PowerStatesManager pwrStatesMgrObj = PowerStatesManager.Instance;

            //Bring POTR to Foreground by requesting Activation
            _mainWindow.RequestActivation();

            if (pwrStatesMgrObj.PowerButtonPressed == false)
            {
                _ActivationDialog = new SpeechDialog();

                _ActivationDialog.Enqueue(new Announcer((string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_043_NoServices"]), true); //Just beep instead of audio
                _ActivationDialog.Ended += new SpeechDialogEndedEventHandler(NoServiceVoiceEnded);
                _ActivationDialog.Start();
            }

            //update display
            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_085_NoServicesVRC_EM"]).TryWrite();
        }
        #endregion VoiceNoServices

        #region NoServicesSilent

        /// <summary>
        ///  This method sets up the services menu voice output with no services and display the 
        ///  messages MSG_NO_SERVICE_VRC_EM.
        ///  This method is used silent mode on power button pressed.
        /// </summary>
        #region NoServicesSilent(Method)
        public void NoServicesSilent()
        {
            PowerStatesManager pwrStatesMgrObj = PowerStatesManager.Instance;

            _mainWindow = new Window();

            _mainWindow.Content = (FrameworkElement)MenuManager.Instance.HMIPanel;
            //Bring POTR to Foreground by requesting Activation
            _mainWindow.RequestActivation();

            //update display
            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_085_NoServicesVRC_EM"]).TryWrite();

            //Wait for sometime before hiding the window
            Thread.Sleep(1500);

            _mainWindow.Hide();
        }
        #endregion NoServicesSilent
        #endregion NoServicesSilent

        #region NoServiceVoiceEnded (Method)
        private void NoServiceVoiceEnded(object sender, SpeechDialogEndedEventArgs e)
        {
            Display displayObj = Display.Instance;
            //Remove the handler once the dialog has fired the NoServiceVoiceEnded event
            _ActivationDialog.Ended -= new SpeechDialogEndedEventHandler(NoServiceVoiceEnded);
            _ActivationDialog.Dispose();
            _mainWindow.Hide();
            displayObj.PlayBeep();
        }
        #endregion NoServiceVoiceEnded

        #endregion VoiceNoServices
        #region VoiceServicesActive

        /// <summary>
        /// VoiceServicesActive: This method sets up the services menu voice output with active services 
        /// for voice command
        /// </summary>
        #region VoiceServicesActive(Method)
        private void VoiceServicesActive()
        {
            _mainWindow.RequestActivation();
            _iVoiceServicesIndex = 0;
            _myAnn = new Announcer();
            _ActivationDialog = new SpeechDialog();

            _myAnn.Text = (string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_044_ActiveServices"];
            _ActivationDialog.Enqueue(_myAnn);
             
            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_089_ServicesOn"]).TryWrite();

            _myAnn.Ended += new SpeechInteractionEndedEventHandler(ListOfActiveServices);
            _ActivationDialog.Start();

        }
        #endregion VoiceServicesActive

        #region ListOfActiveServices (Method)
        private void ListOfActiveServices(object sender, SpeechInteractionEndedEventArgs e)
        {
            Display displayObj = Display.Instance;
     
            // Data Logging Service Yes or No ?
            if (((CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerTimeBased != 0) ||
                (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerDistanceBased != 0) ||
                (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerDriverActivityChange != 0) ||
                (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerEngineOff != 0) ||
                (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerEngineOn != 0) ||
                (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerTachoChange != 0)))
            {
                //Data logging exists
                if (_iVoiceServicesIndex == 0)
                {
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_088_VehicleDataNoScroll"]).TryWrite();

                    _myAnn.Text = (string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_045_VehicleDataLoggingService"];
                    _ActivationDialog.Enqueue(_myAnn);
                    _iVoiceServicesIndex = 1;
                    return;
                }
            }
            else
            {
                if (_iVoiceServicesIndex == 0)
                    _iVoiceServicesIndex = 1;
                else
                    _iVoiceServicesIndex = 2;
            }

            // Service Scrolling Tracking
            if (_iVoiceServicesIndex == 1)
            {
                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_087_TrackingServiceNoScroll"]).TryWrite();
                _myAnn.Text = (string)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["TTS_046_TrackingService"];
                _ActivationDialog.Enqueue(_myAnn);
                _iVoiceServicesIndex = 2;
            }
            else if (_iVoiceServicesIndex == 2)
            {
                _myAnn.Ended -= new SpeechInteractionEndedEventHandler(ListOfActiveServices);
                _iVoiceServicesIndex = 0;

                displayObj.PlayBeep();
                _ActivationDialog.Dispose();
                _mainWindow.Hide();
            }
        }
        #endregion ListOfActiveServices

        #endregion VoiceServicesActive
        #endregion VoiceActivationMenu

        #region Key

        #region KeyNoServices
        /// <summary>
        /// KeyNoServices: This method is called when you press HF key and no services are active
        /// </summary>
        #region KeyNoServices(Method)
        public void KeyNoServices()
        {
             //Bring POTR to Foreground by requesting Activation
             _mainWindow.RequestActivation();
 
             MenuManager.Instance.HMIPanel.KeyUp -= new KeyEventHandler(OnKeyUpCancelKeyPressed);
             MenuManager.Instance.HMIPanel.KeyUp += new KeyEventHandler(OnKeyUpCancelKeyPressed);

             ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_084_NoServices_EM"]).TryWrite();

             // This method is added for displaying various modem diagnosis info
             ModemDiagnosis();
             _bKeyHandlerLoaded = true;
             _mainWindow.RequestActivation();
        }
        #endregion KeyNoServices

        /// <summary>
        /// Event called to check keys UP pressed.
        /// press HF key to hide the display
        /// press TEL key to play the vehicle part and release number
        /// </summary>
        /// <param name="sender">Sender informs to Subscribers about the event</param>
        /// <param name="e">Key event data</param>
        #region OnKeyUpCancelKeyPressed (Method)
        private void OnKeyUpCancelKeyPressed(object sender, KeyEventArgs e)
        {
            Display displayObj = Display.Instance;
            switch (e.Key)
            {
                // Key HF: HIDE 
                case Key.Back:
                    MenuManager.Instance.HMIPanel.KeyUp -= new KeyEventHandler(OnKeyUpCancelKeyPressed);
                    MenuManager.Instance.HMIPanel.KeyUp -= new KeyEventHandler(OnKeyUpModemDiagnosis);

                    displayObj.PlayBeep();
                    _mainWindow.RequestActivation();
                    ((Menu)MainMenu.Current).Show(false, false);
                    //Hide the window
                    _mainWindow.Hide();
                    break;

                case Key.Touch:
                    MenuManager.Instance.HMIPanel.KeyUp -= new KeyEventHandler(OnKeyUpCancelKeyPressed);
                    MenuManager.Instance.HMIPanel.KeyUp -= new KeyEventHandler(OnKeyUpModemDiagnosis);
                    DisplayTxt(POTRApplicationVersion);
                    Thread.Sleep(1000);
                    displayObj.PlayBeep();
                    ((Menu)MainMenu.Current).Show(false, false);
                    //Hide the window
                    _mainWindow.Hide();
                    break;
            }
        }
        #endregion OnKeyUpCancelKeyPressed
        #endregion KeyNoServices

        #region KeyUpServicesScrolling
        /// <summary>
        /// KeyUpServicesScrolling: This method is called when you press up key and services are active. It allows to
        /// navigate between active services
        /// </summary>
        #region KeyServicesActive(Method)
        private void KeyServicesActive()
        {
             //Bring POTR to Foreground by requesting Activation
             _mainWindow.RequestActivation();
 
             MenuManager.Instance.HMIPanel.KeyUp -= new KeyEventHandler(OnKeyUpServicesScrolling);
             MenuManager.Instance.HMIPanel.KeyUp += new KeyEventHandler(OnKeyUpServicesScrolling);
 
             // Data Logging Service Yes or No ?
             if (((CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerTimeBased != 0) ||
                 (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerDistanceBased != 0) ||
                 (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerDriverActivityChange != 0) ||
                 (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerEngineOff != 0) ||
                 (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerEngineOn != 0) ||
                 (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerTachoChange != 0)))
             {
                 //Vehicle Data
                 ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_083_VehicleData"]).TryWrite();
             }
             else
             {
                 //Service Scrolling Tracking
                 if (VprManager.Instance.Device == "HEAVY")
                     ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_086_TrackingService"]).TryWrite();
                 else
                     ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_087_TrackingServiceNoScroll"]).TryWrite();
             }
             _iServiceIndex = 0;
        }
        #endregion KeyServicesActive

        /// <summary>
        /// Event called to check keys UP pressed.
        /// press HF key to hide the display
        /// press TEL key to cancel panel
        /// </summary>
        /// <param name="sender">Sender informs to Subscribers about the event</param>
        /// <param name="e">Key event data</param>
        #region OnKeyUpServicesScrolling (Method)
        private void OnKeyUpServicesScrolling(object sender, Microsoft.Automotive.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                //Key Up
                case Key.ChannelUp:
                case Key.ChannelDown:
                    if (_iServiceIndex == 0)
                    {
                        //Service Scrolling Tracking
                        if ((((CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerTimeBased != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerDistanceBased != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerDriverActivityChange != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerEngineOff != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerEngineOn != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerTachoChange != 0))))
                        {
                            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_086_TrackingService"]).TryWrite();
                        }
                        else
                        {
                            if (VprManager.Instance.Device == "HEAVY")
                                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_086_TrackingService"]).TryWrite();
                            else
                                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_087_TrackingServiceNoScroll"]).TryWrite();
                        }

                        _iServiceIndex = 1;
                    }
                    else
                    {
                        //Service Scrolling Tracking
                        if ((((CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerTimeBased != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerDistanceBased != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerDriverActivityChange != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerEngineOff != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerEngineOn != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerTachoChange != 0))))
                        {
                            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_083_VehicleData"]).TryWrite();
                        }
                        else
                        {
                            if (VprManager.Instance.Device == "HEAVY")
                                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_086_TrackingService"]).TryWrite();
                            else
                                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_087_TrackingServiceNoScroll"]).TryWrite();
                        }

                        _iServiceIndex = 0;
                    }
                    break;

                // Key Telefono: Play vehicle part and release number 
                case Key.Touch:
                    //New Code POTR V1.0.12
                    string strSWVersion = string.Empty;

                    strSWVersion = POTRApplicationVersion;

                    DisplayTxt(strSWVersion);
                    //End

                    DisplayConfiguration();
                    Thread.Sleep(1000);

                    // Services active
                    if (_iServiceIndex == 0)
                    {
                        //Service Scrolling Tracking
                        if ((((CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerTimeBased != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerDistanceBased != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerDriverActivityChange != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerEngineOff != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerEngineOn != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerTachoChange != 0))))
                        {
                            //Vehicle Data
                            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_083_VehicleData"]).TryWrite();
                        }
                        else
                        {
                            //Service Scrolling Tracking
                            if (VprManager.Instance.Device == "HEAVY")
                                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_086_TrackingService"]).TryWrite();
                            else
                                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_087_TrackingServiceNoScroll"]).TryWrite();
                        }
                    }
                    //Tracking active
                    else
                    {
                        //Service Scrolling Tracking
                        if (((CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerTimeBased != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerDistanceBased != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerDriverActivityChange != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerEngineOff != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerEngineOn != 0) ||
                            (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerTachoChange != 0)))
                        {
                            ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_086_TrackingService"]).TryWrite();
                        }
                        else
                        {
                            if (VprManager.Instance.Device == "HEAVY")
                                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_086_TrackingService"]).TryWrite();
                            else
                                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_087_TrackingServiceNoScroll"]).TryWrite();
                        }
                    }
                    break;

                // Key HF: HIDE 
                case Key.Back:
                    MenuManager.Instance.HMIPanel.KeyUp -= new KeyEventHandler(OnKeyUpServicesScrolling);
                    ((Menu)MainMenu.Current).Show(false, false);
                    _mainWindow.Hide();
                    break;

                // Any other key : NO ACTION
                default:
                    break;
            }
        }
        #endregion OnKeyUpServicesScrolling
        #endregion KeyUpServicesScrolling

        #region ModemDiagnosis

        #region ModemDiagnosis(Method)
        private void ModemDiagnosis()
        {
            _iModemCheckKeyCounter = 0;

            _mainWindow.RequestActivation();

            //giving some delay before initiating the modem diagnosis
            Thread.Sleep(1000);

            if(!_bKeyHandlerLoaded)
             MenuManager.Instance.HMIPanel.KeyUp += new KeyEventHandler(OnKeyUpModemDiagnosis);
        }
        #endregion ModemDiagnosis

        #region OnKeyUpModemDiagnosis
        private void OnKeyUpModemDiagnosis(object sender, KeyEventArgs e)
        {
            Display displayObj = Display.Instance;
            switch (e.Key)
            {
                // Key up and Key down: Display General Engine Fault 
                case Key.ChannelUp:
                case Key.ChannelDown:
                    _iModemCheckKeyCounter++;
                    break;

                //Power Key Pressed
                case Key.Power:
                    _mainWindow.RequestActivation();
                    break;

                // Key HF: HIDE 
                case Key.Back:
                    MenuManager.Instance.HMIPanel.KeyUp -= new KeyEventHandler(OnKeyUpModemDiagnosis);
                    _bKeyHandlerLoaded = false;
                    _iModemCheckKeyCounter = 0;
                    _mainWindow.Hide();
                    ((Menu)MainMenu.Current).Show(false, false);
                    break;

                // Any other key: Remain in idle state
                default:
                    _iModemCheckKeyCounter = 0;
                    _bKeyHandlerLoaded = false;
                    break;
            }

            if (_iModemCheckKeyCounter >= 2)
            {
                _iModemCheckKeyCounter = 0;
                MenuManager.Instance.HMIPanel.KeyUp -= new KeyEventHandler(OnKeyUpModemDiagnosis);
                displayObj.PlayTritticoBeep();
                DisplayModemDiagnosisInfo();
            }
        }
        #endregion OnKeyUpModemDiagnosis

        #region DisplayModemDiagnosisInfo
        private void DisplayModemDiagnosisInfo()
        {
            ((Menu)MainMenu.Current).Show(false, false);        //Hide the command menu for calling the modem diagnosis

            _mainWindow.RequestActivation();
            LogManager.WriteLine("[Activation::DisplayModemDiagnosisInfo] Start modem diagnosis");

            MenuManager.Instance.HMIPanel.KeyUp += new KeyEventHandler(OnKeyUpModemDiagnosisSim);
        }
        #endregion DisplayModemDiagnosisInfo

        #region OnKeyUpModemDiagnosisSim
        public void OnKeyUpModemDiagnosisSim(object sender, KeyEventArgs e)
        {
            LogManager.WriteLine("[Activation::DisplayModemDiagnosisInfo] SIM Diagnosis " + e.Key);
            switch (e.Key)
            {
                case Key.Edit: //Down Key
                case Key.Touch: //TEL Key
                    string strSimStatus = RetrieveSIMStatus();
                    _mainWindow.RequestActivation();
                    //New Code to display in multiline if very long string
                    DisplayMessage messageObj = new DisplayMessage();
                    DisplayConfig configObj1 = new DisplayConfig(InformationLayoutType.MultiLine1);
                    messageObj.Configs.Add(configObj1);
                    configObj1.Lines.Add(new DisplayLine(strSimStatus));
                    messageObj.TryWrite();
                    //End

                    MenuManager.Instance.HMIPanel.KeyUp -= new KeyEventHandler(OnKeyUpModemDiagnosisSim);

                    // Taking some delay before reading out the next SIM, Carrier, Signal value
                    System.Threading.Thread.Sleep(500);

                    //Now register the next key press event
                    MenuManager.Instance.HMIPanel.KeyUp += new KeyEventHandler(OnKeyUpModemDiagnosisNextStep);
                    break;

                // Key HF: HIDE 
                case Key.Back:
                    MenuManager.Instance.HMIPanel.KeyUp -= new KeyEventHandler(OnKeyUpModemDiagnosisSim);
                    _mainWindow.Hide();
                    _bKeyHandlerLoaded = false;
                    break;

                //Any other key: no action
                default:
                    break;

            }
        }
        #endregion OnKeyUpModemDiagnosisSim

        #region RetrieveSIMStatus
        private static string RetrieveSIMStatus()
        {
            string networkStatus;
            SimState simState = SimStatus.Value;
            switch (simState)
            {
                case SimState.Ready:
                    networkStatus = "SIM: OK";
                    break;

                default:
                    networkStatus = ((SimState)SimStatus.Value).ToString();
                    break;
            }
            return networkStatus;
        }
        #endregion RetrieveSIMStatus

        #region OnKeyUpModemDiagnosisNextStep
        private void OnKeyUpModemDiagnosisNextStep(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Up Key
                case Key.ChannelUp:
                    _iModemDiagNextStep++;
                    NextStepModemDiag();
                    break;

                // Key HF: HIDE 
                case Key.Back:
                    _mainWindow.Hide();
                    _iModemDiagNextStep = 0;
                    _bKeyHandlerLoaded = false;
                    MenuManager.Instance.HMIPanel.KeyUp -= new KeyEventHandler(OnKeyUpModemDiagnosisNextStep);
                    ((Menu)MainMenu.Current).Show(false, false);
                    break;

                default:
                    break;
            }
        }
        #endregion OnKeyUpModemDiagnosisNextStep

        #region NextStepModemDiag
        private void NextStepModemDiag()
        {
            Display displayObj = Display.Instance;
            DisplayMessage msg = new DisplayMessage();
            DisplayConfig confg = new DisplayConfig(InformationLayoutType.MultiLine1);
            PhoneAppDialer phonenAppObj = PhoneAppDialer.Value;
            NetworkStatus networkStatusObj = phonenAppObj.GetPhoneNetworkStatus(Device.Cellphone);

            switch (_iModemDiagNextStep)
            {
                //This step gives the status of the carrier provider
                case 1:
                    //Re-Activate POTR to ensure modemdiagnosis results are displayed on-screen
                    _mainWindow.RequestActivation();
                    msg.Configs.Add(confg);
                    confg.Lines.Add(new DisplayLine(networkStatusObj.CarrierName));
                    msg.TryWrite();
                    break;

                //This step prepares for displaying signal strength
                case 2:
                    //Re-Activate POTR to ensure modemdiagnosis results are displayed on-screen
                    _mainWindow.RequestActivation();

                    string strSignal = "SIG:";
                    msg.Configs.Add(confg);
                    strSignal = CalculateSignalStrength(networkStatusObj, strSignal);

                    confg.Lines.Add(new DisplayLine(strSignal));
                    msg.TryWrite();
                    break;

                //Once the last key pressed is received, stop the execution of this method
                case 3:
                    MenuManager.Instance.HMIPanel.KeyUp -= new KeyEventHandler(OnKeyUpModemDiagnosisNextStep);
                    _iModemDiagNextStep = 0;
                    _bKeyHandlerLoaded = false;
                    displayObj.PlayBeep();
                    //Added for auto-hiding POTR once the result is displayed
                    ((Menu)MainMenu.Current).Show(false, true);
                    _mainWindow.Hide();
                    break;
                default:
                    break;
            } //End of switch(_iModemDiagNextStep)
        }
        #endregion NextStepModemDiag

        #region CarrierInfo
        /// <summary>
        /// Returns the carrier name
        /// </summary>
        public static string CarrierInfo
        {
            get
            {
                string carrierName = "";
                try
                {
                    // Phone Network Status
                    PhoneAppDialer phonenAppObj = PhoneAppDialer.Value;
                    NetworkStatus networkStatusObj = phonenAppObj.GetPhoneNetworkStatus(Device.Cellphone);
                    carrierName = networkStatusObj.CarrierName;
                }
                catch (Exception ex)
                {
                    LogManager.WriteLine("[Activation::CarrierInfo] Exception " + ex.Message);
                }
                return carrierName;
            }
        }
        #endregion

        #region GSMSignalStrength
        public static int GSMSignalStrength
        {
            get
            {
                string iSignal = "";

                try
                {
                    // Phone Network Status
                    PhoneAppDialer phonenAppObj = PhoneAppDialer.Value;
                    NetworkStatus networkStatusObj = phonenAppObj.GetPhoneNetworkStatus(Device.Cellphone);

                    iSignal = CalculateSignalStrength(networkStatusObj, "");

                }
                catch (Exception ex)
                {
                    LogManager.WriteLine("[Activation::GSMSignalStrength] Exception " + ex.Message);
                }

                if (string.IsNullOrEmpty(iSignal))
                    return 0;
                else
                    return iSignal.Length;
            }
        }
        #endregion

        #region CalculateSignalStrength
        /// <summary>
        /// Appends to the given string a number of 'X' matching the signal strength.
        /// </summary>
        /// <param name="networkStatus">Phone network status</param>
        /// <param name="strSignal">Prefix of the signal string</param>
        /// <returns>The prefix followed by the signal bars</returns>
        private static string CalculateSignalStrength(NetworkStatus networkStatus, string strSignal)
        {
            //Convert signal strength to equivalent number of 'X' for display in HMI
            switch (networkStatus.SignalStrength)
            {
                case SignalStrength.Unknown:
                    strSignal += "X";
                    break;
                case SignalStrength.Poor:
                    strSignal += "XX";
                    break;
                case SignalStrength.Fair:
                    strSignal += "XXX";
                    break;
                case SignalStrength.Good:
                    strSignal += "XXXX";
                    break;
                case SignalStrength.Excellent:
                case SignalStrength.Strong:
                    strSignal += "XXXXX";
                    break;
            }//End of switch(networkStatus.SignalStrength)

            return strSignal;
        }
        #endregion

        #endregion ModemDiagnosis

        #endregion Key
        #endregion Voice Services Menu

        #region System Information

        public string POTRApplicationVersion
        {
            get
            {
                try
                {
                    char[] delimiters = { ',', '"', '=' };
                    string[] strVersion;
                    Type type = typeof(POTRApplication);
                    Assembly myAsm = type.Assembly;
                    string sAssembly = myAsm.FullName;
                    strVersion = sAssembly.Split(delimiters);
                    return strVersion[2];
                }
                catch
                {
                    LogManager.WriteLine("[Activation::GetPOTRApplicationVersion] Cannot retrieve assembly version");
                    return "";
                }
            }
        }

        public string SWVerInfo
        {
            get
            {
                StringBuilder infoCat = new StringBuilder("");

                string strBuildNo = BuildNumber;
                if (!string.IsNullOrEmpty(strBuildNo))
                    infoCat.Append(strBuildNo);
                
                string strBuildType = BuildType;
                if (!string.IsNullOrEmpty(strBuildType))
                {
                    if (infoCat.Length > 0)
                        infoCat.Append("_");
                    infoCat.Append(strBuildType);
                }
                
                string strApplicationVersion = POTRApplicationVersion;
                if (!string.IsNullOrEmpty(strApplicationVersion))
                {
                    if (infoCat.Length > 0)
                        infoCat.Append("_");
                    infoCat.Append(strApplicationVersion);
                }

                string strPackageVersion = InfoManager.GetVer;
                if (!string.IsNullOrEmpty(strPackageVersion))
                {
                    if (infoCat.Length > 0)
                        infoCat.Append("_");
                    infoCat.Append(strPackageVersion);
                }
                
                return infoCat.ToString();
            }
        }

        public string BuildNumber
        {
            get
            {
                string str = "";
                try
                {
                    str = ManageBuildInfoService.GetImageVersion().ToString();
                }
                catch (Exception ex)
                {
                    LogManager.WriteLine("[Activation::BuildNumber] Exception: " + ex.Message);
                    if(VprManager.Instance.Device == "HEAVY")
                        str = "8115";
                }
                return str;
            }
        }

        public string BuildType
        {
            get
            {
                string str = "";
                try
                {
                    str = ManageBuildInfoService.GetImageType();
                }
                catch (Exception ex)
                {
                    LogManager.WriteLine("[Activation::BuildType] Exception: " + ex.Message);
                    try
                    {
                        object regBuildType = new object();
                        RegistryMgr.ReadRegistry(Registry.LocalMachine, @"Software\Microsoft\Automotive\CurrentVersion", "ImageType", out regBuildType);
                        if ((regBuildType != null) && (!string.IsNullOrEmpty((string)regBuildType)))
                            str = (string)regBuildType;
                    }
                    catch
                    {
                        str = "";
                    }
                }

                return str;
            }
        }
        #endregion System Information

        #region Utility
        public void DisplayConfiguration()
        {
            try
            {
                LogManager.WriteLine("[Activation::DisplayConfiguration] ------ BEGIN -------");
                LogManager.WriteLine("POTR Version: " + SWVerInfo);

                // Displaying Application Thresholds
                foreach (KeyValuePair<string, object> threshold in CalibrationManager.Instance.Current.ParametersThresholds)
                {
                    LogManager.WriteLine(threshold.Key + ": " + (long)threshold.Value);
                }
                LogManager.WriteLine("[Activation::DisplayConfiguration]  -------------------------");

                // Displaying onboard sampling triggers parameters
                Type type = typeof(CalibTriggerSamplingParameters);
                System.Reflection.FieldInfo[] fieldInfo = type.GetFields();
                foreach (System.Reflection.FieldInfo field in fieldInfo)
                {
                    if (field.GetValue(CalibrationManager.Instance.Current.ParametersTrigger) != null)
                    {
                        LogManager.WriteLine("[Activation::DisplayConfiguration]" + field.Name + ": " + field.GetValue(CalibrationManager.Instance.Current.ParametersTrigger));
                    }
                    else
                    {
                        LogManager.WriteLine("[Activation::DisplayConfiguration]" + field.Name + ": " + "INVALID!!");
                    }
                }
                LogManager.WriteLine("[Activation::DisplayConfiguration]  -------------------------");

                // Displaying onboard parameters
                type = typeof(AppParametersStruct);
                fieldInfo = type.GetFields();
                foreach (System.Reflection.FieldInfo field in fieldInfo)
                {
                    if (field.GetValue(CalibrationManager.Instance.Current.ParametersOnBoardApplication) != null)
                    {
                        LogManager.WriteLine("[Activation::DisplayConfiguration]" + field.Name + ": " + field.GetValue(CalibrationManager.Instance.Current.ParametersOnBoardApplication));
                    }
                    else
                    {
                        LogManager.WriteLine("[Activation::DisplayConfiguration]" + field.Name + ": " + "INVALID!!");
                    }
                }
                LogManager.WriteLine("[Activation::DisplayConfiguration] ------ END -------");
            }
            catch (Exception exp)
            {
                LogManager.WriteLine("[Activation::DisplayConfiguration] Cannot print configuration  data:" + exp.Message.ToString());
            }
        }

        private void DisplayTxt(string txtDisplay)
        {
            if (txtDisplay != null)
            {
                _mainWindow.RequestActivation();
                DisplayMessage msg = new DisplayMessage();

                DisplayConfig config = new DisplayConfig(InformationLayoutType.MultiLine1);
                msg.Configs.Add(config);
                config.Lines.Add(new DisplayLine(txtDisplay));

                msg.TryWrite();
            }
        }
        #endregion Utility

        #region Calibration
        private void OnCalibrationUpdated(CalibrationParametersStruct oldCalibration)
        {
            // Update Services Menu
            UpdateServicesMenu();
        }

        private void UpdateServicesMenu()
        {
            if (!IsActivated)
            {
                RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "ServicesMenuPB", "PotrServicesMenuPB.xml");
                RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "ServicesMenuPBActive", ";");
            }
            else
            {
                bool bVDLogging = false;
                bool bVPRSending = false;

                // Data logging
                if (((CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerTimeBased != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerDistanceBased != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerDriverActivityChange != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerEngineOff != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerEngineOn != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.VPRTriggerTachoChange != 0)))
                {
                    bVDLogging = true;
                    bVPRSending = true;
                }

                // Tracking 
                if (((CalibrationManager.Instance.Current.ParametersTrigger.PositionTriggerTimeBased != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.PositionTriggerTachoChange != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.PositionTriggerEngineOn != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.PositionTriggerEngineOff != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.PositionTriggerDistanceBased != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.PositionTriggerDriverActivityChange != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.SendTriggerTimeBased != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.SendTriggerTachoChange != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.SendTriggerEngineOn != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.SendTriggerEngineOff != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.SendTriggerDistanceBased != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.SendTriggerKeyOn != 0) ||
                    (CalibrationManager.Instance.Current.ParametersTrigger.SendTriggerDriverStatusChange != 0)))
                {
                    bVPRSending = true;
                }

                // Retrieve current list of services
                string strServicesActive;
                object regMask = new object();
                RegistryMgr.ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "ServicesMenuPBActive", out regMask);
                if ((regMask != null) && (!string.IsNullOrEmpty((string)regMask)))
                {
                    try
                    {
                        strServicesActive = (string)regMask;
                    }
                    catch
                    {
                        strServicesActive = string.Empty;
                    }
                }
                else
                    strServicesActive = string.Empty;


                // Start building new list...
                string[] strMenus = strServicesActive.Split(';');
                StringBuilder sbNewMenu = new StringBuilder();

                if (bVDLogging)
                    sbNewMenu.Append("HMI_083_VehicleData;");

                if (bVPRSending)
                    sbNewMenu.Append("HMI_086_TrackingService;");

                foreach (string strMenu in strMenus)
                {
                    if (!string.IsNullOrEmpty(strMenu))
                        if ((strMenu != "HMI_086_TrackingService") && (strMenu != "HMI_083_VehicleData"))
                            sbNewMenu.Append(strMenu + ";");
                }

                if (sbNewMenu.Length == 0)
                    sbNewMenu.Append(';');

                RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "ServicesMenuPB", "PotrServicesMenuPB.xml");
                RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "ServicesMenuPBActive", sbNewMenu.ToString());
            }
        }
        #endregion
    }
}
