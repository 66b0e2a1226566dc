/*
 * Controls when DM1 fault data is collected from the CAN bus and where each change goes.
 * InitDM1Manager subscribes to activation, valid-UTC-time and suspend events. When the application
 * is activated and the registry flag allows it, it reloads the saved DM1 table, starts the CAN
 * grabber and hooks its DM1Event. Each DM1 event that changes the table raises DM1Change and logs
 * the faults. The whole table is then serialized to XML, a delayed file save is scheduled, a
 * numbered copy is written to the USB folder and the XML is queued to the modem. Init and dispose
 * are serialized by _initMutex and guarded by _bIsInitialized, so repeated calls from the event
 * handlers are harmless.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Threading;
using System.Diagnostics;
using System.Xml.XPath;
using System.Runtime.InteropServices;

using Fenvilia.Convergence;
using Fenvilia.Convergence.RegistryManager;
using Fenvilia.Convergence.Logging;
using BRARITIA.Utils;

namespace BRARITIA.Diagnostic
{
	public static class DM1Manager
	{
		/// <summary>
		/// Raised with the incoming DM1 data whenever DM1Data.AddDM1 reports an insert or a change,
		/// before the UTC-time check, so subscribers hear of changes even when nothing is
		/// serialized, saved or sent.
		/// </summary>
		public static event DM1ChangeEventHandler DM1Change;

		/// <summary>
		/// The getter reads "RDMEnabled" from HKLM only once and caches the result in _iEnabled (-1
		/// unread, 0 off, 1 on). The setter writes the registry, updates the cache and starts or
		/// stops the manager.
		/// </summary>
		public static bool Enabled
		{
			get
			{
				bool bTelediagActive = false;

				switch (_iEnabled)
				{
					//not read from the registry
					case -1:
						object vSignal = null;

						RegistryMgr.ReadRegistry(Microsoft.Win32.Registry.LocalMachine, "Software\\Fenvilia\\" + _strApplicationString,
						                         "RDMEnabled", out vSignal);

						// Only the exact string "ON" counts as enabled; a missing value, "OFF" or
						// any other text caches 0 until the setter changes it.
						if (vSignal == null || (string)vSignal != "ON")
						{
							bTelediagActive = false;
							_iEnabled = 0;
						}
						else
						{
							bTelediagActive = true;
							_iEnabled = 1;
						}
						break;

					//already read from the registry
					case 0:
						bTelediagActive = false;
						break;

					case 1:
						bTelediagActive = true;
						break;
				}
				
				return bTelediagActive;
			}

			set
			{
				// Setting true calls InitDM1Manager, which returns at once if already initialized;
				// setting false calls DisposeDM1Manager, which saves the table before stopping.
				if (value)
				{
					RegistryMgr.WriteRegistry(Microsoft.Win32.Registry.LocalMachine, "Software\\Fenvilia\\" + _strApplicationString,
					                          "RDMEnabled", "ON");
					_iEnabled = 1;
					InitDM1Manager(_strApplicationString);
				}
				else
				{
					RegistryMgr.WriteRegistry(Microsoft.Win32.Registry.LocalMachine, "Software\\Fenvilia\\" + _strApplicationString,
					                          "RDMEnabled", "OFF");
					_iEnabled = 0;
					DisposeDM1Manager();
				}
			}
		}

		/// <summary>
		/// Uses the same read-once tri-state cache as Enabled, for "RDMLogOnUSB". Unlike Enabled,
		/// the setter only changes the flag and starts or stops nothing; CopyFileOnUSB checks it on
		/// every write.
		/// </summary>
		public static bool LogOnUSBEnabled
		{
			get
			{
				bool bLogOnUSBActive = false;

				switch (_iLogOnUSBEnabled)
				{
					//not read from the registry
					case -1:
						object vSignal = null;

						RegistryMgr.ReadRegistry(Microsoft.Win32.Registry.LocalMachine, "Software\\Fenvilia\\" + _strApplicationString,
						                         "RDMLogOnUSB", out vSignal);

						if (vSignal == null || (string)vSignal != "ON")
						{
							bLogOnUSBActive = false;
							_iLogOnUSBEnabled = 0;
						}
						else
						{
							bLogOnUSBActive = true;
							_iLogOnUSBEnabled = 1;
						}
						break;

					//already read from the registry
					case 0:
						bLogOnUSBActive = false;
						break;

					case 1:
						bLogOnUSBActive = true;
						break;
				}
				
				return bLogOnUSBActive;
			}

			set
			{
				if (value)
				{
					RegistryMgr.WriteRegistry(Microsoft.Win32.Registry.LocalMachine, "Software\\Fenvilia\\" + _strApplicationString,
					                          "RDMLogOnUSB", "ON");
					_iLogOnUSBEnabled = 1;
				}
				else
				{
					RegistryMgr.WriteRegistry(Microsoft.Win32.Registry.LocalMachine, "Software\\Fenvilia\\" + _strApplicationString,
					                          "RDMLogOnUSB", "OFF");
					_iLogOnUSBEnabled = 0;
				}
			}
		}

		public static void InitDM1Manager(string ApplicationName)
		{
			lock (_initMutex)
			{
				// A second call after a successful start does nothing, not even update the
				// application name.
				if (_bIsInitialized) return;
				
				// Stored first because Enabled and LogOnUSBEnabled build their registry key from
				// this name.
				_strApplicationString = ApplicationName;
				
				//Intitialize the Activation event manager
				Activation actManager = Activation.Instance;
				// Removing before adding keeps exactly one subscription, because Init runs again
				// after every failed or disposed start.
				actManager.ApplicationDeactivated -= OnApplicationDeactivated;
				actManager.ApplicationDeactivated += OnApplicationDeactivated;
				
				//Intitialize the DateTime manager
				C3DateTime datetime = C3DateTime.Instance;
				datetime.ValidUTCTimeAvailable -= OnValidUTCTimeReceived;
				datetime.ValidUTCTimeAvailable += OnValidUTCTimeReceived;
				
				//Intitialize the PowerEvent manager
				BRARITIA.Utils.PowerEventDispatcher.ReadyToSuspend -= OnReadyToSuspend;
				BRARITIA.Utils.PowerEventDispatcher.ReadyToSuspend += OnReadyToSuspend;
				// Runs on every call that reaches this point, including retries that end without
				// initializing.
				PowerEventDispatcher.Init();
				
				// Only an activated application with Enabled true goes on to start; otherwise
				// _bIsInitialized stays false, so a later valid-UTC-time event or Enabled = true
				// can retry.
				if (false == Activation.Instance.IsActivated)
				{
					LogManager.WriteLine("[DM1Manager::InitDM1Manager] Application disabled!");
				}
				else
				{
					if (!Enabled)
					{
						LogManager.WriteLine("[DM1Manager::InitDM1Manager] Telediag disabled!");
					}
					else
					{
						LogManager.WriteLine(" _______   _          _ _             ");
						LogManager.WriteLine("|__   __| | |        | (_)            ");
						LogManager.WriteLine("   | | ___| | ___  __| |_  __ _  __ _ ");
						LogManager.WriteLine("   | |/ _ \\ |/ _ \\/ _` | |/ _` |/ _` |");
						LogManager.WriteLine("   | |  __/ |  __/ (_| | | (_| | (_| |");
						LogManager.WriteLine("   |_|\\___|_|\\___|\\__,_|_|\\__,_|\\__, |");
						LogManager.WriteLine("                                 __/ |");
						LogManager.WriteLine("                                |___/ ");

						// Loads the saved table before the grabber starts, so incoming DM1
						// messages are compared against the previous state.
						DM1Data.LoadDataFromFile();	// load previous DM1 data	
						
						// A "HEAVY" device starts the grabber with ACTIVE_DRIVERS.NONE and any
						// other device with FMS, both with 2. The returned bool becomes
						// _bIsInitialized, so a failed start is retried by later Init calls.
						if (CANInfo.Device == "HEAVY")
							_bIsInitialized = CANGrabber.Instance.Init(2, CANGrabber.ACTIVE_DRIVERS.NONE);
						else
							_bIsInitialized = CANGrabber.Instance.Init(2, CANGrabber.ACTIVE_DRIVERS.FMS);

						if (_bIsInitialized)
						{
							//attach the event handler for DM1 event reception
							CANGrabber.Instance.DM1Event -= new CANGrabber.DM1EventHandler(DM1EventHandler);
							CANGrabber.Instance.DM1Event += new CANGrabber.DM1EventHandler(DM1EventHandler);

							LogManager.WriteLine(" _______ _____   _____ _             _   ");
							LogManager.WriteLine("|__   __|  __ \\ / ____| |           | |  ");
							LogManager.WriteLine("   | |  | |  | | (___ | |_ __ _ _ __| |_ ");
							LogManager.WriteLine("   | |  | |  | |\\___ \\| __/ _` | '__| __|");
							LogManager.WriteLine("   | |  | |__| |____) | || (_| | |  | |_ ");
							LogManager.WriteLine("   |_|  |_____/|_____/ \\__\\__,_|_|   \\__|");
						}
						else
						{
							LogManager.WriteLine("[DM1Manager::InitDM1Manager] Error initializing DM1Transport!");
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns true when nothing is running. It saves the table before stopping the grabber. If
		/// the grabber's Dispose fails, the manager stays initialized and returns false, so the
		/// next call saves again and retries.
		/// </summary>
		public static bool DisposeDM1Manager()
		{
			lock (_initMutex)
			{
				if (!_bIsInitialized) return true;
				
				//save data for further uses
				DM1Data.SaveDataIntoFile();

				bool bReturn = CANGrabber.Instance.Dispose();
				if (bReturn)
				{
					_bIsInitialized = false;

					LogManager.WriteLine("[DM1Manager::DisposeDM1Manager()] Telediag disposed!");
					LogManager.WriteLine(" _______ _____   _____ _              ");
					LogManager.WriteLine("|__   __|  __ \\ / ____| |             ");
					LogManager.WriteLine("   | |  | |  | | (___ | |_ ___  _ __  ");
					LogManager.WriteLine("   | |  | |  | |\\___ \\| __/ _ \\| '_ \\ ");
					LogManager.WriteLine("   | |  | |__| |____) | || (_) | |_) |");
					LogManager.WriteLine("   |_|  |_____/|_____/ \\__\\___/| .__/ ");
					LogManager.WriteLine("                               | |    ");
					LogManager.WriteLine("                               |_|    ");
				}

				return bReturn;
			}
		}
		
		/// <summary>
		/// Relies on InitDM1Manager's own guard, so repeated activation notifications are harmless.
		/// </summary>
		public static void OnApplicationActivated(System.EventArgs e)
		{
			//invokes InitDM1Manager only if not already initialized...
			InitDM1Manager(_strApplicationString);
		}

		public static void OnApplicationDeactivated(System.EventArgs e)
		{
			//invokes DisposeDM1Manager only if initialized...
			DisposeDM1Manager();
		}
		
		/// <summary>
		/// A valid UTC time retries startup. Exceptions are logged here instead of propagating into
		/// the event source.
		/// </summary>
		public static void OnValidUTCTimeReceived(object sender, ValidUTCTimeAvailableEventArgs e)
		{
			try
			{
				InitDM1Manager(_strApplicationString);
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[DM1Manager::OnValidUTCTimeReceived()] Exception " + ex.Message + " while initializing DM1Manager!");
			}
		}
		
		/// <summary>
		/// Suspending disposes the manager, which saves the table to file before the CAN grabber is
		/// stopped.
		/// </summary>
		public static void OnReadyToSuspend(System.EventArgs e)
		{
			DisposeDM1Manager();
		}
		
		/// <summary>
		/// A DM1 is dropped without touching the table when no date/time source exists, or when the
		/// manager is disabled or not initialized.
		/// </summary>
		public static void DM1EventHandler(object sender, DM1EventArgs e)
		{
			if (C3DateTime.Instance.DateTimeSource == C3DateTime.BaseForDateTimeEvaluation.Nothing)
			{
				LogManager.WriteLine("[DM1Manager::DM1EventHandler] DM1 from ECU " + e.DM1Data.ECU_ID + " skipped due to unavailability of date/time.");
				return;
			}
			
			if (!Enabled || !_bIsInitialized)
			{
                LogManager.WriteLine("[DM1Manager::DM1EventHandler]DM1Manager Not anable, return");
				return;
			}


			//parse the event and add the new DM1 data to the table if it is the case
			bool bReturn = DM1Data.AddDM1(e.DM1Data);

			if(bReturn) // DM1 inserted into the table or changed in the table
			{
				if (DM1Change != null) DM1Change(e.DM1Data);

				// With a zero UTC time, subscribers have already been notified, but the table is
				// not serialized, saved, copied or sent.
				if (C3DateTime.Instance.CurrentUTCTime == 0)
				{
					LogManager.WriteLine("[DM1EventHandler] Wrong CurrentUTCTime: cannot add DM1 but Notify change!");
					return;
				}
					
				LogManager.WriteLine(" _____  __  __ __   _    _           _       _           _ ");
				LogManager.WriteLine("|  __ \\|  \\/  /_ | | |  | |         | |     | |         | |");
				LogManager.WriteLine("| |  | | \\  / || | | |  | |_ __   __| | __ _| |_ ___  __| |");
				LogManager.WriteLine("| |  | | |\\/| || | | |  | | '_ \\ / _` |/ _` | __/ _ \\/ _` |");
				LogManager.WriteLine("| |__| | |  | || | | |__| | |_) | (_| | (_| | ||  __/ (_| |");
				LogManager.WriteLine("|_____/|_|  |_||_|  \\____/| .__/ \\__,_|\\__,_|\\__\\___|\\__,_|");
				LogManager.WriteLine("                          | |                              ");
				LogManager.WriteLine("                          |_|                              ");
				LogManager.WriteLine("[DM1Manager::DM1EventHandler] ECU 0x" + e.DM1Data.ECU_ID.ToString("x") + ".");

				// The log shows each fault's DTC, FMI, OC and CM in hex, e.g. DTC 1234 is logged
				// as 0x4d2.
				foreach (DM1ECUFaultStruct fault in e.DM1Data.ErrorList)
					LogManager.WriteLine("[DM1Manager::DM1EventHandler]   *Fault: DTC=0x" + fault.DTC.ToString("x") + "; FMI=0x" + fault.FMI.ToString("x") +
					                     "; OC=0x" + fault.OC.ToString("x") + "; CM=0x" + fault.CM.ToString("x") + ".");

				// Serializes the whole table, not just this event. A null or empty result skips
				// the save, the USB copy and the modem.
				string XMLDM1Data = DM1Data.GetSerializedXMLData(true);
				
				if (!string.IsNullOrEmpty(XMLDM1Data))
				{
					// The timer is restarted on each change, so a burst of DM1 changes closer
					// together than SavingTimerValue (10000 ms by default) causes one file save,
					// 10 s after the last change.
					SaveDM1TableWithTimer();
					
					//copy file to USB if USB's connected
					CopyFileOnUSB(XMLDM1Data);
					
					// MaxAttemptForTelediag (default 30) is passed with the XML. bReturn is reused
					// here only to choose the log message.
					if (DiagnosticParameters.SendDataViaGPRS)
					{
						// Send the XML data 
						bReturn = ModemManager.PutStringIntoSendQueue(XMLDM1Data,
						                                              "cdr", "fleet_client", DiagnosticParameters.MaxAttemptForTelediag);

						if (bReturn)
							LogManager.WriteLine("[DM1Manager::DM1EventHandler]XML Data have been successfully delivered to ModemManager.");
						else
							LogManager.WriteLine("[DM1Manager::DM1EventHandler]XML Data have been rejected by ModemManager.");
					}
				}
				else
				{
					LogManager.WriteLine("[DM1Manager::DM1EventHandler] Error retrieving the XML serialized form of DM1 data stored into DM1 repository!");
				}
			}
		}

		/// <summary>
		/// Returns quietly when USB logging is off. It does nothing when "\\Hard Disk" is absent or
		/// the XML is empty. Every exception is logged and swallowed, so a failed write never
		/// interrupts the DM1 handler.
		/// </summary>
		private static void CopyFileOnUSB( string XMLDM1Data)
		{
			string FileName;
			string FileNameOnUSB = string.Empty;
			string FileNameOnUSBwithNewCounter = string.Empty;
			
			if (!LogOnUSBEnabled)
			{
				LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] --- Log onto USB key is disabled");
				return;
			}

			try
			{
				if (Directory.Exists("\\Hard Disk"))
				{
					if (XMLDM1Data.Length > 0)
					{
						if (!Directory.Exists(DiagnosticParameters.USBPathDM1))
						{
							Directory.CreateDirectory(DiagnosticParameters.USBPathDM1);
						}
						
						// The counter is zero-padded to four digits. Example: counter 7 gives
						// LogDM1Data_0007.xml; if 0007 and 0008 already exist, the loop stops at
						// 9, writes 0009, and the counter ends at 10.
						FileName = string.Format(DiagnosticParameters.USBPathDM1 + "\\LogDM1Data_{0}.xml", _iFileCounterDM1.ToString("0000"));

						FileNameOnUSB = FileName;

						// The counter lives only in memory and starts at 0, so after a restart
						// this loop skips past files already on the key instead of overwriting
						// them.
						while (File.Exists(FileName))
						{
							_iFileCounterDM1++;
							FileName = string.Format(DiagnosticParameters.USBPathDM1 + "\\LogDM1Data_{0}.xml",
							                         _iFileCounterDM1.ToString("0000"));
						}
						
						FileNameOnUSBwithNewCounter = FileName;

						using (StreamWriter sw = File.CreateText(FileName))
						{
							sw.Write(XMLDM1Data);
							sw.Close();
						}

                        FileNameOnUSB = FileName;
                        LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Saved file " + FileName);
						_iFileCounterDM1++;
					}
				}
			}
			catch (DirectoryNotFoundException ex)
			{
				LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Exception Directory not found: " + ex.Message);
				if (ex.StackTrace != null)
					LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Exception Directory not found (stack): " + ex.StackTrace);
			}
			catch (EndOfStreamException ex)
			{
				LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Exception End of stream: " + ex.Message);
				if (ex.StackTrace != null)
					LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Exception End of stream(stack): " + ex.StackTrace);
			}
			catch (FileNotFoundException ex)
			{
				LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Exception File not found: " + ex.Message);
				if (ex.StackTrace != null)
					LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Exception File not found(stack): " + ex.StackTrace);
			}
			catch (PathTooLongException ex)
			{
				LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Exception Path too long: " + ex.Message);
				if (ex.StackTrace != null)
					LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Exception Path too long(stack): " + ex.StackTrace);
			}
			catch (IOException ioe)
			{
                string output = string.Format("[DM1Manager::CopyFileOnUSB] IOException  {0} %%%%%", ioe.Message);
                LogManager.WriteLine(output);
                if (ioe.InnerException != null)
                {
                    if (ioe.InnerException.Message != null)
                        LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] IOException InnerException :" + ioe.InnerException.Message);
                }
                if (ioe.StackTrace != null)
                    LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] IOException StackTrace :" + ioe.StackTrace);
                // The name is still empty if the exception happened before a free file name was
                // found.
                LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Cannot save file " + FileNameOnUSBwithNewCounter);
			}
			catch (Exception e)
			{
                string output = string.Format("[DM1Manager::CopyFileOnUSB] %%%%%%%% {0} %%%%%", e.Message);
                LogManager.WriteLine(output);
                if (e.InnerException != null)
                {
                    if (e.InnerException.Message != null)
                        LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] InnerException :" + e.InnerException.Message);
                }
                if (e.StackTrace != null)
                    LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] StackTrace :" + e.StackTrace);
                LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Cannot save file " + FileNameOnUSBwithNewCounter);
			}
		}
		
		/// <summary>
		/// Timer callback, run once on a thread-pool thread because the period is Timeout.Infinite.
		/// </summary>
		private static void SaveDM1EventHandler(object state)
		{
			LogManager.WriteLine("[DM1Manager::SaveDM1EventHandler] Save DM1 for Telediag!!");
			DM1Data.SaveDataIntoFile();
		}
		
		private static void SaveDM1TableWithTimer()
		{
			// Disposing the previous timer cancels its pending save if it has not fired yet, which
			// is what turns a burst of changes into one save.
			if (DM1SavingTimer != null)
				DM1SavingTimer.Dispose();
			
			// Create a timer and call it after 'SavingTimerValue' milliseconds
			DM1SavingTimer = new Timer(
				SaveDM1EventHandler,
				null,
				DiagnosticParameters.SavingTimerValue,
				Timeout.Infinite);
		}
		
		/// <summary>
		/// Holds the single pending one-shot save; it is replaced on every table change.
		/// </summary>
		public static Timer DM1SavingTimer;
		
		private static uint counter = 0;
		/// <summary>
		/// Next USB file number, advanced past existing files and once more after each successful
		/// write.
		/// </summary>
		private static int _iFileCounterDM1 = 0;
		/// <summary>
		/// True only between a successful grabber start and a successful grabber dispose; changed
		/// only under _initMutex.
		/// </summary>
		private static bool _bIsInitialized = false;
		private static object _initMutex = new object();

		/// <summary>
		/// Cache states for the Enabled flag: -1 unread, 0 off, 1 on.
		/// </summary>
		private static int _iEnabled = -1;
		private static int _iLogOnUSBEnabled = -1;
		private static string _strApplicationString = "";
	}

	
	/// <summary>
	/// Static settings with defaults. The setters do not validate, except SMS_CODE, which ignores
	/// null. In the code shown, USBPathDM1, SendDataViaGPRS, SavingTimerValue and
	/// MaxAttemptForTelediag are read by DM1Manager.
	/// </summary>
	public class DiagnosticParameters
	{
		private static string _SMS_CODE = "acas0";
		private static int _TIME_OUT_DISAPPEAR = 5000;
		private static int _TIME_OUT_APPEAR = 5000;
		private static int _MAX_TIMER_COUNT = 10;
		/// <summary>
		/// Sits under the folder whose existence CopyFileOnUSB checks, so pointing it elsewhere
		/// still writes only while "\\Hard Disk" exists.
		/// </summary>
		private static string _USBPathDM1 = "\\Hard Disk\\_DM1Files";
		private static bool _SendDataViaGPRS = true;
		/// <summary>
		/// Used as the timer's due time. System.Threading.Timer throws ArgumentOutOfRangeException
		/// for negative values other than -1.
		/// </summary>
		private static int _SavingTimerValue = 10000;				// miliseconds
		private static int _MaxAttemptForTelediag = 30;
		private static string _DM1BackupFolder = "TELEDIAG";
		private static string _DM1BackupFile = "DM1Data.xml";

		public static int SavingTimerValue
		{
			get { return _SavingTimerValue; }
			set { _SavingTimerValue = value; }
		}

		public static int MaxAttemptForTelediag
		{
			get { return _MaxAttemptForTelediag; }
			set { _MaxAttemptForTelediag = value; }
		}

		public static string DM1BackupFolder
		{
			get { return _DM1BackupFolder; }
			set { _DM1BackupFolder = value; }
		}

		public static string DM1BackupFile
		{
			get { return _DM1BackupFile; }
			set { _DM1BackupFile = value; }
		}
		
		public static string SMS_CODE
		{
			get{return _SMS_CODE;}
			set
			{
				if(value != null)
					_SMS_CODE=value;
			}
		}
		public static int TIME_OUT_DISAPPEAR
		{
			get{return _TIME_OUT_DISAPPEAR; }
			set{_TIME_OUT_DISAPPEAR=value;}
		}
		public static int TIME_OUT_APPEAR
		{
			get{return _TIME_OUT_APPEAR; }
			set{_TIME_OUT_APPEAR=value;}
		}
		public static int MAX_TIMER_COUNT
		{
			get{return _MAX_TIMER_COUNT; }
			set{_MAX_TIMER_COUNT=value;}
		}
		public static string USBPathDM1
		{
			get{return _USBPathDM1; }
			set{_USBPathDM1=value;}
		}
		public static bool SendDataViaGPRS
		{
			get{return _SendDataViaGPRS; }
			set{_SendDataViaGPRS=value;}
		}
	}
}
