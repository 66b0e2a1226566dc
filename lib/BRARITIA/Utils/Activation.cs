/*
 * Tracks whether the application, identified by the name passed to Init, is activated, through one
 * lazily created instance. Init stores the name and calls StartCheckingForActivation. That method
 * either treats the application as active at once, raising ApplicationActivated and recording the
 * active state, or starts a background thread that polls the activation manager every five
 * seconds. ActivateApplication and DeactivateApplication change the state directly; deactivation
 * records the disabled state and then restarts checking. The class also exposes static
 * phone-network readings and the calling assembly's version.
 */
using System;
using System.Reflection;
using System.Threading;
using Fenvilia.Convergence.Logging;
using Microsoft.Automotive.Telephony;

namespace BRARITIA.Utils
{
    /// <summary>
    /// Gestione dell'attivazione dell'applicazione
    /// </summary>
    public sealed class Activation
    {
        public delegate void ApplicationActivatedEventHandler(EventArgs e);
        public delegate void ApplicationDeactivatedEventHandler(EventArgs e);

        /// <summary>
        /// Created on the first read of Instance and reused by every later read.
        /// </summary>
        private static Activation _Instance;
        /// <summary>
        /// Holds the most recently started polling thread; StartCheckingForActivation creates a new
        /// one each time it finds the application inactive.
        /// </summary>
        private Thread _PollingThread;
        public object __sender;

        private bool _bIsActivated = false;
        /// <summary>
        /// Only KillCheckingForActivationThread sets this and nothing here clears it, so any
        /// polling thread started afterwards exits after its first check.
        /// </summary>
        private bool _bTerminateCheckUsbThread = false;
        private string _AppName = string.Empty;

        public event ApplicationActivatedEventHandler ApplicationActivated;
        public event ApplicationDeactivatedEventHandler ApplicationDeactivated;

        public string AppName
        {
            get { return _AppName; }
        }

        public static Activation Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new Activation();
                }
                return _Instance;
            }
        }

        private Activation()
        {
        }

        /// <summary>
        /// Must run before the activation methods, because they all pass _AppName to the activation
        /// manager.
        /// </summary>
        public void Init(string AppName)
        {
            _AppName = AppName;
            StartCheckingForActivation();
        }

        public bool IsActivated
        {
            get { return _bIsActivated; }
        }

        /// <summary>
        /// The disabled state is always recorded, but ApplicationDeactivated is raised only when
        /// the flag was set. In every case, even after a logged exception, checking restarts: the
        /// activation manager is queried again and a new polling thread starts if it reports
        /// inactive.
        /// </summary>
        public void DeactivateApplication()
        {
            EventArgs args = new EventArgs();
            try
            {
                Fenvilia.Convergence.ActivationManager.ActivationManager.SetDisabledState(_AppName);
                if (_bIsActivated)
                {
                    _bIsActivated = false;
                    if (ApplicationDeactivated != null)
                        ApplicationDeactivated(args);
                }
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[Activation::DeactivateApplication] Exception: " + e.Message);
            }
            StartCheckingForActivation();
        }

        /// <summary>
        /// Does nothing when already activated. The flag is set before the event fires and
        /// SetActiveState runs after it. A handler exception therefore leaves the flag set, skips
        /// SetActiveState, and is only logged.
        /// </summary>
        public void ActivateApplication()
        {
            EventArgs args = new EventArgs();
            try
            {
                if (!_bIsActivated)
                {
                    _bIsActivated = true;
                    if (ApplicationActivated != null)
                        ApplicationActivated(args);
                    Fenvilia.Convergence.ActivationManager.ActivationManager.SetActiveState(_AppName);
                }
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[Activation::ActivateApplication] Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Only sets the flag the polling loop tests. The thread sees it at its next loop check,
        /// within about five seconds, and is not joined here.
        /// </summary>
        public void KillCheckingForActivationThread()
        {
            _bTerminateCheckUsbThread = true;
        }

        public void StartCheckingForActivation()
        {
            // A throwing query counts as inactive, so the result is a polling thread rather than
            // an exception reaching the caller.
            try
            {
                if (UtilsParameters.ApplicationAlwaysActive)
                    _bIsActivated = true;
                else
                    _bIsActivated = Fenvilia.Convergence.ActivationManager.ActivationManager.IsActive(_AppName);
            }
            catch
            {
                _bIsActivated = false;
            }

            // Inactive: polling runs in the background so the caller is not blocked, and
            // IsBackground lets the process end while it waits.
            if (!_bIsActivated)
            {
                _PollingThread = new Thread(new ThreadStart(StartThreadUsbKey));
                _PollingThread.IsBackground = true;
                _PollingThread.Start();
            }
            else
            {
                EventArgs args = new EventArgs();
                LogManager.WriteLine("[Activation::StartCheckingForActivation] Application already activated");
                _bIsActivated = true;
                // The handler exception is caught on its own so SetActiveState below still runs,
                // unlike in ActivateApplication.
                try
                {
                    if (ApplicationActivated != null)
                        ApplicationActivated(args);
                }
                catch (Exception e)
                {
                    LogManager.WriteLine("[Activation::StartCheckingForActivation] Exception: " + e.Message);
                }
                Fenvilia.Convergence.ActivationManager.ActivationManager.SetActiveState(_AppName);
            }
        }

        /// <summary>
        /// Queries the activation manager, then queries again every five seconds until it reports
        /// active or the kill flag is set. When activation is found, this method only updates
        /// IsActivated and logs; it neither raises ApplicationActivated nor calls SetActiveState.
        /// </summary>
        private void StartThreadUsbKey()
        {
            _bIsActivated = Fenvilia.Convergence.ActivationManager.ActivationManager.IsActive(_AppName);
            while (!_bIsActivated && !_bTerminateCheckUsbThread)
            {
                LogManager.WriteLine("[Activation::StartThreadUsbKey] Waiting for activation");
                // A thread joining itself cannot complete, so this waits out the full five seconds
                // like a sleep.
                Thread.CurrentThread.Join(5000);
                _bIsActivated = Fenvilia.Convergence.ActivationManager.ActivationManager.IsActive(_AppName);
            }
            if (!_bTerminateCheckUsbThread)
                LogManager.WriteLine("[Activation::StartThreadUsbKey] Activated !!!");
        }

        /// <summary>
        /// Returns the carrier name from the embedded device's network status, or an empty string
        /// when the query throws.
        /// </summary>
        public static string CarrierInfo
        {
            get
            {
                string carrier = "";
                try
                {
                    PhoneAppDialer dialer = PhoneAppDialer.Value;
                    NetworkStatus status = dialer.GetPhoneNetworkStatus(Device.Embedded);
                    carrier = status.CarrierName;
                }
                catch (Exception e)
                {
                    LogManager.WriteLine("[Activation::CarrierInfo] Exception " + e.Message);
                }
                return carrier;
            }
        }

        /// <summary>
        /// Turns the signal level into a bar count from 0 to 5 by taking the length of the X string
        /// CalculateSignalStrength builds. For example, Fair gives "XXX", so 3. An exception, or a
        /// level the switch does not list, gives an empty string and 0.
        /// </summary>
        public static int GSMSignalStrength
        {
            get
            {
                string strSignal = "";
                try
                {
                    PhoneAppDialer dialer = PhoneAppDialer.Value;
                    NetworkStatus status = dialer.GetPhoneNetworkStatus(Device.Embedded);
                    strSignal = CalculateSignalStrength(status, "");
                }
                catch (Exception e)
                {
                    LogManager.WriteLine("[Activation::GSMSignalStrength] Exception " + e.Message);
                }
                if (string.IsNullOrEmpty(strSignal))
                    return 0;
                return strSignal.Length;
            }
        }

        /// <summary>
        /// Appends one to five X marks according to the level; VeryGood and Excellent both give
        /// five, and any other level leaves strSignal unchanged.
        /// </summary>
        private static string CalculateSignalStrength(NetworkStatus networkStatus, string strSignal)
        {
            switch (networkStatus.SignalStrength)
            {
                case SignalStrength.VeryWeak:
                    strSignal += "X";
                    break;
                case SignalStrength.Weak:
                    strSignal += "XX";
                    break;
                case SignalStrength.Fair:
                    strSignal += "XXX";
                    break;
                case SignalStrength.Good:
                    strSignal += "XXXX";
                    break;
                case SignalStrength.VeryGood:
                case SignalStrength.Excellent:
                    strSignal += "XXXXX";
                    break;
            }
            return strSignal;
        }

        /// <summary>
        /// GetCallingAssembly resolves to the assembly whose code called this getter, so the
        /// version reported depends on the caller; any failure yields an empty string.
        /// </summary>
        public string SWVerInfo
        {
            get
            {
                string version = "";
                try
                {
                    version = Assembly.GetCallingAssembly().GetName().Version.ToString();
                }
                catch
                {
                    version = "";
                }
                return version;
            }
        }
    }
}
