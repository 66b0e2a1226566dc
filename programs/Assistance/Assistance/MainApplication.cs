using System;
using System.Threading;
using Microsoft.Automotive.Display;
using Microsoft.Automotive.Shell;
using Microsoft.Automotive.Windows;
using Microsoft.Automotive.Windows.Controls;
using Microsoft.Automotive.Windows.Input;
using Fenvilia.Convergence.Logging;
using BRARITIA.Utils;
using BRARITIA.Diagnostic;

namespace Assistance
{
    public class MainApplication : Microsoft.Automotive.Windows.Application
    {
        public const string APPLICATION_NAME = "Assistance";
        public const int MENU_ASSISTANCE = 90; // main menu item: assistance request
        public const int MENU_DOSSIERS = 91; // main menu item: dossier list (Up/Down browse)

        private static string _OwnerPhoneNumber = "";
        private Window _mainWindow;

        public static string OwnerPhoneNumber
        {
            get { return _OwnerPhoneNumber; }
        }

        // odometer when VDHR is missing: last good value of the CAN (or registry)
        public static double LoadOdometer()
        {
            return DM1Collector.BestOdometer;
        }

        static void Main()
        {
            new MainApplication().Run();
        }

        protected override void OnStartingUp(StartingUpCancelEventArgs e)
        {
            LoadApplicationParameters();
            ModemManager.Init(DiagnosticParameters.SMS_CODE, APPLICATION_NAME);
            Activation.Instance.Init(APPLICATION_NAME);
            C3DateTime.Instance.InitC3DateTime(APPLICATION_NAME);
            PowerEventDispatcher.Init();
            DM1Collector.Start(APPLICATION_NAME);
            MyDriverDistraction.Init();
            DriverInfo.Init();
            DriverInfo.OnDriverCardRead += new DriverInfo.DriverIDReadEventHandler(DriverInfo_OnDriverCardRead);

            AssistanceStateMachine.Init();
            AssistanceStateMachine.Restore();
            AssistanceStateMachine.StatusChanged += new StatusChangedEventHandler(AssistanceStateMachine_StatusChanged);
            AssistanceStateMachine.ETAreceived += new ETAreceivedEventHandler(AssistanceStateMachine_ETAreceived);
            AssistanceStateMachine.DossierClosedReceived += new DossierClosedReceivedEventHandler(AssistanceStateMachine_DossierClosedReceived);
            AssistanceStateMachine.RecallInvoked += new RecallInvokedEventHandler(AssistanceStateMachine_RecallInvoked);

            _mainWindow = new Window();
            NonVisualPanel panel = new NonVisualPanel();
            panel.KeyDown += new KeyEventHandler(panel_KeyDown);
            _mainWindow.Content = panel;
            MainWindow = _mainWindow;
            AddMenuItem(MENU_ASSISTANCE, "Assistance", new MenuItemEventHandler(assistance_Click));
            AddMenuItem(MENU_DOSSIERS, "Dossiers", new MenuItemEventHandler(dossiers_Click));
        }

        protected override void OnShuttingDown(ShuttingDownEventArgs e)
        {
            CANGrabber.Instance.Dispose(); // ends the CAN acquisition thread
        }

        private void LoadApplicationParameters()
        {
            try
            {
                ParameterManager.LoadParameters(System.IO.Path.Combine(StartingDirectory, "Assistance.config"));
                ParameterManager.FillParameters(typeof(UtilsParameters));
                ParameterManager.FillParameters(typeof(ANSParameters));
                _OwnerPhoneNumber = ParameterManager.GetValue("OwnerPhoneNumber");
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[MainApplication::LoadApplicationParameters] Exception: " + ex.Message);
            }
        }

        private static void AddMenuItem(int id, string text, MenuItemEventHandler handler)
        {
            MenuItem item = new MenuItem(id, text);
            item.Click += handler;
            MainMenu.Current.MenuItems.Add(item);
        }

        private static void Show(string text)
        {
            DisplayMessage message = new DisplayMessage();
            DisplayConfig config = new DisplayConfig(InformationLayoutType.SingleCentered);
            config.Lines.Add(new DisplayLine(text));
            message.Configs.Add(config);
            message.TryWrite();
        }

        // user's actions only when not driving
        private static bool Allowed()
        {
            if (MyDriverDistraction.IsDistracted)
            {
                Show("Not available while driving");
                return false;
            }
            return true;
        }

        private void assistance_Click(object sender, MenuItemEventArgs e)
        {
            if (!Allowed())
                return;
            if (AssistanceStateMachine.IsRunning)
            {
                Show("Assistance request running");
                return;
            }
            AssistanceStateMachine.UseNumber = DriverInfo.IsDriverIDValid && DriverInfo.DriverNumber != "";
            AssistanceStateMachine.Status = States.Idle;
            Thread request = new Thread(new ThreadStart(AssistanceStateMachine.StartAssistance));
            request.IsBackground = true;
            request.Start();
        }

        private void dossiers_Click(object sender, MenuItemEventArgs e)
        {
            if (!Allowed())
                return;
            _mainWindow.RequestActivation();
            ShowDossier(DossierManager.LastDossier);
        }

        private void panel_KeyDown(object sender, KeyEventArgs e)
        {
            if (!Allowed())
                return;
            if (e.Key == Key.Down)
                ShowDossier(DossierManager.NextDossier);
            else if (e.Key == Key.Up)
                ShowDossier(DossierManager.PreviousDossier);
        }

        private static void ShowDossier(string dossier)
        {
            Show(dossier == null ? "No dossier" : "Dossier " + dossier);
        }

        private void AssistanceStateMachine_StatusChanged(States PreviousStatus, States ActualStatus)
        {
            ErrorCode error = AssistanceStateMachine.LastError;
            if (ActualStatus == States.End && (error == ErrorCode.OK || error == ErrorCode.NO_TEL))
                Show("Assistance " + error + " " + AssistanceStateMachine.Success + " dossier " + DossierManager.LastDossier);
            else if (ActualStatus == States.End)
                Show("Assistance " + error);
            else if (ActualStatus != PreviousStatus)
                Show("Assistance " + ActualStatus);
        }

        private void AssistanceStateMachine_ETAreceived(DateTime EstimatedTimeOfArrival, bool DossierKnown)
        {
            Show("ETA " + EstimatedTimeOfArrival.ToString("yyyy-MM-dd HH:mm") + " dossier " + DossierManager.LastDossier);
        }

        private void AssistanceStateMachine_DossierClosedReceived(string Dossier)
        {
            Show("Dossier " + Dossier + " closed");
        }

        private void AssistanceStateMachine_RecallInvoked(string Dossier)
        {
            Show("Recall dossier " + Dossier);
        }

        private void DriverInfo_OnDriverCardRead(string driverID)
        {
            if (DriverInfo.IsDriverIDValid)
                Show("Driver " + driverID + " phone " + DriverInfo.GetPhoneNumber(driverID));
        }
    }
}
