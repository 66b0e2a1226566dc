/*
 * Queues outbound text payloads, saves the queue as XML under a folder named after the
 * application, and posts each entry over HTTP to UtilsParameters.URICC through a GPRS connection
 * that this class opens and closes itself. Init must run first: it sets the application name used
 * in the queue file path, reads the device ID from the service credentials, registers SMS
 * interception rules on the embedded phone and hooks the shutdown notification. StartSendingThread
 * reloads any saved queue, starts a background loop that connects, drains the queue and retries
 * failed entries, and starts a ten-second timer that raises GSM error events. Producers call
 * PutStringIntoSendQueue from any thread, and one Mutex guards the queue list and its saved file.
 * Incoming SMS, server responses, and connection, web and GSM conditions reach subscribers through
 * static events raised on whichever thread detects them.
 */
#region References

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Automotive.CommunicationServices;
using Microsoft.Automotive.Crypto;
using Microsoft.Automotive.Telephony;
using Fenvilia.Convergence.Logging;
using Microsoft.Automotive;
using System.Xml.XPath;
using POTRApp;

#endregion

namespace BRARITIA.Utils
{
    /// <summary>
    /// All state is static, so there is one queue, one connection and one set of subscribers per
    /// process. Events are raised synchronously on the thread that detects the condition, such as
    /// the sending thread, the modem-check timer or the SMS notification. A slow subscriber
    /// therefore delays that thread.
    /// </summary>
    public static class ModemManager
    {
        #region Events handler declarations

        //TextSMS event
        public delegate void TextSmsReceivedEventHandler(TextSmsReceivedEventArgs e);

        //Binary SMS received event
        public delegate void SmsTriggerHappenedEventHandler(SmsTriggerHappenedEventArgs e);

        //Data received event
        public delegate void DataReceivedEventHandler(DataReceivedEventArgs e);

        //Web error present event
        public delegate void WebErrorPresentEventHandler(EventArgs e);

        //Web error not present event
        public delegate void WebErrorNotPresentEventHandler(EventArgs e);

        //GSM error present event
        public delegate void GSMErrorPresentEventHandler(EventArgs e);

        //GSM error not present event
        public delegate void GSMErrorNotPresentEventHandler(EventArgs e);

        //Connection established event
        public delegate void ConnectionEstablishedEventHandler(EventArgs e);

        #endregion

        #region Fields

        /// <summary>
        /// Set by Init and used to build the folder "\\" + name and the queue file "\\" + name +
        /// "\\SendQueue.xml". Persistence calls made before Init run with this still null.
        /// </summary>
        private static string ApplicationName;
        /// <summary>
        /// Counts consecutive failed GSM module resets while the connection reports
        /// WaitingForPhone. A successful reset sets it back to 0. Above 10, every further failure
        /// logs a reboot message.
        /// </summary>
        private static int _resetCount = 0;
        /// <summary>
        /// Built when the type initializes and rebuilt in Init from the current URICC value. It is
        /// the target of every POST made by SetHTTPHeaders and the address whose Basic credential
        /// gives the device ID.
        /// </summary>
        private static Uri uriCC = new Uri(UtilsParameters.URICC);
        /// <summary>
        /// Set to true when a send fails with TrustFailure. The next SendFirstElementInQueue
        /// installs the alternative certificate policy and clears the flag again.
        /// </summary>
        public static bool bErrorCertificate = false;
        /// <summary>
        /// Holds the NetworkDestination list that Connect indexes into. The static constructor adds
        /// exactly one entry.
        /// </summary>
        private static ArrayList _networkDestinationArray;
        /// <summary>
        /// Null means there is no connection object. Connect creates it and subscribes
        /// ConnectionStatusChanged, and ForceDisconnection drops it so that the next Connect builds
        /// a fresh one.
        /// </summary>
        private static Connection _GPRSConnection;
        /// <summary>
        /// Gates sending: the loop drains the queue only when this is true. It is written by
        /// ConnectionStatusChanged, Connect, Disconnect and ForceDisconnection, so it can briefly
        /// disagree with the connection's own Status.
        /// </summary>
        private static bool _bConnected;
        /// <summary>
        /// True while EmptySendingQueue is working. It covers the gap where the last entry has
        /// already left the list but its HTTP exchange is still running.
        /// </summary>
        private static bool _bIsDataPending = false;
        /// <summary>
        /// Guards StartSendingThread against a second loop, and lets PutStringIntoSendQueue start
        /// the loop on demand. It is cleared by StopSendingThread, by a failed start, and when the
        /// loop exits normally.
        /// </summary>
        private static bool _IsSendingThreadRunning = false;
        /// <summary>
        /// Index into _networkDestinationArray used by Connect. It is not reassigned anywhere in
        /// this class, so the single destination at index 0 is always used.
        /// </summary>
        private static int _networkDestinationIndex = 0;
        /// <summary>
        /// Filled once, by the first successful Init, with the user name of the Basic credential
        /// for uriCC.
        /// </summary>
        private static string _DeviceID = "";
        /// <summary>
        /// ArrayList of DataToSendStruct. The head (index 0) is sent next. Additions and removals
        /// happen under _mutSending, and every change is followed by SaveSendingQueue so the file
        /// mirrors the list.
        /// </summary>
        private static ArrayList _QueueDataToSend;
        /// <summary>
        /// Pause in milliseconds between two consecutive sends inside one drain, applied only when
        /// more entries remain.
        /// </summary>
        private static int _iInterPacketSendingTime = 5000;
        /// <summary>
        /// Counts sending-loop iterations that find the connection in WaitingConnection. Every 10th
        /// consecutive one forces a disconnection, and any other status resets it to 0.
        /// </summary>
        private static int _iWaitForConnCounter = 0;
        /// <summary>
        /// Records how many entries the queue held right after LoadSendingQueue read the saved
        /// file, or 0 when there was no file.
        /// </summary>
        private static int _LoadedSendingQueueSize = 0;
        /// <summary>
        /// The single SMS account that owns the interception rules added by Init. SendTextSMS uses
        /// a separate account instance.
        /// </summary>
        private static SmsAccount _EmbeddedPhone;
        /// <summary>
        /// The most recently created rule. The array overload of Init overwrites it on each pass,
        /// so only the last rule stays referenced here; every rule still stays registered on
        /// _EmbeddedPhone.
        /// </summary>
        private static SmsRule _Rule;
        /// <summary>
        /// Guards _QueueDataToSend and the saved file. A Mutex can be re-acquired by the thread
        /// that already owns it. This lets SaveSendingQueue, which waits and releases on its own,
        /// be called by methods that already hold the lock. Each WaitOne must still be matched by
        /// one ReleaseMutex on the same thread.
        /// </summary>
        private static Mutex _mutSending = new Mutex();
        private static Thread _TxThread;
        /// <summary>
        /// Exit condition of the sending loop, checked once per iteration. It is set by
        /// StopSendingThread and OnShutdown, and cleared by StartSendingThread before the new
        /// thread starts.
        /// </summary>
        private static bool _bStopThread = false;
        /// <summary>
        /// Ten-second timer that runs ModemCheckCallback. StartModemCheck creates it and
        /// StopModemCheck stops and disposes it.
        /// </summary>
        private static System.Threading.Timer _TimerModemCheck;
        /// <summary>
        /// Environment.TickCount in milliseconds at the last modem check that did not report
        /// WaitingForPhone. It is the start of the interval compared against GSMErrorTimeout.
        /// </summary>
        private static int _iStartingTick;
        /// <summary>
        /// TickCount taken at the latest modem check. It is the end of the interval measured from
        /// _iStartingTick.
        /// </summary>
        private static int _iCurrentTick;
        private static bool _bSendSMSQueueFull = true;
        /// <summary>
        /// Makes both Init overloads run their setup once. Later calls only log.
        /// </summary>
        private static bool _bIsInitialized = false;
        /// <summary>
        /// True only while InterceptMessageHandler is processing a message, and exposed as
        /// IsHandlingIncomingSMS.
        /// </summary>
        private static bool _keepAliveNeeded = false;
        /// <summary>
        /// Read by the sending loop after each drain. When true, the link is released after sending
        /// instead of being kept up.
        /// </summary>
        private static bool _bDisconnectAfterSending = true;
        /// <summary>
        /// Thirty-second timer started by OnApplicationActivated that logs the paired phone status.
        /// It is disposed in OnApplicationDeactivated.
        /// </summary>
        private static System.Threading.Timer _checkPairedPhoneStatusTimer = null;

        #endregion

        /// <summary>
        /// Runs once before any member of the class is used, after field initializers such as
        /// uriCC. It creates the empty queue, the one-entry destination list and the embedded-phone
        /// SMS account, so these exist even before Init is called.
        /// </summary>
        static ModemManager()
        {
            _QueueDataToSend = new ArrayList();  // Send queue

            _networkDestinationArray = new ArrayList();

            // This fixed GUID identifies the network destination. Because _networkDestinationIndex
            // stays 0, every Connection created by Connect targets this entry.
            _networkDestinationArray.Add(
                new NetworkDestination(
                    new Guid("436EF144-ABCD-4863-A041-8F905A62C572")));

            _EmbeddedPhone = new SmsAccount(SmsProviderType.EmbeddedPhone);
        }

        #region Properties

        //DeviceID property
        public static string DeviceID
        {
            // Empty until Init has read the credential user name.
            get { return _DeviceID; }
        }

        //Connection state
        public static bool IsConnected
        {
            get { return _bConnected; }
        }

        //Check if there are data left to be sent
        public static bool IsDataPending
        {
            // Reports pending data in two cases: entries still in the list, or a drain in progress
            // whose current entry has already been removed from the list. For example, while the
            // last entry is being posted, Count is 0 but this still returns true.
            get
            {
                if (_QueueDataToSend.Count > 0)
                    return true;

                if (_bIsDataPending)
                    return true;

                return false;
            }
        }

        //Check if modem is ready to send
        public static bool IsModemReadyToSend
        {
            // The SIM check comes first and fails for any state other than SimPresentAndReady. A
            // missing connection object, or any status other than ConnectionFailed and
            // NoPathToDestination (Disconnected included), still counts as ready. The property
            // answers whether a connection could be attempted, not whether one exists.
            get
            {
                // The SIM must be activated and inserted
                switch (SimStatus.Value)
                {
                    case SimState.SimPresentAndReady:

                        break;

                    default:
                        LogManager.WriteLine(
                            "[ModemManager::get_IsModemReadyToSend] SIM State not good: " +
                                SimStatus.Value.ToString());
                        return false;
                }

                // Check GPRS status
                if (_GPRSConnection != null)
                {                    
                    switch (_GPRSConnection.Status)
                    {
                        case ConnectionStatus.ConnectionFailed:
                        case ConnectionStatus.NoPathToDestination:

                            LogManager.WriteLine(
                                "[ModemManager::get_IsModemReadyToSend] GPRS State not good: " +
                                    _GPRSConnection.Status);
                            return false;
                    }
                }
           
                return true;
            }

        }

        //Get the sending queue dimension
        public static int SendingQueueDimension
        {
            // Counts only entries still in the list. An entry being sent by EmptySendingQueue has
            // already been removed and is not included.
            get { return _QueueDataToSend.Count; }
        }

        /// <summary>
        /// NoResources stands for two cases: no connection object exists, or reading the status
        /// threw. Callers cannot tell these apart from a real NoResources status.
        /// </summary>
        public static ConnectionStatus ModemStatus
        {
           
            get
            {
                try
                {
                    if (_GPRSConnection == null)
                    {
                        return ConnectionStatus.NoResources;
                    }
                    else
                    {
                        return _GPRSConnection.Status;
                    }
                }
                catch (Exception e)
                {
                    LogManager.WriteLine("[ModemManager::get_ModemStatus] Exception: " + e.Message);
                    return ConnectionStatus.NoResources;
                }

            }
        }

        //  wasteness propriety
        public static bool IsHandlingIncomingSMS
        {
            // True only during InterceptMessageHandler, which sets it before handling and clears
            // it afterwards.
            get { return _keepAliveNeeded; }
        }

        //  wasteness propriety
        public static bool bDisconnectAfterSending
        {
            // Takes effect at the end of the next drain in the sending loop, not immediately.
            get { return _bDisconnectAfterSending; }
            set { _bDisconnectAfterSending = value; }
        }

        #endregion

        #region Events

        //SMSFromCC event
        public static event SmsTriggerHappenedEventHandler SMSFromCCReceived;

        //Text SMS event
        public static event TextSmsReceivedEventHandler TextSMSReceived;

        //Data received event
        public static event DataReceivedEventHandler DataReceived;

        //Web error present event
        public static event WebErrorPresentEventHandler WebErrorPresent;

        //Web error not present event
        public static event WebErrorNotPresentEventHandler WebErrorNotPresent;

        //GSM error present event
        public static event GSMErrorPresentEventHandler GSMErrorPresent;

        //GSM error not present event
        public static event GSMErrorNotPresentEventHandler GSMErrorNotPresent;

        //Connection established event
        public static event ConnectionEstablishedEventHandler ConnectionEstablished;

        //Sending queue full event
        public static event EventHandler<EventArgs> SendingQueueFull;
       
        #endregion

        #region Public Methods
        // Initialization
        public static void Init(string Rule, string AppName)
        {
            //Event initialization

            if (!_bIsInitialized )
            {
                // The setup runs only while _bIsInitialized is false, and the flag is set only at
                // the end. An exception in any unguarded step reaches the caller and leaves the
                // manager uninitialized, so a later call repeats the whole sequence.
                ApplicationName = AppName;

                // Rebuilt here so a URICC value set after the type initialized is the one used for
                // credentials and for sending.
                uriCC = new Uri(UtilsParameters.URICC);

                //get DeviceID
                HttpWebRequest myRequest = null;

                // The request is never sent. It is created only to hold a credentials object that
                // can be asked for the Basic credential of uriCC.
                myRequest = (HttpWebRequest)WebRequest.Create(uriCC);

                myRequest.Credentials = ServiceCredentials.UserNamePassword(null);


                // The device ID is read only once. Later Init calls keep the value already stored.
                if (String.IsNullOrEmpty(_DeviceID))
                {
                    NetworkCredential NetworkCred = new NetworkCredential();
                    // Attempt to get the credential of the current service.
                    NetworkCred = myRequest.Credentials.GetCredential(uriCC, "Basic");
                    // The device ID is taken to be the user name of the Basic credential for
                    // uriCC. SendFirstElementInQueue later sends the same user name with the
                    // password from GetPassword.
                    _DeviceID = NetworkCred.UserName;

					LogManager.WriteLine("[ModemManager::Init] " + _DeviceID);
                }

                //Creazione directory su file system
                try
                {
                    // The folder at the root of the file system named after the application holds
                    // SendQueue.xml. A failure to create it is only logged, and later queue saves
                    // into it will fail and log in the same way.
                    if (!Directory.Exists("\\" + ApplicationName))
                        Directory.CreateDirectory("\\" + ApplicationName);
                }
                catch (Exception Exc)
                {
                    //Directory might be already present
					LogManager.WriteLine("[ModemManager::Init]" +
                        "Error during directory creation: " + Exc.Message);
                }

                // Each rule carries the caller's filter string. Matching messages are passed to
                // InterceptMessageHandler, which turns them into TextSMSReceived events.
                _Rule = new SmsRule(Rule,
                    SmsRuleCondition.StandardCondition |
                    SmsRuleCondition.CompletePartCondition);

                _Rule.Priority = SmsRulePriority.EventTrigger;

                _Rule.Intercept = InterceptionAction.Consume;

                _Rule.Notify += new MessageReceivedEventHandler(
                    InterceptMessageHandler);

                _EmbeddedPhone.AddRule(_Rule);

                // The account is started only after the rule is attached, so it is active from the
                // first message the account handles.
                _EmbeddedPhone.Start();

                //Associazione metodo Power
               PowerEventDispatcher.Shutdown -= 
                   new PowerEventDispatcher.ShutdownEventHandler(OnShutdown);

               // Removing the handler before adding it leaves at most one OnShutdown subscription
               // even if this code runs again. OnShutdown only sets the stop flag of the sending
               // loop.
               PowerEventDispatcher.Shutdown += 
                   new PowerEventDispatcher.ShutdownEventHandler(OnShutdown);

               PowerEventDispatcher.Init();             

                _bIsInitialized = true;
            }
            else
            {
            
               LogManager.WriteLine("[ModemManager::Init] Already Inizialized");

            }
            
        }
        //  Override
        public static void Init(string[] Rules, string AppName)
        {
            //Event initialization

            if (!_bIsInitialized)
            {
                // Same sequence as the single-rule overload, except that one SmsRule is registered
                // per string. An empty array registers no rule but still starts the account and
                // marks the manager initialized.
                ApplicationName = AppName;

                uriCC = new Uri(UtilsParameters.URICC);

                //get DeviceID
                HttpWebRequest myRequest = null;

                myRequest = (HttpWebRequest)WebRequest.Create(uriCC);

                myRequest.Credentials = ServiceCredentials.UserNamePassword(null);


                if (String.IsNullOrEmpty(_DeviceID))
                {
                    NetworkCredential NetworkCred = new NetworkCredential();
                    // Attempt to get the credential of the current service.
                    NetworkCred = myRequest.Credentials.GetCredential(uriCC, "Basic");
                    _DeviceID = NetworkCred.UserName;

					LogManager.WriteLine("[ModemManager::ModemManager] " + _DeviceID);
                }

                //Creazione directory su file system
                try
                {
                    if (!Directory.Exists("\\" + ApplicationName))
                        Directory.CreateDirectory("\\" + ApplicationName);
                }
                catch (Exception Exc)
                {
					LogManager.WriteLine("[ModemManager::Init]" +
                        "Error during directory creation: " + Exc.Message);
                }

                // Every rule routes to the same InterceptMessageHandler, so subscribers cannot
                // tell which filter matched from the event alone.
                foreach (string Rule in Rules)
                {
                    _Rule = new SmsRule(Rule,
                    SmsRuleCondition.StandardCondition |
                    SmsRuleCondition.CompletePartCondition);

                    _Rule.Priority = SmsRulePriority.EventTrigger;

                    _Rule.Intercept = InterceptionAction.Consume;

                    _Rule.Notify -= new MessageReceivedEventHandler(
                        InterceptMessageHandler);

                    _Rule.Notify += new MessageReceivedEventHandler(
                        InterceptMessageHandler);

                    _EmbeddedPhone.AddRule(_Rule);

					LogManager.WriteLine("[ModemManager::ModemManager]!! Added new rule: " + Rule);
                }

                _EmbeddedPhone.Start();

                //Associazione metodo Power
                PowerEventDispatcher.Shutdown -=
                    new PowerEventDispatcher.ShutdownEventHandler(OnShutdown);

                PowerEventDispatcher.Shutdown +=
                    new PowerEventDispatcher.ShutdownEventHandler(OnShutdown);

                PowerEventDispatcher.Init();

                _bIsInitialized = true;
            }
            else
            {

				LogManager.WriteLine("[ModemManager::Init] Already Inizialized");

            }

        }
        #endregion


        #region Private Static Handlers

        /// <summary>
        /// Starts the sending loop together with the modem check, then a timer that logs the paired
        /// phone status right away and every 30 seconds after that.
        /// </summary>
        private static void OnApplicationActivated(EventArgs e)
        {
            LogManager.WriteLine("[ModemManager::Init]");
            StartSendingThread();

            //  Check paired phone status every 30 sec.
            _checkPairedPhoneStatusTimer =
                new System.Threading.Timer(PrintPairedPhoneCallStatus,
                null, 0, 30000);
        }

        /// <summary>
        /// The order matters: stop the loop first so it cannot reconnect, release the link, discard
        /// every unsent entry (ClearSendingQueue also removes the saved file), then stop the status
        /// timer. It requires OnApplicationActivated to have run first, because the paired-phone
        /// timer is disposed without a null check.
        /// </summary>
        private static void OnApplicationDeactivated(EventArgs e)
        {
           LogManager.WriteLine("[ModemManager::OnApplicationDeactivated]");
            StopSendingThread();
            Disconnect();
            ClearSendingQueue();
            _checkPairedPhoneStatusTimer.Dispose();
        }

        //Start TX Thread
        public static void StartSendingThread()
        {
            
            //Start Tx thread
            try
            {
                // A second start while the loop runs only logs and returns, so it does not load
                // the saved queue twice or start a second timer.
                if (_IsSendingThreadRunning)
                {
                    LogManager.WriteLine("[ModemManager::StartSendingThread] Thread already running");
                    return;
                }

                _IsSendingThreadRunning = true;
                // Saved entries are appended after anything already in memory. The load happens
                // before the thread starts, so the loop sees them on its first pass.
                LoadSendingQueue();
                // A background thread does not keep the process alive on its own, so process exit
                // does not wait for a send in progress.
                _TxThread = new Thread(ThreadSendData);
                _TxThread.IsBackground = true;
                // Cleared before Start so that a stop request left from an earlier run does not
                // end the new loop after one pass.
                _bStopThread = false;
                _TxThread.Start();
            }
            catch
            {
                // Clearing the flag makes the next PutStringIntoSendQueue try to start the thread
                // again.
                _IsSendingThreadRunning = false;
                LogManager.WriteLine("[ModemManager::StartSendingThread] Cannot start _TxThread");
            }

            try
            {
                // The modem check has its own try, so GSM error reporting starts even when the
                // sending thread could not be started.
                StartModemCheck();
            }
            catch
            {
                LogManager.WriteLine("[ModemManager::StartSendingThread] Cannot start _ModemCheckThread");
            }


        }

        //Stop TX Thread
        public static void StopSendingThread()
        {
            try
            {
                
                // The flag is set before Abort so that a loop which survives the abort still ends
                // at its next condition check.
                _bStopThread = true;

                LogManager.WriteLine("[ModemManager::StopSendingThread] Aborting _TxThread");

                // Abort raises ThreadAbortException in the sending thread. Catch blocks there
                // cannot swallow it, so the loop's own exit path with its final Disconnect is
                // normally skipped. If the thread was never created, the call throws, the catch
                // logs it, and the running flag and the modem check are left as they were.
                _TxThread.Abort();                

                LogManager.WriteLine("[ModemManager::StopSendingThread] _ModemCheckThread _TxThread");

                _IsSendingThreadRunning = false;

                StopModemCheck();

                LogManager.WriteLine("[ModemManager::StopSendingThread] Exiting function");
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[ModemManager::StopSendingThread] Exception: " + e.Message);
            }


        }

        //Start GSM Modem check
        private static void StartModemCheck()
        {
            // Resetting the start tick means a GSM error can only be reported once a full
            // GSMErrorTimeout has passed since this start.
            _iStartingTick = Environment.TickCount;
            TimerCallback TimerDelegate =
              new TimerCallback(ModemCheckCallback);
            // A due time of 0 runs the first check at once, then every 10,000 ms on a thread-pool
            // thread.
            _TimerModemCheck = new System.Threading.Timer(
              TimerDelegate, null, 0, 10000);
        }




        /// <summary>
        /// Runs on the timer thread every 10 s. It logs the embedded phone's carrier, roaming and
        /// signal state, then raises a GSM error or all-clear event. Errors are reported only after
        /// the phone has reported WaitingForPhone for longer than GSMErrorTimeout with no carrier
        /// name while the key is on.
        /// </summary>
        private static void ModemCheckCallback(object myObj)
        {
            PhoneAppDialer dialer = PhoneAppDialer.Value;

            NetworkStatus pairedPhoneStatus = dialer.GetPhoneNetworkStatus(Device.EmbeddedPhone);
 
            SignalStrength pairedPhoneSignalStrength = pairedPhoneStatus.SignalStrength;

            // This if has no braces, so only the tick reset depends on it. Any signal state other
            // than WaitingForPhone restarts the measured interval.
            if(pairedPhoneSignalStrength != SignalStrength.WaitingForPhone)
            
                _iStartingTick = Environment.TickCount;

            // The subtraction below runs in C#'s default unchecked context. A TickCount wrap
            // between the two readings therefore still gives the right elapsed milliseconds, as
            // long as the interval is under about 24.8 days.
            _iCurrentTick = Environment.TickCount;

            string carrierName = pairedPhoneStatus.CarrierName;

            string pairedPhoneStatusString = "Carrier: ";

            if(!(string.IsNullOrEmpty(carrierName)))
                pairedPhoneStatusString += carrierName;
            else
                pairedPhoneStatusString += "<no name>";

            pairedPhoneStatusString += "; Roaming: " + pairedPhoneStatus.RoamingStatus.ToString();

            pairedPhoneStatusString += "; Signal Strength: " + pairedPhoneStatus.SignalStrength.ToString() +
                    ".";

            LogManager.WriteLine("[ModemManager::ModemCheckCallback] " +
                pairedPhoneStatusString);

            //Gestione GSM Error
            if ((_iCurrentTick - _iStartingTick) > UtilsParameters.GSMErrorTimeout)
            {
                // The error needs both an empty carrier name and the key on. If either is missing,
                // the all-clear event fires even though the timeout has passed.
                if (string.IsNullOrEmpty(carrierName) && PowerEventDispatcher.IsKeyOn)
                {
                    LogManager.WriteLine("[ModemManager::ModemCheckCallback] GSM Error present: _iStartingTick = " + _iStartingTick);
                    //Fire GSM Error condition event
                    if (CANInfo.Device == "LIGHT")
                    {
                        // Only a device reported as "LIGHT" raises the error event. Other devices
                        // only log, and neither the error nor the all-clear event fires on that
                        // tick.
                        FireGSMErrorPresent();
                    }
                    else
                    {
                        LogManager.WriteLine("Sono su un PESANTE non visualizzo errore NO GSM");
                    }
                }
                else
                    FireGSMErrorNotPresent();
            }
            else
            {
                FireGSMErrorNotPresent();
            }
        }

        //Stop GSM Modem check
        private static void StopModemCheck()
        {
            // A due time and period of -1 (Timeout.Infinite) stop further callbacks before the
            // timer is disposed. If the timer was never created this throws, and
            // StopSendingThread's catch logs it.
            _TimerModemCheck.Change(-1, -1);
            _TimerModemCheck.Dispose();          
        }

        #endregion

        #region Connection handling
        
        //ConnectionStatusChanged handler
        private static void ConnectionStatusChanged(object sender, ConnectionStatusEventArgs e)
        {
            // Subscribed only when Connect creates a new Connection, and raised by that connection
            // on the library's own thread. Statuses not listed below, such as WaitingConnection,
            // leave _bConnected unchanged.
            try
            {
                Fenvilia.Convergence.Logging.LogManager.WriteLine(String.Format("[ModemManager::ConnectionStatusChanged] Connection status: {0}", e.Status));

                switch (e.Status)
                {
                    case ConnectionStatus.Connected:

                        // ConnectionEstablished is raised before _bConnected is set, so
                        // subscribers that read IsConnected inside the handler still see false. A
                        // throwing subscriber is logged and does not stop the flag update.
                        try
                        {
                            //Fire event connection established
                            if (ConnectionEstablished != null)
                                ConnectionEstablished(new EventArgs());
                        }
                        catch (Exception ConnExc)
                        {
                            Fenvilia.Convergence.Logging.LogManager
                                .WriteLine("[ModemManager::ConnectionStatusChanged] Exception: " + ConnExc.Message);
                        }

                        _bConnected = true;

                        break;

                    case ConnectionStatus.Unknown:
                    case ConnectionStatus.Suspended:
                    case ConnectionStatus.Disconnected:
                    case ConnectionStatus.ConnectionFailed:
                    case ConnectionStatus.ConnectionCanceled:
                    case ConnectionStatus.ConnectionDisabled:
                    case ConnectionStatus.NoPathToDestination:
                    case ConnectionStatus.ExclusiveConflict:
                    case ConnectionStatus.NoResources:
                    case ConnectionStatus.ConnectionLinkFailed:
                    case ConnectionStatus.AuthenticationFailed:

                        _bConnected = false;
                        break;

                    case ConnectionStatus.WaitingForPhone:

                        // Marked disconnected first, so the sending loop will not try to send
                        // while the GSM module is being reset.
                        _bConnected = false;
                        
                        try
                        {

                            PhoneAppDialer dialer = PhoneAppDialer.Value;

                            NetworkStatus pairedPhoneStatus = dialer.GetPhoneNetworkStatus(Device.PairedPhone);

                            // The module is reset only when the paired phone is not in a call, so
                            // an ongoing call is not cut. During a call only a log line is written
                            // and the counter is unchanged.
                            if (pairedPhoneStatus.Status != Status.InCall)
                            {
                                if (ResetGSMModule())
                                {
                                    _resetCount = 0;
                                }
                                else
                                {
                                    _resetCount++;
                                }
                                // Once the counter passes 10, every further failed reset logs the
                                // reboot line. Nothing else is triggered here, and a successful
                                // reset puts the counter back to 0.
                                if (_resetCount > 10)
                                {
                                    LogManager.WriteLine("[ModemManager::ResetGSMModule] " +
                                        "WaitingForPhone status: reboot scheduled!");
                                }
                            }
                            else
                                LogManager.WriteLine("[ModemManager::ConnectionStatusChanged] " +
                                                     "WaitingForPhone status: reset or reboot delayed - call in progress!");
                        }
                        catch (Exception Exc)
                        {
                            // If the paired phone status cannot be read, no reset is attempted and
                            // the counter is unchanged. Only the two log lines are written.
                            LogManager.WriteLine("[ModemManager::ConnectionStatusChanged] " +
                                "Unable to detect paired phone status: "
                                + Exc.Message);

                            LogManager.WriteLine("[ModemManager::ConnectionStatusChanged] " +
                                        "WaitingForPhone status: reboot scheduled!");
                        }

                        break;

                    case ConnectionStatus.WaitingForPath:

                        break;

                    case ConnectionStatus.PhoneOff:

                        break;
                }
            }
            catch (Exception Exc)
            {
                Fenvilia.Convergence.Logging.LogManager
                    .WriteLine("[ModemManager::ConnectionStatusChanged] Exception: " + Exc.Message);

                if (Exc.StackTrace != null)
                    Fenvilia.Convergence.Logging.LogManager
                        .WriteLine("[ModemManager::ConnectionStatusChanged] Stack: " + Exc.StackTrace);

            }
        }
        #endregion

        #region WaitingForPhone Solutions

        /* To avoid WaitingForPhone status, Modem Manager execute:

         * Reset Phone: Try to restart phone module without restart
         * operating system
         */

        public static bool ResetGSMModule()
        {
            // Calls the native ResetNow and treats any positive return as success. Zero, a
            // negative value, or an exception such as the native library failing to load all give
            // false, so callers only have to handle a boolean.
            try
            {
                LogManager.WriteLine("[ModemManager::ResetGSMModule] Trying to reset GPRS module...");

                int result = ResetNow();

                if (result > 0)
                {
                    LogManager.WriteLine("[ModemManager::ResetGSMModule] GPRS module reset ok!");
                    return true;
                }
                else
                {
                    LogManager.WriteLine("[ModemManager::ResetGSMModule] GPRS module reset error!");
                    return false;
                }
            }
            catch (Exception Exc)
            {

                LogManager.WriteLine("[ModemManager::ResetGSMModule] Exception resetting GPRS module: " + Exc.Message);
                return false;
            }
        }

        #endregion

        #region Private Methods
        //Disconnect 
        public static void Disconnect()
        {
            // With no connection object, this only clears the connected flag. Otherwise the object
            // is released but kept, so the next Connect goes down its existing-object branch and
            // calls Establish again on it.
            try
            {
                if (_GPRSConnection != null)
                {
                    // While a connection attempt is still pending, it is not released. The flag is
                    // cleared and the attempt is left running.
                    if (_GPRSConnection.Status == ConnectionStatus.WaitingConnection)
                    {
                        _bConnected = false;
                        return;
                    }

                LogManager.WriteLine("[ModemManager::Disconnect] Disconnecting !!!");
                _GPRSConnection.Release(true);
                }
                _bConnected = false;
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[ModemManager::Disconnect] Exception: " + e.Message);
            }
        }

      

        //  Force full disconnection and pause (optional delay param) before
        //  proceeding to return control.
        public static void ForceDisconnection(int Delay)
        {

            // Unlike Disconnect, this also drops the connection object, so the next Connect builds
            // a new Connection and subscribes ConnectionStatusChanged to it.
            if (_GPRSConnection != null)
            {
                    Disconnect();

                _GPRSConnection = null;

                // Joining the current thread cannot finish, so Join(Delay) simply blocks this
                // thread for Delay milliseconds. The sending code passes 5000, 8000 or 10000. With
                // no connection object there is no wait at all.
                if (Delay > 0)
                    System.Threading.Thread.CurrentThread.Join(Delay);
            }

            // Cleared in every case, so the sending loop will not send until a status change or
            // Connect marks the link up again.
            _bConnected = false;
        }

        //Connect
        public static void Connect()
        {
            // Blocks the caller for about 2 to 4 seconds while the link comes up. On the
            // existing-object branch, success is not recorded here: _bConnected becomes true only
            // through ConnectionStatusChanged, or on a later call that finds the status already
            // Connected.
            if (_GPRSConnection != null)
            {
                if (_GPRSConnection.Status == ConnectionStatus.Connected)
                {
                    LogManager.WriteLine("[ModemManager::Connect] Connection already established (bis)");
                    _bConnected = true;
                }

                // Establish is only called when the link is neither up nor already being set up,
                // so repeated calls during WaitingConnection do not start overlapping attempts.
                if ((_GPRSConnection.Status != ConnectionStatus.Connected)
                    && (_GPRSConnection.Status != ConnectionStatus.WaitingConnection))
                {
                
                    try
                    {

                        LogManager.WriteLine("[ModemManager::Connect] Establishing connection (from not null)");
                        _GPRSConnection.Establish();

                        System.Threading.Thread.CurrentThread.Join(2000);

                       
                    }
                    catch (Exception exc)
                    {
                        LogManager.WriteLine("[ModemManager::Connect] Exception: " + exc.Message);
                        // A failed Establish releases and drops the object and unsubscribes the
                        // handler, so the next call builds a fresh connection.
                        _GPRSConnection.Release();
                        System.Threading.Thread.CurrentThread.Join(2000);

                        _GPRSConnection.StatusChanged -= new ConnectionStatusEventHandler(ConnectionStatusChanged);
                        _GPRSConnection = null;

                     }

                }
            }
            else
            {
               try
                {
                    // Always uses the destination at _networkDestinationIndex, which stays 0. If
                    // creating the Connection fails, the method logs and returns with the object
                    // still null.
                    _GPRSConnection = new Connection((NetworkDestination)_networkDestinationArray[_networkDestinationIndex],
                        ConnectionPriority.Normal);
                 }
                catch (Exception ConnException)
                {
                     LogManager.WriteLine("[ModemManager::Connect] Exception while creating Connection instance: " + 
                         ConnException.Message);

                     return;
                 }

                try
                {
                    // The handler is attached before Establish so that status changes raised while
                    // connecting reach ConnectionStatusChanged.
                    _GPRSConnection.StatusChanged +=new ConnectionStatusEventHandler(ConnectionStatusChanged);
                 }
                catch (Exception exc)
                {
                    LogManager.WriteLine("[ModemManager::Connect] Exception: " + exc.Message);
                    _GPRSConnection.Release();

                    _GPRSConnection = null;

                    return;
                }

                // Two-second pause between creating the connection and establishing it, and
                // another after Establish, before the status is read below.
                System.Threading.Thread.CurrentThread.Join(2000);

                try
                {
                    _GPRSConnection.Establish();
                }
                catch (Exception exc)
                {
                    LogManager.WriteLine("[ModemManager::Connect] Exception: " + exc.Message);
                    
                    try
                    {
                        _GPRSConnection.StatusChanged -= new ConnectionStatusEventHandler(ConnectionStatusChanged);
                        _GPRSConnection.Release();

                        _GPRSConnection = null;
                    }
                    catch(Exception eSub)
                    {
                        LogManager.WriteLine("[ModemManager::Connect] Exception handling exception: " + eSub.Message);
                    }
                    
                    return;
                }

                System.Threading.Thread.CurrentThread.Join(2000);
             
                // If the link is not yet up after the wait, the method returns with _bConnected
                // false. The flag is then set later by ConnectionStatusChanged. When the link is
                // up, ConnectionEstablished can be raised both here and by the status handler for
                // the same connection.
                if (_GPRSConnection.Status == ConnectionStatus.Connected)
                {
                    _bConnected = true;
                
                    try
                    {
                        if (ConnectionEstablished != null)
                            ConnectionEstablished(new EventArgs());
                    }
                    catch (Exception exc)
                    {
                        LogManager.WriteLine("[ModemManager::Connect] Exception: " + exc.Message);
                    }
                }
            }
            
        }
        #endregion

        #region Sending Queue

        //Put string into sending queue
        public static bool PutStringIntoSendQueue(string strData,
            string strDestApp, string strSrcApp)
        {
            // Plain overloads: the defaults are normal priority and NumberOfAttempt -1.
            // SendFirstElementInQueue decrements the count only while it is positive, so -1 never
            // reaches 0 and the entry is retried until it is sent.
            return PutStringIntoSendQueue(strData, strDestApp, strSrcApp, false, -1);
        }

        public static bool PutStringIntoSendQueue(string strData,
                    string strDestApp, string strSrcApp, int NumOfAttempt)
        {
            // A positive NumberOfAttempt limits the real send attempts. For example, 3 allows
            // three POSTs. After the third failure the count is 0, EmptySendingQueue does not put
            // the entry back, and it is lost.
            return PutStringIntoSendQueue(strData, strDestApp, strSrcApp, false, NumOfAttempt);
        }

        public static bool PutStringIntoSendQueue(string strData,
            string strDestApp, string strSrcApp, bool IsHighPriority)
        {
            // High priority puts the entry at the head of the queue, so it is sent before older
            // entries.
            return PutStringIntoSendQueue(strData, strDestApp, strSrcApp, IsHighPriority, -1);
        }

        /// <summary>
        /// Returns true once the entry is queued and saved, not when it is sent. Returns false if
        /// the lock could not be taken within 20 s, or if an exception occurred. Calling this
        /// starts the sending thread if it is not running.
        /// </summary>
        public static bool PutStringIntoSendQueue(string strData,
            string strDestApp, string strSrcApp, bool IsHighPriority, int NumOfAttempt)
        {
            bool bIsMutexReleased = false;           

            // NumberOfAttempt 0 makes the entry fail on its first turn without any POST. It is
            // then dropped, after the forced disconnection and 15-second wait that follow any
            // failure.
            DataToSendStruct DataToSend = new DataToSendStruct
                                              {
                                                  Data = strData,
                                                  DestApplication = strDestApp,
                                                  SrcApplication = strSrcApp,
                                                  NumberOfAttempt = NumOfAttempt
                                              };


            try
            {
                // The thread is started before the lock is taken, because StartSendingThread loads
                // the saved queue without taking the lock.
                if (!_IsSendingThreadRunning)
                {
                        StartSendingThread();
                }

                bIsMutexReleased = _mutSending.WaitOne(20000, false);

                if (!bIsMutexReleased)
                {
                    LogManager.WriteLine(
                        "[ModemManager::PutStringIntoSendQueue] ****************" +
                        " Semaphore timeout !!!!!");
                    return false;
                }

                // When Count has reached ParSendingQueueDimension, the oldest entry at the head is
                // dropped to make room. For example, with a limit of 50 and 50 entries queued,
                // entry 0 is removed, the file is rewritten and SendingQueueFull is raised with a
                // null sender. The entry being added is always kept.
                if (_QueueDataToSend.Count >= 
                    UtilsParameters.ParSendingQueueDimension)
                {
                    // The queue is full: remove the first element of the
                    // queue

                    // This actions should be never executed
                    // because the sending thread run continously
                    // to keep
                    DataToSendStruct DataRemoved = new DataToSendStruct();
                    LogManager.WriteLine(
                        "[ModemManager::PutStringIntoSendQueue]" +
                        " Removing old unsent data:");


                    //  Panic remove, per ora accetto perdite di info simili.
                    DataRemoved = (DataToSendStruct)_QueueDataToSend[0];
                    LogManager.WriteLine(
                            "[ModemManager::PutStringIntoSendQueue]" +
                             " |- " + DataRemoved.ToString());

                    _QueueDataToSend.RemoveAt(0);

                    // This call is made while the lock is held, which works because the Mutex can
                    // be re-acquired by its owning thread.
                    SaveSendingQueue();

                    //  SMSOut_QueueFull, solo prima volta che viene raggiunta.
                    if (!_bSendSMSQueueFull)
                    {
                        _bSendSMSQueueFull = false;
                    }

                    if (SendingQueueFull != null)
                        SendingQueueFull(null, new EventArgs());

                }
                else
                    _bSendSMSQueueFull = true; //  Non è panic

                // A high-priority entry goes in front of every queued entry. A failed entry that
                // EmptySendingQueue puts back afterwards is inserted at index 0 again, ahead of
                // it.
                if (IsHighPriority)
                    _QueueDataToSend.Insert(0, DataToSend);               
                else
                    _QueueDataToSend.Add(DataToSend);

                // The whole queue is written to SendQueue.xml on every enqueue, so queued data
                // survives a restart. It is reloaded the next time StartSendingThread runs.
                SaveSendingQueue();

                _mutSending.ReleaseMutex();

                LogManager.WriteLine("[ModemManager::PutStringIntoSendQueue]   ____                            _ ");
                LogManager.WriteLine("[ModemManager::PutStringIntoSendQueue]  / __ \\                          | |");
                LogManager.WriteLine("[ModemManager::PutStringIntoSendQueue] | |  | |_   _  ___ _   _  ___  __| |");
                LogManager.WriteLine("[ModemManager::PutStringIntoSendQueue] | |  | | | | |/ _ \\ | | |/ _ \\/ _` |");
                LogManager.WriteLine("[ModemManager::PutStringIntoSendQueue] | |__| | |_| |  __/ |_| |  __/ (_| |");
                LogManager.WriteLine("[ModemManager::PutStringIntoSendQueue]  \\___\\_\\\\__,_|\\___|\\__,_|\\___|\\__,_|");



                // Logs the payload shortened by PrintSnapshotDataToLog. The queued entry keeps the
                // full string.
                strData = PrintSnapshotDataToLog(strData, "QUEUED");

                return true;

            }
            catch (Exception exc)
            {
                // Releases the lock only if this call still owns it, so an exception before the
                // lock was taken does not release a Mutex this thread does not hold.
                if (bIsMutexReleased)
                {
                    bIsMutexReleased = false;
                    _mutSending.ReleaseMutex();
                }

                LogManager.WriteLine(
                        "[ModemManager::PutStringIntoSendQueue] Exception: " + exc.Message);

                return false;
            }
        }

        //  Reding, adapting and writing to LogManager.
        private static string PrintSnapshotDataToLog(string strData, string header)
        {
            //  Customization XML print
            int frontNum = 200;
            // Long payloads are logged as their first 200 characters, a dotted separator and their
            // last 17 characters. For example, a 1,000-character string logs characters 0 to 199,
            // the separator and characters 983 to 999. Strings of 217 characters or fewer are
            // logged whole.
            int rearNum = 17;

            // A null payload or header is treated as empty. An empty payload logs only the BEGIN
            // and END lines.
            if(strData == null)
                strData = "";
            
            if(header == null)
                header = "";
                
           
            
            if (strData.Length > frontNum + rearNum)
                    strData = strData.Substring(0, frontNum) +
                                   "\n..............\n" +
  
                                   // This string is only for header and a XXX terminator...
                                   strData.Substring(strData.Length -rearNum, rearNum);

             

            string beginHeader = "___________________BEGIN " + header +
                "____________________________";

            string endHeader = "___________________END " + header +
                "____________________________";

            LogManager.WriteLine(beginHeader);

            if (!string.IsNullOrEmpty(strData))

                    LogManager.WriteLine(strData);

            LogManager.WriteLine(endHeader);

            // Returns the shortened text, not the original, so callers that keep the result hold
            // the log form.
            return strData;
        }


        //Transmission thread
        private static void ThreadSendData()
        {
            // Runs until _bStopThread is set. Each pass makes sure a link exists while data is
            // queued, handles stuck or failed connection states with long waits, pauses 4 s, then
            // drains the whole queue if connected. A pass takes at least about 4 s even when idle,
            // and much longer when connecting or retrying.
            HttpStatusCode respCode = 0;
            bool bIsSent = false;
            

            do
            {
                
                // Set again on every pass, so the flag stays true while the loop runs even if
                // StopSendingThread cleared it without stopping the thread.
                _IsSendingThreadRunning = true;

                if (_QueueDataToSend.Count > 0)
                {
                    // A connection is only opened when there is data to send. With an empty queue
                    // and no connection object, the loop just waits 4 s per pass below.
                    if (_GPRSConnection == null)
                    {
                        Connect();
                        System.Threading.Thread.CurrentThread.Join(4000);
                    }
                    else
                    {
                        //Check connection status

                        try
                        {
                            // Any status other than Connected, WaitingConnection and
                            // NoPathToDestination triggers a full teardown: 5 s wait, then a fresh
                            // Connect. WaitingConnection is left to finish, and
                            // NoPathToDestination is handled by the 15 s wait further down.
                            if (((_GPRSConnection.Status != ConnectionStatus.Connected) &&
                            (_GPRSConnection.Status != ConnectionStatus.WaitingConnection) &&
                            (_GPRSConnection.Status != ConnectionStatus.NoPathToDestination)) ||
                            (_GPRSConnection.Status == ConnectionStatus.ConnectionFailed))
                            {
                                LogManager.WriteLine("[ModemManager::ThreadSendData] Not connected: " + _GPRSConnection.Status);

                                LogManager.WriteLine("[ModemManager::ThreadSendData] Trying to re-connect");

                                ForceDisconnection(5000); // 5 seconds

                                Connect();

                                System.Threading.Thread.CurrentThread.Join(3000);

                            }

                            if (_GPRSConnection.Status == ConnectionStatus.WaitingConnection)
                                System.Threading.Thread.CurrentThread.Join(4000);
                        }
                        catch (Exception exc)
                        {
                            LogManager.WriteLine("[ModemManager::ThreadSendData] Exception: " + exc.Message);
                        }
                    }
                }
                else
                {
                    // With nothing queued, any leftover saved file is removed so that a later
                    // restart does not resend entries that are already gone.
                    DeleteSavedSendingQueue();
                }

                if (_GPRSConnection != null)
                {
                    try
                    {
                        if (_GPRSConnection == null)
                            LogManager.WriteLine("[ModemManager::ThreadSendData] Connection is null!");

                        if (_GPRSConnection.Status == ConnectionStatus.WaitingConnection)
                        {
                            _iWaitForConnCounter++;

                            // Example: if the connection stays in WaitingConnection for 10
                            // consecutive passes (about 80 s or more), the 10th, 20th and so on
                            // force a disconnection with an 8 s wait. The next pass then builds a
                            // new connection.
                            if (_iWaitForConnCounter % 10 == 0)
                                ForceDisconnection(8000);
                        }
                        else
                        {
                            _iWaitForConnCounter = 0;
                        }

                        // The null checks here are needed because ForceDisconnection just above
                        // can have dropped the connection object in this same pass.
                        if (_GPRSConnection != null && _GPRSConnection.Status == ConnectionStatus.NoPathToDestination)
                        {
                            LogManager.WriteLine("[ModemManager::ThreadSendData] #############################");
                            LogManager.WriteLine("[ModemManager::ThreadSendData] GPRS not configured !!!!!!!!");
                            LogManager.WriteLine("[ModemManager::ThreadSendData] #############################");

                            // With no path to the destination or a failed connection, the loop
                            // waits 15 s so it does not retry at its normal pace.
                            System.Threading.Thread.CurrentThread.Join(15000);
                        }


                        if (_GPRSConnection != null && _GPRSConnection.Status == ConnectionStatus.ConnectionFailed)
                        {
                            LogManager.WriteLine("[ModemManager::ThreadSendData] #############################");
                            LogManager.WriteLine("[ModemManager::ThreadSendData] SIM not active or not inserted");
                            LogManager.WriteLine("[ModemManager::ThreadSendData] #############################");

                                System.Threading.Thread.CurrentThread.Join(15000);
                        }

                    }
                    catch
                    {
                        LogManager.WriteLine("[ModemManager::ThreadSendData] Trapped exception !!!!");
                    }
                }
                else
                {
                    // With no connection object, the loop waits and goes back to the top, skipping
                    // the send step. This is how it waits for Connect to succeed.
                    System.Threading.Thread.CurrentThread.Join(4000); 
                    continue;
                }

                System.Threading.Thread.CurrentThread.Join(4000);


                LogManager.WriteLine("[ModemManager::ThreadSendData] Ready to send: " + _QueueDataToSend.Count);
                
                // Drains only when both the local flag says connected and data is queued.
                // EmptySendingQueue keeps sending until the list is empty, a lock wait times out,
                // or an exception ends it.
                if (_bConnected && (_QueueDataToSend.Count > 0))
                {
                    //Sending
                    EmptySendingQueue(ref respCode, ref bIsSent);                   
                    
                    // Releasing after each drain keeps the link down between bursts. The next pass
                    // with queued data reconnects through the reconnection check above.
                    if (_bDisconnectAfterSending)
                    {
                        Disconnect();
                        System.Threading.Thread.Sleep(2000);
                    }                   
                }
                else
                {
                    // Brings the local flag back in line when the connection reports Connected but
                    // no status event set it, for example after Connect reused an existing object.
                    if (_GPRSConnection != null)
                    {
                        if (_GPRSConnection.Status == ConnectionStatus.Connected)
                            _bConnected = true;
                    }
                }

            } while (!_bStopThread);

            // Reached only when the loop ends through the flag, for example after OnShutdown.
            // StopSendingThread's Abort normally prevents these last lines from running.
            LogManager.WriteLine("[ModemManager::ThreadSendData] ### Exiting main thread !!! ###");
            _IsSendingThreadRunning = false;
            Disconnect();

            //exit sending thread                        
        }

        //Empty sending queue
        public static void ClearSendingQueue()
        {
            // Waits up to 30 s for the lock and does nothing if it is not obtained. An entry that
            // EmptySendingQueue is sending at that moment is not in the list, so it can still be
            // put back after the clear if its send fails.
            bool bIsMutexReleased = false;

            bIsMutexReleased = _mutSending.WaitOne(30000, false);

            if (!bIsMutexReleased)
            {
                LogManager.WriteLine(
                    "[ModemManager::ClearSendingQueue] WaitOne failed !!!");
                return;
            }

            _QueueDataToSend.Clear();

            for (int i = 0; i < _QueueDataToSend.Count; i++)
            {
                _QueueDataToSend.RemoveAt(0);
            }

            // Saving an empty queue deletes SendQueue.xml, so the clear also applies after a
            // restart.
            SaveSendingQueue();

            LogManager.WriteLine("[ModemManager::ClearSendingQueue] Sending queue cleared !!!");
            _bIsDataPending = false;
            _mutSending.ReleaseMutex();
        }

        /// <summary>
        /// Removes the saved queue file if it exists. Failures such as a locked file are logged and
        /// leave the file in place.
        /// </summary>
        private static void DeleteSavedSendingQueue()
        {
            try
            {
                if (File.Exists("\\" + ApplicationName + "\\SendQueue.xml"))
                {
                    File.Delete("\\" + ApplicationName + "\\SendQueue.xml");
                    LogManager.WriteLine("[ModemManager::DeleteSavedSendingQueue] Queue deleted");
                }
            }
            catch (Exception Exc)
            {
                LogManager.WriteLine("[ModemManager::DeleteSavedSendingQueue] Exception: " +
                    Exc.Message);
            }
        }

        //Save sending queue
        public static void SaveSendingQueue()
        {
            // Writes a snapshot of the list to SendQueue.xml while holding the lock, so the file
            // always matches a consistent list state. If the lock cannot be taken within 30 s,
            // nothing is written and the file keeps its previous content.
            SendQueueStructToSave QueueToSave = new SendQueueStructToSave();
            QueueToSave.SendQueue = new List<DataToSendStruct>();

            bool bIsMutexReleased = false;

            bIsMutexReleased = _mutSending.WaitOne(30000, false);

            if (!bIsMutexReleased)
            {
                LogManager.WriteLine(
                    "[ModemManager::SaveSendingQueue] WaitOne failed !!!");
                return;          
            }

            // An empty queue produces no file: the old one is deleted after the lock is released.
            // This keeps LoadSendingQueue from restoring entries that are already gone.
            if (_QueueDataToSend.Count == 0)
            {
                LogManager.WriteLine("[ModemManager::SaveSendingQueue] No data to save. Deleting old file");
                _mutSending.ReleaseMutex();
                DeleteSavedSendingQueue();
                return;
            }

            for (int i = 0; i < _QueueDataToSend.Count; i++)
            {
                
                QueueToSave.SendQueue.Add((DataToSendStruct)_QueueDataToSend[i]);
            }

            try
            {
                // File.Create overwrites any previous file, so the file holds exactly the current
                // list. A write error is logged and the lock is still released below.
                Stream writer = File.Create("\\" + ApplicationName + "\\SendQueue.xml");

                using (writer)
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(SendQueueStructToSave));
                    serializer.Serialize(writer, QueueToSave);
                    writer.Close();
                }

                LogManager.WriteLine("[ModemManager::SaveSendingQueue] Sending queue saved !");
            }
            catch (Exception Exc)
            {
                LogManager.WriteLine("[ModemManager::SaveSendingQueue] Exception: " + Exc.Message);
            }

            _mutSending.ReleaseMutex();

        }

        //Load sending queue
        public static void LoadSendingQueue()
        {
            // Appends the entries stored in SendQueue.xml to the in-memory queue, without taking
            // the lock. StartSendingThread calls it before the sending thread exists. A missing
            // file sets the loaded size to 0, and unreadable XML throws before anything is
            // appended and is only logged.
            try
            {
                if (!File.Exists("\\" + ApplicationName + "\\SendQueue.xml"))
                {
                    LogManager.WriteLine("[ModemManager::LoadSendingQueue] No saved sending queue found");
                    _LoadedSendingQueueSize = 0;
                    return;
                }


                SendQueueStructToSave QueueToLoad = new SendQueueStructToSave();

                XmlSerializer serializer = new XmlSerializer(typeof(SendQueueStructToSave));

                using (Stream reader = new FileStream("\\" + ApplicationName + "\\SendQueue.xml",
                                                         FileMode.Open))
                {
                    QueueToLoad = (SendQueueStructToSave)serializer.Deserialize(reader);
                    
                    for (int i = 0; i < QueueToLoad.SendQueue.Count; i++)
                    {
                        _QueueDataToSend.Add(QueueToLoad.SendQueue[i]);
                    }

                    reader.Close();
                }

                _LoadedSendingQueueSize = _QueueDataToSend.Count;

                string log = "[ModemManager::LoadSendingQueue]  Loaded sending queue size: " 
                    + _QueueDataToSend.Count;

                LogManager.WriteLine(log);
            }
            catch (Exception Exc)
            {
                LogManager.WriteLine("[ModemManager::LoadSendingQueue] Exception: " + Exc.Message);
            }
        }
        
        #endregion

        #region HTTP Sending

        //Empty sending queue
        private static void EmptySendingQueue(ref HttpStatusCode respCode,
            ref bool bIsSent)
        {
            // Takes the head entry under the lock, releases the lock, then sends outside it, so
            // producers are not blocked during an HTTP exchange that can last minutes. A failed
            // send is followed by a 15 s wait. An entry with attempts left keeps this loop running
            // until it succeeds, the attempts run out, or a lock wait times out.
            bool bIsMutexReleased = false;   

            // Marks data as pending for the whole drain. It is cleared at the end only if the list
            // is then empty.
            _bIsDataPending = true;
            DataToSendStruct DTS = new DataToSendStruct();


            try
            {
               
                while (_QueueDataToSend.Count > 0)
                {
                    LogManager.WriteLine("[ModemManager::EmptySendingQueue] Wait Mutex!!!");
                    bIsMutexReleased = _mutSending.WaitOne(30000, false);
                    LogManager.WriteLine("[ModemManager::EmptySendingQueue] Mutex OK!!!");

                    if (!bIsMutexReleased)
                    {
                        bIsSent = false;
                        LogManager.WriteLine("[ModemManager::EmptySendingQueue] Mutex error on WaitOne !!!!");
                        return;
                    }

                    // The list is checked again under the lock, because ClearSendingQueue can have
                    // emptied it since the loop condition was read.
                    if (_QueueDataToSend.Count == 0)
                    {
                        _mutSending.ReleaseMutex();
                        break;
                    }
                        

                    DTS = (DataToSendStruct)_QueueDataToSend[0];

                    _QueueDataToSend.RemoveAt(0);

                    bIsMutexReleased = false;

                    _mutSending.ReleaseMutex();

                    // An empty payload counts as sent without a POST, so it leaves the queue at
                    // once instead of being retried.
                    if (string.IsNullOrEmpty(DTS.Data))
                    {
                        //  Altrimenti va in attesa risposta che sicuro non arriva.
                        bIsSent = true;

                        LogManager.WriteLine("[ModemManager::EmptySendingQueue] Skipping empty message!"); 

                    }
                    else
                    {
                        // The code is preset to NotImplemented, so a send that gets no response
                        // does not report a code left over from the previous entry.
                        respCode = HttpStatusCode.NotImplemented;
                        //Send first element int queue
                        bIsSent = SendFirstElementInQueue(ref respCode, ref DTS);

                    }

                    // A failed entry goes back to the head while its attempt count is not 0. At 0,
                    // the list is just saved without it, which drops the entry for good. Either
                    // way the drain then waits 15 s.
                    if (!bIsSent)
                    {
                        //If tx failed reinsert into queue
                        if (DTS.NumberOfAttempt != 0)
                            ReInsertDTSIntoQueue(DTS);
                        else
                            SaveSendingQueue();

                        LogManager.WriteLine("[ModemManager::EmptySendingQueue] Waiting 15 seconds !!!");

                        System.Threading.Thread.CurrentThread.Join(15000);
                    
                    }
                    else SaveSendingQueue();

                    LogManager.WriteLine("[ModemManager::EmptySendingQueue] HTTP respCode = " + ((int)respCode) + " :" + respCode);

                    // The 5 s gap between packets is applied only when more entries remain, so the
                    // last send is not followed by an extra wait.
                    if(_QueueDataToSend.Count > 0)
                    System.Threading.Thread.Sleep(_iInterPacketSendingTime);
                    
                    
                    LogManager.WriteLine("[ModemManager::EmptySendingQueue] SendingQueue size = " + 
                        _QueueDataToSend.Count.ToString());
                    
                }

                if (_QueueDataToSend.Count == 0)
                    _bIsDataPending = false;
            }
            catch (Exception exception)
            {

                // Releases the lock only if the exception came while this thread still owned it.
                if (bIsMutexReleased)
                {
                    bIsMutexReleased = false;
                    _mutSending.ReleaseMutex();
                }

                LogManager.WriteLine("[ModemManager::EmptySendingQueue] Exception: " + exception.Message);

                LogManager.WriteLine("[ModemManager::EmptySendingQueue] Stack: " + exception.StackTrace);

            }
        }

        /// <summary>
        /// Puts a failed entry back at the head so it is retried before anything queued behind it,
        /// and saves the list. The lock wait is up to 50 s. If it times out, the entry is not put
        /// back and is lost, with only a log line.
        /// </summary>
        private static void ReInsertDTSIntoQueue(DataToSendStruct DTS)
        {
            bool bIsMutexReleased = false;   

            bIsMutexReleased = _mutSending.WaitOne(50000, false);

            if (bIsMutexReleased)
            {
                _QueueDataToSend.Insert(0, DTS);
                SaveSendingQueue();
                _mutSending.ReleaseMutex();

            }
            else
            {
                LogManager.WriteLine("[ModemManager::ReInsertDTSIntoQueue] Error on Mutex");
            }

        }

        /// <summary>
        /// Try sending an http request with all specific headers, content and 
        /// </summary>
        /// <param name="StatusCode"></param>
        /// <param name="theDTS"></param>
        /// <returns></returns>
        private static bool SendFirstElementInQueue(ref HttpStatusCode StatusCode,
              ref DataToSendStruct theDTS)
        {

            // Posts one entry and returns true when the exchange counts as successful. Any failure
            // forces a 10 s disconnection before returning. The entry's attempt count, passed by
            // reference, drops by one for each call that gets past the connection check. Response
            // bodies and headers reach DataReceived subscribers.
            bool success = false;

            // Without a link, this triggers a connection attempt and fails at once. The return
            // comes before the finally block, so this case does not use up an attempt.
            if (!_bConnected)
            {
                LogManager.WriteLine("[ModemManager::SendFirstElementInQueue]  Not connected !!! Not sending");
                Connect();
                return false;
            }

            bool bMessageSent = false;
            
            string receivedData = "";


            DataToSendStruct DTS = new DataToSendStruct();

            ASCIIEncoding encoding = new ASCIIEncoding();

            // After a TrustFailure on an earlier send, the alternative certificate policy is
            // installed before the next request. It then stays set on ServicePointManager for
            // later requests in the process.
            if (bErrorCertificate == true)
            {
                LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Si è verificato un errore con il certificato. Uso MyPolicy");
                System.Net.ServicePointManager.CertificatePolicy = new downloadManager.MyPolicy();
                bErrorCertificate = false;
            }

            HttpWebRequest MyRequest = null;
            Stream ReceiveStream = null;
            HttpWebResponse MyResponse = null;
            HttpWebRequest httpRequest = null;
            Stream responseStream = null;
            HttpWebResponse httpResponse = null;
            
            WebHeaderCollection reqHeaders = new WebHeaderCollection();
            string encodedCred = null;
            HttpWebResponse webResponse;

            try
            {
                DTS.Data = theDTS.Data;
                DTS.DestApplication = theDTS.DestApplication;
                DTS.SrcApplication = theDTS.SrcApplication;
                DTS.NumberOfAttempt = theDTS.NumberOfAttempt;

                string tmpString;

                // SetHTTPHeaders replaces httpRequest with a new POST to uriCC carrying the
                // routing and identity headers. Everything below configures that new object.
                SetHTTPHeaders(ref httpRequest, DTS.DestApplication, DTS.SrcApplication);

                NetworkCredential myCreds = ServiceCredentials.UserNamePassword(null);
                  
                // Credentials are supplied twice: as NetworkCredential, and as an Authorization
                // header built right away, so the first request already carries Basic
                // authentication.
                httpRequest.Credentials = new NetworkCredential(myCreds.UserName, GetPassword());

                string userNameAndPassword = myCreds.UserName + ":" + GetPassword();

                // The header value is Base64 of "user:password" in ASCII. For example, user "ab"
                // with password "12" gives "ab:12", encoded as "YWI6MTI=".
                userNameAndPassword =
                    Convert.ToBase64String(encoding.GetBytes(userNameAndPassword));

                httpRequest.Headers.Add("Authorization", "Basic " + userNameAndPassword);

                // ASCIIEncoding turns each non-ASCII character into '?', so the byte count always
                // equals the string length. ContentLength is set from that count.
                byte[] byFile = encoding.GetBytes(DTS.Data);

                httpRequest.ContentLength = byFile.Length;

                LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Start sending......!!!!");

                // The 30 s timeout set by SetHTTPHeaders is raised to match the payload size. For
                // example, a 100,000-character payload gets 200,000 ms; over 300,000 characters it
                // gets 500,000 ms; up to 80,000 it stays at 120,000 ms.
                httpRequest.Timeout = 120000;
                if (DTS.Data.Length > 80000)
                    httpRequest.Timeout = 200000; //  Almeno 5 kb/s (ufficialmente)

                if (DTS.Data.Length > 300000)
                    httpRequest.Timeout = 500000; //  20 kb/s (previsione giusta? Attesa "infinita", ?)

                // An exhausted count (0) skips the POST entirely. A negative count is unlimited
                // and always sends.
                if (DTS.NumberOfAttempt != 0)
                    bMessageSent = SendReqGetResp(ref httpRequest,
                         ref responseStream, ref httpResponse, byFile);
                else
                    bMessageSent = false;

                    
                if (bMessageSent)
                {

                    tmpString = DTS.Data;

                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue]  _____            _       ");
                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] / ____|          | |      ");
                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue]| (___   ___ _ __ | |_     ");
                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] \\___ \\ / _ \\ '_ \\| __|");
                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] ____) |  __/ | | | |_     ");
                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue]|_____/ \\___|_| |_|\\__|  ");

                    PrintSnapshotDataToLog(tmpString, "SENT");

                }

                // StatusCode keeps the caller's preset value when no response was obtained.
                // Success is decided only by an HTTP 200 status at this point.
                if (httpResponse != null) StatusCode = httpResponse.StatusCode;

                if (StatusCode == HttpStatusCode.OK)
                {
                    success = true;                  
                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Returning true !! Tx succeeded !!");
                }

                if (!bMessageSent)
                {
                    // Once the attempts are used up, the status is reported as OK so the caller's
                    // log does not show an error code. success is still false, so the entry is not
                    // put back.
                    StatusCode = HttpStatusCode.OK; //  Esci da questo class generale di errori.
                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Too many Tx attempt allowed");
                }

	            // When the target is CONVERGENCE_CENTER and a response exists, the result is
	            // replaced by the X-Status header check. An exact "200 OK" there is required for
	            // success, and it decides the result in place of the status code.
	            if (UtilsParameters.URICC == UtilsParameters.CONVERGENCE_CENTER && httpResponse != null)
		            success = CheckHeadersValidity(httpRequest.Headers, httpResponse.Headers);


                if (httpResponse != null) reqHeaders = httpResponse.Headers;
                FireWebErrorNotPresent();
             }
            catch (WebException WebExc)
            {
                LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Caught Exception: " + WebExc.Message);

                if (WebExc.InnerException != null)
                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] " + 
                        "InnerException: " + WebExc.InnerException.Message);

                LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Status: " +
                    WebExc.Status);

                if (WebExc.StackTrace != null)
                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] StackTrace: " +
                     WebExc.StackTrace);

                // Any WebException raises WebErrorPresent. A completed exchange above raises
                // WebErrorNotPresent instead, so subscribers see the latest outcome.
                FireWebErrorPresent();

                // With ProtocolError the server did answer with an error status. The code is
                // logged and the error response is closed so its connection is freed.
                if (WebExc.Status == WebExceptionStatus.ProtocolError)
                {
                    webResponse = (HttpWebResponse)WebExc.Response;
                    LogManager.WriteLine(
                        "\n[ModemManager::SendFirstElementInQueue] Authentication Failed, " +
                            webResponse.StatusCode);
                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Status Code: " +
                            (int)webResponse.StatusCode);
                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Status Description: " +
                            webResponse.StatusDescription);
                    webResponse.Close();
                }

                // A certificate trust failure only sets the flag. The alternative policy is
                // installed at the start of the next send, so this entry is not retried with it
                // here.
                if (WebExc.Status == WebExceptionStatus.TrustFailure)
                {
                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] TrustFailure --- " +
                        "Set berrorCertificate = true");
                    bErrorCertificate = true;
                }
            }
            catch (Exception ExceptionGeneral)
            {
                LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Exception: " + ExceptionGeneral.Message);              

                if (ExceptionGeneral.StackTrace != null)
                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Stack: " + ExceptionGeneral.StackTrace);

                FireWebErrorPresent();

            }

            finally
            {
                try
                {
                    if (ReceiveStream != null)
                    {

                        MyResponse.Close();
                    }

                    // The body is read here so it is read and the response closed on both success
                    // and error paths. It is read up to the declared ContentLength. A zero or
                    // unknown (-1) length logs an empty response and passes an empty string to
                    // DataReceived.
                    if (responseStream != null)
                    {
                        long length = httpResponse.ContentLength;

                        if (length > 0)
                        {

                            int bytes;

                            byte[] response = new byte[length];

                            do
                            {
                                // Each Read can return fewer bytes than asked for, so the loop
                                // appends chunks until the text reaches the declared length or the
                                // stream ends. With ASCII, characters and bytes are counted the
                                // same.
                                bytes = responseStream.Read(response, 0, (int)length);
                                if (bytes <= 0)
                                    break;
                                receivedData += Encoding.ASCII.GetString(response, 0, bytes);
                            }
                            while (receivedData.Length < length);

                            PrintSnapshotDataToLog(receivedData, "RESPONSE");
                        }
                        else
                        {
                            PrintSnapshotDataToLog("", "RESPONSE");  
                        }

                        httpResponse.Close();
                    }

                    // DataReceived fires whenever the POST and response completed, even if the
                    // status or X-Status check made success false. It gets the response body and
                    // the response headers saved above.
                    if (bMessageSent)
                    {
                        try
                        {
                            //Invia l'evento DataReceived
                            if (DataReceived != null)
                            {
                                LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Firing event DataReceived ");
                                LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] DataReceived = :" + 
                                    bMessageSent);

                                DataReceived(new DataReceivedEventArgs( 
                                    receivedData, reqHeaders));
                            }
                        }
                        catch (Exception Exc)
                        {
                            LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Exception: " + Exc.Message);
                        }
                    }
                }
                catch (Exception Exc)
                {
                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Exception: " + Exc.Message);
                }             
                
                // Every failed attempt tears the link down and blocks for 10 s. EmptySendingQueue
                // then waits its own 15 s, so a failed entry costs at least about 25 s.
                if (!success)
                {
                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Forced disconnection !!!");
                    ForceDisconnection(10000);
                }

                // Decrementing only positive counts keeps -1 as unlimited and stops 0 from going
                // negative. Because theDTS is passed by reference, the caller sees the new count
                // when deciding whether to put the entry back.
                if(theDTS.NumberOfAttempt > 0)
                theDTS.NumberOfAttempt = theDTS.NumberOfAttempt - 1;
            }

            return success;

        }

        //  Utility method HTTP Header field: WWW-Authenticate, in ordine ben conservato.
        private static Dictionary<string, string> ParseWWWAuthParam(string wwwAuth)
        {
            // Turns a Digest challenge into a name/value map. For example, Digest realm="r",
            // nonce="abc" becomes realm→r and nonce→abc. Parts with no '=' or more than one '='
            // are skipped, so a value that contains '=' is dropped, and a repeated name keeps its
            // last value.
            wwwAuth = wwwAuth.Replace("Digest ", "");
            wwwAuth = wwwAuth.Replace("\"","");
            wwwAuth = wwwAuth.Replace(", ", "\n");

            string[] paramArray = wwwAuth.Split('\n');

            Dictionary<string, string> dictRValues = new Dictionary<string, string>();

            foreach (string param in paramArray)
            {
                string[] parArray = param.Split('=');

                if (parArray.Length == 2)
                    dictRValues[parArray[0]] = parArray[1];
            }

            return dictRValues;

        }

        private static bool CheckHeadersValidity(WebHeaderCollection reqHeaders, WebHeaderCollection respHeaders)
        {
            bool isValid = true;

            // Only the response's X-Status header is checked. A missing header (null) or any text
            // other than exactly "200 OK" makes the exchange invalid.
            string xStatus = respHeaders.Get("X-Status");

            LogManager.WriteLine("[ModemManager::CheckHeadersValidity] ** X-Status: " + xStatus);

            if(xStatus != "200 OK")
                return false;
            
            return isValid;
        }

        

        /// <summary>
        /// Writes the body only when there is one, then waits for the response. HttpWebRequest
        /// throws WebException for error statuses and network failures, so reaching the end always
        /// returns true. Failures are reported through exceptions, and the open response stream is
        /// left for the caller to read and close.
        /// </summary>
        private static bool SendReqGetResp(ref HttpWebRequest req, 
            ref Stream responseStream, ref HttpWebResponse response, byte[] byFile)
        {
            //  POST


            if (byFile.Length > 0)
            {

                LogManager.WriteLine("[ModemManager::SendReqGetResp] Before GetRequest ... ");

                Stream requestStream = req.GetRequestStream();

                using (requestStream)
                {
                    LogManager.WriteLine("[ModemManager::SendReqGetResp] GetRequest succeeded ");

                    // The request stream is closed before GetResponse is called, which tells the
                    // request that the ContentLength bytes are complete.
                    requestStream.Write(byFile, 0, byFile.Length);
                    requestStream.Flush();
                    requestStream.Close();
                }
            }

            LogManager.WriteLine("[ModemManager::SendReqGetResp] Before GetResponse ... ");

            response = (HttpWebResponse)req.GetResponse();

            LogManager.WriteLine("[ModemManager::SendReqGetResp] GetResponse succeeded ");

            responseStream = response.GetResponseStream();

            LogManager.WriteLine("[ModemManager::SendReqGetResp]  XXXX -> "
                        + ((int)response.StatusCode) + " --> " + response.StatusDescription);


            return true;
        }




        #endregion

        #region Incoming SMS Event Handling

        //Simulate SMS reception
        public static void SimulateSMSReception()
        {
            // Raises TextSMSReceived through SendEvent with a newly constructed SmsReceivedStruct,
            // so subscribers can be exercised without a real message.
            string strSMS = string.Empty;
            SmsReceivedStruct ReceivedStruct = new SmsReceivedStruct();

            strSMS = "fccr1200703031223460.90000000000000000000000CONFIG_UPD";

            SendEvent(ReceivedStruct);
        }

        //InterceptMessageHandler
        /// <summary>
        /// Intercept handler for client applications that provides access to the
        /// SmsMessage object being delivered. Since the object is direct-bound to 
        /// the Data parameter from SMS Service, this method will get all the data
        /// as one block.
        /// </summary>
        /// <param name="sender">The message handler object</param>
        /// <param name="messageEventArgs">Container for the incoming SMS message</param>
        private static void InterceptMessageHandler(object sender, MessageReceivedEventArgs messageEventArgs)
        {
            // Runs on the SMS service's notification thread. The flag stays set while subscribers
            // handle the message. Any exception is caught and logged, so the flag is always
            // cleared at the end.
            _keepAliveNeeded = true;

            SmsReceivedStruct SMSReceived = new SmsReceivedStruct();

            try
            {
                SmsMessage receivedData = messageEventArgs.Message;

                string strMessage = receivedData.Message;
                string strSourceAddr = receivedData.SourceAddress;
                
                // Only the text body and the sender address are passed on to subscribers.
                SMSReceived.Body = strMessage;
                SMSReceived.SourceNumber = strSourceAddr;

                SendEvent(SMSReceived);
            }
            catch (Exception Exc)
            {
                LogManager.WriteLine(
                    "[ModemManager::InterceptMessageHandler] InterceptMessageHandler exception");
                LogManager.WriteLine(
                    "[ModemManager::InterceptMessageHandler] " + Exc.ToString());
            }

            _keepAliveNeeded = false;
        }

        //Send text SMS
        public static void SendTextSMS(string DestinationNumber, string SMSText)
        {
            // Uses a new embedded-phone account for each call, separate from the one that holds
            // the interception rules. Errors from Send are not caught here and reach the caller.
            LogManager.WriteLine("[ModemManager::SendTextSMS] Sending to " 
                + DestinationNumber + ": " + SMSText);
            SmsAccount EmbeddedPhone =
                    new SmsAccount(SmsProviderType.EmbeddedPhone);
            EmbeddedPhone.Send(DestinationNumber, SMSText);
        }

        #endregion

        #region Events firing

        //Fire event WEB error present
        private static void FireWebErrorPresent()
        {

            // The Fire methods share one pattern: check for subscribers, invoke them, log any
            // exception. An exception from one subscriber stops the delegates after it in the
            // list, but it does not reach the sending loop or the timer thread.
            EventArgs ev = new EventArgs();

            try
            {
                if (WebErrorPresent != null)
                {
                    LogManager.WriteLine("[ModemManager::FireWebErrorPresent] Firing WEB error present");
                    WebErrorPresent(ev);
                }
            }
            catch (Exception Exc)
            {
                LogManager.WriteLine("[ModemManager::FireWebErrorPresent] Exception: " + Exc.Message);
            }

        }

        //Fire event WEB error not present
        private static void FireWebErrorNotPresent()
        {
         
            // Raised after every send attempt that did not throw, including attempts whose status
            // check failed.
            EventArgs ev = new EventArgs();

            try
            {
                if (WebErrorNotPresent != null)
                    WebErrorNotPresent(ev);
            }
            catch (Exception Exc)
            {
                LogManager.WriteLine("[ModemManager::FireWebErrorNotPresent] Exception: " + Exc.Message);
            }

        }

        //Fire event GSM error present
        private static void FireGSMErrorPresent()
        {
            
            // Raised from the modem-check timer on every qualifying tick, so subscribers get it
            // repeatedly every 10 s while the condition lasts.
            EventArgs ev = new EventArgs();

            try
            {
                if (GSMErrorPresent != null)
                {
                    LogManager.WriteLine("[ModemManager::FireGSMErrorPresent] Firing GSM error present");
                    GSMErrorPresent(ev);
                }
            }
            catch (Exception exc)
            {
                LogManager.WriteLine("[ModemManager::FireGSMErrorPresent] Exception: " + exc.Message);
            }

        }

        //Fire event GSM error not present
        private static void FireGSMErrorNotPresent()
        {
           
            // Raised on most modem-check ticks, every 10 s, whenever no GSM error is detected.
            // Subscribers get it repeatedly, not only when the state changes.
            EventArgs ev = new EventArgs();

            try
            {
                if (GSMErrorNotPresent != null)
                {
                    GSMErrorNotPresent(ev);
                }
            }
            catch (Exception Exc)
            {
                LogManager.WriteLine("[ModemManager::FireGSMErrorNotPresent] Exception: " + Exc.Message);
            }
        }

        //Fire text SMS event
        private static void FireTextSMS(SmsReceivedStruct mySMS)
        {
            // Unlike SendEvent, this delivers the message only when TextSmsReceivedEventArgs
            // judges it valid. Without subscribers it also logs "Invalid SMS".
            TextSmsReceivedEventArgs ev = new TextSmsReceivedEventArgs(mySMS);

            try
            {
                if (TextSMSReceived != null && ev.Valid == true)
                {
                    TextSMSReceived(ev);
                }
                else LogManager.WriteLine("[ModemManager::FireTextSMS] Invalid SMS.");
            }
            catch (Exception Exc)
            {
                LogManager.WriteLine("[ModemManager::FireTextSMS] Exception: " + Exc.Message);
            }        
        }

        /// <summary>
        /// Eventhandler delegate caller. SMS Service delegates distribution to 
        /// EventProvider for TextSMSReceived events when a QA is installed that 
        /// triggers this event handler. This method sends the event notification
        /// to the TextSMSReceived delegate with the strMessage data parameter.
        /// </summary>
        /// <param name="RecSMS">QA generated event message</param>
        private static void SendEvent(SmsReceivedStruct RecSMS)
        {

            // Raises TextSMSReceived for every intercepted message, with no validity check,
            // wrapping the struct in TextSmsReceivedEventArgs.
            string num = RecSMS.SourceNumber;
            num = num ?? string.Empty;

            try
            {
                if (TextSMSReceived != null)
                    TextSMSReceived(new TextSmsReceivedEventArgs(RecSMS));                
            }
            catch (Exception Exc)
            {
                LogManager.WriteLine(
                    "[ModemManager::SendEvent] Exception: " + Exc.Message);
            }
        }

        #endregion

        #region Paried phone call management
        /// <summary>
        /// Has the TimerCallback signature so it can run directly on the 30 s paired-phone timer.
        /// It only logs, and failures to read the status are logged too.
        /// </summary>
        public static void PrintPairedPhoneCallStatus(Object obj)
        {
            try
            {
                PhoneAppDialer dialer = PhoneAppDialer.Value;

                NetworkStatus pairedPhoneStatus = dialer.GetPhoneNetworkStatus(Device.PairedPhone);

                LogManager.WriteLine("[ModemManager::PrintPairedPhoneCallStatus] Paired phone status: " +
                    pairedPhoneStatus.Status + 
                    "; signal strenght:" + pairedPhoneStatus.SignalStrength + ".");
                                     
            }
            catch (Exception exception)
            {
                LogManager.WriteLine("[ModemManager::PrintPairedPhoneCallStatus] Exception: " + exception.Message);
            }
        }
        #endregion

        #region OnShutdown
        // Onshutdown
        private static void OnShutdown()
        {
            // Only sets the stop flag. The sending loop notices it after its current pass,
            // including any waits or drain in progress, and then disconnects.
            LogManager.WriteLine("[ModemManager::OnShutdown]");
            _bStopThread = true;
        }
        #endregion

        #region HTTP Support Stuff

        //  Set HTTP protocol and specific headers
        private static void SetHTTPHeaders(ref HttpWebRequest myRequest,
            string strDestApp, string strSrcApp)
        {
            // Always creates a new request for uriCC, whatever was passed in, and returns it
            // through the ref parameter. The 30 s timeout set here is replaced by the
            // payload-based value in SendFirstElementInQueue.
            C3DateTime IVECOUTCDateTime = C3DateTime.Instance;

            //  Inizializzazione 
            myRequest = (HttpWebRequest)WebRequest.Create(uriCC);


            myRequest.KeepAlive = true;
            myRequest.Timeout = 30000;
            myRequest.Method = "POST";

            myRequest.Headers.Add("X-DstApp", strDestApp); 
            myRequest.Headers.Add("X-SrcApp", strSrcApp);
            myRequest.Headers.Add("X-VersionID", "1.0");

            myRequest.Headers.Add("X-DeviceCallMode", "SYNC");
            // The routing headers carry the destination and source application names passed to
            // PutStringIntoSendQueue, and X-IMSI carries the SIM's IMSI.
            myRequest.Headers.Add("X-IMSI", ImsiNumber.Value);

            // CurrentUTCTime is read as a Windows file time (100-ns ticks since 1601 UTC). Zero
            // means no time is available, and X-TimeStamp is then left out. Otherwise it is
            // formatted as a four-digit year, then two-digit month, day, hour, minute and second,
            // as "YYYY-MM-DD hh:mm:ss".
            if (IVECOUTCDateTime.CurrentUTCTime != 0)
            {
                DateTime timeStamp = DateTime.FromFileTimeUtc(IVECOUTCDateTime.CurrentUTCTime);
                string tempDateString = "{0}-{1}-{2} {3}:{4}:{5}";

                string fXfccDate = string.Format(tempDateString,
                        timeStamp.Year.ToString("0000"), timeStamp.Month.ToString("00"),
                        timeStamp.Day.ToString("00"), timeStamp.Hour.ToString("00"),
                        timeStamp.Minute.ToString("00"), timeStamp.Second.ToString("00")
                    );

                myRequest.Headers.Add("X-TimeStamp", fXfccDate);
            }




            myRequest.ContentType = "text/xml";
            
            // Buffering the body lets HttpWebRequest resend it by itself, for example when the
            // server answers with an authentication challenge or a redirect.
            myRequest.AllowWriteStreamBuffering = true;

        }

        // Display the page content
        private static string DisplayPageContent(Stream ReceiveStream)
        {
            // Reads a single chunk of at most 512 bytes, so longer bodies are cut at whatever the
            // first Read returns. A full 512-byte read is more than 217 characters, so the
            // returned text is the shortened log form: the first 200 characters, a separator and
            // the last 17.
            byte[] response = new byte[512];

            int bytes = ReceiveStream.Read(response, 0, 512);

            string strResult = Encoding.ASCII.GetString(response, 0, bytes);

            strResult = PrintSnapshotDataToLog(strResult, "RESPONSE");
            
            return strResult;
        }

        #endregion

        #region Unique id gen

        /// <summary>
        /// Native call that fills the buffer passed in with device identifiers. Its boolean result
        /// is not checked by GetPassword.
        /// </summary>
        [DllImport("dps.dll")]
        public static extern bool DPS_GetDeviceIDs([In, Out] IntPtr Ids);


        /// <summary>
        /// Builds the HTTP password from the device identifiers. It takes the 16 bytes at offsets
        /// 16 to 31 of a 128-byte unmanaged buffer and writes each as two uppercase hex digits,
        /// always giving 32 characters. For example, bytes 0x0A and 0xFF become "0AFF". The buffer
        /// is freed in finally even if the native call throws.
        /// </summary>
        private static string GetPassword()
        {
            string strRetPasswd = "";
            IntPtr strBuffer = Marshal.AllocHGlobal(128);

            try
            {
                DPS_GetDeviceIDs(strBuffer);

                for (int idx = 16; idx < 32; idx++)
                    strRetPasswd += Marshal.ReadByte(strBuffer, idx).ToString("X2");
            }
            finally
            {
                Marshal.FreeHGlobal(strBuffer);
            }

            return strRetPasswd;

        }

        /// <summary>
        /// Native GSM module reset. ResetGSMModule treats a positive return value as success.
        /// </summary>
        [DllImport("ResetPhoneGSM.dll")]
        public static extern int ResetNow();
        #endregion
    }
}
