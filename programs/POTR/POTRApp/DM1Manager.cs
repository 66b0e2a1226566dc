/*
 * Runs a CAN listener that reports DM1 fault messages, and records each new report. The Enabled
 * and LogOnUSBEnabled flags are read from the registry once and cached in tri-state fields, and
 * setting Enabled writes the registry and then starts or stops the manager. InitDM1Manager
 * subscribes to activation, valid-UTC-time and suspend events: activation or a valid time calls
 * InitDM1Manager again, and deactivation or suspend calls DisposeDM1Manager. Both hold _initMutex
 * and check _bIsInitialized, so repeated calls do nothing. Once it is running, each DM1 event goes
 * into DM1Data; when the event is new, the XML form of DM1Data is logged, saved to file from time
 * to time, copied to removable storage and optionally queued for the modem.
 */
using System;
using Fenvilia.Convergence.Logging;
using Fenvilia.Convergence.RegistryManager;
using Microsoft.Win32;
using System.IO;

namespace POTRApp
{
    public static class DM1Manager
    {
        #region Fields

        /// <summary>
        /// Counts new DM1 events that were serialized successfully; DM1EventHandler saves DM1Data
        /// to file when the value before the increment is a multiple of ten.
        /// </summary>
        static uint counter = 0;
	    /// <summary>
	    /// Next number tried for a log file name; it only grows while the process runs, and
	    /// CopyFileOnUSB skips past numbers whose file already exists.
	    /// </summary>
	    static int _iFileCounterDM1 = 0;

        /// <summary>
        /// Set only from the result of CANGrabber.Init and cleared only after a successful
        /// CANGrabber.Dispose, always under _initMutex.
        /// </summary>
        private static bool _bIsInitialized = false;
        private static Object _initMutex = new Object();
        /// <summary>
        /// Registry flag caches: -1 means not read yet, 0 means off, 1 means on.
        /// </summary>
        private static int _iEnabled = -1;
        private static int _iLogOnUSBEnabled = -1;
        #endregion

        #region Properties

        /// <summary>
        /// Reads the registry to check if the DM1Managment has been enabled. 
        /// If not set, or bad value is used, DM1Managment is disabled.
        /// </summary>
        public static bool Enabled
        {
            // Only the first read (state -1) touches the registry; later reads return the cached
            // value, so the registry is not read again unless the setter has run.
            get
            {
                bool bIsEnabled = false;
                switch (_iEnabled)
                {
                    case -1:
                        object value = null; // Needed for call to ReadRegistry.
                        // Try reading registry setting, default is OFF when nothing is stored
                        RegistryMgr.ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\TELEDIAG", "Enabled", out value);
                        // A missing value and any string other than exactly "ON" (case-sensitive,
                        // so "on" counts) both cache 0, which means disabled.
                        if (value != null && (string)value == "ON")
                        {
                            bIsEnabled = true;
                            _iEnabled = 1;
                        }
                        else
                        {
                            bIsEnabled = false;
                            _iEnabled = 0;
                        }
                        break;
                    case 0:
                        bIsEnabled = false;
                        break;
                    case 1:
                        bIsEnabled = true;
                        break;
                }
                return bIsEnabled;
            }
            // Writes the registry, then updates the cache, then starts or stops the manager.
            // Turning it on while the application is not activated only subscribes to the events
            // and logs.
            set
            {
                if (value)
                {
                    RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\TELEDIAG", "Enabled", "ON");
                    _iEnabled = 1;
                    // _iEnabled is already 1, so the Enabled check inside InitDM1Manager passes
                    // without reading the registry.
                    InitDM1Manager();
                }
                else
                {
                    RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\TELEDIAG", "Enabled", "OFF");
                    _iEnabled = 0;
                    DisposeDM1Manager();
                }
            }
        }


        /// <summary>
        /// Check if USB logging is enabled
        /// </summary>
        public static bool LogOnUSBEnabled
        {
            // Same read-once caching as Enabled; CopyFileOnUSB checks this flag on every copy.
            get
            {
                bool retVal = false;
                switch (_iLogOnUSBEnabled)
                {
                    case -1:
                        object value = null; // Needed for call to ReadRegistry.
                        // Try reading registry setting, default is OFF when nothing is stored
                        RegistryMgr.ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\TELEDIAG", "LogOnUSB", out value);
                        if (value != null && (string)value == "ON")
                        {
                            retVal = true;
                            _iLogOnUSBEnabled = 1;
                        }
                        else
                        {
                            retVal = false;
                            _iLogOnUSBEnabled = 0;
                        }
                        break;
                    case 0:
                        retVal = false;
                        break;
                    case 1:
                        retVal = true;
                        break;
                }
                return retVal;
            }
            // Only stores the flag; nothing is started or stopped.
            set
            {
                if (value)
                {
                    RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\TELEDIAG", "LogOnUSB", "ON");
                    _iLogOnUSBEnabled = 1;
                }
                else
                {
                    RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\TELEDIAG", "LogOnUSB", "OFF");
                    _iLogOnUSBEnabled = 0;
                }
            }
        }

        #endregion

        #region PublicMethods


        /// <summary>
        /// Initalize DM1Manager
        /// </summary>
        public static void InitDM1Manager()
        {
            Activation a;
            C3DateTime udt;
            // The same lock is held by DisposeDM1Manager, so start and stop cannot interleave; it
            // stays held through the whole CAN initialization.
            lock (_initMutex)                         // Prevent re-entrancy
            {
                // An early return here leaves the existing event subscriptions as they are.
                if (_bIsInitialized) // Already initialized
                    return;

                a = Activation.Instance;
                // Removing before adding keeps exactly one subscription even though this method
                // runs many times; removing a handler that is not attached has no effect.
                a.ApplicationDeactivated -= OnApplicationDeactivated;    // Unregister in the case we're already registered
                a.ApplicationDeactivated += OnApplicationDeactivated;
                a.ApplicationActivated -= OnApplicationActivated;
                a.ApplicationActivated += OnApplicationActivated;

                udt = C3DateTime.Instance;
                udt.ValidUTCTimeAvailable -= OnValidUTCTimeReceived;    // Unregister in the case we're already registered
                udt.ValidUTCTimeAvailable += OnValidUTCTimeReceived;

                // Subscriptions are made before the activation and Enabled checks, so a later
                // activation or valid-time event retries initialization even when this call gives
                // up.
                PowerStatesManager.Instance.POTRReadyToSuspend -= OnReadyToSuspend;
                PowerStatesManager.Instance.POTRReadyToSuspend += OnReadyToSuspend;
                if (Activation.Instance.IsActivated)
                {
                    if (Enabled)
                    {
                        // Banner lines written to the log when enabled initialization begins.
                        LogManager.WriteLine(" _______   _          _ _             ");
                        LogManager.WriteLine(@"|__   __| | |        | (_)            ");
                        LogManager.WriteLine(@"   | | ___| | ___  __| |_  __ _  __ _ ");
                        LogManager.WriteLine(@"   | |/ _ \ |/ _ \/ _` | |/ _` |/ _` |");
                        LogManager.WriteLine(@"   | |  __/ |  __/ (_| | | (_| | (_| |");
                        LogManager.WriteLine(@"   |_|\___|_|\___|\__,_|_|\__,_|\__, |");
                        LogManager.WriteLine(@"                                 __/ |");
                        LogManager.WriteLine(@"                                |___/ ");
                        // Load DM1 DATA from file
                        DM1Data.LoadDataFromFile();

                        // A device value of exactly "HEAVY" selects interface 0, and any other
                        // value selects interface 1.
                        if (VprManager.Instance.Device == "HEAVY")
                        {
                            _bIsInitialized = CANGrabber.Instance.Init(2, 0);   // Instruct the DM1Transport to start listening on QSPI2 and interface 0;
                        }
                        else
                        {
                            // For light engines always interface 1
                            _bIsInitialized = CANGrabber.Instance.Init(2, 1);   // Instruct the DM1Transport to start listening on QSPI2 and interface 1;
                        }
                        // The DM1 handler is attached only on success; on failure _bIsInitialized
                        // stays false, so the next activation or valid-time event tries again.
                        if (_bIsInitialized)        // Initilized ok.
                        {
                            // Register for DM1 detected from ECUs
                            CANGrabber.Instance.DM1Event += new CANGrabber.DM1EventHandler(DM1EventHandler);
                            LogManager.WriteLine(" _______ _____   _____ _             _   ");
                            LogManager.WriteLine(@"|__   __|  __ \ / ____| |           | |  ");
                            LogManager.WriteLine(@"   | |  | |  | | (___ | |_ __ _ _ __| |_ ");
                            LogManager.WriteLine(@"   | |  | |  | |\___ \| __/ _` | '__| __|");
                            LogManager.WriteLine(@"   | |  | |__| |____) | || (_| | |  | |_ ");
                            LogManager.WriteLine(@"   |_|  |_____/|_____/ \__\__,_|_|   \__|");
                        }
                        else
                        {
                            LogManager.WriteLine("[DM1Manager::InitDM1Manager] Error initializing DM1Transport!");
                        }
                    }
                    else
                    {
                        LogManager.WriteLine("[DM1Manager::InitDM1Manager] Telediag disabled!");
                    }
                }
                else
                {
                    LogManager.WriteLine("[DM1Manager::InitDM1Manager] Application disabled!");
                }
            }
        }

        /// <summary>
        /// Dispose DM1Manager
        /// </summary>
        /// <returns>True if disposing went well, false if problem</returns>
        public static bool DisposeDM1Manager()
        {
            bool retVal;
            // Takes the same lock as InitDM1Manager, so a stop cannot run in the middle of a
            // start.
            lock (_initMutex)                         // Prevent re-entrancy
            {
                // Returns true when nothing is running, so stopping on deactivation or suspend
                // without a prior start counts as success.
                if (!_bIsInitialized)
                    return true; // Not initialized
                // Save the DM1 data
                DM1Data.SaveDataIntoFile();

                // DM1Data is saved before the CAN listener is disposed, so the data is written
                // even when disposal fails. On failure _bIsInitialized stays true, so later
                // InitDM1Manager calls return at once and the next DisposeDM1Manager call saves
                // and tries again.
                retVal = CANGrabber.Instance.Dispose();
                if (retVal)
                {
                    _bIsInitialized = false;
                    LogManager.WriteLine("[DM1Manager::DisposeDM1Manager()] Telediag disposed!");
                    LogManager.WriteLine(" _______ _____   _____ _              ");
                    LogManager.WriteLine(@"|__   __|  __ \ / ____| |             ");
                    LogManager.WriteLine(@"   | |  | |  | | (___ | |_ ___  _ __  ");
                    LogManager.WriteLine(@"   | |  | |  | |\___ \| __/ _ \| '_ \ ");
                    LogManager.WriteLine(@"   | |  | |__| |____) | || (_) | |_) |");
                    LogManager.WriteLine(@"   |_|  |_____/|_____/ \__\___/| .__/ ");
                    LogManager.WriteLine(@"                               | |    ");
                    LogManager.WriteLine(@"                               |_|    ");
                }
                return retVal;
            }
        }


        #endregion

        #region Event handlers

        /// <summary>
        /// This event handler is invoked when the system becomes activated
        /// The activation can be caused by POTR or interlock closure
        /// </summary>
        /// <param name="e">Current status of ACC line</param>
        public static void OnApplicationActivated(EventArgs e)
        {
            // Starts the manager only if it is not already running and Enabled is on.
            InitDM1Manager();
        }

        /// <summary>
        /// This event handler is invoked when the system becomes dectivated
        /// The deactivation can be caused by POTR or interlock opening
        /// </summary>
        /// <param name="e">Current status of ACC line</param>
        public static void OnApplicationDeactivated(EventArgs e)
        {
            DisposeDM1Manager();
        }

        /// <summary>
        /// A valid UTC time can arrive after activation, so this is another chance to start. Any
        /// exception is logged here and does not reach the code that raises the event.
        /// </summary>
        public static void OnValidUTCTimeReceived(object sender, ValidUTCTimeAvailableEventArgs e)
        {
            try
            {
                InitDM1Manager();
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[DM1Manager::OnValidUTCTimeReceived()] Exception " + ex.Message + " while initializing DM1Manager!");
            }
        }

        /// <summary>
        /// Stops the listener and saves DM1Data before the system suspends.
        /// </summary>
        public static void OnReadyToSuspend(EventArgs e)
        {
            DisposeDM1Manager();
        }

        /// <summary>
        /// This is the implementation of the event handler for DM1.  
        /// The information will be written on the external mass memory.
        /// </summary>
        /// <param name="sender">Unused parameter.</param>
        /// <param name="e">Data about the DM1 event</param>
        public static void DM1EventHandler(object sender, DM1EventArgs e)
        {
            // A DateTimeSource of zero or less means there is no usable time; the DM1 is then
            // dropped without being added to DM1Data.
            if ((int)C3DateTime.Instance.DateTimeSource <= 0) // UTC date time not known
            {
                LogManager.WriteLine("[DM1Manager::DM1EventHandler] DM1 from ECU " + e.DM1Data.ECU_ID + " skipped due to unavailability of date/time.");
                return;
            }

            // AddDM1 reports whether the DM1 counts as new; for a DM1 that does not, nothing below
            // runs.
            bool bNewDM1 = DM1Data.AddDM1(e.DM1Data);
			// only if DM1 is new, serialize the DM1 (to save some cycles!!)
			if (bNewDM1)
			{
                LogManager.WriteLine(" _____  __  __ __   _    _           _       _           _ ");
                LogManager.WriteLine(@"|  __ \|  \/  /_ | | |  | |         | |     | |         | |");
                LogManager.WriteLine(@"| |  | | \  / || | | |  | |_ __   __| | __ _| |_ ___  __| |");
                LogManager.WriteLine(@"| |  | | |\/| || | | |  | | '_ \ / _` |/ _` | __/ _ \/ _` |");
                LogManager.WriteLine(@"| |__| | |  | || | | |__| | |_) | (_| | (_| | ||  __/ (_| |");
                LogManager.WriteLine(@"|_____/|_|  |_||_|  \____/| .__/ \__,_|\__,_|\__\___|\__,_|");
                LogManager.WriteLine(@"                          | |                              ");
                LogManager.WriteLine(@"                          |_|                              ");
                
                // IDs are logged in lowercase hex with no padding; for example, an ECU_ID of 23 is
                // written as "ECU 0x17".
                LogManager.WriteLine("[DM1Manager::DM1EventHandler] ECU 0x" + e.DM1Data.ECU_ID.ToString("x") + ".");
                foreach (DM1ECUFaultStruct fault in e.DM1Data.ErrorList)
                    LogManager.WriteLine("[DM1Manager::DM1EventHandler]   *Fault: DTC=0x" + fault.DTC.ToString("x")
                                                                                + "; FMI=0x" + fault.FMI.ToString("x")
                                                                                + "; OC=0x" + fault.OC.ToString("x")
                                                                                + "; CM=0x" + fault.CM.ToString("x") + ".");
                // On an empty result, none of the save, copy or send steps run, and counter is not
                // incremented.
                string serializedDM1Data = DM1Data.GetSerializedXMLData(true);
                if (string.IsNullOrEmpty(serializedDM1Data))
                {
                    LogManager.WriteLine("[DM1Manager::DM1EventHandler] Error retrieving the XML serialized form of DM1 data stored into DM1 repository!");
                    return;
                }
                
                // The test uses the value before the increment: the first event (0) saves, the
                // events at 1 to 9 do not, and the one at 10 saves. As a uint, the counter wraps
                // to 0 after its maximum.
                if (counter++ % 10 == 0)
                    DM1Data.SaveDataIntoFile();

                // CopyFileOnUSB catches its own exceptions, so a storage failure does not stop the
                // modem send below.
                CopyFileOnUSB(serializedDM1Data);
                if (POTRApplicationParameters.SendDataViaGPRS)
                {
                    // The XML goes to the modem send queue with the labels given here; the result
                    // is only logged.
                    if (ModemManager.PutStringIntoSendQueue(serializedDM1Data, "cdr", "fleet_client"))
                        LogManager.WriteLine("[DM1Manager::DM1EventHandler]XML Data have been successfully delivered to ModemManager.");
                    else
                        LogManager.WriteLine("[DM1Manager::DM1EventHandler]XML Data have been rejected by ModemManager.");
                }
            }//END if (bNewDM1)
        }

        /// <summary>
        /// Writes each XML snapshot to its own numbered file and catches and logs every exception,
        /// so callers never see one.
        /// </summary>
        private static void CopyFileOnUSB(string XMLDM1Data)
        {
            if (!LogOnUSBEnabled)
            {
                LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] --- Log onto USB key is disabled");
                return;
            }

            string destinationFile = String.Empty;
            string fileInfo = String.Empty;
	
	        try
	        {

				// When this directory is absent, or the XML is empty, nothing is written and
				// nothing is logged.
				if (Directory.Exists(@"\Hard Disk"))
				{
                    // Set file name
					if (XMLDM1Data.Length > 0)
					{
                        if (!Directory.Exists(POTRApplicationParameters.USBPathDM1))
                            Directory.CreateDirectory(POTRApplicationParameters.USBPathDM1);

                        // The counter is padded to four digits: 7 gives LogDM1Data_0007.xml, and
                        // 12345 gives LogDM1Data_12345.xml, because the format never truncates.
                        destinationFile = String.Format(POTRApplicationParameters.USBPathDM1 + "\\LogDM1Data_{0}.xml", _iFileCounterDM1.ToString("0000"));
						// If file already exist, search a new name
						while (File.Exists(destinationFile))
						{
							// Steps forward until a name is free, so files left from earlier runs
							// are never overwritten.
							_iFileCounterDM1++;
							destinationFile = String.Format(POTRApplicationParameters.USBPathDM1 + "\\LogDM1Data_{0}.xml", _iFileCounterDM1.ToString("0000"));
						}

                        // File is available	

                        StreamWriter outFile1;

                        // Open file
                        fileInfo = destinationFile;
                        outFile1 = File.CreateText(destinationFile);

                        // Write in file
                        outFile1.Write(XMLDM1Data);
                        outFile1.Close();

                        LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Saved file " + destinationFile);
                        // Moves past the number just used, so the next call starts its search at
                        // the following name.
                        _iFileCounterDM1++;
					}
				}
			}
            catch (DirectoryNotFoundException dexc)
            {
                // The more specific IO exceptions are caught before IOException, which is their
                // base type and would otherwise catch them first; each handler only logs.
                LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Exception Directory not found: " + dexc.Message);
                if (dexc.StackTrace != null)
                    LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Exception Directory not found (stack): " + dexc.StackTrace);
            }
            catch (EndOfStreamException eexc)
            {
                LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Exception End of stream: " + eexc.Message);
                if (eexc.StackTrace != null)
                    LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Exception End of stream(stack): " + eexc.StackTrace);
            }
            catch (FileNotFoundException fexc)
            {
                LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Exception File not found: " + fexc.Message);
                if (fexc.StackTrace != null)
                    LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Exception File not found(stack): " + fexc.StackTrace);
            }
            catch (PathTooLongException pexc)
            {
                LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Exception Path too long: " + pexc.Message);
                if (pexc.StackTrace != null)
                    LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Exception Path too long(stack): " + pexc.StackTrace);
            }
	        catch (IOException ioexc)
	        {
		        // fileInfo holds the target path only once the file is about to be opened; for a
		        // failure before that, the logged name is empty.
		        string msg = string.Format("[DM1Manager::CopyFileOnUSB] IOException  {0} %%%%%", ioexc.Message);
		        LogManager.WriteLine(msg);
                if (null != ioexc.InnerException)
                {
                    if (null != ioexc.InnerException.Message)
                        LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] IOException InnerException :" + ioexc.InnerException.Message);
                }
		        if (null != ioexc.StackTrace)
			        LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] IOException StackTrace :" + ioexc.StackTrace);
		        LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Cannot save file " + fileInfo);
	        }
	        catch (Exception exc)
	        {
                // Catches anything else so that a storage failure never reaches DM1EventHandler.
                string msg = string.Format("[DM1Manager::CopyFileOnUSB] %%%%%%%% {0} %%%%%", exc.Message);
                LogManager.WriteLine(msg);
                if (null != exc.InnerException)
                {
                    if (null != exc.InnerException.Message)
                        LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] InnerException :" + exc.InnerException.Message);
                }
                if (null != exc.StackTrace)
                    LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] StackTrace :" + exc.StackTrace);
                LogManager.WriteLine("[DM1Manager::CopyFileOnUSB] Cannot save file " + fileInfo);
	        }
        }

        #endregion
    }
}
