using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Automotive.Power;
using Microsoft.Automotive.Reliability;
using Microsoft.Automotive.Speech;
using Microsoft.Automotive.Windows;
using Fenvilia.Convergence.Logging;

namespace POTRApp
{
    /// <summary>
    /// The POTR application: starts the managers in the order they need each other,
    /// keeps the watchdog refreshed and counts down the menu activity time.
    /// </summary>
    public class POTRApplication : Microsoft.Automotive.Windows.Application
    {
        #region Members
        private const int WATCHDOG_PERIOD = 60000;
        private static WatchdogTimer _watchDog = null;

        /// <summary>
        /// Set to true to stop refreshing the watchdog: the unit reboots when it expires.
        /// </summary>
        public static bool StopWatchdogRefresh = false;

        /// <summary>
        /// Seconds a menu stays active with the key off (default and running counter).
        /// </summary>
        public static int tempoattivitamenu = 60;
        public static int TempoAttivitaMenu = 60;
        public static bool ThreadAttivitaMenuIsStarted = false;

        [DllImport("coredll.dll")]
        private static extern void GlobalMemoryStatus(ref MEMORYSTATUS lpBuffer);

        [DllImport("coredll.dll", EntryPoint = "GetDiskFreeSpaceExW", CharSet = CharSet.Unicode)]
        private static extern bool GetDiskFreeSpaceExCE(string lpDirectoryName, out ulong lpFreeBytesAvailableToCaller, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);
        #endregion

        // Main entry point
        static void Main(string[] args)
        {
            POTRApplication app = new POTRApplication();
            app.Run();
        }

        public POTRApplication()
        {
            MainWindow = new Window();
        }

        protected override void OnStartingUp(StartingUpCancelEventArgs e)
        {
            LogManager.Initialize("POTR", ModemManager.DeviceID, "POTR");
            LogManager.Start();
            LogManager.WriteLine("[POTRApplication::OnStartingUp] Starting POTR");

            SpeechService.Initialize();

            if (POTRApplicationParameters.EnableWatchdog)
            {
                try
                {
                    _watchDog = WatchdogTimer.Create("WDTimerPOTR", WATCHDOG_PERIOD, 10000, WatchdogTimer.Action.Reset, WatchdogTimer.OperatingZone.CarPC | WatchdogTimer.OperatingZone.OperatingSystem | WatchdogTimer.OperatingZone.ResumeFromSleep);
                    _watchDog.Start();
                    Thread watchDogRefreshingThread = new Thread(new ThreadStart(POTRApplication.WatchDogRefreshingThread));
                    watchDogRefreshingThread.IsBackground = true;
                    watchDogRefreshingThread.Start();
                }
                catch (Exception ex)
                {
                    LogManager.WriteLine("[POTRApplication::OnStartingUp] Error during WatchDog creation: " + ex.Message);
                }
            }

            // Every subscriber of ApplicationActivated is hooked before Activation starts checking.
            PowerStatesManager.Instance.Initialize();
            C3DateTime.Instance.OnStartingUp();
            MenuManager.Instance.OnStartingUp();
            Display.Instance.OnStartingUp();
            DriverHandling.Instance.OnStartingUp();
            Missions.Instance.OnStartingUp();
            Messages.Instance.OnStartingUp();
            LogManager.WriteLine("[POTRApplication::OnStartingUp] Modem " + ModemManager.ModemStatus);
            VprManager.Instance.Init();
            DM1Manager.InitDM1Manager();
            MenuManager.Instance.LoadActiveServicesMenu();
            Activation.Instance.OnStartingUp();

            LogManager.WriteLine("[POTRApplication::OnStartingUp] POTR started");
        }

        protected override void OnShuttingDown(ShuttingDownEventArgs e)
        {
            LogManager.WriteLine("[POTRApplication::OnShuttingDown] Shutting down POTR");
            PowerStatesManager.Instance.OnShuttingdown();
            if (_watchDog != null)
            {
                _watchDog.Stop();
                _watchDog.Dispose();
                _watchDog = null;
            }
            LogManager.Shutdown();
        }

        /// <summary>
        /// Periodic refresh of the watchdog, until StopWatchdogRefresh asks for a reboot.
        /// </summary>
        private static void WatchDogRefreshingThread()
        {
            while (_watchDog != null)
            {
                Thread.Sleep(WATCHDOG_PERIOD / 2);
                if (StopWatchdogRefresh)
                {
                    LogManager.WriteLine("[POTRApplication::WatchDogRefreshingThread] Refresh stopped: waiting for the watchdog reboot");
                    return;
                }
                WatchdogTimer watchDog = _watchDog;
                if (watchDog != null)
                    watchDog.Refresh();
            }
        }

        /// <summary>
        /// Counts down the time a menu stays active; when it runs out with the key off the unit goes back to sleep.
        /// </summary>
        public static void ThreadAttivitaMenu()
        {
            ThreadAttivitaMenuIsStarted = true;
            TempoAttivitaMenu = tempoattivitamenu;
            while (TempoAttivitaMenu > 0)
            {
                Thread.Sleep(1000);
                TempoAttivitaMenu--;
            }
            LogManager.WriteLine("[POTRApplication::ThreadAttivitaMenu] Menu activity time elapsed");
            TempoAttivitaMenu = tempoattivitamenu;
            ThreadAttivitaMenuIsStarted = false;
            if (!PowerStatesManager.Instance.IsKeyOn)
            {
                VprManager.Instance.SetActiveLoad(false);
                AutomotivePowerNotifications.SetKeyOffActivityEvent();
            }
        }

        public static MEMORYSTATUS GetMemoryStatus()
        {
            MEMORYSTATUS memStatus = new MEMORYSTATUS();
            memStatus.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUS));
            GlobalMemoryStatus(ref memStatus);
            return memStatus;
        }

        public static bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes)
        {
            return GetDiskFreeSpaceExCE(directoryName, out freeBytesAvailable, out totalNumberOfBytes, out totalNumberOfFreeBytes);
        }
    }
}
