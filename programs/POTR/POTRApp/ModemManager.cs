/*
 * Runs the device's GPRS data link and its SMS traffic from one static class.
 * PutStringIntoSendQueue queues outgoing payloads and saves the queue to an XML file after each
 * change. A background thread, ThreadSendData, connects, POSTs each item to uriCC over HTTP with
 * Basic credentials, puts failed items back and disconnects after each drain. One Mutex,
 * _mutSending, guards the queue across caller threads, the sender thread and the SMS handler.
 * Incoming SMS caught by the two rules from the static constructor are parsed by character
 * position and turned into events, while debug commands get a direct SMS reply.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;

using Microsoft.Automotive;
using Microsoft.Automotive.CommunicationServices;
using Microsoft.Automotive.Crypto;
using Microsoft.Automotive.Telephony;
using Microsoft.Win32;

using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Globalization;

using Fenvilia.Convergence.Logging;
using Fenvilia.Convergence.RegistryManager;
using Fenvilia.Convergence.InfoManager;

namespace POTRApp
{
	public static class ModemManager
	{
		#region "Constants"
		/// <summary>
		/// Upper bound for the retry pause that SendFirstElementInQueue grows while not connected.
		/// Starting from 15000 and adding 15000 per attempt, the pause reaches 180000 after 11 such
		/// attempts (15000 + 11 × 15000).
		/// </summary>
		private const int MAX_TIME_BEFORE_RETRY = 180 * 1000;
		private const int DEFAULT_TIME_BEFORE_RETRY = 15 * 1000;
		/// <summary>
		/// Counts consecutive failed ResetGSMModule calls from the WaitingForPhone handler. A
		/// successful reset sets it back to 0, and once it passes 10 the watchdog refresh is
		/// stopped.
		/// </summary>
		private static int _resetCount = 0;
		#endregion

		#region "member variables"
		/// <summary>
		/// Pause EmptySendingQueue waits after a failed send. SendFirstElementInQueue lengthens it
		/// on each attempt made while not connected and resets it to the default once an attempt
		/// finds the link up.
		/// </summary>
		private static int TimeBeforeRetry = DEFAULT_TIME_BEFORE_RETRY;
		/// <summary>
		/// Target of every data POST, and the URI used to read the device credentials in the static
		/// constructor.
		/// </summary>
		private static System.Uri uriCC = POTRApplicationParameters.URICC;
		/// <summary>
		/// Set when a send ends in a TLS trust failure. The next send installs MyPolicy as the
		/// certificate policy and clears this flag.
		/// </summary>
		public static bool bErrorCertificate = false;

		/// <summary>
		/// Destinations Connect can dial. The static constructor adds exactly one, and
		/// _networkDestinationIndex selects the entry used.
		/// </summary>
		private static ArrayList _networkDestinationArray = null;
		/// <summary>
		/// The single data connection. Null means none is built yet: Connect creates it, while
		/// ForceDisconnection and failed establish attempts set it back to null.
		/// </summary>
		private static Connection _GPRSConnection = null;
		/// <summary>
		/// Becomes true when the connection is seen Active, through ConnectionStatusChanged,
		/// Connect or the sender loop. The sender drains the queue only while it is true.
		/// </summary>
		private static bool _bConnected = false;
		/// <summary>
		/// Remote SMS debug state, loaded from RemoteSMSDebug.txt at start and changed by the POTR
		/// DEBUG ON/OFF commands. _RemoteDebugNumber receives the messages of SendDebugTextSMS.
		/// </summary>
		private static bool _bRemoteSMSDebugActive = false;
		private static string _RemoteDebugNumber = null;
		/// <summary>
		/// Raised for the whole of an EmptySendingQueue pass and cleared only when that pass ends
		/// with an empty queue. This keeps IsDataPending true while an item has been taken off the
		/// queue but not yet sent.
		/// </summary>
		private static bool _bIsDataPending = false;
		/// <summary>
		/// The sender thread sets this itself at the top of each loop pass. It is cleared when the
		/// loop exits or when StopSendingThread runs.
		/// </summary>
		private static bool _IsSendingThreadRunning = false;
		private static int _networkDestinationIndex = 0;
		private static String _DeviceID = "";

		/// <summary>
		/// Native call that fills the buffer it is given with device identifiers. GetPassword reads
		/// bytes 16 to 31 of that buffer.
		/// </summary>
		[DllImport("dps.dll")]
		public static extern bool DPS_GetDeviceIDs([In, Out] IntPtr Ids);


		/// <summary>
		/// Native reset of the GSM module. ResetGSMModule treats any result above zero as success.
		/// </summary>
		[DllImport("ResetPhoneGSM.dll")]
		public static extern int ResetNow();


		/// <summary>
		/// Outgoing queue of DataToSendStruct items, with the head at index 0. Insertions, removals
		/// and saves take _mutSending first.
		/// </summary>
		private static ArrayList _QueueDataToSend = new ArrayList();
		private static int _iInterPacketSendingTime = 5000; // inter-packet time in ms. (seconds = value/1000)
		/// <summary>
		/// Counts consecutive sender passes that find the connection still Connecting. Every tenth
		/// such pass forces a disconnection.
		/// </summary>
		private static int _iWaitForConnCounter = 0;

		/// <summary>
		/// Queue size right after LoadSendingQueue. EmptySendingQueue stops the watchdog refresh
		/// once the queue grows more than 30 items beyond it.
		/// </summary>
		private static int _LoadedSendingQueueSize = 0;

		/// <summary>
		/// SMS account that owns the interception rules. _Rule below is reused while the static
		/// constructor builds both rules.
		/// </summary>
		private static SmsAccount _EmbeddedPhone;
		private static SmsRule _Rule;

		//Mutex for data sending
		private static Mutex _mutSending = new Mutex();

		/// <summary>
		/// _bStopThread is the loop condition of ThreadSendData. StopSendingThread and the shutdown
		/// handler set it, and the loop checks it only at the start of each pass.
		/// </summary>
		private static Thread _TxThread = null;
		private static bool _bStopThread = false;

		/// <summary>
		/// _iStartingTick is moved to the current tick whenever any signal is seen. _iCurrentTick
		/// minus _iStartingTick is therefore how long the modem has had no signal.
		/// </summary>
		private static System.Threading.Timer _TimerModemCheck = null;
		private static int _iStartingTick = 0;
		private static int _iCurrentTick = 0;

		/// <summary>
		/// Allows one "Sending queue full" debug SMS per overflow episode. It is cleared after that
		/// SMS and set again as soon as an insertion finds room.
		/// </summary>
		private static bool _bSendSMSQueueFull = true;

		/// <summary>
		/// True while InterceptMessageHandler is working on an incoming SMS, from its first line
		/// until parsing and event dispatch end.
		/// </summary>
		public static bool IsHandlingIncomingSMS
		{
			get { return _keepAliveNeeded; }
		}
		private static bool _keepAliveNeeded = false;

		/// <summary>
		/// Created on activation to log the paired phone status every 30 seconds, and disposed on
		/// deactivation.
		/// </summary>
		private static System.Threading.Timer _checkPairedPhoneStatusTimer = null;
		#endregion
		#region "Events"
		public delegate void SmsTriggerHappenedEventHandler(SmsTriggerHappenedEventArgs e);
		/// <summary>
		/// Carries the commands parsed from ONEWAY and CALLBACKREQUEST SMS. SendEvent raises it
		/// only while the device is activated, or for ACTIVE_YES.
		/// </summary>
		public static event SmsTriggerHappenedEventHandler SMSFromCCReceived;

		public delegate void TextSmsReceivedEventHandler(TextSmsReceivedEventArgs e);
		/// <summary>
		/// Raised for FREE text SMS whose event arguments report Valid.
		/// </summary>
		public static event TextSmsReceivedEventHandler TextSMSReceived;

		public delegate void MissionSmsReceivedEventHandler(MissionSmsReceivedEventArgs e);
		/// <summary>
		/// FireMissionSMS picks the event: a text starting with #MC# raises MissionSMSReceived, any
		/// other text raises TextSMSToMissionReceived.
		/// </summary>
		public static event MissionSmsReceivedEventHandler MissionSMSReceived;

		public delegate void TextSMSToMissionReceivedEventHandler(TextSMSToMissionReceivedEventArgs e);
		public static event TextSMSToMissionReceivedEventHandler TextSMSToMissionReceived;

		public delegate void DataReceivedEventHandler(DataReceivedEventArgs e);
		/// <summary>
		/// Carries the HTTP response body of each request whose send call returned.
		/// </summary>
		public static event DataReceivedEventHandler DataReceived;

		public delegate void WebErrorPresentEventHandler(EventArgs e);
		/// <summary>
		/// SendFirstElementInQueue raises Present on any exception during a send, and NotPresent
		/// when the request block completes without one.
		/// </summary>
		public static event WebErrorPresentEventHandler WebErrorPresent;

		public delegate void WebErrorNotPresentEventHandler(EventArgs e);
		public static event WebErrorNotPresentEventHandler WebErrorNotPresent;

		public delegate void GSMErrorPresentEventHandler(EventArgs e);
		/// <summary>
		/// Raised by ModemCheckCallback every 10 seconds. Present fires once no signal has been
		/// seen for more than GSMErrorTimeout, the carrier name is empty, the key is on and the
		/// device is LIGHT. Non-LIGHT devices only log in that case, and every other callback fires
		/// NotPresent.
		/// </summary>
		public static event GSMErrorPresentEventHandler GSMErrorPresent;
		public delegate void GSMErrorNotPresentEventHandler(EventArgs e);
		public static event GSMErrorNotPresentEventHandler GSMErrorNotPresent;

		/// <summary>
		/// Raised with a null sender each time PutStringIntoSendQueue drops the oldest item to make
		/// room.
		/// </summary>
		public static event EventHandler<EventArgs> SendingQueueFull;
		#endregion
		#region "constructor"
		/// <summary>
		/// Runs once, before the class is first used. It builds the single network destination and
		/// takes the device ID from the user name of the service credentials for uriCC. The debug
		/// file is read before the startup SMS, because SendDebugTextSMS returns early unless
		/// remote debug is on. It then installs the SMS interception rules and hooks the activation
		/// and shutdown events. The sending thread starts later, from OnApplicationActivated or
		/// from the first enqueue.
		/// </summary>
		static ModemManager()
		{
			_networkDestinationArray = new ArrayList();
			NetworkDestination myNetworkDestination = new NetworkDestination(new Guid("436EF144-ABCD-4863-A041-8F905A62C572"));
			_networkDestinationArray.Add(myNetworkDestination);

			// This request is built only to obtain credentials for uriCC and is never sent.
			HttpWebRequest webRequest = null;
			webRequest = (HttpWebRequest)WebRequest.Create(uriCC);
			webRequest.Credentials = ServiceCredentials.UserNamePassword(null);

			//read the device ID
			if (String.IsNullOrEmpty(_DeviceID))
			{
				NetworkCredential myNC = new NetworkCredential();
				myNC = webRequest.Credentials.GetCredential(ModemManager.uriCC, "Basic");
				_DeviceID = myNC.UserName;
				LogManager.WriteLine("[ModemManager::ModemManager] " + _DeviceID);
			}

			_EmbeddedPhone = new SmsAccount(SmsAccount.DefaultProvider);

			ReadRemoteSMSDebugFile();
			SendDebugTextSMS(_RemoteDebugNumber, "Application starting " + DeviceID);


			//setup SMS manager
			_Rule = new SmsRule("POTR", SmsRuleCondition.Anywhere);
			_Rule.Priority = SmsRulePriority.High;
			_Rule.Intercept = InterceptionAction.Hide;
			_Rule.Notify += new Microsoft.Automotive.CommunicationServices.MessageReceivedEventHandler(InterceptMessageHandler);
			_EmbeddedPhone.AddRule(_Rule);
			_Rule = new SmsRule("fccr", SmsRuleCondition.Anywhere);
			_Rule.Priority = SmsRulePriority.High;
			_Rule.Intercept = InterceptionAction.Hide;
			_Rule.Notify += new Microsoft.Automotive.CommunicationServices.MessageReceivedEventHandler(InterceptMessageHandler);
			_EmbeddedPhone.AddRule(_Rule);
			_EmbeddedPhone.Start();

			//start sending thread
			Activation conf = Activation.Instance;

			// The sender thread and the status timers follow the activation state: activation
			// starts them, deactivation stops them.
			conf.ApplicationDeactivated += new Activation.ApplicationDeactivatedEventHandler(OnApplicationDeactivated);
			conf.ApplicationActivated += new Activation.ApplicationActivatedEventHandler(OnApplicationActivated);

			// Removing the handler before adding it leaves exactly one OnPOTRShutdown
			// subscription.
			PowerStatesManager.Instance.POTRShutdown -= new PowerStatesManager.ShutdownEventHandler(OnPOTRShutdown);
			PowerStatesManager.Instance.POTRShutdown += new PowerStatesManager.ShutdownEventHandler(OnPOTRShutdown);
		}
		/// <summary>
		/// Starts the sender thread, which also starts the 10-second modem check. Also starts a
		/// paired-phone status timer that fires at once and then every 30000 ms.
		/// </summary>
		private static void OnApplicationActivated(EventArgs e)
		{
			LogManager.WriteLine("[ModemManager::Init]");

			StartSendingThread();

			_checkPairedPhoneStatusTimer = new System.Threading.Timer(new TimerCallback(PrintPairedPhoneCallStatus), null, 0, 30000);
		}
		/// <summary>
		/// Reverses activation: stops the sender and the modem check, releases the connection and
		/// clears the queue in memory and on disk, so pending data is discarded. Finally disposes
		/// the timer created on activation.
		/// </summary>
		private static void OnApplicationDeactivated(EventArgs e)
		{
			LogManager.WriteLine("[ModemManager::OnApplicationDeactivated]");

			StopSendingThread();

			Disconnect();
			ClearSendingQueue();

			_checkPairedPhoneStatusTimer.Dispose();
		}
		#endregion

		#region "Sending thread"
		/// <summary>
		/// Returns at once if the sender already reports running, which also skips the modem-check
		/// start. Otherwise it loads the saved queue and starts ThreadSendData on a background
		/// thread. The modem-check timer is started in its own try, so a thread failure does not
		/// prevent it.
		/// </summary>
		public static void StartSendingThread()
		{
			try
			{
				if (_IsSendingThreadRunning)
				{
					LogManager.WriteLine("[ModemManager::StartSendingThread] Thread already running");
					return;
				}
				// Loaded items are appended after whatever _QueueDataToSend already holds.
				LoadSendingQueue();
				_TxThread = new Thread(new ThreadStart(ModemManager.ThreadSendData));
				_TxThread.IsBackground = true;
				// Cleared before Start so that the new loop does not exit on its first check.
				ModemManager._bStopThread = false;
				_TxThread.Start();
			}
			catch
			{
				LogManager.WriteLine("[ModemManager::StartSendingThread] Cannot start _TxThread");
			}

			//try to catch the faulty modem connection
			try
			{
				StartModemCheck();
			}
			catch
			{
				LogManager.WriteLine("[ModemManager::StartSendingThread] Cannot start _ModemCheckThread");
			}
		}
		/// <summary>
		/// Sets the stop flag, aborts the thread, marks it not running and stops the modem-check
		/// timer. Any exception is logged and ends the method, so the steps after it are skipped.
		/// </summary>
		public static void StopSendingThread()
		{
			try
			{
				_bStopThread = true;
				LogManager.WriteLine("[ModemManager::StopSendingThread] Aborting _TxThread");
				_TxThread.Abort();
				LogManager.WriteLine("[ModemManager::StopSendingThread] _ModemCheckThread _TxThread");
				_IsSendingThreadRunning = false;
				StopModemCheck();
				LogManager.WriteLine("[ModemManager::StopSendingThread] Exiting function");
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::StopSendingThread] Exception: " + ex.Message);
			}
		}

		//to catch faulty modem connection
		private static void StartModemCheck()
		{
			// The no-signal clock starts now. The callback fires immediately and then every 10000
			// ms.
			_iStartingTick = Environment.TickCount;
			TimerCallback myCallback = new TimerCallback(ModemCheckCallback);
			_TimerModemCheck = new System.Threading.Timer(myCallback, null, 0, 10000); //call every 10 sec.
		}
		/// <summary>
		/// Timer callback that logs the carrier, roaming state and signal strength, then decides
		/// the GSM error state. It reports an error on a callback that comes more than
		/// GSMErrorTimeout ms after the last one that saw any signal. Even then, the carrier name
		/// must also be empty and the ignition key on.
		/// </summary>
		private static void ModemCheckCallback(Object myObj)
		{
			PhoneAppDialer myDialer = PhoneAppDialer.Value;
			PowerStatesManager pwrStateMgr = PowerStatesManager.Instance;
			NetworkStatus myPhoneStatus = myDialer.GetPhoneNetworkStatus(Device.RadioSupport);

			if (myPhoneStatus.SignalStrength != SignalStrength.NoSignal)
				_iStartingTick = Environment.TickCount;

			_iCurrentTick = Environment.TickCount;

			//print network status
			string strCarrierName = myPhoneStatus.CarrierName;
			string strData = "Carrier: ";
			if (!String.IsNullOrEmpty(strCarrierName))
				strData += strCarrierName;
			else
				strData += "<no name>";
			strData += "; Roaming: " + myPhoneStatus.RoamingStatus.ToString();
			strData += "; Signal Strength: " + myPhoneStatus.SignalStrength.ToString() + ".";
			LogManager.WriteLine("[ModemManager::ModemCheckCallback] " + strData);

			// The difference of the two Environment.TickCount readings is the time since a signal
			// was last seen.
			if (_iCurrentTick - _iStartingTick > POTRApplicationParameters.GSMErrorTimeout)
			{
				if (String.IsNullOrEmpty(strCarrierName) && pwrStateMgr.IsKeyOn)
				{
					LogManager.WriteLine("[ModemManager::ModemCheckCallback] GSM Error present: _iStartingTick = " + _iStartingTick);
					// Only a LIGHT device raises the error event. Other devices just log a line.
					if (VprManager.Instance.Device == "LIGHT")
					{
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
				FireGSMErrorNotPresent();
		}

		private static void StopModemCheck()
		{
			// Change(-1, -1) stops further callbacks before the timer is disposed.
			_TimerModemCheck.Change(-1, -1);
			_TimerModemCheck.Dispose();
		}

		#endregion
		#region "Properties"
		public static String DeviceID
		{
			get { return _DeviceID; }
		}
		public static bool IsConnected
		{
			get { return _bConnected; }
		}
		/// <summary>
		/// True while items wait in the queue, or while EmptySendingQueue holds an item it has
		/// removed but not finished with.
		/// </summary>
		public static bool IsDataPending
		{
			get
			{
				if (_QueueDataToSend.Count > 0)
					return true;
				else if (_bIsDataPending)
					return true;
				return false;
			}
		}

		/// <summary>
		/// Returns false for SIM states that block data (absent, not ready, PIN or PUK needed) and
		/// for a connection that failed to dial or is not configured. A null connection counts as
		/// ready, since Connect can still build one.
		/// </summary>
		public static bool IsModemReadyToSend
		{
			get
			{
				//check SIM status
				switch (SimStatus.Value)
				{
					case SimState.NotPresent:
					case SimState.NotReady:
					case SimState.PinRequired:
					case SimState.PukRequired:
						LogManager.WriteLine("[ModemManager::get_IsModemReadyToSend] SIM State not good: " + SimStatus.Value.ToString());
						return false;
					default:
						break;
				}

				//check connection status
				if (_GPRSConnection != null)
				{
					switch (_GPRSConnection.Status)
					{

						case ConnectionStatus.DialUpFailed:
						case ConnectionStatus.NotConfigured:
							LogManager.WriteLine("[ModemManager::get_IsModemReadyToSend] GPRS State not good: " + _GPRSConnection.Status);
							return false;
						default:
							break;
					}
				}
				return true;
			}
		}
		public static int SendingQueueDimension
		{
			get { return _QueueDataToSend.Count; }
		}
		/// <summary>
		/// Reports NoResources when no connection object exists or when reading its status throws.
		/// </summary>
		public static ConnectionStatus ModemStatus
		{
			get
			{
				try
				{
					if (_GPRSConnection == null)
						return ConnectionStatus.NoResources;

					return _GPRSConnection.Status;
				}
				catch (Exception ex)
				{
					LogManager.WriteLine("[ModemManager::get_ModemStatus] Exception: " + ex.Message);
					return ConnectionStatus.NoResources;
				}
			}
		}
		#endregion
		#region "public functions"
		/// <summary>
		/// The shorter overloads fill in defaults: normal priority and NumOfAttempt -1. The counter
		/// only counts down from positive values, so -1 never reaches 0 and means unlimited
		/// attempts.
		/// </summary>
		public static bool PutStringIntoSendQueue(String strData, String strDestApp, String strSrcApp)
		{
			return PutStringIntoSendQueue(strData, strDestApp, strSrcApp, false, -1);
		}
		public static bool PutStringIntoSendQueue(String strData, String strDestApp, String strSrcApp, int NumOfAttempt)
		{
			return PutStringIntoSendQueue(strData, strDestApp, strSrcApp, false, NumOfAttempt);
		}
		public static bool PutStringIntoSendQueue(String strData, String strDestApp, String strSrcApp, bool IsHighPriority)
		{
			return PutStringIntoSendQueue(strData, strDestApp, strSrcApp, IsHighPriority, -1);
		}
		/// <summary>
		/// Builds the item, starts the sender thread if it is not running, then works under
		/// _mutSending with a 20 s wait. If the queue is at SendingQueueDimension, the oldest item
		/// is dropped first. The new item goes at the head for high priority or the tail otherwise,
		/// and the queue is saved. Returns false on a mutex timeout or an exception, and true once
		/// the item is queued.
		/// </summary>
		public static bool PutStringIntoSendQueue(String strData, String strDestApp, String strSrcApp, bool IsHighPriority, int NumOfAttempt)
		{
			bool bIsSemaphoreOk = false;
			DataToSendStruct DTS = new DataToSendStruct();
			DTS.Data = strData;
			DTS.DestApplication = strDestApp;
			DTS.SrcApplication = strSrcApp;
			DTS.NumberOfAttempt = NumOfAttempt;

			try
			{
				if (!_IsSendingThreadRunning)
					StartSendingThread();

				bIsSemaphoreOk = _mutSending.WaitOne(20 * 1000, false);
				if (!bIsSemaphoreOk)
				{
					LogManager.WriteLine("[ModemManager::PutStringIntoSendQueue] **************** Semaphore timeout !!!!!");
					return false;
				}
				// Example: with SendingQueueDimension 3 and queue [A,B,C], adding D removes A and
				// gives [B,C,D]. A high-priority D gives [D,B,C] instead.
				if (_QueueDataToSend.Count >= POTRApplicationParameters.SendingQueueDimension)
				{
					DataToSendStruct olddata = new DataToSendStruct();

					LogManager.WriteLine("[ModemManager::PutStringIntoSendQueue] Removing old unsent data:");

					olddata = (DataToSendStruct)_QueueDataToSend[0];

					LogManager.WriteLine("[ModemManager::PutStringIntoSendQueue] |- " + olddata.ToString());

					_QueueDataToSend.RemoveAt(0);

					// SaveSendingQueue waits on _mutSending again. A Mutex is re-entrant for its
					// owning thread, so the nested wait succeeds at once, and its matching release
					// leaves this method's hold in place.
					SaveSendingQueue();

					if (_bSendSMSQueueFull)
					{
						SendDebugTextSMS(_RemoteDebugNumber, "Sending queue full " + DeviceID);
						_bSendSMSQueueFull = false;
					}
					if (SendingQueueFull != null)
						SendingQueueFull(null, new EventArgs());
				}
				else
				{
					//The next time an element is removed from queue an SMS will be sent
					_bSendSMSQueueFull = true;
				}

				if (IsHighPriority)
					_QueueDataToSend.Insert(0, DTS);
				else
					_QueueDataToSend.Add(DTS);

				SaveSendingQueue();

				// The lock is released before the banner and snapshot are logged, so logging does
				// not hold up the sender.
				_mutSending.ReleaseMutex();

				//data enqueued
				LogManager.WriteLine("[ModemManager::PutStringIntoSendQueue]   ____                            _ ");
				LogManager.WriteLine("[ModemManager::PutStringIntoSendQueue]  / __ \\                          | |");
				LogManager.WriteLine("[ModemManager::PutStringIntoSendQueue] | |  | |_   _  ___ _   _  ___  __| |");
				LogManager.WriteLine("[ModemManager::PutStringIntoSendQueue] | |  | | | | |/ _ \\ | | |/ _ \\/ _` |");
				LogManager.WriteLine("[ModemManager::PutStringIntoSendQueue] | |__| | |_| |  __/ |_| |  __/ (_| |");
				LogManager.WriteLine("[ModemManager::PutStringIntoSendQueue]  \\___\\_\\\\__,_|\\___|\\__,_|\\___|\\__,_|");
				strData = PrintSnapshotDataToLog(strData, "QUEUED");

				return true;
			}
			catch (System.Exception ex)
			{
				// Releases only when this thread holds the mutex, so a failure before or during
				// the wait never releases a mutex it does not own.
				if (bIsSemaphoreOk)
				{
					bIsSemaphoreOk = false;
					_mutSending.ReleaseMutex();
				}
				LogManager.WriteLine("[ModemManager::PutStringIntoSendQueue] Exception: " + ex.Message);
				return false;
			}
		}
		/// <summary>
		/// Logs a preview of strData framed by BEGIN and END lines, and returns that preview. Text
		/// longer than 217 characters is cut to its first 200 and last 17 characters, joined by a
		/// dotted line. For example, a 500-character payload keeps characters 0–199 and 483–499.
		/// Null inputs become empty strings, and an empty payload logs only the frame.
		/// </summary>
		private static string PrintSnapshotDataToLog(string strData, string header)
		{
			int FirstXChars = 200;
			int LastYChars = 17;

			//print snapshot of the outgoing XML
			if (strData == null) strData = "";
			if (header == null) header = "";

			if (strData.Length > FirstXChars + LastYChars)
				strData = strData.Substring(0, FirstXChars) + "\n..............\n" + strData.Substring(strData.Length - LastYChars, LastYChars);

			string strLogHeader = "___________________BEGIN " + header + "____________________________";
			string strLogTrailer = "___________________END " + header + "____________________________";

			LogManager.WriteLine(strLogHeader);
			if (!String.IsNullOrEmpty(strData))
				LogManager.WriteLine(strData);
			LogManager.WriteLine(strLogTrailer);
			return strData;

		}
		#endregion
		#region "private functions"
		/// <summary>
		/// Main sender loop. With items queued, it creates or repairs the connection; with none, it
		/// deletes the saved queue file. It then handles a stuck Connecting state and pauses on
		/// unconfigured or failed dial-up, waits 4 s, and drains the whole queue and disconnects if
		/// connected. A pass with no connection object just waits 4 s and starts over. On exit it
		/// clears the running flag and disconnects.
		/// </summary>
		private static void ThreadSendData()
		{
			HttpStatusCode statusCode = 0;
			bool bIsSent = false;

			while (!_bStopThread)
			{
				_IsSendingThreadRunning = true;

				//do we have data to send ?
				if (_QueueDataToSend.Count > 0)
				{
					//connection exists? 
					if (_GPRSConnection == null)
					{
						Connect();
						// Join with a timeout on the current thread works as a sleep here.
						Thread.CurrentThread.Join(4 * 1000);
					}

					//connection is ok ?
					else
					{
						try
						{
							//re-connect if connection fails (e.g. it can happen if a call is done, the communication is broken)
							if (_GPRSConnection.Status != ConnectionStatus.Active &&
								_GPRSConnection.Status != ConnectionStatus.Connecting &&
								_GPRSConnection.Status != ConnectionStatus.NotConfigured &&
								_GPRSConnection.Status != ConnectionStatus.DialUpFailed)
							{
								LogManager.WriteLine("[ModemManager::ThreadSendData] Not connected: " + _GPRSConnection.Status);
								LogManager.WriteLine("[ModemManager::ThreadSendData] Trying to re-connect");
								ForceDisconnection(5000);
								Connect();
								Thread.CurrentThread.Join(3 * 1000);
							}
							if (_GPRSConnection.Status == ConnectionStatus.Connecting)
								Thread.CurrentThread.Join(4 * 1000);
						}
						catch (Exception ex)
						{
							LogManager.WriteLine("[ModemManager::ThreadSendData] Exception: " + ex.Message);
						}
					}
				}
				else
					DeleteSavedSendingQueue();

				if (_GPRSConnection != null)
				{
					try
					{
						if (_GPRSConnection.Status == ConnectionStatus.Connecting)
						{
							// Example: a connection still Connecting on ten passes, each at least
							// 4 s apart, is dropped on the tenth with an 8 s pause. A later pass
							// then rebuilds it.
							_iWaitForConnCounter++;
							if (_iWaitForConnCounter % 10 == 0)
								ForceDisconnection(8000);
						}
						else
						{
							_iWaitForConnCounter = 0;
						}

						//dump on logs some infos
						if (_GPRSConnection != null && _GPRSConnection.Status == ConnectionStatus.NotConfigured)
						{
							LogManager.WriteLine("[ModemManager::ThreadSendData] #############################");
							LogManager.WriteLine("[ModemManager::ThreadSendData] GPRS not configured !!!!!!!!");
							LogManager.WriteLine("[ModemManager::ThreadSendData] #############################");
							// Sleep for sometime
							Thread.CurrentThread.Join(DEFAULT_TIME_BEFORE_RETRY);
						}
						if (_GPRSConnection != null && _GPRSConnection.Status == ConnectionStatus.DialUpFailed)
						{
							LogManager.WriteLine("[ModemManager::ThreadSendData] #############################");
							LogManager.WriteLine("[ModemManager::ThreadSendData] SIM not active or not inserted");
							LogManager.WriteLine("[ModemManager::ThreadSendData] #############################");
							// Sleep for sometime
							Thread.CurrentThread.Join(DEFAULT_TIME_BEFORE_RETRY);
						}

					}
					catch
					{
						LogManager.WriteLine("[ModemManager::ThreadSendData] Trapped exception !!!!");
					}
				}
				else
				{
					Thread.CurrentThread.Join(4 * 1000);
					continue;
				}

				//pause before trying to send data
				Thread.CurrentThread.Join(4 * 1000);
				LogManager.WriteLine("[ModemManager::ThreadSendData] Ready to send: " + _QueueDataToSend.Count);

				//is there any data to send?
				if (_bConnected && _QueueDataToSend.Count > 0)
				{
					EmptySendingQueue(ref statusCode, ref bIsSent);

					//disconnect!
					Disconnect();
					System.Threading.Thread.Sleep(2 * 1000);
				}
				else
				{
					if (_GPRSConnection != null)
					{
						// _bConnected is normally set by ConnectionStatusChanged. This also
						// catches an Active status whose event did not arrive.
						if (_GPRSConnection.Status == ConnectionStatus.Active)
							_bConnected = true;
					}
				}
			}

			LogManager.WriteLine("[ModemManager::ThreadSendData] ### Exiting main thread !!! ###");
			_IsSendingThreadRunning = false;
			Disconnect();

		}
		/// <summary>
		/// Empties the queue under _mutSending; if the 30 s wait fails, it only logs. Saving the
		/// now-empty queue deletes the file, and the pending flag is cleared.
		/// </summary>
		public static void ClearSendingQueue()
		{
			bool bIsSemaphoreOk = false;
			bIsSemaphoreOk = _mutSending.WaitOne(30 * 1000, false);
			if (!bIsSemaphoreOk)
			{
				LogManager.WriteLine("[ModemManager::ClearSendingQueue] WaitOne failed !!!");
				return;
			}

			_QueueDataToSend.Clear();

			SaveSendingQueue();

			LogManager.WriteLine("[ModemManager::ClearSendingQueue] Sending queue cleared !!!");
			_bIsDataPending = false;
			_mutSending.ReleaseMutex();
		}
		/// <summary>
		/// Removes the saved queue file if it exists; errors are logged and ignored. Called on each
		/// sender pass that finds the queue empty and whenever an empty queue is saved.
		/// </summary>
		private static void DeleteSavedSendingQueue()
		{
			try
			{
				if (File.Exists("\\POTR\\POTRSendQueue.xml"))
				{
					File.Delete("\\POTR\\POTRSendQueue.xml");
					LogManager.WriteLine("[ModemManager::DeleteSavedSendingQueue] Queue deleted");
				}
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::DeleteSavedSendingQueue] Exception: " + ex.Message);
			}
		}
		/// <summary>
		/// Writes the whole in-memory queue to \POTR\POTRSendQueue.xml with XmlSerializer,
		/// replacing the previous file, or deletes the file when the queue is empty. Works under
		/// _mutSending with a 30 s wait and skips the save if the wait fails. A write exception is
		/// not caught here: the finally block releases the mutex and the exception reaches the
		/// caller.
		/// </summary>
		public static void SaveSendingQueue()
		{
			SendQueueStructToSave sendQueue = new SendQueueStructToSave();
			sendQueue.SendQueue = new System.Collections.Generic.List<DataToSendStruct>();
			bool bIsSemaphoreOk = false;

			bIsSemaphoreOk = _mutSending.WaitOne(30 * 1000, false);
			if (!bIsSemaphoreOk)
			{
				LogManager.WriteLine("[ModemManager::SaveSendingQueue] WaitOne failed !!!");
				return;
			}

			if (_QueueDataToSend.Count == 0)
			{
				LogManager.WriteLine("[ModemManager::SaveSendingQueue] No data to save. Deleting old file");
				// The mutex is released before the delete, since deleting the file does not touch
				// the in-memory queue.
				_mutSending.ReleaseMutex();
				ModemManager.DeleteSavedSendingQueue();
				return;
			}

			// The ArrayList items are copied into the typed SendQueue list that the serializer
			// writes.
			for (int i = 0; i < _QueueDataToSend.Count; i++)
			{
				sendQueue.SendQueue.Add((DataToSendStruct)_QueueDataToSend[i]);
			}

			try
			{
				using (Stream stream = File.Create("\\POTR\\POTRSendQueue.xml"))
				{
					XmlSerializer serializer = new XmlSerializer(typeof(SendQueueStructToSave));
					serializer.Serialize(stream, sendQueue);
					stream.Close();
				}
				LogManager.WriteLine("[ModemManager::SaveSendingQueue] Sending queue saved !");
			}
			finally
			{
				_mutSending.ReleaseMutex();
			}
		}
		/// <summary>
		/// Reads the saved file back, appends each item to the in-memory queue, and records the
		/// resulting count as _LoadedSendingQueueSize. With no file the baseline becomes 0. A read
		/// or parse error is logged and leaves the baseline unchanged.
		/// </summary>
		public static void LoadSendingQueue()
		{
			try
			{
				if (!File.Exists("\\POTR\\POTRSendQueue.xml"))
				{
					LogManager.WriteLine("[ModemManager::LoadSendingQueue] No saved sending queue found");
					_LoadedSendingQueueSize = 0;
					return;
				}

				SendQueueStructToSave recQueue = new SendQueueStructToSave();
				XmlSerializer serializer = new XmlSerializer(typeof(SendQueueStructToSave));

				//get value from xml serialize instance
				using (Stream stream = new FileStream("\\POTR\\POTRSendQueue.xml", FileMode.Open))
				{
					recQueue = (SendQueueStructToSave)serializer.Deserialize(stream);

					for (int i = 0; i < recQueue.SendQueue.Count; i++)
					{
						_QueueDataToSend.Add(recQueue.SendQueue[i]);
					}
					stream.Close();
				}

				_LoadedSendingQueueSize = _QueueDataToSend.Count;
				string strData = "[ModemManager::LoadSendingQueue]  Loaded sending queue size: " + _QueueDataToSend.Count;

				LogManager.WriteLine(strData);
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::LoadSendingQueue] Exception: " + ex.Message);
			}
		}
		/// <summary>
		/// Drains the queue one item at a time. Each item is taken from the head under _mutSending,
		/// then sent with the mutex released so producers can still enqueue. A failed item with
		/// attempts left goes back to the head and is retried after a TimeBeforeRetry pause, so it
		/// holds back the items behind it. Empty payloads count as sent, and the last outcome
		/// reaches the caller through the ref parameters.
		/// </summary>
		private static void EmptySendingQueue(ref HttpStatusCode respCode, ref bool bIsSent)
		{
			bool bIsSemaphoreOk = false;
			_bIsDataPending = true;
			try
			{
				DataToSendStruct DTS = new DataToSendStruct();
				while (_QueueDataToSend.Count > 0)
				{
					//use mutex to safely access _QueueDataToSend elements
					bIsSemaphoreOk = _mutSending.WaitOne(30 * 1000, false);
					if (!bIsSemaphoreOk)
					{
						bIsSent = false; //to avoid removal
						LogManager.WriteLine("[ModemManager::EmptySendingQueue] Mutex error on WaitOne !!!!");
						return;
					}
					//the queue was just emptied so unlock the mutex and exit the while loop
					if (_QueueDataToSend.Count == 0)
					{
						_mutSending.ReleaseMutex();
						break;
					}
					//get the first data to send
					DTS = (DataToSendStruct)_QueueDataToSend[0];
					_QueueDataToSend.RemoveAt(0);
					bIsSemaphoreOk = false;
					_mutSending.ReleaseMutex();

					//The Element is in DTS and has been removed from QueueDataToSend so send it out
					if(String.IsNullOrEmpty(DTS.Data))
					{
						bIsSent = true;
						LogManager.WriteLine("[ModemManager::EmptySendingQueue] Skipping empty message!");
					}
					else
					{
						// NotImplemented is the code logged when a send fails before any response
						// is read.
						respCode = System.Net.HttpStatusCode.NotImplemented;
						bIsSent = SendFirstElementInQueue(ref respCode, ref DTS);
					}
					// If not sent correctly re-insert it in the queue
					// Counter is reduced by 1 at each attempt
					if (!bIsSent)
					{
						// Example: an item queued with NumOfAttempt 2 gets two non-OK responses.
						// After the first it goes back with 1; after the second its counter is 0,
						// so it is not reinserted and the save drops it. An item with -1 is never
						// counted down and is reinserted every time.
						if (DTS.NumberOfAttempt != 0)
							ReInsertDTSIntoQueue(DTS);
						else
							SaveSendingQueue(); // Call here to save the decremented value in the NumberOfAttempt field.
						// if sending failed wait for a time interval before try to send data
						LogManager.WriteLine("[ModemManager::EmptySendingQueue] Waiting " + TimeBeforeRetry / 1000 + " seconds !!!");
						Thread.CurrentThread.Join(TimeBeforeRetry);
					}
					else
						SaveSendingQueue();

					LogManager.WriteLine("[ModemManager::EmptySendingQueue] HTTP respCode = " + (int)respCode + " :" + respCode);
					if (_QueueDataToSend.Count > 0)
						System.Threading.Thread.Sleep(_iInterPacketSendingTime);
					LogManager.WriteLine("[ModemManager::EmptySendingQueue] SendingQueue size = " + _QueueDataToSend.Count);

					// Example: with 5 items loaded at start, the watchdog refresh stops once more
					// than 35 items are queued.
					if (_QueueDataToSend.Count > _LoadedSendingQueueSize + 30)
						POTRApplication.StopWatchdogRefresh = true;
				}
				if (_QueueDataToSend.Count == 0)
					_bIsDataPending = false;

			}
			catch (Exception ex)
			{
				if (bIsSemaphoreOk)
				{
					bIsSemaphoreOk = false;
					_mutSending.ReleaseMutex();
				}
				LogManager.WriteLine("[ModemManager::EmptySendingQueue] Exception: " + ex.Message);
				LogManager.WriteLine("[ModemManager::EmptySendingQueue] Stack: " + ex.StackTrace);
			}
		}

		/// <summary>
		/// Puts a failed item back at the head under _mutSending, waiting up to 50 s, and saves the
		/// queue. If the wait times out, the item is not reinserted.
		/// </summary>
		private static void ReInsertDTSIntoQueue(DataToSendStruct DTS)
		{
			bool bSems = false;
			bSems = _mutSending.WaitOne(50 * 1000, false);
			if (bSems)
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
		/// Sends one item as an HTTP POST. Returns true only for status 200, or, against the
		/// convergence center, only for an X-Status header of exactly 200 OK. Without a connection
		/// it starts Connect, lengthens TimeBeforeRetry and returns false without sending. Any
		/// non-success ends in ForceDisconnection(10000). theDTS is passed by reference so
		/// EmptySendingQueue sees the decremented attempt counter.
		/// </summary>
		private static bool SendFirstElementInQueue(ref HttpStatusCode StatusCode, ref DataToSendStruct theDTS)
		{
			bool bTxSucceeded = false;
			byte[] bData;
			bool bIsSent = false;
			string strResponse = "";

			DataToSendStruct DTS = new DataToSendStruct();
			System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();

			HttpWebRequest myHttpWebRequest = null;
			Stream fenviLia_ReceiveStream = null;
			HttpWebResponse fenviLia_WebResponse = null;

			if (!_bConnected)
			{
				LogManager.WriteLine("[ModemManager::SendFirstElementInQueue]  Not connected !!! Not sending");
				Connect();
				// Example: three not-connected attempts in a row raise the pause from 15 s to 30
				// s, 45 s and then 60 s.
				TimeBeforeRetry += DEFAULT_TIME_BEFORE_RETRY;
				if (TimeBeforeRetry > MAX_TIME_BEFORE_RETRY)
					TimeBeforeRetry = MAX_TIME_BEFORE_RETRY;
				return false;
			}
			else
			{
				// ok. Reset TimeBeforeRetry
				TimeBeforeRetry = DEFAULT_TIME_BEFORE_RETRY;
			}


			try
			{
				//get the first data to send
				DTS.Data = theDTS.Data;
				DTS.DestApplication = theDTS.DestApplication;
				DTS.SrcApplication = theDTS.SrcApplication;
				DTS.NumberOfAttempt = theDTS.NumberOfAttempt;

				// A trust failure on an earlier send set this flag. MyPolicy then becomes the
				// global ServicePointManager certificate policy, and nothing in this class resets
				// it.
				if (bErrorCertificate) {
					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Si è verificato un errore con il certificato. Uso MyPolicy");
					ServicePointManager.CertificatePolicy = new MyPolicy();
					bErrorCertificate = false;
				}

				// SetHTTPHeaders creates the request object itself, which is why it takes the
				// request by reference.
				SetHTTPHeaders(ref myHttpWebRequest, DTS.DestApplication, DTS.SrcApplication);
				// get request credentials
				NetworkCredential credentials = Microsoft.Automotive.Crypto.ServiceCredentials.UserNamePassword(null);
				
				// Pairs the service user name with the device-derived password. The same pair is
				// also sent up front as a Basic Authorization header: the base64 of the ASCII text
				// user:password.
				myHttpWebRequest.Credentials = new NetworkCredential(credentials.UserName, GetPassword());

				String authorization = String.Format("{0}:{1}", credentials.UserName, GetPassword());
				authorization = Convert.ToBase64String(encoding.GetBytes(authorization));
				myHttpWebRequest.Headers.Add("Authorization", "Basic " + authorization);

				bData = encoding.GetBytes(DTS.Data);
				// The payload is ASCII-encoded, so the byte count equals the character count.
				myHttpWebRequest.ContentLength = bData.Length;
				// The timeout grows with payload size: 120 s by default, 200 s above 80000
				// characters and 500 s above 300000. For example, a 100000-character payload gets
				// 200000 ms.
				myHttpWebRequest.Timeout = 120000; //2 minutes for big upload
				if (DTS.Data.Length > 80000) //registry packets are up to 350kB
					myHttpWebRequest.Timeout = 200000;
				if (DTS.Data.Length > 300000) //registry packets are up to 350kB
					myHttpWebRequest.Timeout = 500000;

				//only sent if the attempt limit is not reached
				if (DTS.NumberOfAttempt != 0)
					bIsSent = SendReqGetResp(ref myHttpWebRequest, ref fenviLia_ReceiveStream, ref fenviLia_WebResponse, bData);
				else
					bIsSent = false;

				if (bIsSent)
				{
					String strXML = DTS.Data;

					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue]  _____            _       ");
					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] / ____|          | |      ");
					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue]| (___   ___ _ __ | |_     ");
					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] \\___ \\ / _ \\ '_ \\| __|");
					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] ____) |  __/ | | | |_     ");
					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue]|_____/ \\___|_| |_|\\__|  ");

					strXML = PrintSnapshotDataToLog(strXML, "SENT");
				}

				// Only positive counters count down, so -1 stays unlimited. This line is reached
				// only when nothing above it in the block has thrown.
				if (theDTS.NumberOfAttempt > 0)
					theDTS.NumberOfAttempt--;

				StatusCode = fenviLia_WebResponse.StatusCode;

				if (StatusCode == HttpStatusCode.OK)
				{
					bTxSucceeded = true;
					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Returning true !! Tx succeeded !!");
				}

				if (!bIsSent)
				{
					StatusCode = HttpStatusCode.OK; //to avoid next re-connection
					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Too many Tx attempt allowed");
				}

                // Check HTTP Header validity: if the convergence system returns X-Status different from 200 re-enqueue the message
                if (POTRApplicationParameters.URICC == POTRApplicationParameters.CONVERGENCE_CENTER)
                {
                    // Against the convergence center, the X-Status header decides success and
                    // replaces the HTTP status check above.
                    bTxSucceeded = CheckHeadersValidity(myHttpWebRequest.Headers, fenviLia_WebResponse.Headers);
                }

				// print headers
                String[] keys = fenviLia_WebResponse.Headers.AllKeys;
                foreach (string key in keys)
                {
                    LogManager.WriteLine("[ModemManager::SendFirstElementInQueue]" + key + ": " + fenviLia_WebResponse.Headers[key].ToString());
                }

				// Reached only when the request block ran without an exception, whatever the
				// status code.
				FireWebErrorNotPresent();
				
			}
			catch (WebException ex)
			{
				LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Caught Exception: " + ex.Message);

				if (ex.InnerException != null)
					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] InnerException: " + ex.InnerException.Message);

				LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Status: " + ex.Status);

				if (ex.StackTrace != null)
					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] StackTrace: " + ex.StackTrace);

				FireWebErrorPresent();

				// On a protocol error, the error response's status is logged and the response is
				// closed.
				if (ex.Status == WebExceptionStatus.ProtocolError)
				{
					HttpWebResponse errorResponse = (HttpWebResponse)ex.Response;

					LogManager.WriteLine("\n[ModemManager::SendFirstElementInQueue] Authentication Failed, " + errorResponse.StatusCode);
					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Status Code: " + (int)errorResponse.StatusCode);
					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Status Description: " + errorResponse.StatusDescription);
					errorResponse.Close();
				}

				// This flag makes the next send switch the certificate policy.
				if (ex.Status == WebExceptionStatus.TrustFailure)
				{
					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] TrustFailure --- Set berrorCertificate = true");
					bErrorCertificate = true;
				}
				
			}
			catch (System.Exception ex)
			{
				LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Exception: " + ex.Message);
				if (ex.StackTrace != null)
					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Stack: " + ex.StackTrace);
				FireWebErrorPresent();
			}
			finally
			{
				// Reads a body of ContentLength bytes in chunks until that many characters are
				// gathered or the stream ends. An unknown or zero length logs an empty response.
				// The response is closed here, and DataReceived receives the body whenever the
				// request returned.
				try
				{
					if (fenviLia_ReceiveStream != null)
					{
						long lSize = fenviLia_WebResponse.ContentLength;
						if (lSize > 0)
						{
							byte[] bBuffer = new byte[lSize];

							do
							{
								int iRead = fenviLia_ReceiveStream.Read(bBuffer, 0, (int)lSize);
								if (iRead <= 0)
									break;
								strResponse += Encoding.ASCII.GetString(bBuffer, 0, iRead);
							}
							while (strResponse.Length < lSize);
							PrintSnapshotDataToLog(strResponse, "RESPONSE");
						}
						else
						{
							PrintSnapshotDataToLog("", "RESPONSE");
						}
						fenviLia_WebResponse.Close();
					}
					if (bIsSent)
					{
						if (DataReceived != null)
						{
							LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Firing event DataReceived ");
							LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] DataReceived = :" + bIsSent);
							DataReceived(new DataReceivedEventArgs(strResponse));
						}
					}


				}
				catch (Exception ex)
				{
					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Exception: " + ex.Message);
				}
				

				// Any failed or rejected send drops the connection, followed by a 10 s pause.
				if (!bTxSucceeded) 
				{
					LogManager.WriteLine("[ModemManager::SendFirstElementInQueue] Forced disconnection !!!");
					ForceDisconnection (10000);
				}
			}
			return (bTxSucceeded);
		}
		/// <summary>
		/// Turns a Digest WWW-Authenticate value into a key/value map. It removes the Digest prefix
		/// and all quotes, splits on comma-space, then keeps each part that splits on '=' into
		/// exactly two pieces. Example: Digest realm="a", qop="auth" gives realm→a and qop→auth.
		/// Any value that itself contains '=' is skipped.
		/// </summary>
		private static Dictionary<string, string> ParseWWWAuthParam(string wwwAuth)
		{
			wwwAuth = wwwAuth.Replace("Digest ", "");
			wwwAuth = wwwAuth.Replace("\"", "");
			wwwAuth = wwwAuth.Replace(", ", "\n");
			string[] lines = wwwAuth.Split('\n');
			Dictionary<string, string> dict = new Dictionary<string, string>();
			foreach (string str in lines)
			{
				string[] singleLine = str.Split('=');
				if(singleLine.Length == 2)
					dict[singleLine[0]] = singleLine[1];
			}
			return dict;
		}

        /// <summary>
        /// Succeeds only when the response carries X-Status equal to exactly 200 OK; a missing
        /// header reads as null and fails. The request headers are not consulted.
        /// </summary>
        private static bool CheckHeadersValidity(WebHeaderCollection reqHeaders, WebHeaderCollection respHeaders)
        {
            string xstatus = respHeaders.Get("X-Status");
            LogManager.WriteLine("[ModemManager::CheckHeadersValidity] ** X-Status: "+xstatus);
            if (xstatus != "200 OK")
                return false;
            return true;
        }

        /// <summary>
        /// Writes the body, if any, to the request stream, then waits for the response. The
        /// response and its stream go back through the ref parameters. Returns true whenever
        /// GetResponse returns. HttpWebRequest throws WebException for error statuses and network
        /// failures, and those exceptions propagate to SendFirstElementInQueue.
        /// </summary>
        private static bool SendReqGetResp(ref HttpWebRequest req,
                                           ref Stream responseStream,
                                           ref HttpWebResponse response,
                                           byte[] byFile)
		{
            // as we send just bytes do not test anything
            if (byFile.Length > 0)
            {
                LogManager.WriteLine("[ModemManager::SendReqGetResp] Before GetRequest ... ");
                using (Stream reqStream = req.GetRequestStream())
                {
                    LogManager.WriteLine("[ModemManager::SendReqGetResp] GetRequest succeeded ");
                    reqStream.Write(byFile, 0, byFile.Length);
                    reqStream.Flush();
                    reqStream.Close();
                }
            }

			LogManager.WriteLine("[ModemManager::SendReqGetResp] Before GetResponse ... ");
			response = (HttpWebResponse)req.GetResponse();
			LogManager.WriteLine("[ModemManager::SendReqGetResp] GetResponse succeeded ");
			
			responseStream = response.GetResponseStream();

			LogManager.WriteLine("[ModemManager::SendReqGetResp]  XXXX -> " + (int)response.StatusCode + " --> " + response.StatusDescription);

			return true;
		}

		#endregion
		#region "SMS format functions"
		//needed to simulate the behaviour of the usb serial port in the speedgate, so that the same parsing function can be used
		public static void SimulateSMSReception()
		{
			SmsReceivedStruct mySMS = new SmsReceivedStruct();
			string strRawMessage = string.Empty;

			strRawMessage = "fccr1200703031223460.90000000000000000000000CONFIG_UPD";

			//parse the message (must be free sms)
			if (!ParseMessage(strRawMessage, ref mySMS, mySMS.TimeStamp, "NUMERO"))
				return;

			SendEvent(mySMS);
		}
		/// <summary>
		/// Handler for SMS caught by the two rules. Parses and dispatches the message while
		/// IsHandlingIncomingSMS reads true. Exceptions are logged and swallowed, so the flag is
		/// still cleared at the end.
		/// </summary>
		private static void InterceptMessageHandler(Object sender, MessageReceivedEventArgs messageEventArgs)
		{
			_keepAliveNeeded = true;
			SmsReceivedStruct mySMS = new SmsReceivedStruct();
			
			try
			{
				SmsMessage message = messageEventArgs.Message;
				string strRawMessage = message.Message;
				string strSourceNumber = message.SourceAddress;

				//parse the message
				if (!ParseMessage(strRawMessage, ref mySMS, message.ReceiveTime, strSourceNumber))
				{
					_keepAliveNeeded = false;
					return;
				}

				//send an event to upper layers
				SendEvent(mySMS);
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::InterceptMessageHandler] InterceptMessageHandler exception");
				LogManager.WriteLine("[ModemManager::InterceptMessageHandler] " + ex.ToString());
			}
			_keepAliveNeeded = false;
		}
		/// <summary>
		/// Sends only while remote debug is on, using a new SmsAccount for each message.
		/// </summary>
		public static void SendDebugTextSMS(string DestinationNumber, string SMSText)
		{
			if (!_bRemoteSMSDebugActive)
				return;

			LogManager.WriteLine("[ModemManager::SendDebugTextSMS] Sending to " + DestinationNumber + ": " + SMSText);

			SmsAccount myLocalAccount = new SmsAccount(SmsAccount.DefaultProvider);
			myLocalAccount.Send(DestinationNumber, SMSText);
		}

		/// <summary>
		/// Handles SMS maintenance commands and replies by SMS to the sender, with + prepended to
		/// the number. Returns true for commands that end processing, so ParseMessage stops there.
		/// The two CANPOPUP commands apply their setting and reply but return false, so normal
		/// parsing continues. An fccr0 prefix before POTR, with or without a space, is stripped
		/// first.
		/// </summary>
		private static bool IsDebugMessage(String SMSText, String SourceNumber)
		{
			SourceNumber = "+" + SourceNumber;

			LogManager.WriteLine("[ModemManager::IsDebugMessage] Text received: " + SMSText);

			SmsAccount localAcc = new SmsAccount(SmsAccount.DefaultProvider);

			//strip off "fccr0":
			if (SMSText.StartsWith("fccr0POTR"))
				SMSText = SMSText.Substring(5);
			else if (SMSText.StartsWith("fccr0 POTR"))
				SMSText = SMSText.Substring(6);

            string strTemp;

			// Any text that starts with POTR LOG ON takes that branch, while the full text is
			// still passed to LogManager.HandleDebugMessage.
			if (SMSText.StartsWith("POTR LOG ON"))
				strTemp = "POTR LOG ON";
			else
				strTemp = SMSText;

			// Each command sleeps 1 s before acting.
			switch (strTemp)
			{
				case "POTR DUMP CFG":

					Activation conf;
					conf = Activation.Instance;
					System.Threading.Thread.Sleep(1000);

					conf.DisplayConfiguration();
					localAcc.Send(SourceNumber, "POTR DUMP CFG OK");
					LogManager.WriteLine("[ModemManager::IsDebugMessage] Send to  " + SourceNumber + "-->POTR DUMP CFG OK");

					return true;
				case "POTR GET LOG":
					System.Threading.Thread.Sleep(1000);
					//handle debug mssg regardless of the activation
					if (LogManager.HandleDebugMessage(SMSText))
					{
						localAcc.Send(SourceNumber, "POTR GET LOG OK");
						LogManager.WriteLine("[ModemManager::IsDebugMessage] Send to  " + SourceNumber + "-->POTR GET LOG OK");
					}
					else
					{
						localAcc.Send(SourceNumber, "POTR GET LOG ERROR");
						LogManager.WriteLine("[ModemManager::IsDebugMessage] Send to  " + SourceNumber + "-->POTR GET LOG ERROR");
					}
					return true;

				case "POTR LOG ON":
					System.Threading.Thread.Sleep(1000);
					//handle debug mssg regardless of the activation
					if (LogManager.HandleDebugMessage(SMSText))
					{
						localAcc.Send(SourceNumber, "POTR LOG ON OK");
						LogManager.WriteLine("[ModemManager::IsDebugMessage] Send to  " + SourceNumber + "-->POTR LOG YES OK");
					}
					else
					{
						localAcc.Send(SourceNumber, "POTR LOG ON ERROR");
						LogManager.WriteLine("[ModemManager::IsDebugMessage] Send to  " + SourceNumber + "-->POTR LOG YES ERROR");
					}
					return true;

				case "POTR LOG OFF":
					System.Threading.Thread.Sleep(1000);
					//handle debug mssg regardless of the activation
					if (LogManager.HandleDebugMessage(SMSText))
					{
						localAcc.Send(SourceNumber, "POTR LOG OFF OK");
						LogManager.WriteLine("[ModemManager::IsDebugMessage] Send to  " + SourceNumber + "-->POTR LOG OFF OK");
					}
					else
					{
						localAcc.Send(SourceNumber, "POTR LOG OFF ERROR");
						LogManager.WriteLine("[ModemManager::IsDebugMessage] Send to  " + SourceNumber + "-->POTR LOG OFF ERROR");
					}
					return true;
				// Saves the queue, schedules a VPR auto-save after 55000 ms and stops refreshing
				// the watchdog.
				case "POTR WATCHDOG":
					System.Threading.Thread.Sleep(1000);
					//handle debug mssg regardless of the activation
					ModemManager.SaveSendingQueue();
					VprManager.Instance.AutoSaveAfterSomeTime(55000);
						POTRApplication.StopWatchdogRefresh = true;
						localAcc.Send(SourceNumber, "POTR WATCHDOG OK");
						LogManager.WriteLine("[ModemManager::IsDebugMessage] POTR WATCHDOG OK");
					return true;
				case "POTR PING":
					System.Threading.Thread.Sleep(1000);
					//handle debug mssg regardless of the activation
					long obdtime = C3DateTime.Instance.CurrentUTCTime;
					if (obdtime == 0)
					{
						localAcc.Send(SourceNumber, "POTR PING OK (but invalid OBD time)");
						LogManager.WriteLine("[ModemManager::IsDebugMessage] Send to  " + SourceNumber + "-->POTR PING OK (but invalid OBD time)");
					}
					else
					{
						DateTime tempobdtime = DateTime.FromFileTimeUtc(obdtime);
						localAcc.Send(SourceNumber, "POTR PING OK (" + tempobdtime.Year + "/" + tempobdtime.Month + "/" + tempobdtime.Day + "-" + tempobdtime.Hour + ":" + tempobdtime.Minute + ":" + tempobdtime.Second + ")");
						LogManager.WriteLine("[ModemManager::IsDebugMessage] Send to  " + SourceNumber + "-->POTR PING OK (" + tempobdtime.Year + "/" + tempobdtime.Month + "/" + tempobdtime.Day + "-" + tempobdtime.Hour + ":" + tempobdtime.Minute + ":" + tempobdtime.Second + ")");
					}
					return true;
				case "POTR VER":
					System.Threading.Thread.Sleep(1000);
					if (Activation.Instance.IsActivated)
					{
						localAcc.Send(SourceNumber, "POTR VER " + Activation.Instance.POTRApplicationVersion + "/" + InfoManager.GetVer + " State: ACTIVE");
						LogManager.WriteLine("[ModemManager::IsDebugMessage] Send to  " + SourceNumber + "-->POTR VER " + Activation.Instance.POTRApplicationVersion + "/" + InfoManager.GetVer + " State: ACTIVE");
					}
					else
					{
						localAcc.Send(SourceNumber, "POTR VER " + Activation.Instance.POTRApplicationVersion + "/" + InfoManager.GetVer + " State: DISABLED");
						LogManager.WriteLine("[ModemManager::IsDebugMessage] Send to  " + SourceNumber + "-->POTR VER " + Activation.Instance.POTRApplicationVersion + "/" + InfoManager.GetVer + " State: DISABLED");
					}
					return true;

				case "POTR DEBUG ON":
					System.Threading.Thread.Sleep(1000);
					localAcc.Send(SourceNumber, "POTR DEBUG ON OK");
					LogManager.WriteLine("[ModemManager::IsDebugMessage] Send to  " + SourceNumber + "-->POTR DEBUG ON OK");
					_bRemoteSMSDebugActive = true;
					// Writes the format ReadRemoteSMSDebugFile expects: line one is 1 or 0, line
					// two is the debug number.
					using (StreamWriter sw = System.IO.File.CreateText("\\POTR\\RemoteSMSDebug.txt"))
					{
						sw.WriteLine("1");
						sw.WriteLine(SourceNumber);
						sw.Flush();
						sw.Close();
						LogManager.WriteLine("[ModemManager::IsDebugMessage] RemoteSMSDebug.txt Written !");
					}
					return true;
				case "POTR DEBUG OFF":
					System.Threading.Thread.Sleep(1000);
					localAcc.Send(SourceNumber, "POTR DEBUG OFF OK");
					LogManager.WriteLine("[ModemManager::IsDebugMessage] Send to  " + SourceNumber + "-->POTR DEBUG OFF OK");
					_bRemoteSMSDebugActive = false;
					using (StreamWriter sw = System.IO.File.CreateText("\\POTR\\RemoteSMSDebug.txt"))
					{
						sw.WriteLine("0");
						sw.WriteLine("No number");
						sw.Flush();
						sw.Close();
						LogManager.WriteLine("[ModemManager::IsDebugMessage] RemoteSMSDebug.txt Written !");
					}
					return true;
				case "POTR GET STAT":
					System.Threading.Thread.Sleep(1000);

					// Builds one semicolon-separated status report: position, key and engine
					// state, CAN state, memory and disk, queue size, GSM quality, popup setting,
					// activation, odometer, TD flag, pending logs, driver state and tick count.
					// The queue size waits up to 20 s for the mutex and shows N/A if the wait
					// fails.
					string strTemp1 = "POS:N/A";
					GpsDataStruct myPos = C3DateTime.Instance.ActualGPSPosition;
					if (myPos.IsValid)
					{
						String geoHeight = "N/A";
						// Geoidal height is included only when the quality value is below 2.
						if (myPos.Quality < 2)
							geoHeight = myPos.GeoidalHeight.ToString(CultureInfo.InvariantCulture);
						strTemp1 = "POS:" + myPos.Latitude.ToString(CultureInfo.InvariantCulture) + "," + myPos.Longitude.ToString(CultureInfo.InvariantCulture) +
							"-q:" + myPos.Quality + "-a:" + geoHeight;
					}

					String strTemp2 = "Key15:OFF";
					if (PowerStatesManager.Instance.IsKeyOn)
						strTemp2 = "Key15:ON";
					strTemp2 += ";EngStat:" + VprManager.Instance.EngineStatus.ToString();

					String strTemp3 = "CANStat:OK";
					if (VprManager.Instance.CANErrorPresent)
						strTemp3 = "CANStat:ERR";

					MEMORYSTATUS memStatus = POTRApplication.GetMemoryStatus();
					// Dividing by 1024 turns bytes into KB; for example, 2097152 available bytes
					// print as 2048KB.
					String strTemp4 = "FreePhyMem:" + (memStatus.dwAvailPhys / 1024) + "KB/" + (memStatus.dwTotalPhys / 1024) + "KB";

					ulong FreeBytesAvailable, TotalNumberOfBytes, TotalNumberOfFreeBytes;
					if (POTRApplication.GetDiskFreeSpaceEx("\\", out FreeBytesAvailable,
						out TotalNumberOfBytes, out TotalNumberOfFreeBytes))
					{
						strTemp4 = strTemp4 + ";FreeDskMem:" + TotalNumberOfFreeBytes / 1024 + "KB/" + TotalNumberOfBytes / 1024 + "KB";
					}

					String strTemp5 = "GSMSigQual:" + Activation.GSMSignalStrength.ToString() + "/5-" + Activation.CarrierInfo;

					String strTemp6 = "SendQueueSize:N/A";
					if (_mutSending.WaitOne(20 * 1000, false))
					{
						strTemp6 = "SendQueueSize:" + _QueueDataToSend.Count;
						_mutSending.ReleaseMutex();
					}

					System.String strTemp7 = "PopupOnCANError:ON";
					if (!POTRApplicationParameters.PopupOnCANErrorEnabled)
						strTemp7 = "PopupOnCANError:OFF";

					string strTemp8 = "Active:" + Activation.Instance.IsActivated.ToString();

					string strTemp9 = "Odometer(km):";
					if (Activation.Instance.IsActivated)
					{
						long tmATotalVehicleDistance = VprManager.Instance.CurrentOdometer;
						if (tmATotalVehicleDistance == 0)
							strTemp9 += "N/A";
						else
							strTemp9 += tmATotalVehicleDistance;
					}
					else
						strTemp9 += "N/A";

					string strTemp10 = "TD:OFF";
					if (DM1Manager.Enabled)
						strTemp10 = "TD:ON";

					string strTemp11 = "LogPendingFiles:" + Fenvilia.Convergence.Logging.LogManager.PendingFiles;

					string strTemp12 = "TachoDriverState:" + DriverHandling.Instance.CurrentTachoDriverState.ToString();

					string strTemp13 = "SysTickCount:" + Environment.TickCount.ToString();

					string msgTemp = strTemp1 + ";" + strTemp2 + ";" + strTemp3 + ";" + strTemp4 + ";" + strTemp6 + ";" + strTemp5 + ";" + strTemp7 + ";" + strTemp8 + ";" + strTemp9 + ";" + strTemp10 + ";" + strTemp11 + ";" + strTemp12 + ";" + strTemp13;

					localAcc.Send(SourceNumber, msgTemp);
					LogManager.WriteLine("[ModemManager::IsDebugMessage] Send to  " + SourceNumber + "-->" + msgTemp);

					return true;
				// Saves the setting in the registry and updates the runtime flag, then breaks out
				// so the method returns false.
				case "POTR CANPOPUP OFF":
					System.Threading.Thread.Sleep(1000);
					RegistryMgr.WriteRegistry(Registry.LocalMachine, Activation.APP_SETTINGS_KEY, "PopupOnCANError", "OFF");
					POTRApplicationParameters.PopupOnCANErrorEnabled = false;
					localAcc.Send(SourceNumber, "POTR CANPOPUP OFF OK");
					LogManager.WriteLine("[ModemManager::IsDebugMessage] Send to  " + SourceNumber + "-->POTR CANPOPUP OFF OK");
					break;

				case "POTR CANPOPUP ON":
					System.Threading.Thread.Sleep(1000);
					RegistryMgr.WriteRegistry(Registry.LocalMachine, Activation.APP_SETTINGS_KEY, "PopupOnCANError", "ON");
					POTRApplicationParameters.PopupOnCANErrorEnabled = true;
					localAcc.Send(SourceNumber, "POTR CANPOPUP ON OK");
					LogManager.WriteLine("[ModemManager::IsDebugMessage] Send to  " + SourceNumber + "-->POTR CANPOPUP ON OK");
					break;
			}
			return false;
		}

		/// <summary>
		/// Reads the debug file. A first line of 1 turns remote debug on and takes the next line as
		/// the number; any other first line turns it off. A missing file returns false without
		/// changing the flag, and a read error clears it.
		/// </summary>
		private static bool ReadRemoteSMSDebugFile()
		{
			if (System.IO.File.Exists("\\POTR\\RemoteSMSDebug.txt"))
			{
				try
				{
					using (StreamReader sr = System.IO.File.OpenText("\\POTR\\RemoteSMSDebug.txt"))
					{
						string myString = "";
						while ((myString = sr.ReadLine()) != null)
						{
							if (myString == "1")
							{
								_bRemoteSMSDebugActive = true;
								myString = sr.ReadLine();
								_RemoteDebugNumber = myString;
								break;
							}
							else
							{
								_bRemoteSMSDebugActive = false;
								break;
							}
						}
						sr.Close();
						return _bRemoteSMSDebugActive;
					}
				}
				catch
				{
					_bRemoteSMSDebugActive = false;
					return false;
				}
			}
			else
				return false;
		}

		/// <summary>
		/// Parses a raw SMS by fixed positions: 0–1 destination app, 2–3 source app, 4 call mode (0
		/// FREE, 1 ONEWAY, 2 CALLBACKREQUEST). FREE returns its sub-parser's result. ONEWAY and
		/// CALLBACKREQUEST return true once their sub-parser has run. Debug commands, unknown modes
		/// and texts too short for Substring return false.
		/// </summary>
		public static bool ParseMessage(string TextMessage, ref SmsReceivedStruct mySMS, DateTime DataReceicedSMS, string SourceNumber)
		{
			try
			{

				//conversion fix:
				if (TextMessage.StartsWith("*LONG#"))
					TextMessage = TextMessage.Substring(6);

				// Debug commands have already been answered, so false stops them from reaching
				// SendEvent.
				if (IsDebugMessage(TextMessage, SourceNumber))
					return false;

				mySMS.SourceNumber = SourceNumber;

				mySMS.DstApp = TextMessage.Substring(0, 2);
				mySMS.SrcApp = TextMessage.Substring(2, 2);
				mySMS.CenterCallMode = hDeviceCallMode.UNKNOWN;
				String callmode = TextMessage.Substring(4, 1);
				switch (callmode)
				{
					case "0": //FREE
						mySMS.CenterCallMode = hDeviceCallMode.FREE;
						return ParseFREESms(TextMessage, ref mySMS, DataReceicedSMS);
					case "1": //ONEWAY, with SourceNumber
						mySMS.CenterCallMode = hDeviceCallMode.ONEWAY;
						ParseONEWAYSms(TextMessage, ref mySMS);
                        break;
                    case "2": //CALLBACKREQUEST, with SourceNumber
						mySMS.CenterCallMode = hDeviceCallMode.CALLBACKREQUEST;
						ParseCALLBACKREQUESTSms(TextMessage, ref mySMS);
                        break;
					default:
						return false;
				}

				return true;
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::ParseMessage] Exception: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Reads the version at position 5. Version 1 has no check or request ID. Version 2 needs T
		/// at position 6 and a one-digit request ID length at 7, with the ID from position 8. In
		/// both versions Body starts at position 5. Example: abcd02T3XYZ gives ReqId XYZ and Body
		/// 2T3XYZ.
		/// </summary>
		private static bool ParseFREESms(string TextMessage, ref SmsReceivedStruct mySMS, DateTime DataReceicedSMS)
		{
			try
			{
				IFormatProvider formatProvider = new CultureInfo(CultureInfo.CurrentCulture.ToString(), true);
				// The receive time is turned into a current-culture string and parsed back, which
				// drops fractions of a second.
				mySMS.TimeStamp = DateTime.Parse(DataReceicedSMS.ToString(), formatProvider, DateTimeStyles.NoCurrentDateDefault);

				mySMS.Version = TextMessage.Substring(5, 1).ToString();

				switch (mySMS.Version)
				{
					case "1":
						mySMS.Check = string.Empty;
						mySMS.ReqId = string.Empty;
						mySMS.Body = TextMessage.Substring(5);
						break;
					case "2":
						mySMS.Check = string.Empty;
						if (TextMessage.Substring(6, 1) != "T")
						{
							LogManager.WriteLine("[ModemManager::ParseFREESms] Wrong SMS format!");
							return false;
						}
						UInt16 ReqIdLen = UInt16.Parse(TextMessage.Substring(7, 1));
						// A length digit of 0 gives an empty ReqId; UInt16 cannot be negative.
						if (ReqIdLen <= 0)
						{
							mySMS.ReqId = string.Empty;
							mySMS.Body = TextMessage.Substring(5);
						}
						else
						{
							mySMS.ReqId = TextMessage.Substring(8, ReqIdLen);
							mySMS.Body = TextMessage.Substring(5);
						}
						break;
					default:
						return false;
				}
				return true;
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::ParseFREESms] Exception: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Needs at least 44 characters. Layout: timestamp yyyyMMddHHmmss at 5–18, version at
		/// 19–21, a 22-character check at 22–43, and the body from 44 on, empty if nothing follows.
		/// </summary>
		private static bool ParseONEWAYSms(string TextMessage, ref SmsReceivedStruct mySMS)
		{
			if (TextMessage.Length < 44)
				return false;
			String strTimestamp = TextMessage.Substring(5, 14);
			String strTimeFormat = strTimestamp.Substring(0, 4) + "/" + strTimestamp.Substring(4, 2)
				+ "/" + strTimestamp.Substring(6, 2) + " " + strTimestamp.Substring(8, 2) + "."
				+ strTimestamp.Substring(10, 2) + "." + strTimestamp.Substring(12, 2);
			IFormatProvider formatProvider = new CultureInfo("it-IT", true);

			mySMS.TimeStamp = DateTime.ParseExact(strTimestamp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
			mySMS.Version = TextMessage.Substring(19, 3);
			mySMS.Check = TextMessage.Substring(22, 22);
			mySMS.ReqId = string.Empty;

			if (TextMessage.Length > 44)
				mySMS.Body = TextMessage.Substring(44);
			else
				mySMS.Body = string.Empty;
			return true;
		}

        /// <summary>
        /// Same layout as ONEWAY with a 6-character request ID at 19–24. That shifts the version to
        /// 25–27, the check to 28–49 and the body to 50 onwards; the text needs at least 50
        /// characters.
        /// </summary>
        private static bool ParseCALLBACKREQUESTSms(string TextMessage, ref SmsReceivedStruct mySMS)
        {
			if (TextMessage.Length < (44 + 6))
                return false;

            String strTimestamp = TextMessage.Substring(5, 14);
            String strTimeFormat = strTimestamp.Substring(0, 4) + "/" + strTimestamp.Substring(4, 2)
                + "/" + strTimestamp.Substring(6, 2) + " " + strTimestamp.Substring(8, 2) + "."
                + strTimestamp.Substring(10, 2) + "." + strTimestamp.Substring(12, 2);
            IFormatProvider formatProvider = new CultureInfo("it-IT", true);

            mySMS.TimeStamp = DateTime.ParseExact(strTimestamp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            mySMS.ReqId = TextMessage.Substring(19, 6);
            mySMS.Version = TextMessage.Substring(25, 3);
            mySMS.Check = TextMessage.Substring(28, 22);

			if (TextMessage.Length > (44 + 6))
                mySMS.Body = TextMessage.Substring(50);
            else
                mySMS.Body = string.Empty;
            return true;
        }

		/// <summary>
		/// The body after its first 4 characters must split on _ into exactly two parts, ID and
		/// text; any other shape is ignored. Example: body 1en1 followed by 42_hello raises a
		/// text-to-mission event with Id 42, text hello and culture en-GB. A #MC# text must split
		/// on ! into exactly four fields, or nothing is raised.
		/// </summary>
		private static void FireMissionSMS(SmsReceivedStruct mySMS)
		{
			String strRawMessage = mySMS.Body.Substring(4);
			char[] delemiter = { '_' };
			char[] delemiter2 = {'!'};
			string[] strSMSSplit = strRawMessage.Split(delemiter);
			if (strSMSSplit.Length != 2)
				return;

			MissionReceivedData missiondata = new MissionReceivedData();
			TextSmsRelatedToMissionReceived textsmstomission = new TextSmsRelatedToMissionReceived();

			// The first four characters of the text, or all of it if shorter, choose the branch.
			String strTask = strSMSSplit[1].Length >= 4 ? strSMSSplit[1].Substring(0, 4) : strSMSSplit[1];
			if (strTask != "#MC#")
			{
				if (strSMSSplit[0] != null)
					textsmstomission.Id = strSMSSplit[0];

				if (strSMSSplit[1] != null)
				{
					textsmstomission.TextSms.Text = strSMSSplit[1];
				}

				// Body characters 1–2 hold the language code; an unknown code falls back to it-IT.
				switch (mySMS.Body.Substring(1, 2))
				{
					case "it":
						textsmstomission.TextSms.Culture = new CultureInfo("it-IT");
						break;
					case "en":
						textsmstomission.TextSms.Culture = new CultureInfo("en-GB");
						break;
					case "de":
						textsmstomission.TextSms.Culture = new CultureInfo("de-DE");
						break;
					case "es":
						textsmstomission.TextSms.Culture = new CultureInfo("es-ES");
						break;
					case "fr":
						textsmstomission.TextSms.Culture = new CultureInfo("fr-FR");
						break;
					case "nl":
						textsmstomission.TextSms.Culture = new CultureInfo("nl-NL");
						break;
					case "pl":
						textsmstomission.TextSms.Culture = new CultureInfo("pl-PL");
						break;
					case "pt":
						textsmstomission.TextSms.Culture = new CultureInfo("pt-PT");
						break;
					default:
						textsmstomission.TextSms.Culture = new CultureInfo("it-IT");
						break;
				}
				TextSMSToMissionReceivedEventArgs e = new TextSMSToMissionReceivedEventArgs(textsmstomission);
				if(TextSMSToMissionReceived != null)
					TextSMSToMissionReceived(e);
			}
			else
			{
				if (strSMSSplit[0] != null)
					missiondata.Id = strSMSSplit[0];

				if (strSMSSplit[1] != null)
				{
					String[] strMissionData = strSMSSplit[1].Split(delemiter2);
					if(strMissionData.Length != 4)
						return;

					// Start and end must each be 12 digits, yyyyMMddHHmm. Four fields that fail
					// this check still raise the event, with only the ID set.
					if (strMissionData[0] == "#MC#" && strMissionData[1].Length == 12 && strMissionData[2].Length == 12)
					{
						int year = Int32.Parse(strMissionData[1].Substring(0, 4));
						int month = Int32.Parse(strMissionData[1].Substring(4, 2));
						int day = Int32.Parse(strMissionData[1].Substring(6, 2));
						int hour = Int32.Parse(strMissionData[1].Substring(8, 2));
						int min = Int32.Parse(strMissionData[1].Substring(10, 2));
						missiondata.StartTime = new DateTime(year, month, day, hour, min, 0);
						
						year = Int32.Parse(strMissionData[2].Substring(0, 4));
						month = Int32.Parse(strMissionData[2].Substring(4, 2));
						day = Int32.Parse(strMissionData[2].Substring(6, 2));
						hour = Int32.Parse(strMissionData[2].Substring(8, 2));
						min = Int32.Parse(strMissionData[2].Substring(10, 2));
						missiondata.EndTime = new DateTime(year, month, day, hour, min, 0);
						
						if (strMissionData[3] != null)
							missiondata.Description = strMissionData[3];
						
					}
				}

				MissionSmsReceivedEventArgs missioneventargs = new MissionSmsReceivedEventArgs(missiondata);
				try
				{
					if(MissionSMSReceived != null)
						MissionSMSReceived(missioneventargs);
				}
				catch(Exception) {
				}
			}
			return;
		}

		/// <summary>
		/// Each Fire helper checks for subscribers and logs any exception a handler throws instead
		/// of passing it on.
		/// </summary>
		private static void FireWebErrorPresent()
		{
			EventArgs e = new EventArgs();
			try
			{
				if (WebErrorPresent != null)
				{
					LogManager.WriteLine("[ModemManager::FireWebErrorPresent] Firing WEB error present");
					WebErrorPresent(e);
				}
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::FireWebErrorPresent] Exception: " + ex.Message);
			}
		}

		private static void FireWebErrorNotPresent()
		{
			EventArgs e = new EventArgs();
			try
			{
				if (WebErrorNotPresent != null)
					WebErrorNotPresent(e);
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::FireWebErrorNotPresent] Exception: " + ex.Message);
			}
		}

		private static void FireGSMErrorPresent()
		{
			EventArgs e = new EventArgs();
			try
			{
				if (GSMErrorPresent != null)
				{
					LogManager.WriteLine("[ModemManager::FireGSMErrorPresent] Firing GSM error present");
					GSMErrorPresent(e);
				}
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::FireGSMErrorPresent] Exception: " + ex.Message);
			}
		}

		private static void FireGSMErrorNotPresent()
		{
			EventArgs e = new EventArgs();
			try
			{
				if (GSMErrorNotPresent != null)
				{
					GSMErrorNotPresent(e);
				}
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::FireGSMErrorNotPresent] Exception: " + ex.Message);
			}
		}

		/// <summary>
		/// Raises TextSMSReceived only when the event arguments judge the SMS valid. Otherwise, or
		/// with no subscriber, it logs the SMS as invalid.
		/// </summary>
		private static void FireTextSMS(SmsReceivedStruct mySMS)
		{
			TextSmsReceivedEventArgs e = new TextSmsReceivedEventArgs(mySMS);
			try
			{
				if (TextSMSReceived != null && e.Valid)
					TextSMSReceived(e);
				else
					LogManager.WriteLine("[ModemManager::FireTextSMS] Invalid SMS.");
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::FireTextSMS] Exception: " + ex.Message);
			}
		}

		/// <summary>
		/// Routes a parsed SMS. FREE messages need activation. Body character 0 is their version:
		/// version 1 uses character 3 to choose text (0) or mission (1), and version 2 needs T at
		/// character 1 for text. Unknown ONEWAY bodies return false. CALLBACKREQUEST bodies 004 and
		/// 005 map to schedule commands, and any other body keeps UNKNOWN. Exceptions are logged
		/// and still return true.
		/// </summary>
		private static bool SendEvent(SmsReceivedStruct RecSMS)
		{
			hCommandReceived CommandReceived = hCommandReceived.UNKNOWN;

            Activation conf = Activation.Instance;

			string strNumberFrom = RecSMS.SourceNumber;
			if (strNumberFrom == null)
				strNumberFrom = string.Empty;

			try
			{

				//Free SMS:
				if (RecSMS.CenterCallMode == hDeviceCallMode.FREE)
				{
					if (conf.IsActivated)
					{
						switch (RecSMS.Body.Substring(0, 1))
						{
							case "1":
								switch (RecSMS.Body.Substring(3, 1))
								{
									case "0":
										FireTextSMS(RecSMS);
										return true;
									case "1":
										FireMissionSMS(RecSMS);
										return true;
								}
								break;
							case "2":
								switch (RecSMS.Body.Substring(1, 1))
								{
									case "T":
										FireTextSMS(RecSMS);
										return true;
								}
								break;
						}
						return false;
					}
					return false;
				}

				//OneWay SMS:
				else if (RecSMS.CenterCallMode == hDeviceCallMode.ONEWAY)
				{
					switch (RecSMS.Body)
					{
						case "001":
							LogManager.WriteLine("[ModemManager::SendEvent] PositionRequest message received by \"" + strNumberFrom + "\"");
							CommandReceived = hCommandReceived.POS_REQ;
							break;
						case "002":
							LogManager.WriteLine("[ModemManager::SendEvent] HistoryDownload message received by \"" + strNumberFrom + "\"");
							CommandReceived = hCommandReceived.HISTORY_REQ;
							break;
						case "003":
							LogManager.WriteLine("[ModemManager::SendEvent] VPRRequest message received by \"" + strNumberFrom + "\"");
							CommandReceived = hCommandReceived.VPR_REQ;
							break;
						case "CONFIG_UPD":
							LogManager.WriteLine("[ModemManager::SendEvent] ConfigUpdate message received by \"" + strNumberFrom + "\"");
							CommandReceived = hCommandReceived.CONFIG_UPD;
							break;
						case "ACTIVE_NO":
							LogManager.WriteLine("[ModemManager::SendEvent] DeActivation message received by \"" + strNumberFrom + "\"");
							CommandReceived = hCommandReceived.ACTIVE_NO;
							break;
						case "ACTIVE_YES":
							LogManager.WriteLine("[ModemManager::SendEvent] Activation message received by \"" + strNumberFrom + "\"");
							CommandReceived = hCommandReceived.ACTIVE_YES;
							break;
						case "TELEDIAG_OFF":
							LogManager.WriteLine("[ModemManager::SendEvent] Telediag deactivation message received by \"" + strNumberFrom + "\"");
							CommandReceived = hCommandReceived.TELEDIAG_OFF;
							break;
						case "TELEDIAG_ON":
							LogManager.WriteLine("[ModemManager::SendEvent] Telediag activation message received by \"" + strNumberFrom + "\"");
							CommandReceived = hCommandReceived.TELEDIAG_ON;
							break;
						default:
							return false;
					}
				}

				//CallBackRequest SMS:
				if (RecSMS.CenterCallMode == hDeviceCallMode.CALLBACKREQUEST)
				{
					switch (RecSMS.Body)
					{
						case "004":
							LogManager.WriteLine("[ModemManager::SendEvent] SetPosScheduleTimeDistance message received by \"" + strNumberFrom + "\"");
							CommandReceived = hCommandReceived.SET_POS_TIME_DISTANCE;
							break;
						case "005":
							LogManager.WriteLine("[ModemManager::SendEvent] SetVPRScheduleTimeDistance message received by \"" + strNumberFrom + "\"");
							CommandReceived = hCommandReceived.VPR_SET_SCHEDULE_TIME_DISTANCE;
							break;
					}
				}

                // SmsTriggerHappenedEventArgs are ignored if POTR is not activated
				if (conf.IsActivated || CommandReceived == hCommandReceived.ACTIVE_YES)
				{
					SmsTriggerHappenedEventArgs eArg = new SmsTriggerHappenedEventArgs(RecSMS, CommandReceived);
					if (SMSFromCCReceived != null)
						SMSFromCCReceived(eArg);
					eArg = null;
				}
				return true;
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::SendEvent] Exception:" + ex.Message);
				return true;
			}
		}
		/// <summary>
		/// Timer callback that logs the paired phone's network status and signal strength; errors
		/// are only logged.
		/// </summary>
		public static void PrintPairedPhoneCallStatus(object obj)
		{
			try
			{
				PhoneAppDialer myDialer = Microsoft.Automotive.Telephony.PhoneAppDialer.Value;
				NetworkStatus myPhoneStatus = myDialer.GetPhoneNetworkStatus(Device.PairedPhone);
				LogManager.WriteLine("[ModemManager::PrintPairedPhoneCallStatus] Paired phone status: " + myPhoneStatus.Status + "; signal strenght:" + myPhoneStatus.SignalStrength + ".");
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::PrintPairedPhoneCallStatus] Exception: " + ex.Message);
			}                                
		}

		/// <summary>
		/// Keeps _bConnected in step with the connection. Active sets it, every listed failure or
		/// waiting state clears it, and Released and RoamingRestricted leave it as it is.
		/// WaitingForPhone also resets the GSM module unless the paired phone is dialing. The
		/// watchdog refresh stops if the phone status cannot be read or resets keep failing.
		/// </summary>
		private static void ConnectionStatusChanged(Object sender, ConnectionStatusEventArgs e)
		{
			try
			{
				string aTemp = string.Format("[ModemManager::ConnectionStatusChanged] Connection status: {0}", e.Status);
				LogManager.WriteLine(aTemp);

				switch (e.Status)
				{

					case ConnectionStatus.Active:
						_bConnected = true;
						break;
					case ConnectionStatus.Unknown:
					case ConnectionStatus.Suspended:
					case ConnectionStatus.AgreementAlteredByUser:
					case ConnectionStatus.DialUpFailed:
					case ConnectionStatus.UserAborted:
					case ConnectionStatus.AccessDeniedByPolicy:
					case ConnectionStatus.NotConfigured:
					case ConnectionStatus.WaitingForConnection:
					case ConnectionStatus.NoResources:
					case ConnectionStatus.WaitingForNetwork:
					case ConnectionStatus.AuthenticationCancelled:
						_bConnected = false;
						break;
					case ConnectionStatus.WaitingForPhone:
						_bConnected = false;
						try
						{
							PhoneAppDialer myDialer = PhoneAppDialer.Value;
							NetworkStatus myPhoneStatus = myDialer.GetPhoneNetworkStatus(Device.PairedPhone);
							if (myPhoneStatus.Status != Status.Dialing)
							{
								// Do nothing when a call is dialing, wait for the phone status to be idle again. 
								// Otherwise reset/restart without waiting anymore: it cannot be repaired in another way!
								if (ModemManager.ResetGSMModule())
									_resetCount = 0;
								else
									_resetCount ++;
								// Example: 11 failed resets in a row make _resetCount 11, which
								// passes the limit. A single successful reset sets it back to 0.
								if(_resetCount > 10)
								{
									POTRApplication.StopWatchdogRefresh = true;
									LogManager.WriteLine("[ModemManager::ResetGSMModule] WaitingForPhone status: reboot scheduled!");
								}
							}
							else
								LogManager.WriteLine("[ModemManager::ConnectionStatusChanged] WaitingForPhone status: reset or reboot delayed - call in progress!");
						}
						catch (Exception ex)
						{
							LogManager.WriteLine("[ModemManager::ConnectionStatusChanged] Unable to detect paired phone status: " + ex.Message);
							LogManager.WriteLine("[ModemManager::ConnectionStatusChanged] WaitingForPhone status: reboot scheduled!");
							POTRApplication.StopWatchdogRefresh = true;
						}
						break;
					case ConnectionStatus.Released:
						break;
					case ConnectionStatus.RoamingRestricted:
						break;
				}
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::ConnectionStatusChanged] Exception: " + ex.Message);
				if (ex.StackTrace != null)
					LogManager.WriteLine("[ModemManager::ConnectionStatusChanged] Stack: " + ex.StackTrace);
			}
		}

		/// <summary>
		/// It resets the gprs module
		/// </summary>
		public static bool ResetGSMModule()
		{
			try
			{
				// A native result above zero counts as success. Zero, a negative value or an
				// exception count as failure.
				LogManager.WriteLine("[ModemManager::ResetGSMModule] Trying to reset GPRS module...");
				int iese = ResetNow();

				if (iese > 0)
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
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::ResetGSMModule] Exception resetting GPRS module: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Releases the connection unless it is still Connecting. In that case only the flag is
		/// cleared and the attempt is left to finish. The connection object is kept, so Connect can
		/// reuse it.
		/// </summary>
		public static void Disconnect()
		{
			//now check if we are connected
			try
			{
				if (_GPRSConnection != null)
				{
					if (_GPRSConnection.Status == ConnectionStatus.Connecting)
					{
						_bConnected = false;
						return;
					}

					LogManager.WriteLine("[ModemManager::Disconnect] Disconnecting !!!");
					_GPRSConnection.Release(true);
				}
				_bConnected = false;
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::Disconnect] Exception: " + ex.Message);
			}
		}
		/// <summary>
		/// Unlike Disconnect, this drops the connection object so the next Connect builds a new
		/// one, then waits Delay ms for the phone to free the link. With no connection, it only
		/// clears the flag and does not wait.
		/// </summary>
		public static void ForceDisconnection(int Delay)
		{
			//release the resources
			if (_GPRSConnection != null)
			{
				Disconnect();
				_GPRSConnection = null;

				//sleep to ensure the gsm phone releases the communications
				if (Delay > 0)
					Thread.CurrentThread.Join(Delay);
			}
			_bConnected = false;
		}
		/// <summary>
		/// With an existing object: an Active link is marked connected, and a link that is neither
		/// Active nor Connecting is re-established. If that throws, the object is released,
		/// unsubscribed and dropped. Without an object: it creates a high-priority connection,
		/// subscribes ConnectionStatusChanged, then establishes it, waiting 2 s before and after
		/// the establish call.
		/// </summary>
		public static void Connect()
		{
			//we only have one connection, hence no complex handling here
			if (_GPRSConnection != null)
			{
				if (_GPRSConnection.Status == ConnectionStatus.Active)
				{
					LogManager.WriteLine("[ModemManager::Connect] Connection already established (bis)");
					_bConnected = true;
				}

				// A Connecting link is left alone so that an attempt in progress is not restarted.
				if (_GPRSConnection.Status != ConnectionStatus.Active && _GPRSConnection.Status != ConnectionStatus.Connecting)
				{
					try
					{
						LogManager.WriteLine("[ModemManager::Connect] Establishing connection (from not null)");
						_GPRSConnection.Establish();
						Thread.CurrentThread.Join(2 * 1000);
					}
					catch (Exception ex)
					{
						LogManager.WriteLine("[ModemManager::Connect] Exception: " + ex.Message);
						//sometime the status remans not correct, so inform the gsm phone that it can release the resources
						_GPRSConnection.Release();
						Thread.CurrentThread.Join(2 * 1000);
						//Alwais try to release all resources, even if release failed
						_GPRSConnection.StatusChanged -= new ConnectionStatusEventHandler(ConnectionStatusChanged);
						_GPRSConnection = null;
					}
				}
				return;
			}

			// no gprs connection
			//build new connection item, initiate the connection
			try
			{
				// Uses the destination at _networkDestinationIndex with high dial-up priority.
				_GPRSConnection = new Connection((NetworkDestination)_networkDestinationArray[_networkDestinationIndex], (ConnectionPriority)DialUpPriority.High);
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::Connect] Exception while creating Connection instance: " + ex.Message);
				return;
			}

			// add handler for state change
			try
			{
				// Subscribed before Establish so that status changes during dialing reach
				// ConnectionStatusChanged.
				_GPRSConnection.StatusChanged += new ConnectionStatusEventHandler(ConnectionStatusChanged);
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::Connect] Exception: " + ex.Message);
				_GPRSConnection.Release();
				_GPRSConnection = null;
				return;
			}

			// wait for connection
			Thread.CurrentThread.Join(2 * 1000);

			// establish connection
			try
			{
				_GPRSConnection.Establish();
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::Connect] Exception: " + ex.Message);
				try
				{
					// alwais try to release all resources, even if release failed
					_GPRSConnection.StatusChanged -= new ConnectionStatusEventHandler(ConnectionStatusChanged);
					_GPRSConnection.Release();
					_GPRSConnection = null;
				}
				catch (Exception ex2)
				{
					LogManager.WriteLine("[ModemManager::Connect] Exception handling exception: " + ex2.Message);
				}
				return;
			}
			Thread.CurrentThread.Join(2 * 1000);
		}

		/// <summary>
		/// Asks the sender loop to stop. The loop sees the flag at its next pass, then disconnects.
		/// </summary>
		private static void OnPOTRShutdown()
		{
			LogManager.WriteLine("[ModemManager::OnPOTRShutdown]");
			_bStopThread = true;
			return;
		}
		/// <summary>
		/// Creates a new POST request to uriCC with text/xml content and the routing headers
		/// X-DstApp, X-SrcApp, X-VersionID, X-DeviceCallMode and X-IMSI. The caller replaces the
		/// Timeout set here. X-TimeStamp uses the OBD UTC clock as yyyy-MM-dd HH:mm:ss and is left
		/// out while that clock reads 0.
		/// </summary>
		private static void SetHTTPHeaders(ref HttpWebRequest myRequest, string strDestApp, string strSrcApp)
		{
			C3DateTime _objC3 = C3DateTime.Instance;

			//devo utlizzare il metodo Create e non creare un'istanza di HttpWebRequest altrimenti riporta errore su 
			//richiesta di autenticazione
			myRequest = (HttpWebRequest)WebRequest.Create(uriCC);
			myRequest.KeepAlive = true;
			myRequest.Timeout = 30 * 1000;
			myRequest.Method = "POST";
			myRequest.Headers.Add("X-DstApp", strDestApp);
			myRequest.Headers.Add("X-SrcApp", strSrcApp);
			myRequest.Headers.Add("X-VersionID", "1.0");
			myRequest.Headers.Add("X-DeviceCallMode", "SYNC");
			//imsi per verificare che la SIM corrisponda a quella in registry
			myRequest.Headers.Add("X-IMSI",ImsiNumber.Value);
			//devo passare l'orario corrente utilizzando l'orario OBD e non il sistema altrimenti mi sballo a
			//causa dei cambiamenti dei tempi di sistema quando attivo POTR
			if (_objC3.CurrentUTCTime != 0)
			{
				DateTime currentUtcTime = new DateTime();
				currentUtcTime = DateTime.FromFileTimeUtc(_objC3.CurrentUTCTime);
				string strCurrUtcTime = string.Format("{0}-{1}-{2} {3}:{4}:{5}", currentUtcTime.Year.ToString("0000"), currentUtcTime.Month.ToString("00"), currentUtcTime.Day.ToString("00"), currentUtcTime.Hour.ToString("00"), currentUtcTime.Minute.ToString("00"), currentUtcTime.Second.ToString("00"));
				myRequest.Headers.Add("X-TimeStamp", strCurrUtcTime);
			}
			myRequest.ContentType = "text/xml";
			// The written body is kept in memory rather than streamed straight to the connection.
			myRequest.AllowWriteStreamBuffering = true;
		}
		/// <summary>
		/// Reads one chunk of at most 512 bytes from the stream, logs its preview and returns it as
		/// ASCII text. Longer responses are cut to what that single read returned.
		/// </summary>
		private static string DisplayPageContent(Stream ReceiveStream)
		{
			// Read response for display
			Byte[] response = new Byte[512];

			int y = ReceiveStream.Read(response, 0, 512);

			string strData = Encoding.ASCII.GetString(response, 0, y);
			strData = PrintSnapshotDataToLog(strData, "RESPONSE");

			return strData;
		}

		/// <summary>
		/// Compose the password string
		/// </summary>
		private static string GetPassword()
		{
			System.String strTemp = "";

			// A 128-byte unmanaged buffer receives the device IDs, and bytes 16–31 become 32
			// hexadecimal digits, two per byte. The finally block frees the buffer even if the
			// native call throws.
			IntPtr IdsPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
			try
			{
				DPS_GetDeviceIDs(IdsPtr);

				for (int i = 16; i < 32; i++)
					strTemp += System.Runtime.InteropServices.Marshal.ReadByte(IdsPtr, i).ToString("X2");
			}
			finally
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(IdsPtr);
			}

			return strTemp.ToUpper();
		}
		#endregion
	}
}
