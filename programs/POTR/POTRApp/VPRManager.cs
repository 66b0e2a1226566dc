using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Threading;
using System.Xml.Serialization;
using System.Globalization;
using Microsoft.Automotive;
using Microsoft.Automotive.Threading;
using Microsoft.Automotive.Windows;
using Microsoft.Automotive.Reliability;
using Microsoft.Automotive.Speech;

using Fenvilia.Convergence;
using Fenvilia.Convergence.Logging;
using Fenvilia.Convergence.RegistryManager;
using Fenvilia.Convergence.VehiclePerformanceRecord;
using Microsoft.Win32;

namespace POTRApp
{
    /// <summary>
    /// Singleton reached through Instance; the private constructor only wires events, and the VPR
    /// definitions, autosave timer and activation handlers come from Init. Its methods run from UI
    /// timers, System.Threading timers, and modem, calibration and power events. For that reason
    /// the pending lists are locked on themselves, and the three Generic trigger handlers, Start
    /// and Stop are Synchronized. Synchronized locks on this instance, the same monitor the
    /// OdometerAtSegmentStart accessors take.
    /// </summary>
    class VprManager
    {
        /// <summary>
        /// VPRCoordinator singleton that owns the VPR objects; this class reaches each VPR by its
        /// string ID through GetVPR and treats a null result as that VPR not being registered.
        /// </summary>
        private Fenvilia.Convergence.VehiclePerformanceRecord.VPRCoordinator _vprCoord;
        /// <summary>
        /// Set by OnSignalTimedout only while key-on and working; cleared by OnSignalAlive and when
        /// the coordinator starts successfully in Start.
        /// </summary>
        private bool _bCANErrorState = false;
        /// <summary>
        /// True from a successful Start until Stop, and returned by Started; _started below is what
        /// Start itself checks to return early when called again.
        /// </summary>
        private bool _IsWorking = false;
        /// <summary>
        /// Guards Init so the VPRs and event subscriptions are built once.
        /// </summary>
        private bool _initialized = false;
        private bool _started = false;
        /// <summary>
        /// Created disarmed in Init and armed in Start with AutoSaveIntervalTime as both due time
        /// and period; Stop disarms it again with Change(-1, -1). Start therefore needs Init to
        /// have run first.
        /// </summary>
        private System.Threading.Timer _AutoSaveVPRTimer;
        /// <summary>
        /// Three repeating timers for time-based position, VPR and send triggers; the constructor
        /// builds them at 10000 ms and disabled, and InitializeTriggers gives each its calibrated
        /// interval as seconds x 1000.
        /// </summary>
        private Microsoft.Automotive.Threading.UITimer _tmPosTrigger;
        private Microsoft.Automotive.Threading.UITimer _tmVPRTrigger;
        private Microsoft.Automotive.Threading.UITimer _tmSendTrigger;
        /// <summary>
        /// One-shot engine on/off timers, indexed by casting an hTimerEngTriggers value to int.
        /// Slots stay null until StartEngOnOffTimer or StopEngOnOffTimer first creates them with a
        /// calibrated interval.
        /// </summary>
        private Microsoft.Automotive.Threading.UITimer[] _myTimerCheckEngineTriggers = new UITimer[6];
        /// <summary>
        /// Positions sampled by GenericPosTriggerHandler and not yet sent; locked on the list
        /// itself, persisted by SaveHistory, restored by LoadHistory and emptied by
        /// GenericSendTriggerHandler.
        /// </summary>
        private List<PositionStruct> _PosLogData;
        /// <summary>
        /// VPR frames produced by GetVPRData and not yet sent, each one already an XML fragment;
        /// VPRLogSerializeToXML writes them raw inside one vpr-set element.
        /// </summary>
        private List<string> _VPRLogData;
        /// <summary>
        /// Timestamp in file-time units (100 ns ticks) last assigned to a position; GetPosition
        /// keeps each new position at least one second (10,000,000 ticks) after it.
        /// </summary>
        private long _lPreviousUTCTimeForPosition = 0;
        /// <summary>
        /// Persisted together with the odometer in EngOnOffStatus.xml; SaveEngineOnOffStatus writes
        /// nothing while this is NOT_VALID.
        /// </summary>
        private hTriggerId _LastEngineOnOffTrigger = hTriggerId.NOT_VALID;

        /// <summary>
        /// Commands that arrived before C3DateTime reported a source of at least FROM_CC;
        /// ProcessPendingSMSCommand replays them oldest first, one per valid-UTC-time event.
        /// </summary>
        private List<hCommandReceived> _PendingSMSCommandReceived;
        private XMLApplicationProtocol _myXMLAppProtocol;
        private C3DateTime _myC3DateTime;
        /// <summary>
        /// Makes OnSendingQueueFull emit one recover-overflow VPR per overflow; the send paths
        /// clear it once the modem queue is below the configured dimension again.
        /// </summary>
        private bool _bQueueOverflowAlreadySent = false;
        /// <summary>
        /// Next candidate suffix for USB log file names; CopyFileOnUSB probes upward from here past
        /// existing files and advances it after each write. Both counters start at 0 on each run.
        /// </summary>
        private Int32 _iFileCounterVPR = 0;
        private Int32 _iFileCounterPos = 0;
        private Int32 _iLogOnUSBEnabled = -1; // -1:Unknown, 0:false, 1:true
        /// <summary>
        /// Sequence value written as DrvActCngSeq in each VPR frame; it cycles from 0 to 7 and
        /// advances only after a driver-activity-changed frame.
        /// </summary>
        private int _DrvActCngSeq = 0;
        /// <summary>
        /// Sequence number stamped on each position. LoadHistory restores it from the registry as
        /// the stored value plus one, SaveHistory saves it, and DeleteFiles resets it to 0.
        /// </summary>
        private long _PositionCounter = 0;
        /// <summary>
        /// Environment.TickCount at the last send; 0 means no send yet in this run, which lets
        /// GenericSendTriggerHandler skip its inhibit check.
        /// </summary>
        private int _TickOfLastSending = 0;
        private int _SendInhibitTime = 0;	// Time to be added to system tick to inhibit an incoming triggered send
        /// <summary>
        /// UTC time (file-time ticks) that closed the last VPR window, used as the start of the
        /// next one; 0 means not loaded, so the property re-reads the registry while it stays 0.
        /// </summary>
        private long _lUTCTimeOfLastVPR = 0;
        private object _oUTCTimeOfLastVPRSync = new object();

        /// <summary>
        /// Lets OnSpeechServiceStarted tell the first start, which only sets this flag, from later
        /// starts, which queue a language update while activated.
        /// </summary>
        private bool _speechServiceAlreadyStarted = false;
        private String _strTTSLanguage;

        // Vpr that should be reset after sending
        private List<String> _vprToResetAfterSampling = new List<string>();

        // Driver ID time synchronization
        private object _previousDriverIDSync = new object();
        /// <summary>
        /// Serialises OnDriverStatusChanged so the driver VPR values written by one change are not
        /// mixed with another before its frames are taken.
        /// </summary>
        private object _triggeringDriverStatusChangeSync = new object();

        // Status line
        private System.Threading.Timer _checkTriggerStatusTimer = null;

        // Watchdog kept alive by the CAN signals
        private Microsoft.Automotive.Reliability.WatchdogTimer _watchDog;

        [DllImport("coredll.dll", EntryPoint = "GetIdleTime")]
        private static extern int GetIdleTime();

        [DllImport("coredll.dll", EntryPoint = "GetTickCount")]
        private static extern int GetTickCount();

        // When engine status changes, set or reset timer for engine on/off.
        private EngineStatusVpr _vprEngStat;
        /// <summary>
        /// Set by SuspendTimeBasedTriggers and AbortTriggerEvents; cleared by InitializeTriggers
        /// once it gets past its key-on and started checks.
        /// </summary>
        private bool _tiggersSuspended = false;
        public bool TiggersSuspended
        {
            get { return (_tiggersSuspended); }
            set { _tiggersSuspended = value; }

        }
        /// <summary>
        /// -1 marks the value as not yet read from the registry; once read, it is 0 (missing or
        /// empty entry) or the stored value.
        /// </summary>
        private int _odometerAtSegmentStart = -1;
        /// <summary>
        /// Odometer reading at the start of the current VPR segment, kept in the registry so it
        /// survives a restart. GetVPRData reads it for TripMileage and for the TotalVehicleDistance
        /// value in the frame, then sets it to the current odometer.
        /// </summary>
        private int OdometerAtSegmentStart
        {
            get
            {
                lock (this)
                {
                    if (_odometerAtSegmentStart < 0)
                    {
                        object Value = new object();
                        RegistryMgr.ReadRegistry(Registry.LocalMachine,
                                                    "Software\\Fenvilia\\POTR",
                                                    "OdometerAtSegmentStart",
                                                    out Value);
                        // A non-numeric stored string makes Int32.Parse throw out of the getter; a
                        // missing or empty entry gives 0, which GetVPRData treats as no segment
                        // start.
                        if ((Value != null) && (!string.IsNullOrEmpty((String)Value)))
                            _odometerAtSegmentStart = Int32.Parse((String)Value);
                        else
                            _odometerAtSegmentStart = 0;
                    }
                    return _odometerAtSegmentStart;
                }
            }
            set
            {
                lock (this)
                {
                    // Comparing through the getter loads the registry value first, so the write is
                    // skipped when the stored value already matches. The nested lock(this) in the
                    // getter does not block, because Monitor locks are re-entrant on the same
                    // thread.
                    if (OdometerAtSegmentStart != value)
                    {
                        RegistryMgr.WriteRegistry(Registry.LocalMachine,
                                                    "Software\\Fenvilia\\POTR",
                                                    "OdometerAtSegmentStart",
                                                    value.ToString());
                        _odometerAtSegmentStart = value;
                    }
                }
            }
        }

        /// <summary>
        /// Tri-state cache over the LogOnUSB registry value. While the cache is -1, the getter
        /// reads the registry once and caches 1 or 0; later gets answer from the cache. The setter
        /// writes "ON" or "OFF" and updates the cache, so a registry change made elsewhere is not
        /// seen after the first read.
        /// </summary>
        public bool LogOnUSBEnabled
        {
            get
            {
                bool bValue = false;
                switch (_iLogOnUSBEnabled)
                {
                    case -1:
                        {
                            object Value = null;
                            RegistryMgr.ReadRegistry(Registry.LocalMachine,
                                                        "Software\\Fenvilia\\POTR",
                                                        "LogOnUSB",
                                                        out Value);
                            // Only the exact string "ON" enables logging; a missing value, "on" or
                            // any other text caches 0.
                            if ((Value != null) && ((String)Value == "ON"))
                            {
                                bValue = true;
                                _iLogOnUSBEnabled = 1;
                            }
                            else
                            {
                                bValue = false;
                                _iLogOnUSBEnabled = 0;
                            }
                            break;
                        }
                    case 0:
                        bValue = false;
                        break;
                    case 1:
                        bValue = true;
                        break;
                    default:
                        break;
                }
                return bValue;
            }
            set
            {
                if (value == true)
                {
                    RegistryMgr.WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\POTR", "LogOnUSB", "ON");
                    _iLogOnUSBEnabled = 1;
                }
                else
                {
                    RegistryMgr.WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\POTR", "LogOnUSB", "OFF");
                    _iLogOnUSBEnabled = 0;
                }
            }
        }

        /// <summary>
        /// Runs once, from Instance. It creates the time-based timers disabled and subscribes to
        /// calibration, driver, GPS, SMS, queue, speech, UTC-time and shutdown events. VPR creation
        /// is left to Init.
        /// </summary>
        private VprManager()
        {
            LogManager.WriteLine("[VprManager::VprManager]");
            _vprCoord = Fenvilia.Convergence.VehiclePerformanceRecord.VPRCoordinator.Instance;

            List<String> StandardVprList = new List<String>();

            _tmPosTrigger = new Microsoft.Automotive.Threading.UITimer(10000);
            _tmPosTrigger.Tick += new EventHandler(OnTimeBasedPosTriggerTick);
            _tmPosTrigger.IsEnabled = false;
            _tmVPRTrigger = new Microsoft.Automotive.Threading.UITimer(10000);
            _tmVPRTrigger.Tick += new EventHandler(OnTimeBasedVPRTriggerTick);
            _tmVPRTrigger.IsEnabled = false;
            _tmSendTrigger = new Microsoft.Automotive.Threading.UITimer(10000);
            _tmSendTrigger.Tick += new EventHandler(OnTimeBasedSendTriggerTick);
            _tmSendTrigger.IsEnabled = false;

            CalibrationManager myCalibMgr = CalibrationManager.Instance;
            myCalibMgr.ConfigurationUpdated += new CalibrationManager.ConfigurationUpdatedEventHandler(OnConfigurationUpdated);

            // Removing before adding keeps a single subscription even if the same handler was
            // attached earlier: an equal delegate is removed if present, and nothing happens
            // otherwise.
            DriverHandling.Instance.DriverStatusChanged -= new DriverHandling.DriverStatusChangedEventHandler(OnDriverStatusChanged);
            DriverHandling.Instance.DriverStatusChanged += new DriverHandling.DriverStatusChangedEventHandler(OnDriverStatusChanged);

            C3DateTime.Instance.ValidGPSFixAvailable -= new C3DateTime.ValidGPSFixAvailableEventHandler(OnValidGPSFixAvailable);
            C3DateTime.Instance.ValidGPSFixAvailable += new C3DateTime.ValidGPSFixAvailableEventHandler(OnValidGPSFixAvailable);

            _VPRLogData = new List<string>();
            _PosLogData = new List<PositionStruct>();
            _PendingSMSCommandReceived = new List<hCommandReceived>();

            // Static modem events: received SMS commands go to SendSMSResponseToCC and queue-full
            // notices go to OnSendingQueueFull.
            ModemManager.SMSFromCCReceived += new ModemManager.SmsTriggerHappenedEventHandler(SendSMSResponseToCC);

            ModemManager.SendingQueueFull += new EventHandler<EventArgs>(OnSendingQueueFull);

            _myXMLAppProtocol = XMLApplicationProtocol.Instance;
            _myC3DateTime = C3DateTime.Instance;
            Microsoft.Automotive.Speech.SpeechService.Started += new CultureChangedEventHandler(OnSpeechServiceStarted);
            // OnValidUTCTimeReceived starts the manager when a valid UTC time appears, which is
            // one of the paths that retry a Start that failed earlier.
            C3DateTime.Instance.ValidUTCTimeAvailable -= OnValidUTCTimeReceived;
            C3DateTime.Instance.ValidUTCTimeAvailable += OnValidUTCTimeReceived;

            PowerStatesManager.Instance.POTRShutdown -= OnPOTRShutdown;
            PowerStatesManager.Instance.POTRShutdown += OnPOTRShutdown;
        }

        /// <summary>
        /// Registers every VPR with the coordinator and groups their IDs into named sets: VPR-STD,
        /// VPR-EXT when extended VPRs are enabled, and several KPI sets. Called once from Init,
        /// before KPIManager.Init and the coordinator's Init.
        /// </summary>
        private void InitializeVPRs()
        {
            List<String> StandardVprList = new List<String>();
            List<String> ExtendedVprList = new List<String>();
            List<String> kpiGeneric = new List<String>();

            // The current calibration's threshold dictionary goes to each VPR constructor;
            // ReSetThresholds later pushes new values through the coordinator.
            Dictionary<string, object> thresholds = CalibrationManager.Instance.Current.ParametersThresholds;

            // VPR STD definition
            Dictionary<string, VprEngine> tmpStdVPR = new Dictionary<string, VprEngine>();

            tmpStdVPR["TotalVehicleDistance"] = new TotalVehicleDistanceVpr(thresholds);
            tmpStdVPR["TotalEngineLife"] = new DurationEngineOnVpr(thresholds);
            tmpStdVPR["MaxDriverActivitySpeed"] = new MaxSpeedVpr(thresholds);
            tmpStdVPR["TotalFuel"] = new FuelUsedVpr(thresholds);
            tmpStdVPR["TotalEngineTimeOnYesMoving"] = new TotalEngineTimeOnYesMovingVpr(thresholds);
            tmpStdVPR["MaxDriverActivityEngineTemperature"] = new MaxEngineTemperatureVpr(thresholds);
            tmpStdVPR["MaxDriverActivityEngineSpeed"] = new MaxEngineSpeedVpr(thresholds);
            tmpStdVPR["TotalCountHarshBrake"] = new NumberOfHarshBrakingsVpr(thresholds);
            SummaryAxleWeightInstantInfoVpr SummaryAxleWeightInstantInfo = new SummaryAxleWeightInstantInfoVpr(thresholds);
            // Only this VPR gets an explicit ID string here before registration.
            SummaryAxleWeightInstantInfo.ID = "31";
            tmpStdVPR["SummaryAxleWeightInstantInfo"] = SummaryAxleWeightInstantInfo;
            tmpStdVPR["OnBoardDisplaySelectedLanguage"] = new OnBoardDisplaySelectedLanguageVpr(thresholds);
            // Manufactory task asked to add to VPR: EngineSpeedMAx, CurrentSpeed, BatteryVoltage, Temperature, fuel level
            tmpStdVPR["CurrentSpeed"] = new CurrentSpeedVpr(thresholds);
            tmpStdVPR["BatteryVoltage"] = new BatteryVoltageVpr(thresholds);
            tmpStdVPR["CurrentEngineTemperature"] = new CurrentEngineTemperatureVpr(thresholds);
            tmpStdVPR["CurrentEngineSpeed"] = new CurrentEngineSpeedVpr(thresholds);
            tmpStdVPR["MaxFuelLevel"] = new FuelLevelPercentageVpr(thresholds);
            tmpStdVPR["MaxUreaLevel"] = new UreaLevelVpr(thresholds);
            tmpStdVPR["EngineStatus"] = new EngineStatusVpr(thresholds);
            // DateTimeVpr is built without thresholds.
            tmpStdVPR["DateTime"] = new DateTimeVpr(null);

            // TripMileage is a generic VPR whose value GetVPRData computes; it starts at "0" with
            // a km unit attribute and is reset to "0" after each frame.
            ApplicationCustomizedVpr TripMileage = new ApplicationCustomizedVpr(thresholds);
            TripMileage = new ApplicationCustomizedVpr(null);
            TripMileage.Value = "0";
            TripMileage.Attributes.Add("um", "km");
            tmpStdVPR["TripMileage"] = TripMileage;

            // The first batch is registered before the dictionary is reused; its keys become the
            // first part of the VPR-STD list.
            _vprCoord.AddVPRs(tmpStdVPR);
            // Put VPR and KPI in appropriate sets
            // VPR-STD

            foreach (String ID in tmpStdVPR.Keys)
                StandardVprList.Add(ID);

            tmpStdVPR.Clear();

            // Driver related VPRs
            ApplicationCustomizedVpr NextDriverCode = new ApplicationCustomizedVpr(thresholds);
            // Driver VPRs whose values OnDriverStatusChanged writes: the codes and the next
            // activity start empty, and the four state flags start at "0". They also join VPR-STD.
            NextDriverCode.Value = "";
            tmpStdVPR["NextDriverCode"] = NextDriverCode;

            ApplicationCustomizedVpr SegmentDriverCode = new ApplicationCustomizedVpr(thresholds);
            SegmentDriverCode.Value = "";
            tmpStdVPR["SegmentDriverCode"] = SegmentDriverCode;

            ApplicationCustomizedVpr DriverAvailable = new ApplicationCustomizedVpr(thresholds);
            DriverAvailable.Value = "0";
            tmpStdVPR["DriverAvailable"] = DriverAvailable;

            ApplicationCustomizedVpr DriverResting = new ApplicationCustomizedVpr(thresholds);
            DriverResting.Value = "0";
            tmpStdVPR["DriverResting"] = DriverResting;

            ApplicationCustomizedVpr DriverWorking = new ApplicationCustomizedVpr(thresholds);
            DriverWorking.Value = "0";
            tmpStdVPR["DriverWorking"] = DriverWorking;

            ApplicationCustomizedVpr DriverDriving = new ApplicationCustomizedVpr(thresholds);
            DriverDriving.Value = "0";
            tmpStdVPR["DriverDriving"] = DriverDriving;

            ApplicationCustomizedVpr NextActivity = new ApplicationCustomizedVpr(thresholds);
            NextActivity.Value = "";
            tmpStdVPR["NextActivity"] = NextActivity;

            _vprCoord.AddVPRs(tmpStdVPR);

            foreach (String ID in tmpStdVPR.Keys)
                StandardVprList.Add(ID);

            // Extended VPR
            if (POTRApplicationParameters.EnableExtendedVPR)
            {
                // Engine Extended Life Cycle and Histograms
                tmpStdVPR.Clear();

                // Extended VPRs are registered and placed in VPR-EXT only when the parameter is
                // on; GetVPRData serializes VPR-EXT only under the same parameter.
                tmpStdVPR["TotalTimeOverLowerOilTemperatureRange"] = new TotalTimeOverLowerOilTemperatureRangeVpr(thresholds);
                tmpStdVPR["TotalTimeOverHigherOilTemperatureRange"] = new TotalTimeOverHigherOilTemperatureRangeVpr(thresholds);
                tmpStdVPR["TotalTimeMinimumRPMLoad"] = new TotalTimeMinimumRPMLoadVpr(thresholds);
                tmpStdVPR["TotalTimeEaseOffRPMLoad"] = new TotalTimeEaseOffRPMLoadVpr(thresholds);
                tmpStdVPR["TotalTimeSpeedupRPMLoad"] = new TotalTimeSpeedupRPMLoadVpr(thresholds);
                tmpStdVPR["TotalTimeFullChargeRPMLoad"] = new TotalTimeFullChargeRPMLoadVpr(thresholds);
                tmpStdVPR["TotalNumberOfCranks"] = new TotalNumberOfCranksVpr(thresholds);
                tmpStdVPR["TotalNumberOfGearShiftsBelowSpeed"] = new TotalNumberOfGearShiftsBelowSpeedVpr(thresholds);
                tmpStdVPR["TotalNumberOfGearShiftsAboveSpeed"] = new TotalNumberOfGearShiftsAboveSpeedVpr(thresholds);
                tmpStdVPR["TotalNumberOfBrakeUsage"] = new TotalNumberOfBrakeUsageVpr(thresholds);
                tmpStdVPR["TotalTimeBrakeUsage"] = new TotalTimeBrakeUsageVpr(thresholds);
                _vprCoord.AddVPRs(tmpStdVPR);

                // Add the VPR IDs to VPRSet
                foreach (String ID in tmpStdVPR.Keys)
                    ExtendedVprList.Add(ID);

                _vprCoord.PutVPRIntoVPRSet("VPR-EXT", ExtendedVprList);
            }

            // VPR-STD now holds both the first batch and the driver VPRs, and every frame
            // serializes this set.
            _vprCoord.PutVPRIntoVPRSet("VPR-STD", StandardVprList);

            // KPI-ST set is the same as the hours class set
            kpiGeneric.Add("NextDriverCode");
            kpiGeneric.Add("TotalVehicleDistance");
            // This same list object, holding the next driver code and the total distance, is
            // passed for all four sets below.
            _vprCoord.PutVPRIntoVPRSet("KPI-ST", kpiGeneric);
            // KPI-SW set is the same as the weeks class set
            _vprCoord.PutVPRIntoVPRSet("KPI-SW", kpiGeneric);
            // KPI-SD set is the same as the days class set
            _vprCoord.PutVPRIntoVPRSet("KPI-SD", kpiGeneric);
            // KPI-ET set is the same as the eventticks class set
            _vprCoord.PutVPRIntoVPRSet("KPI-ET", kpiGeneric);

            // The remaining KPI sets use the closing segment's driver code instead of the next
            // one.
            List<String> kpiTemporaryStd = new List<String>();
            kpiTemporaryStd.Add("SegmentDriverCode");
            kpiTemporaryStd.Add("TotalVehicleDistance");
            // Put KPIs
            _vprCoord.PutVPRIntoVPRSet("KPI-SERVICE", kpiTemporaryStd);
            _vprCoord.PutVPRIntoVPRSet("KPI-TOTAL", kpiTemporaryStd);
            _vprCoord.PutVPRIntoVPRSet("KPI-FILL", kpiTemporaryStd);
            _vprCoord.PutVPRIntoVPRSet("KPI-DRAIN", kpiTemporaryStd);
            _vprCoord.PutVPRIntoVPRSet("KPI-LEVEL", kpiTemporaryStd);
            _vprCoord.PutVPRIntoVPRSet("KPI-MAXSPEED", kpiTemporaryStd);
            _vprCoord.PutVPRIntoVPRSet("KPI-IDLING", kpiTemporaryStd);
            _vprCoord.PutVPRIntoVPRSet("KPI-WEIGHT", kpiTemporaryStd);

            // Some VPRs have to be cleared after the sending operation, because we decided to have "per VPR" session trip

            _vprToResetAfterSampling.Add("MaxDriverActivitySpeed");
            // GetVPRData resets these IDs through ResetVPRValues after every frame, so each
            // frame's maxima cover only the time since the previous frame.
            _vprToResetAfterSampling.Add("MaxDriverActivityEngineTemperature");
            _vprToResetAfterSampling.Add("MaxDriverActivityEngineSpeed");

            // Reset KPI values as well!
            _vprToResetAfterSampling.Add("MaxSpeed");
            // Not all of these IDs are registered in this method; ResetVPRValues passes over any
            // ID for which the coordinator returns null.
            _vprToResetAfterSampling.Add("MaxEngineTemperature");
            _vprToResetAfterSampling.Add("MaxEngineSpeed");
            _vprToResetAfterSampling.Add("TripMileage");

        }

        /// <summary>
        /// This handler enables/disables the timers used to generate eng. on/off triggers again on engine on/off event.
        /// <param name="on">True if the event is engine on, False if engine off</param>
        /// </summary>
        private void OnSetTimersForEngineOnOff(bool on)
        {
            // Handler for EngineStatusVpr.SetTimersForEngineOnOff, subscribed in
            // InitializeTriggers. For each engine state, the three timers of the opposite state
            // are stopped before this state's own are started, so only one state's pending
            // triggers can fire. A calibration value of 0 leaves that timer stopped.
            CalibrationParametersStruct myCalib = CalibrationManager.Instance.Current;
            if (on == true)
            {
                // Engine On

                LogManager.WriteLine("[VprManager::SetTimersForEngineOn] Setting engine on timers");

                // Stop timer for engine off events and start timer for event on

                StopEngOnOffTimer(hTimerEngTriggers.VPR_ENG_OFF, myCalib.ParametersTrigger.VPRTriggerEngineOff, new EventHandler(this.timerCheckEngineVPROff_Tick));
                StopEngOnOffTimer(hTimerEngTriggers.POS_ENG_OFF, myCalib.ParametersTrigger.PositionTriggerEngineOff, new EventHandler(this.timerCheckEnginePosOff_Tick));
                StopEngOnOffTimer(hTimerEngTriggers.SEND_ENG_OFF, myCalib.ParametersTrigger.SendTriggerEngineOff, new EventHandler(this.timerCheckEngineSendOff_Tick));

                StartEngOnOffTimer(hTimerEngTriggers.VPR_ENG_ON, myCalib.ParametersTrigger.VPRTriggerEngineOn, new EventHandler(this.timerCheckEngineVPROn_Tick));
                StartEngOnOffTimer(hTimerEngTriggers.POS_ENG_ON, myCalib.ParametersTrigger.PositionTriggerEngineOn, new EventHandler(this.timerCheckEnginePosOn_Tick));
                StartEngOnOffTimer(hTimerEngTriggers.SEND_ENG_ON, myCalib.ParametersTrigger.SendTriggerEngineOn, new EventHandler(this.timerCheckEngineSendOn_Tick));

            }
            else
            {
                // Engine Off

                LogManager.WriteLine("[VprManager::SetTimersForEngineOff] Setting engine off timers");

                // Stop timer for engine on events and start timer for event off

                StopEngOnOffTimer(hTimerEngTriggers.VPR_ENG_ON, myCalib.ParametersTrigger.VPRTriggerEngineOn, new EventHandler(this.timerCheckEngineVPROn_Tick));
                StopEngOnOffTimer(hTimerEngTriggers.POS_ENG_ON, myCalib.ParametersTrigger.PositionTriggerEngineOn, new EventHandler(this.timerCheckEnginePosOn_Tick));
                StopEngOnOffTimer(hTimerEngTriggers.SEND_ENG_ON, myCalib.ParametersTrigger.SendTriggerEngineOn, new EventHandler(this.timerCheckEngineSendOn_Tick));

                StartEngOnOffTimer(hTimerEngTriggers.VPR_ENG_OFF, myCalib.ParametersTrigger.VPRTriggerEngineOff, new EventHandler(this.timerCheckEngineVPROff_Tick));
                StartEngOnOffTimer(hTimerEngTriggers.POS_ENG_OFF, myCalib.ParametersTrigger.PositionTriggerEngineOff, new EventHandler(this.timerCheckEnginePosOff_Tick));
                StartEngOnOffTimer(hTimerEngTriggers.SEND_ENG_OFF, myCalib.ParametersTrigger.SendTriggerEngineOff, new EventHandler(this.timerCheckEngineSendOff_Tick));
            }

        }

        /// <summary>
        /// Clear and fill an already allocated dictionary with current calibration paramters for thresholds.
        /// <param name="thresholds">Allocated dictionary</param>
        /// </summary>
        private void GetThresholdsFromCalibration(Dictionary<string, object> thresholds)
        {
            // Existing keys are overwritten and no Clear is done, so ReSetThresholds passes in a
            // new dictionary.
            CalibrationParametersStruct calib = CalibrationManager.Instance.Current;
            foreach (KeyValuePair<string, object> pair in calib.ParametersThresholds)
                thresholds[pair.Key] = pair.Value;

        }


        /// <summary>
        /// This function will be called when the device component has
        /// started; this is used for initialization of data that could not be initialized at the
        /// device constructor's time.
        /// It's just called if the IsActive property is true.
        /// </summary>
        /// The Start method must be called only when Activation.IsActivated property is true.
        /// The return value indicates if the start was successful. On a return value false
        /// the user is responsable to call the Start method.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public Boolean Start()
        {
            LogManager.WriteLine("[VprManager::Start] Starting VprManager...");
            // The method is Synchronized, so concurrent callers queue on this instance. Once the
            // manager has started, later calls from the GPS, UTC-time and status-timer paths
            // return true at once.
            if (_started == true)
            {
                LogManager.WriteLine("[VprManager::Start] VprManager is already started!");
                return true;
            }
            // The self-assignment loads the stored last-VPR time. The getter reads the registry
            // while the cached value is 0, and the setter writes back only when the value differs,
            // so no write happens here.
            UTCTimeOfLastVPR = UTCTimeOfLastVPR;
            Activation myActiv = Activation.Instance;
            PowerStatesManager myPwr = PowerStatesManager.Instance;

            _myC3DateTime = C3DateTime.Instance;

            // Get the first good GPS coordinates to initialize the reverse geocoding features.
            // If the coordinates are invalid, VprManager won't start & will try again at next GPS update event.
            if (!(_myC3DateTime.ActualGPSPosition.IsValid))
            {
                // Refresh the watchdog since it won't be possible to insert the data in sending queue
                if (_watchDog != null)
                {
                    _watchDog.Refresh();
                }

                LogManager.WriteLine("[VprManager::Start] VprManager won't start due to missing GPS coordinates!");
                // _started stays false, so OnValidGPSFixAvailable, OnValidUTCTimeReceived or the
                // one-minute TriggerStatusCheck will call Start again.
                return false;
            }

            // Verify that device is in keyOn mode
            if (!myPwr.IsKeyOn)
            {
                LogManager.WriteLine("[VprManager::Start] Can't start VprCoordinator because not KeyOn State");
                // One second of grace for key-on. If the key is on by then, Start is entered again
                // from the top, which re-checks the GPS fix; the Synchronized lock is re-entrant
                // on this thread.
                System.Threading.Thread.Sleep(1000);
                if (myPwr.IsKeyOn)
                {
                    LogManager.WriteLine("[VprManager::Start] Retry...");
                    return Start();
                }
                return false;

            }

            if (myActiv.IsActivated)
            {
                // Start proceeds only if previously saved GPS coordinates are available once they
                // have been loaded.
                _myC3DateTime.LoadPreviousGPSCoordinates();
                if (_myC3DateTime.OldCoordinatesAvailable)
                {
                    LogManager.WriteLine("[VprManager::Start] VprCoordinator is starting !!!!");
                    // A false result from the coordinator is only logged; _IsWorking becomes true
                    // either way.
                    if (!_vprCoord.Start())
                    {
                        LogManager.WriteLine("[VprManager::Start] Start ... VprCoordinator is already running ?!!!!");
                    }
                    else
                        _bCANErrorState = false;
                    _IsWorking = true;

                    // Save network time for future sync
                    C3DateTime.Instance.SaveNetworkTimeForSync();
                }
                else
                {
                    LogManager.WriteLine("[VprManager::Start] No GPS coordinates available. Can't start VprCoordinator !");
                    return false;
                }
            }
            else
            {
                LogManager.WriteLine("[VprManager::Start] Application not active. Can't start VprCoordinator !");
                return false;
            }

            // Joining the current thread can never finish, so this waits the full 2000 ms before
            // the autosave timer and triggers are armed.
            System.Threading.Thread.CurrentThread.Join(2000);

            _AutoSaveVPRTimer.Change(POTRApplicationParameters.AutoSaveIntervalTime, POTRApplicationParameters.AutoSaveIntervalTime);
            // Set only at the end, so every earlier return leaves the manager free to be started
            // again.
            _started = true;

            SignalAbstraction.Instance.SignalTimedout -= new SignalAbstraction.SignalTimeoutEventHandler(this.OnSignalTimedout);
            SignalAbstraction.Instance.SignalTimedout += new SignalAbstraction.SignalTimeoutEventHandler(this.OnSignalTimedout);

            // InitializeTriggers checks Started, which _IsWorking now satisfies. It then arms the
            // time-based timers and subscribes to the engine, speed and distance VPR events.
            InitializeTriggers();
            return true;
        }

        /// <summary>
        /// This function is called after calling POTR application's shutdown process, or during activation process.
        /// It will lead to data saving into the appropriate file
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Stop()
        {
            try
            {
                LogManager.WriteLine("[VprManager::Stop] Stopping VprManager");
                AbortTriggerEvents();

                // The coordinator is stopped only if Start had started it; a second Stop only
                // logs.
                if (_IsWorking == true)
                {
                    _IsWorking = false;
                    _vprCoord.Stop();
                }
                else
                    LogManager.WriteLine("[VprManager::Stop] Stop ... VprManager is already stopped !!!!");
                LogManager.WriteLine("[VprManager::Stop] Stopped !!!!");
                SuspendTimeBasedTriggers();
                _AutoSaveVPRTimer.Change(-1, -1);  // Stop autosave timer

                SignalAbstraction.Instance.SignalTimedout -= new SignalAbstraction.SignalTimeoutEventHandler(this.OnSignalTimedout);
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[VprManager::Stop] Exception: " + e.Message);
            }
            // Cleared outside the try, so even a Stop that threw lets the next Start run in full.
            _started = false;
        }

        public void OnApplicationActivated(EventArgs e)
        {
            // Runs on activation. It restores pending positions and VPR frames, the engine on/off
            // status and odometer, the thresholds and the network time sync, then resumes VPR
            // values from VPR_DS.xml before calling Start.
            LogManager.WriteLine("[VprManager::OnApplicationActivated] ");

            LoadHistory();

            LoadEngineOnOffAndBestOdometer();

            ReSetThresholds();

            _myC3DateTime.LoadNetworkTimeSync();

            PowerStatesManager myPwrMgr = PowerStatesManager.Instance;
            myPwrMgr.POTRKeyOff -= new PowerStatesManager.KeyOffEventHandler(this.OnPOTRKeyOff);
            myPwrMgr.POTRKeyOff += new PowerStatesManager.KeyOffEventHandler(this.OnPOTRKeyOff);
            // Loads saved VPR values from the same file that SaveVPRs writes on key-off, on
            // autosave and on triggers.
            _vprCoord.ResumeVPRValues("\\POTR\\VPR_DS.xml");
            // The result is ignored; if Start returns false, the status timer below and the GPS
            // and UTC-time events retry it.
            Start();
            KPIManager.Instance.OnApplicationActivated(e);

            DriverHandling.Instance.OnApplicationActivated(e);

            // Statusline
            _checkTriggerStatusTimer = new System.Threading.Timer(TriggerStatusCheck, null, 60000, 60000);// one-minute time; like the clock :)

            // Driver ID synchro
            LogManager.WriteLine("[VprManager::OnApplicationActivated] Attaching OnValidUTCTimeReceived callback");
            // Replays deferred SMS commands on each valid-UTC-time event.
            _myC3DateTime.ValidUTCTimeAvailable -= new C3DateTime.ValidUTCTimeAvailableEventHandler(ProcessPendingSMSCommand);
            _myC3DateTime.ValidUTCTimeAvailable += new C3DateTime.ValidUTCTimeAvailableEventHandler(ProcessPendingSMSCommand);
            // The watchdog is created only here, on activation; CAN signal events and failed GPS
            // starts refresh it.
            StartWatchdog();
        }

        public void OnApplicationDeactivated(EventArgs e)
        {
            LogManager.WriteLine("[VprManager::OnApplicationDeactivated] ");
            // The status timer is created in OnApplicationActivated, so deactivation expects
            // activation to have happened first.
            _checkTriggerStatusTimer.Change(-1, -1);
            DriverHandling.Instance.OnApplicationDeactivated(e);
            Stop();
            _myC3DateTime.ValidUTCTimeAvailable -= new C3DateTime.ValidUTCTimeAvailableEventHandler(ProcessPendingSMSCommand);
            _myC3DateTime.ValidUTCTimeAvailable += new C3DateTime.ValidUTCTimeAvailableEventHandler(ProcessPendingSMSCommand);

            PowerStatesManager myPwrMgr = PowerStatesManager.Instance;
            myPwrMgr.POTRKeyOff -= new PowerStatesManager.KeyOffEventHandler(this.OnPOTRKeyOff);
            // After Stop, the VPRs are cleared from the coordinator and every data file is
            // deleted. A later activation therefore starts without the old history, counters or
            // saved VPR values.
            _vprCoord.ClearVPRList();
            DeleteFiles();
            StopWatchdog();
        }

        private void TriggerStatusCheck(object obj)
        {
            // Timer callback that runs every 60 s on a thread-pool thread. It starts the manager
            // once it is activated, key-on and has any valid date-time source; Start returns at
            // once if already started.
            LogManager.WriteLine("[VprManager::TriggerStatusCheck] ");
            if (Activation.Instance.IsActivated && PowerStatesManager.Instance.IsKeyOn && C3DateTime.Instance.DateTimeSource > hDateTimeSource.NOT_VALID)
                Start();
        }

        public void OnPOTRKeyOff(EventArgs e)
        {
            // On key-off, the time-based triggers stop and the VPR values and unsent history are
            // saved to files; the coordinator itself is not stopped here.
            LogManager.WriteLine("[VprManager::OnPOTRKeyOff] ");
            SuspendTimeBasedTriggers();
            _vprCoord.SaveVPRs("\\POTR\\VPR_DS.xml");
            SaveHistory();
        }

        /// <summary>
        ///  Called when the UI wants to use a different culture.  Note: it's still possible future UI controls are created
        ///  with the old culture if there are delays in the UI thread handling this request.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void OnUICultureChanged(object sender, CultureChangedEventArgs e)
        {
            LogManager.WriteLine("[VprManager::OnUICultureChanged] ");
        }

        /// <summary>
        /// Called when the SpeechService is started, sending languages and supported cultures
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnSpeechServiceStarted(object sender, CultureChangedEventArgs e)
        {

            // The culture's two-letter code is stored on every start, the first one included.
            TTSLanguage = e.Culture.TwoLetterISOLanguageName;
            // The first start only sets the flag; a later start, while activated, queues a
            // language update message when one is composed.
            if (!_speechServiceAlreadyStarted)
            {   // First time
                _speechServiceAlreadyStarted = true;
            }
            else
                if (Activation.Instance.IsActivated)
                {
                    // Writes a text banner to the log line by line; these lines change no state.
                    LogManager.WriteLine("[VprManager::OnSpeechServiceStarted]   _____      _ _                   _____ _           ");
                    LogManager.WriteLine(@"[VprManager::OnSpeechServiceStarted]  / ____|    | | |                 / ____| |          ");
                    LogManager.WriteLine(@"[VprManager::OnSpeechServiceStarted] | |    _   _| | |_ _   _ _ __ ___| |    | |__   __ _ ");
                    LogManager.WriteLine(@"[VprManager::OnSpeechServiceStarted] | |   | | | | | __| | | | '__/ _ \ |    | '_ \ / _` |");
                    LogManager.WriteLine(@"[VprManager::OnSpeechServiceStarted] | |___| |_| | | |_| |_| | | |  __/ |____| | | | (_| |");
                    LogManager.WriteLine(@"[VprManager::OnSpeechServiceStarted]  \_____\__,_|_|\__|\__,_|_|  \___|\_____|_| |_|\__, |");
                    LogManager.WriteLine(@"[VprManager::OnSpeechServiceStarted]                                                 __/ |");
                    LogManager.WriteLine(@"[VprManager::OnSpeechServiceStarted]                                                |___/ ");
                    // An empty or null message is not queued.
                    string strLanguageUpdateMessage = XMLApplicationProtocol.Instance.ComposeLanguageUpdateMessage(e.Culture.TwoLetterISOLanguageName);
                    if (string.IsNullOrEmpty(strLanguageUpdateMessage) == false)
                        ModemManager.PutStringIntoSendQueue(strLanguageUpdateMessage, "cdr", "fleet_client");
                }
        }

        public void SetActiveLoad(bool bAL)
        {
            // Passes the flag on to SignalAbstraction and only logs a rejection, so callers see no
            // error.
            SignalAbstraction mySA = SignalAbstraction.Instance;
            try
            {
                mySA.ActiveLoad = bAL;
            }
            catch (InvalidOperationException e)
            {
                LogManager.WriteLine("[VprManager::SetActiveLoad] InvalidOperationException: " + e.Message);
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[VprManager::SetActiveLoad] Exception: " + e.Message);
            }
        }

        /// <summary>
        /// This function forces a shutdown ID4 example to use for debug AutoSaveIntervalTime
        /// should be set to a big value.
        /// </summary>
        public void AutoSaveAfterSomeTime(int SaveDelayTime)
        {
            try
            {
                // Created disarmed and then armed as a one-shot timer (period -1);
                // OnAutoSaveExpireTime runs once, SaveDelayTime ms later.
                System.Threading.Timer saveTimer = new System.Threading.Timer(new TimerCallback(OnAutoSaveExpireTime), null, -1, -1);
                saveTimer.Change(SaveDelayTime, -1);
                LogManager.WriteLine("[VprManager::AutoSaveAfterSomeTime] Forcing autosave after " + SaveDelayTime + " msec");
            }
            catch
            {
                LogManager.WriteLine("[VprManager::AutoSaveAfterSomeTime] Exception: Cannot force Autosave after " + SaveDelayTime + " msec");
            }
        }

        /// <summary>
        /// This callback is used for the auto save event.
        /// </summary>
        /// <param name="stateInfo"></param>
        public void OnAutoSaveExpireTime(object stateInfo)
        {
            // Autosave callback on a thread-pool thread, run by _AutoSaveVPRTimer every
            // AutoSaveIntervalTime and by the one-shot timer of AutoSaveAfterSomeTime.
            LogManager.WriteLine("[VprManager::OnAutoSaveExpireTime] Autosaving VPR data");
            DriverHandling myDH = DriverHandling.Instance;
            Missions myMission = Missions.Instance;
            Messages myMessage = Messages.Instance;
            // All the saves share one try, so the first one that throws skips the rest, and the
            // log line names GetVPRData whatever step failed.
            try
            {
                C3DateTime.Instance.SaveLastGoodGPSCoordinates();
                C3DateTime.Instance.SaveNetworkTimeForSync();
                myMission.SaveMissionsData();
                myMessage.SaveSMSData();
                myDH.SaveDriverData();
                _vprCoord.SaveVPRs("\\POTR\\VPR_DS.xml");
                SaveHistory();
                ModemManager.SaveSendingQueue();
            }
            catch
            {
                LogManager.WriteLine("[VprManager::OnAutoSaveExpireTime] Exception thrown on GetVPRData");
            }
        }

        public EngineStatusVpr.hEngineStatus EngineStatus
        {
            get
            {
                EngineStatusVpr.hEngineStatus data = EngineStatusVpr.hEngineStatus.NOT_VALID;
                try
                {
                    // The VPR value is parsed as a decimal and cast to the enum; a missing VPR or
                    // a value that does not parse gives NOT_VALID.
                    VprEngine tmpVpr = _vprCoord.GetVPR("EngineStatus");
                    if (tmpVpr != null)
                        data = (EngineStatusVpr.hEngineStatus)decimal.Parse(tmpVpr.Value);
                }
                catch (Exception e)
                {
                    LogManager.WriteLine("[VprManager::EngineStatus] Exception: " + e.Message);
                }

                return data;
            }
        }

        public bool CANErrorPresent
        {
            get { return _bCANErrorState; }
            set { _bCANErrorState = value; }
        }

        public string Device
        {
            get
            {
                return SignalAbstraction.Instance.DeviceType;
            }
        }

        /// <summary>
        /// Total distance as an integer. Convert.ToInt64 parses the VPR string with the current
        /// culture: "123456" gives 123456, a null value gives 0, and "123456.7" throws and falls
        /// back to 0.
        /// </summary>
        public Int64 CurrentOdometer
        {
            get
            {
                // Retrieve also if signal is invalid, because this avoid crash on application start.
                // In any case, it will be reset in the ID3 handler
                Int64 data = 0;
                Fenvilia.Convergence.VehiclePerformanceRecord.VprEngine tmpVpr = _vprCoord.GetVPR(System.Convert.ToString("TotalVehicleDistance"));
                if (tmpVpr != null)
                {
                    try
                    {
                        data = System.Convert.ToInt64(tmpVpr.Value);
                    }
                    catch
                    {
                        data = 0;
                    }
                }
                return data;
            }
        }

        /// <summary>
        /// Same conversion rules as CurrentOdometer, applied to the CurrentSpeed VPR.
        /// </summary>
        public Int64 CurrentSpeed
        {
            get
            {
                // Retrieve also if signal is invalid, because this avoid crash on application start.
                // In any case, it will be reset in the ID3 handler
                Int64 data = 0;
                Fenvilia.Convergence.VehiclePerformanceRecord.VprEngine tmpVpr = _vprCoord.GetVPR(System.Convert.ToString("CurrentSpeed"));
                if (tmpVpr != null)
                {
                    try
                    {
                        data = System.Convert.ToInt64(tmpVpr.Value);
                    }
                    catch
                    {
                        data = 0;
                    }
                }
                return data;
            }
        }

        /// <summary>
        /// Same conversion rules, applied to CurrentEngineSpeed; a missing VPR gives 0.
        /// </summary>
        public Int64 CurrentEngineSpeed
        {
            get
            {
                Int64 data = 0;
                Fenvilia.Convergence.VehiclePerformanceRecord.VprEngine tmpVpr = _vprCoord.GetVPR(System.Convert.ToString("CurrentEngineSpeed"));
                if (tmpVpr != null)
                {
                    try
                    {
                        data = System.Convert.ToInt64(tmpVpr.Value);
                    }
                    catch
                    {
                        data = 0;
                    }
                }
                return data;
            }
        }

        public double CurrentTemperature
        {
            get
            {
                // Retrieve also if signal is invalid, because this avoid crash on application start.
                // In any case, it will be reset in the ID3 handler
                double data = 0;
                Fenvilia.Convergence.VehiclePerformanceRecord.VprEngine tmpVpr = _vprCoord.GetVPR("CurrentEngineTemperature");
                if (tmpVpr != null)
                {
                    try
                    {
                        data = System.Convert.ToDouble(tmpVpr.Value);
                    }
                    catch
                    {
                        data = 0;
                    }
                }
                return data;
            }
        }

        /// <summary>
        /// Same rules as CurrentTemperature, applied to the BatteryVoltage VPR.
        /// </summary>
        public double CurrentBatteryVoltage
        {
            get
            {
                // Retrieve also if signal is invalid, because this avoid crash on application start.
                // In any case, it will be reset in the ID3 handler
                double data = 0;
                Fenvilia.Convergence.VehiclePerformanceRecord.VprEngine tmpVpr = _vprCoord.GetVPR("BatteryVoltage");
                if (tmpVpr != null)
                {
                    try
                    {
                        data = System.Convert.ToDouble(tmpVpr.Value);
                    }
                    catch
                    {
                        data = 0;
                    }
                }
                return data;
            }
        }

        /// <summary>
        /// Reads the DateTime VPR as a double; an empty or unparsable value gives 0.
        /// </summary>
        public double NetworkTime
        {
            get
            {
                // Retrieve also if signal is invalid, because this avoid crash on application start.
                // In any case, it will be reset in the ID3 handler
                double data = 0;
                Fenvilia.Convergence.VehiclePerformanceRecord.VprEngine tmpVpr = _vprCoord.GetVPR("DateTime");
                if (tmpVpr != null)
                {
                    string sTime = null;
                    try
                    {
                        sTime = tmpVpr.Value;
                        data = System.Convert.ToDouble(sTime);
                    }
                    catch
                    {
                        data = 0;
                    }
                }
                return data;
            }
        }


        /// <summary>
        /// Reports _IsWorking, which Stop clears, not _started.
        /// </summary>
        public bool Started
        {
            get
            {
                return _IsWorking;
            }
        }

        public void Init()
        {
            // Init runs once; later calls return without subscribing again.
            if (_initialized == true)
                return;
            _initialized = true;

            // The VPRs must be registered before KPIManager.Init and the coordinator's Init run.
            InitializeVPRs();
            KPIManager.Instance.Init();
            _vprCoord.Init();

            Activation myActiv = Activation.Instance;
            myActiv.ApplicationActivated += new Activation.ApplicationActivatedEventHandler(OnApplicationActivated);
            myActiv.ApplicationDeactivated += new Activation.ApplicationDeactivatedEventHandler(OnApplicationDeactivated);

            //Init the Autosave timer.
            TimerCallback timerDelegate = new TimerCallback(OnAutoSaveExpireTime);
            // The autosave timer exists from here on but stays disarmed until Start.
            _AutoSaveVPRTimer = new System.Threading.Timer(timerDelegate, null, -1, -1);

            //Set the callback for UICultureChange
            Application.Current.UICultureChanged += OnUICultureChanged;

            // Register for signal alive and timeout events
            SignalAbstraction.Instance.SignalAlive += new SignalAbstraction.SignalAliveHandler(this.OnSignalAlive);
            // Start removes and re-adds this handler and Stop removes it, so after Init it is
            // attached at most once.
            SignalAbstraction.Instance.SignalTimedout += new SignalAbstraction.SignalTimeoutEventHandler(this.OnSignalTimedout);

            LogManager.WriteLine("[VprManager::Init] VprManager initialized.");
        }

        /// <summary>
        /// A slot that was never created reports false.
        /// </summary>
        public bool IsCheckEngineTimerEnabled(hTimerEngTriggers index)
        {
            if (_myTimerCheckEngineTriggers[(int)index] != null)
                return _myTimerCheckEngineTriggers[(int)index].IsEnabled;
            else
                return (false);
        }

        // Engine-on/off checking timer callbacks
        void timerCheckEnginePosOff_Tick(object src, EventArgs e)
        {
            // Stopping the timer first makes each engine timer fire once per engine state change;
            // OnSetTimersForEngineOnOff starts it again on the next change.
            _myTimerCheckEngineTriggers[(int)hTimerEngTriggers.POS_ENG_OFF].Stop();

            GenericPosTriggerHandler(hTriggerId.POS_TRIGGER_ENGINE_OFF);

            // The VPR values are written to file after the engine-off position, on top of the save
            // GenericPosTriggerHandler makes for engine on/off triggers.
            _vprCoord.SaveVPRs("\\POTR\\VPR_DS.xml");
        }

        void timerCheckEnginePosOn_Tick(object src, EventArgs e)
        {
            bool OkSent = false;
            DriverHandling myDrv = DriverHandling.Instance;
            MenuManager myMngr = MenuManager.Instance;

            _myTimerCheckEngineTriggers[(int)hTimerEngTriggers.POS_ENG_ON].Stop();

            OkSent = GenericPosTriggerHandler(hTriggerId.POS_TRIGGER_ENGINE_ON);

            // With authentication events set to 1 and MenuManager.CheckAuthentication true, a
            // successful engine-on position is followed by OnDriverStatusChanged, with the current
            // driver as new and "" as old. Both states are NOT_VALID, so the four flags become "0"
            // and NextActivity becomes "". The two IDs differ unless the current ID is empty, so
            // the authentication VPR trigger fires, and the activity triggers fire as calibrated.
            if (CalibrationManager.Instance.Current.ParametersTrigger.DriverAuthenticationEvent == 1)
            {
                if (myMngr.CheckAuthentication())
                {
                    if (OkSent)
                    {
                        LogManager.WriteLine("[VprManager::timerCheckEnginePosOn_Tick] Executing authentication trigger");
                        OnDriverStatusChanged(myDrv.CurrentDriverID, "", hDriverState.NOT_VALID, hDriverState.NOT_VALID);
                        OkSent = false;
                    }
                    else
                        LogManager.WriteLine("[VprManager::timerCheckEnginePosOn_Tick] No Engine ON trigger -> no Authentication trigger");
                }
                else
                {
                    LogManager.WriteLine("[VprManager::timerCheckEnginePosOn_Tick] Not triggering driver authentication");
                }

            }

        }

        void timerCheckEngineVPROff_Tick(object src, EventArgs e)
        {
            _myTimerCheckEngineTriggers[(int)hTimerEngTriggers.VPR_ENG_OFF].Stop();

            GenericVPRTriggerHandler(hTriggerId.VPR_TRIGGER_ENGINE_OFF);

            // The VPR file is saved here only when the engine-off position timer is disabled
            // (value 0); when that timer is enabled, timerCheckEnginePosOff_Tick saves when it
            // fires.
            if (CalibrationManager.Instance.Current.ParametersTrigger.PositionTriggerEngineOff == 0)
                _vprCoord.SaveVPRs("\\POTR\\VPR_DS.xml");

        }

        void timerCheckEngineVPROn_Tick(object src, EventArgs e)
        {
            _myTimerCheckEngineTriggers[(int)hTimerEngTriggers.VPR_ENG_ON].Stop();

            GenericVPRTriggerHandler(hTriggerId.VPR_TRIGGER_ENGINE_ON);
        }

        void timerCheckEngineSendOff_Tick(object src, EventArgs e)
        {
            _myTimerCheckEngineTriggers[(int)hTimerEngTriggers.SEND_ENG_OFF].Stop();

            // The send engine timers call the same send handler as the time-based send timer,
            // passing an engine trigger ID.
            GenericSendTriggerHandler(hTriggerId.POS_TRIGGER_ENGINE_OFF);
        }

        void timerCheckEngineSendOn_Tick(object src, EventArgs e)
        {
            _myTimerCheckEngineTriggers[(int)hTimerEngTriggers.SEND_ENG_ON].Stop();

            GenericSendTriggerHandler(hTriggerId.POS_TRIGGER_ENGINE_ON);
        }

        /// <summary>
        /// Disables one engine timer. With a positive calibration value, the slot is first created
        /// if missing, with its interval in ms and the given Tick handler, so a later
        /// StartEngOnOffTimer finds it ready. With 0 or less, an existing timer is only disabled.
        /// </summary>
        void StopEngOnOffTimer(hTimerEngTriggers EngineTimer, long TimerValue, EventHandler EngineTimerCallback)
        {
            // Stop the timer
            if (TimerValue > 0)
            {
                // create timer
                if (_myTimerCheckEngineTriggers[(int)EngineTimer] == null)
                {
                    // Seconds to milliseconds: a value of 30 gives 30000 ms. The Tick handler is
                    // attached only here, when the timer is created.
                    _myTimerCheckEngineTriggers[(int)EngineTimer] = new Microsoft.Automotive.Threading.UITimer(((Int32)TimerValue * 1000));
                    _myTimerCheckEngineTriggers[(int)EngineTimer].Tick += new System.EventHandler(EngineTimerCallback);
                    LogManager.WriteLine("[VprManager::StopEngOnOffTimer] hTimerEngTriggers." + EngineTimer.ToString() + " == null ... created !!");
                }

                _myTimerCheckEngineTriggers[(int)EngineTimer].IsEnabled = false;
                _myTimerCheckEngineTriggers[(int)EngineTimer].Stop();
            }
            else
            {
                if (_myTimerCheckEngineTriggers[(int)EngineTimer] != null)
                {
                    _myTimerCheckEngineTriggers[(int)EngineTimer].IsEnabled = false;
                    _myTimerCheckEngineTriggers[(int)EngineTimer].Stop();
                }
            }
            LogManager.WriteLine("[VprManager::StopEngOnOffTimer] Exiting function");
        }

        /// <summary>
        /// Arms one engine timer for a positive calibration value in seconds, creating it on first
        /// use. A value of 0 or less disables an existing timer instead, which turns that trigger
        /// off.
        /// </summary>
        void StartEngOnOffTimer(hTimerEngTriggers EngineTimer, long TimerValue, EventHandler EngineTimerCallback)
        {
            if (TimerValue > 0)
            {
                if (_myTimerCheckEngineTriggers[(int)EngineTimer] == null)
                {
                    _myTimerCheckEngineTriggers[(int)EngineTimer] = new Microsoft.Automotive.Threading.UITimer(((int)TimerValue * 1000));
                    _myTimerCheckEngineTriggers[(int)EngineTimer].Tick += new System.EventHandler(EngineTimerCallback);
                    LogManager.WriteLine("[VprManager::StartEngOnOffTimer] hTimerEngTriggers." + EngineTimer.ToString() + " == null ... created !!");
                }
                // The interval is set on every start, so a calibration change reaches an existing
                // timer at the next engine state change; for example, 120 s gives 120000 ms.
                _myTimerCheckEngineTriggers[(int)EngineTimer].Interval = (int)(TimerValue * 1000);
                _myTimerCheckEngineTriggers[(int)EngineTimer].IsEnabled = true;
                _myTimerCheckEngineTriggers[(int)EngineTimer].Start();
                LogManager.WriteLine("[VprManager::StartEngOnOffTimer] " + EngineTimer.ToString() + " timer started");
            }
            else
            {
                if (_myTimerCheckEngineTriggers[(int)EngineTimer] != null)
                {
                    _myTimerCheckEngineTriggers[(int)EngineTimer].IsEnabled = false;
                    _myTimerCheckEngineTriggers[(int)EngineTimer].Stop();
                }
            }
        }


        // Stopping eng-on/off checking timers and starting the others.
        void SetTimersForEngineOn()
        {
            // Same stop-then-start sequence as the engine-on branch of OnSetTimersForEngineOnOff.
            LogManager.WriteLine("[VprManager::SetTimersForEngineOn] Setting engine on timers");
            CalibrationParametersStruct myCalib = CalibrationManager.Instance.Current;

            // Stop timer for engine off events...
            StopEngOnOffTimer(hTimerEngTriggers.VPR_ENG_OFF, myCalib.ParametersTrigger.VPRTriggerEngineOff, new EventHandler(this.timerCheckEngineVPROff_Tick));
            StopEngOnOffTimer(hTimerEngTriggers.POS_ENG_OFF, myCalib.ParametersTrigger.PositionTriggerEngineOff, new EventHandler(this.timerCheckEnginePosOff_Tick));
            StopEngOnOffTimer(hTimerEngTriggers.SEND_ENG_OFF, myCalib.ParametersTrigger.SendTriggerEngineOff, new EventHandler(this.timerCheckEngineSendOff_Tick));

            // ... and start timer for event on
            StartEngOnOffTimer(hTimerEngTriggers.VPR_ENG_ON, myCalib.ParametersTrigger.VPRTriggerEngineOn, new EventHandler(this.timerCheckEngineVPROn_Tick));
            StartEngOnOffTimer(hTimerEngTriggers.POS_ENG_ON, myCalib.ParametersTrigger.PositionTriggerEngineOn, new EventHandler(this.timerCheckEnginePosOn_Tick));
            StartEngOnOffTimer(hTimerEngTriggers.SEND_ENG_ON, myCalib.ParametersTrigger.SendTriggerEngineOn, new EventHandler(this.timerCheckEngineSendOn_Tick));

        }

        // Stopping engine-on checking timers and starting the other ones.
        void SetTimersForEngineOff()
        {
            // Same stop-then-start sequence as the engine-off branch of OnSetTimersForEngineOnOff.
            LogManager.WriteLine("[VprManager::SetTimersForEngineOff] Setting engine off timers");
            CalibrationParametersStruct myCalib = CalibrationManager.Instance.Current;

            // Stop timer for engine on events...
            StopEngOnOffTimer(hTimerEngTriggers.VPR_ENG_ON, myCalib.ParametersTrigger.VPRTriggerEngineOn, new EventHandler(this.timerCheckEngineVPROn_Tick));
            StopEngOnOffTimer(hTimerEngTriggers.POS_ENG_ON, myCalib.ParametersTrigger.PositionTriggerEngineOn, new EventHandler(this.timerCheckEnginePosOn_Tick));
            StopEngOnOffTimer(hTimerEngTriggers.SEND_ENG_ON, myCalib.ParametersTrigger.SendTriggerEngineOn, new EventHandler(this.timerCheckEngineSendOn_Tick));

            // ... and start timer for event off
            StartEngOnOffTimer(hTimerEngTriggers.VPR_ENG_OFF, myCalib.ParametersTrigger.VPRTriggerEngineOff, new EventHandler(this.timerCheckEngineVPROff_Tick));
            StartEngOnOffTimer(hTimerEngTriggers.POS_ENG_OFF, myCalib.ParametersTrigger.PositionTriggerEngineOff, new EventHandler(this.timerCheckEnginePosOff_Tick));
            StartEngOnOffTimer(hTimerEngTriggers.SEND_ENG_OFF, myCalib.ParametersTrigger.SendTriggerEngineOff, new EventHandler(this.timerCheckEngineSendOff_Tick));

        }

        /// <summary>
        /// Force engine status vpr to 0.
        /// </summary>
        public void ForceEngineOff()
        {
            // Calls SignalTimeout on the EngineStatus VPR; a missing VPR is skipped without a log
            // line.
            EngineStatusVpr engStatVpr = (EngineStatusVpr)_vprCoord.GetVPR("EngineStatus");
            if (engStatVpr != null)
            {
                engStatVpr.SignalTimeout();
                LogManager.WriteLine("[VprManager::ForceEngineOff] Engine status forced to Off");
            }
        }

        /// <summary>
        /// This function creates XML data starting from the VPR's and gets sent to CC.
        /// </summary>
        /// <returns>XML string.</returns>
        public string GetVPRData(hTriggerId ID)
        {
            // Builds one VPR frame: header fields (trigger, time window, position, language,
            // sequence counters) followed by every VPR of VPR-STD, and of VPR-EXT when enabled. It
            // then resets the per-frame VPRs and opens a new segment. Returns null when the time
            // window or the GPS fix is unusable, and GenericVPRTriggerHandler then skips the
            // trigger.
            LogManager.WriteLine("[VprManager::GetVPRData] Trigger ID: " + ID.ToString());
            Dictionary<string, string> ApplicationdependantDataStruct = new Dictionary<string, string>();
            long startTimeOfVpr;
            long duration;
            long UTCTimeOfVPR;


            // Timing comes first and, on success, advances the stored last-VPR time, so a frame
            // later rejected for its GPS fix has still moved the start of the next window.
            if (!GetAdjustedVPRTimes(out startTimeOfVpr, out duration, out UTCTimeOfVPR))
            {
                LogManager.WriteLine("[VprManager::GetVPRData] Unable to retrieve correct VPR timings. VPR skipped.");
                return null;
            }

            GpsDataStruct actualGPSCoord = C3DateTime.Instance.ActualGPSPosition;
            if (actualGPSCoord.IsValid != true)
            {
                LogManager.WriteLine("[VprManager::GetVPRData] Unable to retrieve valid GPS data.");
                return null;
            }

            // The trigger's enum value minus 100 is sent; for example, an ID whose value is 107
            // goes out as "7".
            ApplicationdependantDataStruct.Add("eventTrigger", ((decimal)ID - 100).ToString());
            ApplicationdependantDataStruct.Add("gmt", XMLApplicationProtocol.Instance.FormatDateToSend(UTCTimeOfVPR));

            // Coordinates use the invariant culture, so the decimal separator is always ".".
            ApplicationdependantDataStruct.Add("x", actualGPSCoord.Latitude.ToString(CultureInfo.InvariantCulture.NumberFormat));
            ApplicationdependantDataStruct.Add("y", actualGPSCoord.Longitude.ToString(CultureInfo.InvariantCulture.NumberFormat));
            // Altitude (cast to int, fraction dropped) and heading are added only when the fix
            // quality is exactly 1.
            if (actualGPSCoord.Quality == 1)
            {
                ApplicationdependantDataStruct.Add("a", ((int)actualGPSCoord.GeoidalHeight).ToString(CultureInfo.InvariantCulture.NumberFormat));
                ApplicationdependantDataStruct.Add("h", actualGPSCoord.Heading.ToString(CultureInfo.InvariantCulture.NumberFormat));
            }
            ApplicationdependantDataStruct.Add("gps", actualGPSCoord.Quality.ToString());

            ApplicationdependantDataStruct.Add("language", CultureInfo.CurrentCulture.TwoLetterISOLanguageName);

            ApplicationdependantDataStruct.Add("start", XMLApplicationProtocol.Instance.FormatDateToSend(startTimeOfVpr));
            ApplicationdependantDataStruct.Add("duration", duration.ToString());

            // The current sequence value goes into this frame; only a driver-activity-changed
            // frame advances it afterwards, so when 7 is written the counter wraps to 0.
            ApplicationdependantDataStruct.Add("DrvActCngSeq", _DrvActCngSeq.ToString());

            if (ID == hTriggerId.VPR_TRIGGER_DRIVER_ACTIVITY_CHANGED)
                _DrvActCngSeq = (_DrvActCngSeq + 1) % 8;

            Int64 progId = 0;
            VprEngine tmpEng = null;
            // Runs only when a VPR with this ID exists. Its value is incremented and written back,
            // so "41" becomes "42". If the stored value does not parse, progId stays 0 and the
            // frame gets "1".
            if ((tmpEng = _vprCoord.GetVPR("TotalVehicleVPRCounter")) != null)
            {
                try
                {
                    progId = Int64.Parse(tmpEng.Value);
                }
                catch
                {
                    LogManager.WriteLine("[VprManager::GetVPRData] Exception parsing current TotalVehicleVPRCounter value.");
                    ApplicationdependantDataStruct["progId"] = "0";
                }
                progId++;
                tmpEng.Value = progId.ToString(CultureInfo.InvariantCulture);
                ApplicationdependantDataStruct["progId"] = tmpEng.Value;
            }


            Int64 tripMileage;
            if ((tmpEng = _vprCoord.GetVPR("TripMileage")) != null)
            {
                if (tmpEng == null)
                    LogManager.WriteLine("[VprManager::GetVPRData] Exception retrieving TripMileage VPR!");
                else
                {
                    // Trip distance since the segment start: an odometer of 120500 with a start of
                    // 120000 writes "500". A start of 0 or a difference that is not positive
                    // leaves the VPR unchanged.
                    tripMileage = CurrentOdometer - OdometerAtSegmentStart;
                    if (OdometerAtSegmentStart != 0 && tripMileage > 0)
                        tmpEng.Value = tripMileage.ToString();
                }
            }
            // Overwrite at XML creation time!
            string PrevOdoVpr = string.Empty;
            // The frame reports the distance at segment start. The live value is saved, replaced
            // by OdometerAtSegmentStart and marked Paused during serialization, then restored
            // right after.
            if ((tmpEng = _vprCoord.GetVPR("TotalVehicleDistance")) != null)
            {
                tmpEng.Paused = true;
                PrevOdoVpr = tmpEng.Value;
                tmpEng.Value = OdometerAtSegmentStart.ToString();
            }

            List<String> VprSetList = new List<string>();
            VprSetList.Add("VPR-STD");
            if (POTRApplicationParameters.EnableExtendedVPR)
                VprSetList.Add("VPR-EXT");

            // The header fields and the VPR sets go to the coordinator's serializer; the resulting
            // string becomes one entry of _VPRLogData.
            string VPRXMLstring = _vprCoord.XmlSerialize(ApplicationdependantDataStruct, VprSetList, false, false, Fenvilia.Convergence.VehiclePerformanceRecord.VprEngine.IdPrintType.usingIdToPrint);

            // tmpEng still refers to the TotalVehicleDistance VPR here, or is null when that VPR
            // is missing.
            if (tmpEng != null)
            {
                tmpEng.Value = PrevOdoVpr;
                tmpEng.Paused = false;
            }
            // After sampling, the max VPRs and TripMileage are reset, and the segment restarts at
            // the current odometer, from which the next frame's trip mileage is measured.
            ResetVPRValues(_vprToResetAfterSampling);

            if ((tmpEng = _vprCoord.GetVPR("TripMileage")) != null)
                tmpEng.Value = "0";
            OdometerAtSegmentStart = (int)CurrentOdometer;
            return VPRXMLstring;
        }

        /// <summary>
        /// Calls Reset on each listed VPR that the coordinator returns; unknown IDs are passed
        /// over.
        /// </summary>
        private void ResetVPRValues(List<String> vprsToReset)
        {
            VPRCoordinator VprCoord = VPRCoordinator.Instance;
            VprEngine tmpEng = null;
            foreach (String id in vprsToReset)
            {
                if ((tmpEng = VprCoord.GetVPR(id)) != null)
                    tmpEng.Reset();
            }
        }

        /// <summary>
        /// This read-write property sets the start VPR time.
        /// </summary>
        /// <returns>UTC start time of last VPR sent</returns>
        private long UTCTimeOfLastVPR
        {
            // The getter keeps returning the registry value while memory holds 0. A missing, empty
            // or unparsable entry leaves 0, which GetAdjustedVPRTimes treats as first power-on.
            get
            {
                lock (_oUTCTimeOfLastVPRSync)
                {
                    if (_lUTCTimeOfLastVPR == 0)  // Memory is empty. Get it from persistent memory
                    {
                        object result = new object();
                        RegistryMgr.ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\POTR", "UTCTimeOfLastVPR", out result);
                        if ((result != null) && (string.IsNullOrEmpty((String)result) == false))
                        {
                            try
                            {
                                _lUTCTimeOfLastVPR = long.Parse((String)result);
                            }
                            catch
                            {
                                _lUTCTimeOfLastVPR = 0;
                            }
                        }
                        else
                        {
                            _lUTCTimeOfLastVPR = 0;
                        }
                    }
                    return _lUTCTimeOfLastVPR;
                }
            }
            set
            {
                lock (_oUTCTimeOfLastVPRSync)
                {
                    // The registry is written only when the value changes; GetAdjustedVPRTimes
                    // sets it after each accepted window.
                    if (_lUTCTimeOfLastVPR != value)
                    {
                        RegistryMgr.WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\POTR", "UTCTimeOfLastVPR", value.ToString());
                        _lUTCTimeOfLastVPR = value;
                    }
                }
            }
        }

        /// <summary>
        /// This function retrieves the timings used in VPR messages (sending & recording).
        /// It computes start time, duration and UTC time of the VPR frame.
        /// </summary>
        /// <param name="startTimeOfVpr"></param>
        /// <param name="duration"></param>
        /// <param name="UTCTimeOfVPR"></param>
        /// <returns>True</returns>
        public bool GetAdjustedVPRTimes(out long startTimeOfVpr, out long duration, out long UTCTimeOfVPR)
        {
            // Returns false with zero outputs when the clock has no UTC time (0).
            UTCTimeOfVPR = C3DateTime.Instance.CurrentUTCTime;
            if (UTCTimeOfVPR == 0)
            {
                startTimeOfVpr = 0;
                duration = 0;
                LogManager.WriteLine("[VprManager::GetAdjustedVPRTimes] Invalid data: UTCTimeOfVPR=0.");
                return false;
            }

            // Normal case: the window runs from the last VPR time to now. Times are file-time
            // ticks, so dividing by 10,000,000 gives whole seconds: a last time of T and a current
            // time of T + 6,005,000,000 give a duration of 600 (the fraction is dropped).
            if (UTCTimeOfLastVPR != 0)   // Normal operative condition
            {
                startTimeOfVpr = UTCTimeOfLastVPR;
                duration = (UTCTimeOfVPR - startTimeOfVpr) / (10000000L);
            }
            else  // First power on condition.
            {
                // First power-on: a one-second window ending now.
                duration = 1;
                startTimeOfVpr = UTCTimeOfVPR - duration * (10000000L);
            }
            // A clock that moved back before the last VPR time gives a negative duration, and the
            // window is rejected. The stored last time is then left as it was, so a later call
            // measures from it again.
            if (duration < 0 || startTimeOfVpr <= 0)
            {
                startTimeOfVpr = 0;
                duration = 0;
                LogManager.WriteLine("[VprManager::GetAdjustedVPRTimes] Invalid data: startTimeOfVpr=" + startTimeOfVpr + "; duration=" + duration + ".");
                return false;
            }

            // Only an accepted window moves the start of the next one.
            UTCTimeOfLastVPR = UTCTimeOfVPR;

            return true;
        }

        /// <summary>
        /// Serializes the VPR log data and builds the XML string to be processed by SendProtocol
        /// </summary>
        /// <returns></returns>
        string VPRLogSerializeToXML()
        {
            // Wraps every pending VPR frame into one FCCP document with device ID and software
            // version attributes. The list is read under its lock but not cleared, so callers
            // clear it after queuing. An empty list gives "", and so does any exception.
            LogManager.WriteLine("[VprManager::VPRLogSerializeToXML] ");
            String XMLString = null;
            lock (_VPRLogData)
            {
                if (_VPRLogData.Count == 0)
                    return ("");
                try
                {
                    Activation myActiv = Activation.Instance;
                    StringBuilder aStringBuilder = new StringBuilder();
                    XmlWriterSettings sets = new XmlWriterSettings();
                    // No indentation; IndentChars has no effect while Indent is false.
                    sets.Indent = false;
                    sets.IndentChars = "    ";
                    sets.Encoding = Encoding.UTF8;
                    using (XmlWriter w = XmlWriter.Create(aStringBuilder, sets))
                    {
                        w.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");

                        // Each stored frame is written with WriteRaw inside vpr-set, so it goes in
                        // unescaped and must already be well-formed XML.
                        w.WriteStartElement("FCCP");
                        w.WriteAttributeString("ver", "1.0");
                        w.WriteAttributeString("deviceId", ModemManager.DeviceID);
                        w.WriteAttributeString("swVer", myActiv.SWVerInfo);

                        // <vpr-data>
                        w.WriteStartElement("vpr-set");

                        // VPR
                        foreach (string strData in _VPRLogData)
                            w.WriteRaw(strData);

                        w.WriteEndElement();
                        // </vpr-data>

                        w.WriteEndElement();
                        w.Flush();
                        w.Close();
                        XMLString = aStringBuilder.ToString();
                    }
                }
                catch (Exception e)
                {
                    LogManager.WriteLine(String.Format("[VprManager::VPRLogSerializeToXML] Exception while serializing data: {0}", e.Message));
                    XMLString = "";
                }
            }
            return XMLString;
        }

        /// <summary>
        /// The first queue-full notice generates one recover-overflow VPR frame. Further notices
        /// are ignored until a send path finds the queue below its configured dimension and clears
        /// the flag.
        /// </summary>
        public void OnSendingQueueFull(object sender, EventArgs e)
        {
            if (_bQueueOverflowAlreadySent == false)
            {
                LogManager.WriteLine("[VprManager::OnSendingQueueFull] Resetting of old VPR data needed !!!");
                GenericVPRTriggerHandler(hTriggerId.VPR_TRIGGER_RECOVERFLOW);
                _bQueueOverflowAlreadySent = true;
            }
        }

        /// <summary>
        /// Read thresholds from calibration and pass it to VPRs
        /// </summary>
        private void ReSetThresholds()
        {
            // Sends the current calibration thresholds to every VPR through the coordinator;
            // called on activation and after a configuration update.
            LogManager.WriteLine("[VprManager::ReSetThresholds] ");
            Dictionary<string, object> thresholds = new Dictionary<string, object>();
            GetThresholdsFromCalibration(thresholds);
            _vprCoord.ReSetThresholds(thresholds);
        }

        public String TTSLanguage
        {
            get { return _strTTSLanguage; }
            set { _strTTSLanguage = value; }
        }

        // Position trigger (divided in two parts)
        [MethodImpl(MethodImplOptions.Synchronized)]
        public Boolean GenericPosTriggerHandler(hTriggerId TID)
        {
            // Samples one position. While the key is off, only the engine-off trigger is accepted.
            // A valid date-time source and a valid position are required; the position is then
            // stamped with the current counter, queued, and the counter advanced. Returns true
            // only when a position was queued.
            PowerStatesManager myPwr = PowerStatesManager.Instance;

            if (!myPwr.IsKeyOn && TID != hTriggerId.POS_TRIGGER_ENGINE_OFF)
            {
                LogManager.WriteLine("[VprManager::TimeBasedPosTriggerHandler] Key off state !!! Not triggering");
                return false;
            }

            try
            {
                // Any source above NOT_VALID is accepted here, while the SMS request handlers
                // require FROM_CC or better.
                if (C3DateTime.Instance.DateTimeSource > hDateTimeSource.NOT_VALID)
                {
                    PositionStruct myPos = new PositionStruct();
                    myPos = GetPosition();
                    if (myPos.IsValid == false)
                    {
                        LogManager.WriteLine("[VprManager::GenericPosTriggerHandler] PositionData not valid for trigger " + TID.ToString());
                        return (false);
                    }
                    LogManager.WriteLine("[VprManager::GenericPosTriggerHandler] PositionData valid for trigger " + TID.ToString());
                    // The counter is assigned before queuing and incremented after, so positions
                    // carry 0, 1, 2 and so on in order; SaveHistory persists it.
                    myPos.PosCounter = _PositionCounter;
                    // Save data !!
                    SaveOnTrigger(myPos, TID);
                    string TriggerMsg = string.Format("[VprManager::GenericPosTriggerHandler] ________________ Position ({1}): {0} ______________",
                     _PositionCounter, TID);
                    LogManager.WriteLine(TriggerMsg);
                    _PositionCounter++;

                    // Engine on/off positions also persist the engine status with the odometer,
                    // the VPR values and the unsent history.
                    if (TID == hTriggerId.POS_TRIGGER_ENGINE_OFF || TID == hTriggerId.POS_TRIGGER_ENGINE_ON)
                    {
                        SaveEngineOnOffStatus();
                        _vprCoord.SaveVPRs("\\POTR\\VPR_DS.xml");
                        SaveHistory();
                    }
                }
                else
                {
                    LogManager.WriteLine("[VprManager::GenericPosTriggerHandler] No DateTime, can't trigger");
                    LogManager.WriteLine("[VprManager::GenericPosTriggerHandler] dateTimeSource = " + C3DateTime.Instance.DateTimeSource.ToString());
                    return (false);
                }
                return (true);
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[VprManager::GenericPosTriggerHandler] Exception: " + e.Message);
                return (false);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void GenericVPRTriggerHandler(hTriggerId TID)
        {
            // Produces one VPR frame and queues it. While the key is off, only the
            // driver-activity-changed trigger is accepted, and a NOT_VALID date-time source skips
            // the trigger.
            LogManager.WriteLine("[VprManager::GenericVPRTriggerHandler] Trigger " + TID.ToString());
            PowerStatesManager myPwr = PowerStatesManager.Instance;
            if (!myPwr.IsKeyOn && TID != hTriggerId.VPR_TRIGGER_DRIVER_ACTIVITY_CHANGED)
            {
                LogManager.WriteLine("[VprManager::GenericVPRTriggerHandler] Key off state !!! Not triggering");
                return;
            }

            if (C3DateTime.Instance.DateTimeSource == hDateTimeSource.NOT_VALID)
            {
                LogManager.WriteLine("[VprManager::GenericVPRTriggerHandler] No DateTime. Trigger " + TID.ToString() + " skipped!");
                return;
            }

            // EngineStatus is set to ENGOFF before GetVPRData runs, so this frame carries the off
            // status.
            if (TID == hTriggerId.VPR_TRIGGER_ENGINE_OFF)
            {
                // Suppose that we have a good timestamp until such time of engine off.
                // No other way to provide an engine off (with time) CAN was not resupplied

                LogManager.WriteLine("[VprManager::GenericVPRTriggerHandler] Engine Off Trigger. Forcing Engine Off");
                _vprCoord.SetVPR("EngineStatus", ((int)EngineStatusVpr.hEngineStatus.ENGOFF).ToString());
            }

            // A null or empty result means the time window or the GPS fix was rejected; the only
            // change GetVPRData may have made is to the stored last-VPR time.
            string VPR = GetVPRData(TID);

            if (String.IsNullOrEmpty(VPR))
            {
                LogManager.WriteLine("[VprManager::GenericVPRTriggerHandler] Invalid GPS coordinates and/or datetime. Trigger " + TID.ToString() + " skipped!");
                return;
            }
            SaveOnTrigger(VPR, TID);

            _vprCoord.SaveVPRs("\\POTR\\VPR_DS.xml");    // Save on memral even for extended VPR timers, to have a reference after recycling.
        }

        /// <summary>
        /// This callback is used for time based data acquisition.
        /// </summary>
        /// <param name="stateInfo"></param>
        /// 
        public void OnTimeBasedPosTriggerTick(object stateInfo, EventArgs eee)
        {
            GenericPosTriggerHandler(hTriggerId.POS_TRIGGER_TIMEBASED);
        }

        public void OnTimeBasedVPRTriggerTick(object stateInfo, EventArgs eee)
        {
            GenericVPRTriggerHandler(hTriggerId.VPR_TRIGGER_TIMEBASED);
        }

        /// <summary>
        /// This function is called in case of a web request only.
        /// It creates the VPR string to be sent.
        /// </summary>
        public void WebRequestSendVPRTrigger()
        {
            // Web-request send: serializes only the pending VPR frames (positions stay queued) and
            // copies them to USB. With GPRS sending on, it also queues them and clears the VPR
            // list. The history files are deleted and the modem queue saved whether or not
            // anything was sent.
            try
            {
                if (C3DateTime.Instance.DateTimeSource > hDateTimeSource.NOT_VALID)
                {
                    // The overflow flag is re-armed once the modem queue is below the configured
                    // dimension.
                    if (ModemManager.SendingQueueDimension < POTRApplicationParameters.SendingQueueDimension)
                        _bQueueOverflowAlreadySent = false;

                    string XMLdataVPR = VPRLogSerializeToXML();

                    if (String.IsNullOrEmpty(XMLdataVPR) == false)
                    {
                        CopyFileOnUSB(XMLdataVPR, "");
                        _TickOfLastSending = Environment.TickCount;

                        if (POTRApplicationParameters.SendDataViaGPRS)
                        {
                            ModemManager.PutStringIntoSendQueue(XMLdataVPR, "cdr", "fleet_client");
                            string TriggerMsg = string.Format("[VprManager::WebRequestSendVPRTrigger] ---------- SENDING ({0}) -------------", hTriggerId.VPR_TRIGGER_WEB_REQUEST);
                            LogManager.WriteLine(TriggerMsg);

                            // The VPR list is cleared only after queuing; with GPRS sending off,
                            // the frames stay in the list.
                            lock (_VPRLogData)
                            { _VPRLogData.Clear(); }
                        }
                    }

                    // The history files are deleted even if frames remain in memory; SaveHistory
                    // writes them again on the next key-off, autosave or engine trigger.
                    DeleteHistory();
                    ModemManager.SaveSendingQueue();
                }
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[VprManager::WebRequestSendVPRTrigger] Exception: " + e.Message);
                LogManager.WriteLine("[VprManager::TimeBasedSendTriggerHandler] Stack: " + e.StackTrace);
            }
        }

        /// <summary>
        /// This callback is used for time based sending trigger.
        /// </summary>
        /// <param name="stateInfo"></param>
        public void OnTimeBasedSendTriggerTick(object stateInfo, EventArgs eee)
        {
            GenericSendTriggerHandler(hTriggerId.NOT_VALID);
        }

        // Sending trigger
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void GenericSendTriggerHandler(hTriggerId TID)
        {
            // Drains pending positions and VPR frames into the modem queue and USB files; without
            // a valid date-time source nothing is sent. If both lists are empty, a default
            // position sample is taken first, so a send carries at least one record when a valid
            // position can be read.
            if (C3DateTime.Instance.DateTimeSource > hDateTimeSource.NOT_VALID)
            {
                int posVprCount = 0;
                lock (_PosLogData)
                { posVprCount += _PosLogData.Count; }
                lock (_VPRLogData)
                { posVprCount += _VPRLogData.Count; }

                if (posVprCount == 0)
                    this.GenericPosTriggerHandler(hTriggerId.POS_TRIGGER_DEFAULTPOSITIONSAMPLE);

                // Avoid a continuous "send" cycle
                // Typical case: a complex calibration cycle with many trigger events fired at the same IGN ON occurrence
                if (unchecked(Environment.TickCount - _TickOfLastSending) >= _SendInhibitTime || _TickOfLastSending == 0)
                {
                    // The elapsed check above uses unchecked subtraction, so it holds across a
                    // TickCount wrap: a last tick of int.MaxValue - 100 and a current tick of
                    // int.MinValue + 50 give 151 ms.
                    try
                    {

                        if (ModemManager.SendingQueueDimension < POTRApplicationParameters.SendingQueueDimension)
                            _bQueueOverflowAlreadySent = false;

                        // Positions are copied to an array under the lock, so serialization runs
                        // without holding it, and new positions can be added meanwhile.
                        PositionStruct[] aPosStuct;
                        lock (_PosLogData)
                        {
                            aPosStuct = new PositionStruct[_PosLogData.Count];
                            _PosLogData.CopyTo(aPosStuct);
                        }
                        string XMLdataPosition = _myXMLAppProtocol.WritePositionDataToXmlString(aPosStuct);
                        string XMLdataVPR = VPRLogSerializeToXML();
                        // A non-empty position document clears the list right away.
                        if (XMLdataPosition.Length > 0)
                        {
                            // COP ID 78
                            lock (_PosLogData)
                            {
                                _PosLogData.Clear();
                            }
                        }

                        // Both documents are given to the USB copy, which skips empty ones.
                        CopyFileOnUSB(XMLdataVPR, XMLdataPosition);
                        _TickOfLastSending = Environment.TickCount;      // Strictly after File writing

                        if (POTRApplicationParameters.SendDataViaGPRS)
                        {
                            if (string.IsNullOrEmpty(XMLdataVPR) == false)
                                ModemManager.PutStringIntoSendQueue(XMLdataVPR, "cdr", "fleet_client");
                            if (string.IsNullOrEmpty(XMLdataPosition) == false)
                                ModemManager.PutStringIntoSendQueue(XMLdataPosition, "cdr", "fleet_client");
                        }
                        else
                            LogManager.WriteLine("[VprManager::GenericSendTriggerHandler] ---------- Application doesn't send data to CC ------");

                        // After queuing, the history files are deleted, the modem queue is saved
                        // and both lists are cleared, so the queued data now lives only in the
                        // saved sending queue.
                        DeleteHistory();
                        ModemManager.SaveSendingQueue();
                        lock (_VPRLogData)
                        {
                            _VPRLogData.Clear();
                        }

                        lock (_PosLogData)
                        {
                            _PosLogData.Clear();
                        }

                    }
                    catch (Exception e)
                    {
                        LogManager.WriteLine("[VprManager::GenericSendTriggerHandler] Exception: " + e.Message);
                        LogManager.WriteLine("[VprManager::GenericSendTriggerHandler] Stack: " + e.StackTrace);
                    }
                }
                else
                    LogManager.WriteLine("[VprManager::GenericSendTriggerHandler] ************* Wrong _TickOfLastSending: " + _TickOfLastSending);
            }
            else
                LogManager.WriteLine("[VprManager::GenericSendTriggerHandler] No DateTime, can't send");
        }

        /// <summary>
        /// This function is responsible to suspend DataLogger timed based triggers.
        /// </summary>
        public void SuspendTimeBasedTriggers()
        {
            try
            {
                // Unlike AbortTriggerEvents, this stops only timers that report enabled and logs
                // exceptions instead of passing them on. The engine on/off timers and the VPR
                // event subscriptions are left untouched.
                LogManager.WriteLine("[VprManager::SuspendTimeBasedTriggers] Stopping Time based triggers");
                if (_tmPosTrigger.IsEnabled == true)
                {
                    _tmPosTrigger.Stop();
                    _tmPosTrigger.IsEnabled = false;
                }
                if (_tmSendTrigger.IsEnabled == true)
                {
                    _tmSendTrigger.Stop();
                    _tmSendTrigger.IsEnabled = false;
                }
                if (_tmVPRTrigger.IsEnabled == true)
                {
                    _tmVPRTrigger.Stop();
                    _tmVPRTrigger.IsEnabled = false;
                }

                TiggersSuspended = true;
                LogManager.WriteLine("[VprManager::SuspendTimeBasedTriggers] Time based triggers stopped");
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[VprManager::SuspendTimeBasedTriggers] Exception: " + e.Message);
            }
        }

        /// <summary>
        /// This function deletes data stored on memory, if the corresponding files exist.
        /// </summary>
        public void DeleteHistory()
        {
            // Removes only the two history files; the in-memory lists are not touched.
            LogManager.WriteLine("[VprManager::DeleteHistory] ");
            try
            {
                if (File.Exists("\\POTR\\C3_PosHistory.xml") == true)
                    File.Delete("\\POTR\\C3_PosHistory.xml");
            }
            catch
            {
                LogManager.WriteLine("[VprManager::DeleteHistory] Exception deleting C3_PosHistory.xml");
            }
            try
            {
                if (File.Exists("\\POTR\\C3_VPRHistory.xml") == true)
                    File.Delete("\\POTR\\C3_VPRHistory.xml");
            }
            catch
            {
                LogManager.WriteLine("[VprManager::DeleteHistory] Exception deleting C3_VPRHistory.xml");
            }
        }

        /// <summary>
        /// This function deletes data stored on memory, if the corresponding files exist.
        /// </summary>
        public void DeleteFiles()
        {
            // Removes every data file and resets the TotalVehicleVPRCounter VPR to "0" and the
            // position counter to 0. One try covers all of it, so a failing delete skips the rest,
            // counter resets included.
            LogManager.WriteLine("[VprManager::DeleteFiles] ");
            try
            {
                // File.Exists() doesn't generate exception if the file does not exist. 
                if (File.Exists("\\POTR\\VPRData.xml") == true)
                    File.Delete("\\POTR\\VPRData.xml");
                if (File.Exists("\\POTR\\PositionData.xml") == true)
                    File.Delete("\\POTR\\PositionData.xml");
                if (File.Exists("\\POTR\\VPR_DS.xml") == true)
                    File.Delete("\\POTR\\VPR_DS.xml");
                if (File.Exists("\\POTR\\VPR_CP.xml") == true)
                    File.Delete("\\POTR\\VPR_CP.xml");
                if (File.Exists("\\POTR\\C3_PosHistory.xml") == true)
                    File.Delete("\\POTR\\C3_PosHistory.xml");
                if (File.Exists("\\POTR\\C3_VPRHistory.xml") == true)
                    File.Delete("\\POTR\\C3_VPRHistory.xml");
                if (File.Exists("\\POTR\\EngOnOffStatus.xml") == true)
                    File.Delete("\\POTR\\EngOnOffStatus.xml");
                if (File.Exists("\\POTR\\NetworkTimeSync.xml") == true)
                    File.Delete("\\POTR\\NetworkTimeSync.xml");
                VprEngine tmpEng = _vprCoord.GetVPR("TotalVehicleVPRCounter");
                if (tmpEng != null)
                    tmpEng.Value = "0";
                _PositionCounter = 0;
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[VprManager::DeleteFiles] Exception: " + e.Message);
                return;
            }
        }
        /// <summary>
        /// This function copies the data onto a USB flash disk, if inserted, if the corresponding settings are defined
        /// and if chosen relevant option is onadditional data into reocrd
        /// </summary>
        /// <param name="XMLVPRData"></param>
        /// <param name="XMLPosData"></param>
        private void CopyFileOnUSB(string XMLVPRData, string XMLPosData)
        {
            String strFileVPRDataPath;
            String strFilePositionDataPath;
            String LogToFilePath = string.Empty;

            // Does nothing unless LogOnUSB is enabled and the \Hard Disk directory exists. Each
            // non-empty document goes to its own new file in the configured VPR or position
            // folder, which is created on demand.
            if (LogOnUSBEnabled != true)
            {
                LogManager.WriteLine("[VprManager::CopyFileOnUSB] --- Log onto USB key is disabled");
                return;
            }
            try
            {
                if (Directory.Exists("\\Hard Disk"))
                {
                    if (XMLVPRData.Length > 0)
                    {
                        if (Directory.Exists(POTRApplicationParameters.USBPathVPR) == false)
                            Directory.CreateDirectory(POTRApplicationParameters.USBPathVPR);
                        // Names use a four-digit counter, such as LogVPRData_0007.xml. Existing
                        // names are skipped upward: with 0000 to 0002 present, the file is 0003
                        // and the counter ends at 4. Past 9999 the suffix grows to five digits.
                        strFileVPRDataPath = String.Format(POTRApplicationParameters.USBPathVPR + "\\LogVPRData_{0}.xml", _iFileCounterVPR.ToString("0000"));
                        LogToFilePath = strFileVPRDataPath;
                        while (File.Exists(strFileVPRDataPath)) // search for an available file name
                        {
                            _iFileCounterVPR++;
                            strFileVPRDataPath = String.Format(POTRApplicationParameters.USBPathVPR + "\\LogVPRData_{0}.xml", _iFileCounterVPR.ToString("0000"));
                        }
                        LogToFilePath = strFileVPRDataPath;

                        StreamWriter sw = File.CreateText(strFileVPRDataPath);
                        sw.Write(XMLVPRData);
                        sw.Close();
                        LogToFilePath = strFileVPRDataPath;
                        LogManager.WriteLine("[VprManager::CopyFileOnUSB] Saved file " + strFileVPRDataPath);
                        _iFileCounterVPR++;
                    }

                    // Position files follow the same naming scheme with their own counter.
                    if (XMLPosData.Length > 0)
                    {
                        if (Directory.Exists(POTRApplicationParameters.USBPathPos) == false)
                            Directory.CreateDirectory(POTRApplicationParameters.USBPathPos);
                        strFilePositionDataPath = String.Format(POTRApplicationParameters.USBPathPos + "\\LogPosData_{0}.xml", _iFileCounterPos.ToString("0000"));
                        // Ensure the file doesn't exist
                        LogToFilePath = strFilePositionDataPath;
                        while (File.Exists(strFilePositionDataPath)) // search for an available file name
                        {
                            _iFileCounterPos++;
                            strFilePositionDataPath = String.Format(POTRApplicationParameters.USBPathPos + "\\LogPosData_{0}.xml", _iFileCounterPos.ToString("0000"));
                        }
                        LogToFilePath = strFilePositionDataPath;

                        StreamWriter sw = File.CreateText(strFilePositionDataPath);
                        sw.Write(XMLPosData);
                        sw.Close();
                        LogToFilePath = strFilePositionDataPath;
                        LogManager.WriteLine("[VprManager::CopyFileOnUSB] Saved file " + strFilePositionDataPath);
                        _iFileCounterPos++;
                    }
                }
            }
            catch (DirectoryNotFoundException dnfe)
            {
                LogManager.WriteLine("[VprManager::CopyFileOnUSB] Exception Directory not found: " + dnfe.Message);
                if (dnfe.StackTrace != null)
                    LogManager.WriteLine("[VprManager::CopyFileOnUSB] Exception Directory not found (stack): " + dnfe.StackTrace);
            }
            catch (EndOfStreamException eose)
            {
                LogManager.WriteLine("[VprManager::CopyFileOnUSB] Exception End of stream: " + eose.Message);
                if (eose.StackTrace != null)
                    LogManager.WriteLine("[VprManager::CopyFileOnUSB] Exception End of stream(stack): " + eose.StackTrace);
            }
            catch (FileNotFoundException fnfe)
            {
                LogManager.WriteLine("[VprManager::CopyFileOnUSB] Exception File not found: " + fnfe.Message);
                if (fnfe.StackTrace != null)
                    LogManager.WriteLine("[VprManager::CopyFileOnUSB] Exception File not found(stack): " + fnfe.StackTrace);
            }
            catch (PathTooLongException ptle)
            {
                LogManager.WriteLine("[VprManager::CopyFileOnUSB] Exception Path too long: " + ptle.Message);
                if (ptle.StackTrace != null)
                    LogManager.WriteLine("[VprManager::CopyFileOnUSB] Exception Path too long(stack): " + ptle.StackTrace);
            }
            catch (IOException ioe)
            {
                string ErrorLogMessage = string.Format("[VprManager::CopyFileOnUSB] IOException  {0} %%%%%", ioe.Message);
                LogManager.WriteLine(ErrorLogMessage);
                if (ioe.InnerException != null)
                {
                    if (ioe.InnerException.Message != null)
                        LogManager.WriteLine("[VprManager::CopyFileOnUSB] IOException InnerException :" + ioe.InnerException.Message);
                }
                if (ioe.StackTrace != null)
                    LogManager.WriteLine("[VprManager::CopyFileOnUSB] IOException StackTrace :" + ioe.StackTrace);

                LogManager.WriteLine("[VprManager::CopyFileOnUSB] Cannot save file " + LogToFilePath);
            }
            catch (Exception e)
            {
                string ErrorLogMessage = string.Format("[VprManager::CopyFileOnUSB] %%%%%%%% {0} %%%%%", e.Message);
                LogManager.WriteLine(ErrorLogMessage);
                if (e.InnerException != null)
                {
                    if (e.InnerException.Message != null)
                        LogManager.WriteLine("[VprManager::CopyFileOnUSB] InnerException :" + e.InnerException.Message);
                }
                if (e.StackTrace != null)
                    LogManager.WriteLine("[VprManager::CopyFileOnUSB] StackTrace :" + e.StackTrace);
                LogManager.WriteLine("[VprManager::CopyFileOnUSB] Cannot save file " + LogToFilePath);
                return;
            }
        }


        /// <summary>
        /// This is the handler which gets executed when the UtcTime has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnValidUTCTimeReceived(object sender, ValidUTCTimeAvailableEventArgs e)
        {
            // Retries Start whenever a valid UTC time is announced while the manager is not
            // working.
            if (this.Started == false)
                this.Start();
        }

        /// <summary>
        /// Stores a VPR frame in the list of data waiting to be sent.
        /// </summary>
        public void SaveOnTrigger(string VPR, hTriggerId ID)
        {
            // Called with frames from GenericVPRTriggerHandler; a frame stays only in memory until
            // SaveHistory or a send.
            LogManager.WriteLine("[VprManager::SaveOnTrigger] VPR on trigger " + ID);
            lock (_VPRLogData)
            { _VPRLogData.Add(VPR); }
            LogManager.WriteLine("[VprManager::SaveOnTrigger] __      _______  _____      ");
            LogManager.WriteLine(@"[VprManager::SaveOnTrigger] \ \    / /  __ \|  __ \ ");
            LogManager.WriteLine(@"[VprManager::SaveOnTrigger]  \ \  / /| |__) | |__) |  ");
            LogManager.WriteLine(@"[VprManager::SaveOnTrigger]   \ \/ / |  ___/|  _  /   ");
            LogManager.WriteLine(@"[VprManager::SaveOnTrigger]    \  /  | |    | | \ \  ");
            LogManager.WriteLine(@"[VprManager::SaveOnTrigger]     \/   |_|    |_|  \_\ ");
        }

        /// <summary>
        /// Stores a position in the list of data waiting to be sent.
        /// </summary>
        public void SaveOnTrigger(PositionStruct Position, hTriggerId ID)
        {
            LogManager.WriteLine("[VprManager::SaveOnTrigger] POS on trigger " + ID);
            // The trigger ID is set on the position before it is queued; the caller has already
            // set the position counter.
            Position.TriggerId = ID;
            lock (_PosLogData)
            { _PosLogData.Add(Position); }
            LogManager.WriteLine("[VprManager::SaveOnTrigger]  _____   ____   _____   ");
            LogManager.WriteLine(@"[VprManager::SaveOnTrigger] |  __ \ / __ \ / ____|");
            LogManager.WriteLine(@"[VprManager::SaveOnTrigger] | |__) | |  | | (___    ");
            LogManager.WriteLine(@"[VprManager::SaveOnTrigger] |  ___/| |  | |\___ \ ");
            LogManager.WriteLine(@"[VprManager::SaveOnTrigger] | |    | |__| |____) |  ");
            LogManager.WriteLine(@"[VprManager::SaveOnTrigger] |_|     \____/|_____/  ");
        }

        /// <summary>
        /// Saves the last engine on/off trigger together with the current odometer.
        /// </summary>
        private void SaveEngineOnOffStatus()
        {
            LogManager.WriteLine("[VprManager::SaveEngineOnOffStatus] ");
            try
            {
                // Writes nothing until LoadEngineOnOffAndBestOdometer has loaded an engine on/off
                // trigger. The file holds that trigger ID and the current odometer, and any
                // failure is ignored without logging.
                if (_LastEngineOnOffTrigger != hTriggerId.NOT_VALID)
                {
                    EngineOnOffAndBestodometer engStatus = new EngineOnOffAndBestodometer();
                    engStatus.BestOdometer = CurrentOdometer;
                    engStatus.EngOnOffTriggerId = _LastEngineOnOffTrigger;
                    // File.Create truncates an existing file, so the file holds only the latest
                    // status.
                    using (Stream fs = File.Create("\\POTR\\EngOnOffStatus.xml"))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(EngineOnOffAndBestodometer));
                        serializer.Serialize(fs, engStatus);
                        fs.Close();
                    }
                    LogManager.WriteLine("[VprManager::SaveEngineOnOffStatus] Last engine on-off status saved");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Restores the last engine on/off trigger and the stored odometer.
        /// </summary>
        public void LoadEngineOnOffAndBestOdometer()
        {
            // Reads EngOnOffStatus.xml back: the trigger ID into _LastEngineOnOffTrigger and the
            // stored odometer into the TotalVehicleDistance VPR. A missing file, bad XML or a
            // missing VPR all end in the same log line.
            try
            {
                EngineOnOffAndBestodometer engStatus = new EngineOnOffAndBestodometer();
                using (Stream fs = new FileStream("\\POTR\\EngOnOffStatus.xml", FileMode.Open))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(EngineOnOffAndBestodometer));
                    engStatus = (EngineOnOffAndBestodometer)serializer.Deserialize(fs);
                    fs.Close();
                }
                _LastEngineOnOffTrigger = engStatus.EngOnOffTriggerId;
                _vprCoord.GetVPR("TotalVehicleDistance").Value = engStatus.BestOdometer.ToString();
            }
            catch
            {
                LogManager.WriteLine("[VprManager::LoadDataFromStorage] Last engine on-off file not found");
            }
        }

        /// <summary>
        /// Restores the position and VPR data not yet sent, and the position counter.
        /// </summary>
        public void LoadHistory()
        {
            // Restores three things, each in its own try: the unsent positions, the position
            // counter and the unsent VPR frames. A missing file leaves that list as it was.
            LogManager.WriteLine("[VprManager::LoadHistory] ");
            try
            {
                XmlSerializer posSerializer = new XmlSerializer(typeof(List<PositionStruct>));
                using (Stream fs = new FileStream("\\POTR\\C3_PosHistory.xml", FileMode.Open))
                {
                    lock (_PosLogData)
                    {
                        // The deserialized list replaces the field, so later locks use the new
                        // list object.
                        _PosLogData = (List<PositionStruct>)posSerializer.Deserialize(fs);
                        fs.Close();
                    }
                }
            }
            catch
            {
                LogManager.WriteLine("[VprManager::LoadHistory] Position history file not found");
            }
            try
            {
                object Value = new object();
                RegistryMgr.ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\POTR", "LastPosProgId", out Value);
                // The counter resumes one past the stored value, so a stored 41 gives 42; a
                // missing or unparsable value restarts it at 0.
                _PositionCounter = long.Parse((String)Value);
                _PositionCounter++;
            }
            catch
            {
                LogManager.WriteLine("[VprManager::LoadHistory] Unable to recover LastPosProgId.");
                _PositionCounter = 0;
            }
            try
            {
                XmlSerializer vprSerializer = new XmlSerializer(typeof(List<string>));
                using (Stream fs = new FileStream("\\POTR\\C3_VPRHistory.xml", FileMode.Open))
                {
                    lock (_VPRLogData)
                    {
                        _VPRLogData = (List<string>)vprSerializer.Deserialize(fs);
                    }
                    fs.Close();
                }
            }
            catch
            {
                LogManager.WriteLine("[VprManager::LoadHistory] VPR history file not found.");
            }
        }

        /// <summary>
        /// Saves the position and VPR data not yet sent, and the position counter.
        /// </summary>
        public Int16 SaveHistory()
        {
            // Writes unsent positions and VPR frames to their history files and the position
            // counter to the registry, each step independent of the others. An empty list writes
            // no file and leaves any older file in place; the send paths delete those files after
            // sending.
            LogManager.WriteLine("[VprManager::SaveHistory] ");
            try
            {
                lock (_PosLogData)
                {
                    if (_PosLogData.Count > 0)
                    {
                        using (Stream fs = File.Create("\\POTR\\C3_PosHistory.xml"))
                        {
                            XmlSerializer posSerializer = new XmlSerializer(typeof(List<PositionStruct>));
                            posSerializer.Serialize(fs, _PosLogData);
                            fs.Close();
                        }
                        LogManager.WriteLine("[VprManager::SaveHistory] PosHistory file written");
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[VprManager::SaveHistory] Exception saving PosHistory file: " + e.Message);
            }
            try
            {
                // Saved every time, even when no list was written.
                RegistryMgr.WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\POTR", "LastPosProgId", _PositionCounter);
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[VprManager::SaveHistory] Exception saving LastPosProgId: " + e.Message);
            }
            try
            {
                lock (_VPRLogData)
                {
                    if (_VPRLogData.Count > 0)
                    {
                        using (Stream fs = File.Create("\\POTR\\C3_VPRHistory.xml"))
                        {
                            XmlSerializer vprSerializer = new XmlSerializer(typeof(List<string>));
                            vprSerializer.Serialize(fs, _VPRLogData);
                            fs.Close();
                        }
                        LogManager.WriteLine("[VprManager::SaveHistory] VPRHistory file written");
                    }
                }
            }
            catch (Exception e)
            {
                string ErrorLogMessage = string.Format("[VprManager::SaveHistory] Exception: %%%%%%%% {0} %%%%%", e.Message);
                LogManager.WriteLine(ErrorLogMessage);
            }
            // Every path returns 0.
            return 0;
        }

        /// <summary>
        /// This function stops the time based triggers for position, VPR and sending.
        /// </summary>
        public void AbortTriggerEvents()
        {
            // Unlike SuspendTimeBasedTriggers, this stops all three timers without checking
            // IsEnabled and lets exceptions reach the caller; Stop catches them.
            _tmPosTrigger.Stop();
            _tmPosTrigger.IsEnabled = false;
            _tmSendTrigger.Stop();
            _tmSendTrigger.IsEnabled = false;
            _tmVPRTrigger.Stop();
            _tmVPRTrigger.IsEnabled = false;
            DriverHandling myDdh = DriverHandling.Instance;
            TiggersSuspended = true;
        }

        public void InitializeTriggers()
        {
            // Arms the time-based timers from calibration and subscribes again to the
            // engine-status, speed and distance VPR events. It needs key-on, no suspend in
            // progress and Started true; otherwise it returns without changes.
            LogManager.WriteLine("[VprManager::InitializeTriggers] ");
            CalibTriggerSamplingParameters myTrigParams = CalibrationManager.Instance.Current.ParametersTrigger;
            PowerStatesManager myPwr = PowerStatesManager.Instance;
            DriverHandling myDrv = DriverHandling.Instance;

            // Start triggers here!
            try
            {
                if (myPwr.IsSuspending || !myPwr.IsKeyOn || !this.Started)
                {
                    LogManager.WriteLine("[VprManager::InitializeTriggers] Can't start time based triggers. device is in KeyOff state or VPRManager is not started yet.");
                    return;
                }

                _tiggersSuspended = false;
                LogManager.WriteLine("[VprManager::InitializeTriggers] Starting Time based triggers");

                bool StartedForDebug = false;
                if (myTrigParams.PositionTriggerTimeBased > 0)
                {
                    // An already enabled timer keeps running with its old interval; only a stopped
                    // one picks up the new value, for example 300 s as 300000 ms.
                    if (_tmPosTrigger.IsEnabled != true)
                    {
                        _tmPosTrigger.Interval = (Int32)myTrigParams.PositionTriggerTimeBased * 1000;
                        _tmPosTrigger.IsEnabled = true;
                        _tmPosTrigger.Start();
                        StartedForDebug = true;
                        LogManager.WriteLine("[VprManager::InitializeTriggers] PositionTriggerTimeBased trigger started.");
                    }
                }
                else
                {
                    // A value of 0 or less stops this trigger.
                    _tmPosTrigger.Stop();
                    _tmPosTrigger.IsEnabled = false;
                    LogManager.WriteLine("[VprManager::InitializeTriggers] PositionTriggerTimeBased trigger stopped.");
                }
                if (myTrigParams.VPRTriggerTimeBased > 0)
                {
                    if (_tmVPRTrigger.IsEnabled != true)
                    {
                        _tmVPRTrigger.Interval = (Int32)myTrigParams.VPRTriggerTimeBased * 1000;
                        _tmVPRTrigger.IsEnabled = true;
                        _tmVPRTrigger.Start();
                        StartedForDebug = true;
                        LogManager.WriteLine("[VprManager::InitializeTriggers] VPRTriggerTimeBased trigger started.");
                    }
                }
                else
                {
                    _tmVPRTrigger.Stop();
                    _tmVPRTrigger.IsEnabled = false;
                    LogManager.WriteLine("[VprManager::InitializeTriggers] VPRTriggerTimeBased trigger stopped.");
                }
                if (myTrigParams.SendTriggerTimeBased > 0)
                {
                    if (_tmSendTrigger.IsEnabled != true)
                    {
                        _tmSendTrigger.Interval = (Int32)myTrigParams.SendTriggerTimeBased * 1000;
                        _tmSendTrigger.IsEnabled = true;
                        _tmSendTrigger.Start();
                        StartedForDebug = true;
                        LogManager.WriteLine("[VprManager::InitializeTriggers] SendTriggerTimeBased trigger started.");
                    }
                }
                else
                {
                    _tmSendTrigger.Stop();
                    _tmSendTrigger.IsEnabled = false;
                    LogManager.WriteLine("[VprManager::InitializeTriggers] SendTriggerTimeBased trigger stopped.");
                }
                // The flag only decides whether the start banner is logged.
                if (StartedForDebug)
                {
                    LogManager.WriteLine("[VprManager::InitializeTriggers] __      _______  _____   _____ _             _           _ ");
                    LogManager.WriteLine(@"[VprManager::InitializeTriggers] \ \    / /  __ \|  __ \ / ____| |           | |         | |");
                    LogManager.WriteLine(@"[VprManager::InitializeTriggers]  \ \  / /| |__) | |__) | (___ | |_ __ _ _ __| |_ ___  __| |");
                    LogManager.WriteLine(@"[VprManager::InitializeTriggers]   \ \/ / |  ___/|  _  / \___ \| __/ _` | '__| __/ _ \/ _` |");
                    LogManager.WriteLine(@"[VprManager::InitializeTriggers]    \  /  | |    | | \ \ ____) | || (_| | |  | ||  __/ (_| |");
                    LogManager.WriteLine(@"[VprManager::InitializeTriggers]     \/   |_|    |_|  \_\_____/ \__\__,_|_|   \__\___|\__,_|");
                }

                // Register for EngineStatus event 
                if (_vprEngStat == null)
                    _vprEngStat = (EngineStatusVpr)_vprCoord.GetVPR("EngineStatus");
                // _vprEngStat is looked up once and cached; removing before adding keeps one
                // subscription per event across repeated calls.
                if (_vprEngStat != null)
                {
                    _vprEngStat.EngineStatusChanged -= new EngineStatusVpr.EngineStatusChangedEventHandler(this.OnEngineStatusChanged);
                    _vprEngStat.EngineStatusChanged += new EngineStatusVpr.EngineStatusChangedEventHandler(this.OnEngineStatusChanged);

                    _vprEngStat.SetTimersForEngineOnOff -= new EngineStatusVpr.SetTimersForEngineOnOffHandler(this.OnSetTimersForEngineOnOff);
                    _vprEngStat.SetTimersForEngineOnOff += new EngineStatusVpr.SetTimersForEngineOnOffHandler(this.OnSetTimersForEngineOnOff);
                }

                CurrentSpeedVpr CurrSpeedVpr = (CurrentSpeedVpr)_vprCoord.GetVPR("CurrentSpeed");
                if (CurrSpeedVpr != null)
                {
                    // Each speed and distance event is first unsubscribed, then subscribed again
                    // only when its calibration value is positive, so setting a value to 0 and
                    // running this method again turns that trigger off.
                    CurrSpeedVpr.PositionTriggerTachoChange -= new CurrentSpeedVpr.PositionTriggerTachoChangeEventHandler(this.OnPositionTriggerTachoChange);
                    if (myTrigParams.PositionTriggerTachoChange > 0)
                    {
                        CurrSpeedVpr.PositionTriggerTachoChange += new CurrentSpeedVpr.PositionTriggerTachoChangeEventHandler(this.OnPositionTriggerTachoChange);
                        LogManager.WriteLine("[VprManager::InitializeTriggers] PositionTriggerDistanceBased trigger started.");
                    }
                    else
                        LogManager.WriteLine("[VprManager::InitializeTriggers] PositionTriggerDistanceBased trigger stopped.");
                    CurrSpeedVpr.VPRTriggerTachoChange -= new CurrentSpeedVpr.VPRTriggerTachoChangeEventHandler(this.OnVPRTriggerTachoChange);
                    if (myTrigParams.VPRTriggerTachoChange > 0)
                    {
                        CurrSpeedVpr.VPRTriggerTachoChange += new CurrentSpeedVpr.VPRTriggerTachoChangeEventHandler(this.OnVPRTriggerTachoChange);
                        LogManager.WriteLine("[VprManager::InitializeTriggers] VPRTriggerTachoChange trigger started.");
                    }
                    else
                        LogManager.WriteLine("[VprManager::InitializeTriggers] VPRTriggerTachoChange trigger stopped.");
                    CurrSpeedVpr.SendTriggerTachoChange -= new CurrentSpeedVpr.SendTriggerTachoChangeEventHandler(this.OnSendTriggerTachoChange);
                    if (myTrigParams.SendTriggerTachoChange > 0)
                    {
                        CurrSpeedVpr.SendTriggerTachoChange += new CurrentSpeedVpr.SendTriggerTachoChangeEventHandler(this.OnSendTriggerTachoChange);
                        LogManager.WriteLine("[VprManager::InitializeTriggers] SendTriggerTachoChange trigger started.");
                    }
                    else
                        LogManager.WriteLine("[VprManager::InitializeTriggers] SendTriggerTachoChange trigger stopped.");
                }

                TotalVehicleDistanceVpr TotalVehDist = (TotalVehicleDistanceVpr)_vprCoord.GetVPR("TotalVehicleDistance");
                if (TotalVehDist != null)
                {
                    TotalVehDist.PositionTriggerDistanceBased -= new TotalVehicleDistanceVpr.PositionTriggerDistanceBasedEventHandler(this.OnPositionTriggerDistanceBased);
                    if (myTrigParams.PositionTriggerDistanceBased > 0)
                    {
                        TotalVehDist.PositionTriggerDistanceBased += new TotalVehicleDistanceVpr.PositionTriggerDistanceBasedEventHandler(this.OnPositionTriggerDistanceBased);
                        LogManager.WriteLine("[VprManager::InitializeTriggers] PositionTriggerDistanceBased trigger started.");
                    }
                    else
                        LogManager.WriteLine("[VprManager::InitializeTriggers] PositionTriggerDistanceBased trigger stopped.");
                    TotalVehDist.VPRTriggerDistanceBased -= new TotalVehicleDistanceVpr.VPRTriggerDistanceBasedEventHandler(this.OnVPRTriggerDistanceBased);
                    if (myTrigParams.VPRTriggerDistanceBased > 0)
                    {
                        TotalVehDist.VPRTriggerDistanceBased += new TotalVehicleDistanceVpr.VPRTriggerDistanceBasedEventHandler(this.OnVPRTriggerDistanceBased);
                        LogManager.WriteLine("[VprManager::InitializeTriggers] VPRTriggerDistanceBased trigger started.");
                    }
                    else
                        LogManager.WriteLine("[VprManager::InitializeTriggers] VPRTriggerDistanceBased trigger stopped.");
                    TotalVehDist.SendTriggerDistanceBased -= new TotalVehicleDistanceVpr.SendTriggerDistanceBasedEventHandler(this.OnSendTriggerDistanceBased);
                    if (myTrigParams.SendTriggerDistanceBased > 0)
                    {
                        TotalVehDist.SendTriggerDistanceBased += new TotalVehicleDistanceVpr.SendTriggerDistanceBasedEventHandler(this.OnSendTriggerDistanceBased);
                        LogManager.WriteLine("[VprManager::InitializeTriggers] SendTriggerDistanceBased trigger started.");
                    }
                    else
                        LogManager.WriteLine("[VprManager::InitializeTriggers] SendTriggerDistanceBased trigger stopped.");
                }
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[VprManager::InitializeTriggers] Exception: " + e.Message);
                return;
            }
        }

        /// <summary>
        /// This function is called when the engine status changes
        /// </summary>

        public void OnEngineStatusChanged(EngineStatusVpr.EngineStatusChangedEventArgs e)
        {
            LogManager.WriteLine("[VprManager::OnEngineStatusChanged] New Engine Status is " + e.EngineStatus.ToString());
            // Each engine status change stores the network time for later sync.
            _myC3DateTime.SaveNetworkTimeForSync();
        }


        /// <summary>
        /// This function is called when position trigger tacho change happens
        /// </summary>
        public void OnPositionTriggerTachoChange()
        {
            LogManager.WriteLine("[VprManager::OnPositionTriggerTachoChange] ");
            GenericPosTriggerHandler(hTriggerId.POS_TRIGGER_TACHOCHANGE);
        }

        /// <summary>
        /// This function is called when VPR trigger tacho change happens
        /// </summary>
        public void OnVPRTriggerTachoChange()
        {
            LogManager.WriteLine("[VprManager::OnVPRTriggerTachoChange] ");
            GenericVPRTriggerHandler(hTriggerId.VPR_TRIGGER_TACHOCHANGE);
        }

        /// <summary>
        /// This function is called when sending trigger tacho change happens
        /// </summary>
        public void OnSendTriggerTachoChange()
        {
            LogManager.WriteLine("[VprManager::OnSendTriggerTachoChange] ");
            // Tacho-change and distance-based send events run the same send handler as the timers.
            GenericSendTriggerHandler(hTriggerId.POS_TRIGGER_TACHOCHANGE);
        }

        /// <summary>
        /// This function is called when positio trigger distance change happens.
        /// </summary>
        public void OnPositionTriggerDistanceBased()
        {
            LogManager.WriteLine("[VprManager::OnPositionTriggerDistanceBased] ");
            GenericPosTriggerHandler(hTriggerId.POS_TRIGGER_DISTANCE_BASED);
        }

        /// <summary>
        /// This function is called when VPR trigger distance change happens.
        /// </summary>
        public void OnVPRTriggerDistanceBased()
        {
            LogManager.WriteLine("[VprManager::OnVPRTriggerDistanceBased] ");
            GenericVPRTriggerHandler(hTriggerId.VPR_TRIGGER_DISTANCE_BASED);
        }

        /// <summary>
        /// This function is called when sending trigger distance change happens.
        /// </summary>
        public void OnSendTriggerDistanceBased()
        {
            LogManager.WriteLine("[VprManager::OnSendTriggerDistanceBased] ");
            GenericSendTriggerHandler(hTriggerId.POS_TRIGGER_DISTANCE_BASED);
        }

        /// <summary>
        /// This function is called when driver changes status (RESTING, AVAILABLE, WORKING, DRIVING).
        /// </summary>

        public void OnDriverStatusChanged(string newDriverID, string oldDriverID, hDriverState nextState, hDriverState currState)
        {
            // Driver status change: writes the closing segment's state flags, driver codes and
            // next activity into the driver VPRs, then fires the calibrated VPR, position and send
            // triggers in that order. Frames and positions taken here are therefore already
            // pending when the send runs.
            lock (_triggeringDriverStatusChangeSync)
            {
                LogManager.WriteLine("[VprManager::OnDriverStatusChanged] Driver status changed from \"" + currState + "\" to \"" + nextState + "\".");

                string Available = "0";
                string Driving = "0";
                string Resting = "0";
                string Working = "0";

                // The flags describe the state being closed (currState). Going from DRIVING to
                // RESTING sets DriverDriving to "1", the other three to "0", and NextActivity to
                // "RESTING". LOAD_UNLOAD maps to DriverWorking, and any other state leaves all
                // four flags at "0".
                switch (currState)
                {
                    case hDriverState.AVAILABLE:
                        Available = "1";
                        break;
                    case hDriverState.DRIVING:
                        Driving = "1";
                        break;
                    case hDriverState.RESTING:
                        Resting = "1";
                        break;
                    case hDriverState.LOAD_UNLOAD:
                        Working = "1";
                        break;
                }

                VprEngine tmpVpr;
                if ((tmpVpr = _vprCoord.GetVPR("DriverAvailable")) != null)
                    tmpVpr.Value = Available;
                if ((tmpVpr = _vprCoord.GetVPR("DriverDriving")) != null)
                    tmpVpr.Value = Driving;
                if ((tmpVpr = _vprCoord.GetVPR("DriverResting")) != null)
                    tmpVpr.Value = Resting;
                if ((tmpVpr = _vprCoord.GetVPR("DriverWorking")) != null)
                    tmpVpr.Value = Working;
                // The segment code holds the outgoing driver and the next code the incoming one.
                if ((tmpVpr = _vprCoord.GetVPR("SegmentDriverCode")) != null)
                    tmpVpr.Value = oldDriverID;
                if ((tmpVpr = _vprCoord.GetVPR("NextDriverCode")) != null)
                    tmpVpr.Value = newDriverID;
                if ((tmpVpr = _vprCoord.GetVPR("NextActivity")) != null)
                {
                    string nextActivity = "";
                    switch (nextState)
                    {
                        case hDriverState.AVAILABLE:
                            nextActivity = "AVAILABLE";
                            break;
                        case hDriverState.DRIVING:
                            nextActivity = "DRIVING";
                            break;
                        case hDriverState.LOAD_UNLOAD:
                            nextActivity = "WORKING";
                            break;
                        case hDriverState.RESTING:
                            nextActivity = "RESTING";
                            break;
                    }

                    tmpVpr.Value = nextActivity;
                }


                LogManager.WriteLine("[VprManager::OnDriverStatusChanged] Segment will be closed as driver: \"" + oldDriverID + "\"; next will be: \"" + newDriverID + "\".");
                LogManager.WriteLine("[VprManager::OnDriverStatusChanged] Segment will be closed as status: " + currState + "; next candidate will be: " + nextState + ".");

                CalibrationParametersStruct Calib = CalibrationManager.Instance.Current;
                {
                    // The authentication frame is made only when the driver ID actually changes.
                    if (Calib.ParametersTrigger.DriverAuthenticationEvent > 0)
                        if (oldDriverID != newDriverID)
                            GenericVPRTriggerHandler(hTriggerId.VPR_TRIGGER_DRIVERAUTHENTICATION);
                    // This frame advances DrvActCngSeq inside GetVPRData.
                    if (Calib.ParametersTrigger.VPRTriggerDriverActivityChange > 0)
                        GenericVPRTriggerHandler(hTriggerId.VPR_TRIGGER_DRIVER_ACTIVITY_CHANGED);
                    if (Calib.ParametersTrigger.PositionTriggerDriverActivityChange > 0)
                        GenericPosTriggerHandler(hTriggerId.POS_TRIGGER_DRIVER_ACTIVITY_CHANGED);
                    if (Calib.ParametersTrigger.SendTriggerDriverStatusChange > 0)
                        GenericSendTriggerHandler(hTriggerId.VPR_TRIGGER_DRIVER_ACTIVITY_CHANGED);
                }
            }
        }

        /// <summary>
        /// This callback is invoked when the device enter the sleep state.
        /// It must be executed within 2s of entering to return power management an
        /// opportunity to failfast the application.
        /// </summary>
        private void OnPOTRShutdown()
        {
            // On the shutdown event, the manager is stopped only while activated.
            LogManager.WriteLine("[VprManager::OnPOTRShutdown]");

            if (Activation.Instance.IsActivated)
                Stop();
        }

        /// <summary>
        /// This function writes instantaneous positition to USB key (only in debug mode for testters)
        /// The data to write is the same written in the response SMS
        /// </summary>
        private void WriteInstantaneousPositionToUSB(string strData)
        {
            // Appends the instantaneous position text and a separator line to
            // InstantaneousPosSet.txt in the USB position folder, creating the file on first use.
            // It does this only when USB logging is on and the \Hard Disk directory exists.
            RegistryManager myReg = RegistryManager.Instance;
            if (LogOnUSBEnabled != true)
            {
                LogManager.WriteLine("[VprManager::WriteInstantaneousPositionToUSB] --- Log onto USB key is disabled");
                return;
            }
            try
            {
                if (Directory.Exists("\\Hard Disk"))
                {
                    if (Directory.Exists(POTRApplicationParameters.USBPathPos) == false)
                        Directory.CreateDirectory(POTRApplicationParameters.USBPathPos);

                    StreamWriter writ;

                    if (!File.Exists(POTRApplicationParameters.USBPathPos + "\\InstantaneousPosSet.txt"))
                    {
                        LogManager.WriteLine("[VprManager::WriteInstantaneousPositionToUSB] --- Creating InstantaneousPosSet.xml");
                        writ = File.CreateText(POTRApplicationParameters.USBPathPos + "\\InstantaneousPosSet.txt");
                    }
                    else
                    {
                        LogManager.WriteLine("[VprManager::WriteInstantaneousPositionToUSB] --- Appending to InstantaneousPosSet.xml");
                        // append
                        writ = File.AppendText(POTRApplicationParameters.USBPathPos + "\\InstantaneousPosSet.txt");
                    }
                    writ.WriteLine(strData);
                    LogManager.WriteLine("[VprManager::WriteInstantaneousPositionToUSB] Data = " + strData);
                    writ.WriteLine("------------------------------------------");
                    writ.Flush();
                    writ.Close();
                }
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[VprManager::WriteInstantaneousPositionToUSB] Exception: " + e.Message);
            }

            return;
        }

        /// <summary>
        /// This is the callback which gets executed when a SMSTriggerHappenedEvent happens
        /// </summary>
        public void SendSMSResponseToCC(SmsTriggerHappenedEventArgs e)
        {
            // Dispatches SMS commands. Position, VPR and history requests need WebRequestEvent set
            // to 1 and a date-time source of FROM_CC or better; without that source, the command
            // is deferred to _PendingSMSCommandReceived. The comparisons rely on the numeric order
            // of the hDateTimeSource values.
            LogManager.WriteLine("[VprManager::SendSMSResponseToCC] ");
            // When POTR restarts, C3 DateTime is not initialized at boot-time. So, to avoid 
            // PositionTime stamp being 01-01-1970 00:00:00, driver should request a POS_REQ using 
            // SMS command. Next line of code is used in that situation.
            if (_myC3DateTime.DateTimeSource < hDateTimeSource.FROM_CC)
            {	// C3 has no date time reference.
                // A sync request goes out whenever the source is below FROM_CC, whatever the
                // command.
                _myC3DateTime.GetSyncTimeFromCC();
            }

            switch (e.Cmd)
            {
                case hCommandReceived.POS_REQ:
                    if (CalibrationManager.Instance.Current.ParametersTrigger.WebRequestEvent == 1)
                    {
                        if (_myC3DateTime.DateTimeSource < hDateTimeSource.FROM_CC)
                        {
                            LogManager.WriteLine("[VprManager::SendSMSResponseToCC] POS_REQ Received. Waiting for DateTimeSync: actual source = " + _myC3DateTime.DateTimeSource);
                            _PendingSMSCommandReceived.Add(e.Cmd);
                        }
                        else
                        {
                            PositionStruct myPos = new PositionStruct();
                            myPos = GetPosition();
                            if (myPos.IsValid == false)
                            {
                                LogManager.WriteLine("[VprManager::SendSMSResponseToCC] Position data not valid !!!");
                                break;
                            }
                            if (ModemManager.SendingQueueDimension < POTRApplicationParameters.SendingQueueDimension)
                                _bQueueOverflowAlreadySent = false;

                            LogManager.WriteLine("[VprManager::SendSMSResponseToCC] Instantaneous position retrieved");
                            // The current counter value is used and then incremented, so these
                            // positions share one sequence with triggered positions.
                            string InstaPos = _myXMLAppProtocol.CompileInstantaneousPosMessage(myPos, _PositionCounter++, hTriggerId.POS_TRIGGER_WEB_REQUEST);

                            if (string.IsNullOrEmpty(InstaPos) == false)
                            {
                                WriteInstantaneousPositionToUSB(InstaPos);
                                // Queued at once rather than held in _PosLogData; the last two
                                // arguments go to ModemManager as they stand.
                                bool OkSent = ModemManager.PutStringIntoSendQueue(InstaPos, "cdr", "fleet_client", true, 1);
                                LogManager.WriteLine("[VprManager::SendSMSResponseToCC] Position data inserted into sending queue");
                            }
                        }
                    }
                    else
                        LogManager.WriteLine("[VprManager::SendSMSResponseToCC] Ignoring POS_REQ request");
                    break;
                case hCommandReceived.VPR_REQ:
                    if (CalibrationManager.Instance.Current.ParametersTrigger.WebRequestEvent == 1)
                    {
                        if (_myC3DateTime.DateTimeSource < hDateTimeSource.FROM_CC)
                        {
                            LogManager.WriteLine("[VprManager::SendSMSResponseToCC] VPR_REQ Received. Waiting for DateTimeSync");
                            _PendingSMSCommandReceived.Add(e.Cmd);
                        }
                        else
                        {
                            // A VPR frame is taken first, then sent together with any earlier
                            // pending frames.
                            GenericVPRTriggerHandler(hTriggerId.VPR_TRIGGER_WEB_REQUEST);
                            LogManager.WriteLine("[VprManager::SendSMSResponseToCC] VPR data triggered on web request");
                            WebRequestSendVPRTrigger();
                            LogManager.WriteLine("[VprManager::SendSMSResponseToCC] VPR data inserted into sending queue");
                        }
                    }
                    else
                        LogManager.WriteLine("[VprManager::SendSMSResponseToCC] Ignoring VPR_REQ request");
                    break;
                case hCommandReceived.HISTORY_REQ:
                    if (CalibrationManager.Instance.Current.ParametersTrigger.WebRequestEvent == 1)
                    {
                        if (_myC3DateTime.DateTimeSource < hDateTimeSource.FROM_CC)
                        {
                            LogManager.WriteLine("[VprManager::SendSMSResponseToCC] History download Received. Waiting for DateTimeSync");
                            _PendingSMSCommandReceived.Add(e.Cmd);
                        }
                        else
                        {
                            // A history request sends everything pending, the same as a send
                            // trigger.
                            GenericSendTriggerHandler(hTriggerId.POS_TRIGGER_WEB_REQUEST);
                            LogManager.WriteLine("[VprManager::SendSMSResponseToCC] History data inserted into sending queue");
                        }
                    }
                    else
                        LogManager.WriteLine("[VprManager::SendSMSResponseToCC] Ignoring History download request");
                    break;
                case hCommandReceived.SET_POS_TIME_DISTANCE:
                case hCommandReceived.VPR_SET_SCHEDULE_TIME_DISTANCE:
                    {
                        LogManager.WriteLine("[VprManager::SendSMSResponseToCC] Command not implemented");
                        break;
                    }
                case hCommandReceived.CONFIG_UPD:
                    {
                        // Only asks CalibrationManager for a download; OnConfigurationUpdated
                        // handles the result.
                        if (CalibrationManager.Instance.RequestConfigurationDownload() == false)
                            LogManager.WriteLine("[VprManager::SendSMSResponseToCC] Cannot request CFG download");
                        break;
                    }
                case hCommandReceived.ACTIVE_NO:
                    {
                        Activation myReg = Activation.Instance;
                        myReg.DeactivateApplication();
                        break;
                    }
                case hCommandReceived.ACTIVE_YES:
                    {
                        // Activation waits for a fresh configuration. Once the download request
                        // succeeds, OnActivationUpdated is attached to the next
                        // ConfigurationUpdated event and activates the application.
                        if (Activation.Instance.IsActivated)
                        {
                            LogManager.WriteLine("[VprManager::SendSMSResponseToCC] Application is already active!");
                        }
                        else if (CalibrationManager.Instance.RequestConfigurationDownload() == false)
                            LogManager.WriteLine("[VprManager::SendSMSResponseToCC] Cannot request CFG download before activation");
                        else
                        {
                            CalibrationManager.Instance.ConfigurationUpdated -= OnActivationUpdated;
                            CalibrationManager.Instance.ConfigurationUpdated += OnActivationUpdated;
                        }

                        break;
                    }
                case hCommandReceived.TELEDIAG_OFF:
                    {
                        DM1Manager.Enabled = false;
                        break;
                    }
                case hCommandReceived.TELEDIAG_ON:
                    {
                        DM1Manager.Enabled = true;
                        break;
                    }
            }
        }

        /// <summary>
        /// This function is called when UTCValid event occurs and process commands stored in command queue
        /// </summary>

        public void ProcessPendingSMSCommand(object sender, ValidUTCTimeAvailableEventArgs e)
        {
            try
            {
                // Only the oldest pending command is replayed per event, with an empty
                // SmsReceivedStruct. If the source is still below FROM_CC, SendSMSResponseToCC
                // appends the command again before RemoveAt(0) drops the head, so [POS_REQ]
                // becomes [POS_REQ, POS_REQ] and then [POS_REQ].
                if (_PendingSMSCommandReceived.Count > 0)
                {
                    LogManager.WriteLine("[VprManager::ProcessPendingSMSCommand] Processing pending message now !!! " + _PendingSMSCommandReceived[0]);
                    this.SendSMSResponseToCC(new SmsTriggerHappenedEventArgs(new SmsReceivedStruct(), _PendingSMSCommandReceived[0]));
                    _PendingSMSCommandReceived.RemoveAt(0);
                }

            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[VprManager::ProcessPendingSMSCommand] Exception " + ex.Message);
            }

        }

        private void OnActivationUpdated(CalibrationParametersStruct oldCalibration)
        {
            {
                Display myDisp = Display.Instance;
                LogManager.WriteLine("[VprManager::OnActivationUpdated] Ready to activate !!!");
                // The handler removes itself first, so activation happens once per ACTIVE_YES
                // request.
                CalibrationManager.Instance.ConfigurationUpdated -= OnActivationUpdated;
                Activation myReg = Activation.Instance;
                myReg.ActivateApplication();
                myDisp.PlayTritticoBeep();
            }
        }

        private void OnConfigurationUpdated(CalibrationParametersStruct oldCalibration)
        {
            // A running manager is stopped during the update; Start at the end runs whether or not
            // it was running before.
            bool WasStarted = Started;
            if (WasStarted)
                Stop();
            MenuManager myMenu = MenuManager.Instance;
            myMenu.UpdateMenu();
            // When a relevant threshold changed, a recover-overflow frame captures the current VPR
            // values before VPR-STD and VPR-EXT are reset and before the new thresholds are
            // applied.
            if (IsResetVPRNeeded(oldCalibration))
            {
                LogManager.WriteLine("[VprManager::OnConfigurationUpdated] Resetting of old VPR data needed !!!");
                GenericVPRTriggerHandler(hTriggerId.VPR_TRIGGER_RECOVERFLOW);
                List<String> Sets = new List<string>();
                Sets.Add("VPR-STD");
                Sets.Add("VPR-EXT");
                _vprCoord.ResetVPRValues(Sets);

            }
            else
                LogManager.WriteLine("[VprManager::OnConfigurationUpdated] No reset of old VPR data needed !!!");

            KPIManager.Instance.OnConfigurationUpdated(oldCalibration);

            ReSetThresholds();
            // Start may return false here; the usual GPS, UTC-time and status-timer retries then
            // apply.
            Start();
            LogManager.WriteLine("[VprManager::OnConfigurationUpdated] CFG updated successfully");
            Display myDisp = Display.Instance;
            myDisp.PlayTritticoBeep();
        }

        private void OnValidGPSFixAvailable()
        {
            LogManager.WriteLine("[VprManager::OnValidGPSFixAvailable]");
            if (!Started)
                Start();
        }

        public void SaveVPRs()
        {
            _vprCoord.SaveVPRs("\\POTR\\VPR_DS.xml");
        }

        /// <summary>
        /// Decides whether a new calibration requires a VPR reset by comparing seven named
        /// thresholds between the current and the previous calibration.
        /// </summary>
        private bool IsResetVPRNeeded(CalibrationParametersStruct oldCalibration)
        {
            LogManager.WriteLine("[VprManager::IsResetVPRNeeded]");
            List<String> thresholdNames = new List<string>();
            thresholdNames.Add("DecelerationThresholdEmergencyBrake");
            thresholdNames.Add("HighThresholdGreenZone");
            thresholdNames.Add("HighThresholdSpeedRange");
            thresholdNames.Add("HighThresholdTemperatureRange");
            thresholdNames.Add("LowThresholdGreenZone");
            thresholdNames.Add("LowThresholdSpeedRange");
            thresholdNames.Add("LowThresholdTemperatureRange");
            // BinarySearch needs the list sorted; a negative result means the key is not one of
            // the seven.
            thresholdNames.Sort();
            object oldValue = null;
            foreach (KeyValuePair<string, object> pair in CalibrationManager.Instance.Current.ParametersThresholds)
            {
                if (thresholdNames.BinarySearch(pair.Key) < 0)
                    continue;   // This threshold does not change the VPR at reset time, skipped!
                // A listed threshold that is new in this calibration forces a reset. A threshold
                // present only in the old calibration is not checked, because only the current
                // keys are iterated.
                if (oldCalibration.ParametersThresholds.TryGetValue(pair.Key, out oldValue) == false)
                {
                    LogManager.WriteLine("[VprManager::IsResetVPRNeeded] Reset needed: \"" + pair.Key + "\" misses in the prev. calibration.");
                    return true;
                }
                // Values are compared by their string form, so an int 80 and a string "80" count
                // as equal.
                if (pair.Value.ToString() != oldValue.ToString())
                {
                    LogManager.WriteLine("[VprManager::IsResetVPRNeeded] Reset needed: \"" + pair.Key + "\" value has changed.");
                    return true;
                }
            }
            LogManager.WriteLine("[VprManager::IsResetVPRNeeded] Reset not needed.");
            return false;
        }
        static VprManager _instance = null;
        /// <summary>
        /// Created on first access; every caller shares this one instance and its event
        /// subscriptions.
        /// </summary>
        public static VprManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new VprManager();
                return _instance;
            }
        }

        /// <summary>
        /// A live CAN signal clears the CAN error and refreshes the watchdog.
        /// </summary>
        public void OnSignalAlive()
        {
            _bCANErrorState = false;
            if (_watchDog != null)
            {
                _watchDog.Refresh();
            }
        }

        /// <summary>
        /// Timeouts refresh the watchdog too, so either signal event keeps it refreshed.
        /// </summary>
        public void OnSignalTimedout()
        {
            if (_watchDog != null)
            {
                _watchDog.Refresh();
            }

            // After power off, signals alive are timed out, but do not signal CAN ERROR
            // because CAN error is generated only in case of sudden malfunction, recognizable
            // because first a signal alive event happens and after a while... CAN Error
            PowerStatesManager myPwr = PowerStatesManager.Instance;
            if (myPwr.IsKeyOn == true && _IsWorking == true)
            {
                _bCANErrorState = true;
                LogManager.WriteLine("[VprManager::OnSignalTimedout] _bCANErrorState = " + _bCANErrorState + "  _IsWorking = " + _IsWorking);
            }
            else
                _bCANErrorState = false;
        }

        /// <summary>
        /// This function starts the watchdog to reset the CPU if the POTR SW hangs except if kept alive by the CAN
        /// </summary>
        public void StartWatchdog()
        {
            // Created once, and only when the watchdog parameter is enabled; the name and numeric
            // arguments go to WatchdogTimer.Create as they stand. A null result is logged and
            // leaves _watchDog null, so later Refresh calls are skipped.
            if (POTRApplicationParameters.EnableWatchdog == true && _watchDog == null)
            {
                _watchDog = WatchdogTimer.Create("WDTimerC3AppVPR", 180000, 10000, WatchdogTimer.Action.StayDown, 16513);
                if (_watchDog != null)
                {
                    LogManager.WriteLine("[VprManager::StartWatchdog] Starting watchdog...");
                    _watchDog.Start();
                }
                else
                    LogManager.WriteLine("[VprManager::StartWatchdog] Error starting watchdog!");
            }
        }

        /// <summary>
        /// This function stops the watchdog to reset the CPU if the POTR SW hangs except if kept alive by the CAN
        /// </summary>
        public void StopWatchdog()
        {
            // Stops, disposes and clears the watchdog so StartWatchdog can create a new one on the
            // next activation.
            if (POTRApplicationParameters.EnableWatchdog == true)
            {
                if (_watchDog != null)
                {
                    LogManager.WriteLine("[VprManager::StopWatchdog] Stopping watchdog...");
                    _watchDog.Stop();
                    _watchDog.Dispose();
                    _watchDog = null;
                }
            }
        }

        /// <summary>
        /// A position is valid unless it lies within 0.001 degrees of (0,0) or its fix time is
        /// before 2009; for example, latitude 0.0005 with longitude -0.0002 is rejected. A fix time
        /// of 0 converts to year 1601 and is rejected. A negative fix time throws, and GetPosition
        /// then marks the position invalid.
        /// </summary>
        private bool CheckPosDataValidity(PositionStruct myPos)
        {
            // With ForceFakeOldGPSCoordinates on, an exact (0,0) is accepted without the date
            // check.
            if (POTRApplicationParameters.ForceFakeOldGPSCoordinates && myPos.PosLatitude == 0 && myPos.PosLongitude == 0)
                return true;

            if (myPos.PosLongitude > -0.001 && myPos.PosLongitude < 0.001 && myPos.PosLatitude > -0.001 && myPos.PosLatitude < 0.001)
            {
                LogManager.WriteLine("[VprManager::GetPosition] GPS coordinates invalid (close to 0,0)");
                return false;
            }
            // check year to be >2009 (must also be valid UTC time!)
            DateTime ResultDate = DateTime.FromFileTimeUtc(myPos.UtcTimeOfFix);
            if (ResultDate.Year < 2009)
            {
                LogManager.WriteLine("[VprManager::GetPosition] Year < 2009 !!!!");
                LogManager.WriteLine("[VprManager::GetPosition] DateTime = " + ResultDate.ToString());
                return false;
            }

            LogManager.WriteLine("[VprManager::CheckPosDataValidity] Position valid!");
            return true;
        }

        /// <summary>
        /// Builds a position from the current GPS fix and the CAN-derived VPRs. Timestamps strictly
        /// increase: a fix at or within one second after the previous one is moved to the previous
        /// time + 1 s, so a previous time T and a current time T + 0.4 s give T + 1 s.
        /// </summary>
        public PositionStruct GetPosition()
        {
            PositionStruct myPosition = new PositionStruct();
            try
            {
                myPosition = SetGPSDataIntoPosition(myPosition);
                if (myPosition.UtcTimeOfFix <= _lPreviousUTCTimeForPosition + 10000000)
                    myPosition.UtcTimeOfFix = _lPreviousUTCTimeForPosition + 10000000;
                myPosition = InsertCANDataIntoPosition(myPosition);

                myPosition.StatusDescr = "StatusDescr";

                LogManager.WriteLine("[VprManager::GetPosition] Dump position: ");
                LogManager.WriteLine("[VprManager::GetPosition]      PosSpeed:" + myPosition.PosSpeed);
                LogManager.WriteLine("[VprManager::GetPosition]      Rpm:     " + myPosition.Rpm);
                LogManager.WriteLine("[VprManager::GetPosition]      Temperat:" + myPosition.Temperature);
                LogManager.WriteLine("[VprManager::GetPosition]      EngStat: " + myPosition.EngineStatus);
                LogManager.WriteLine("[VprManager::GetPosition]      Odometer: " + myPosition.Odometer);

                DateTime myTimeStamp = DateTime.FromFileTimeUtc(myPosition.UtcTimeOfFix);
                string strTimeStamp = myTimeStamp.Day + "/" + myTimeStamp.Month + "/" + myTimeStamp.Year + " " + myTimeStamp.Hour + ":" + myTimeStamp.Minute + ":" + myTimeStamp.Second;

                LogManager.WriteLine("[VprManager::GetPosition]      TimeStamp: " + strTimeStamp);
                // The validity that SetGPSDataIntoPosition set from the GPS data is replaced here
                // by the result of CheckPosDataValidity.
                myPosition.IsValid = CheckPosDataValidity(myPosition);
                // The previous time advances even for an invalid position, so a run of rejected
                // samples can still push later timestamps forward.
                _lPreviousUTCTimeForPosition = myPosition.UtcTimeOfFix;
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[VprManager::GetPosition] Exception " + e.Message);
                myPosition.IsValid = false;
            }
            return myPosition;
        }

        /// <summary>
        /// Copies the GPS fields and the current UTC time; a UTC time of 0 marks the position
        /// invalid, otherwise GPS.IsValid is used.
        /// </summary>
        private PositionStruct SetGPSDataIntoPosition(PositionStruct myPosition)
        {
            GpsDataStruct GPS = _myC3DateTime.ActualGPSPosition;
            myPosition.UtcTimeOfFix = _myC3DateTime.CurrentUTCTime;
            myPosition.PosLatitude = GPS.Latitude;
            myPosition.PosLongitude = GPS.Longitude;
            myPosition.PosQuality = GPS.Quality;
            myPosition.PosHeading = GPS.Heading;
            myPosition.PosGeoidalHeight = GPS.GeoidalHeight;
            if (myPosition.UtcTimeOfFix == 0)
                myPosition.IsValid = false;
            else
                myPosition.IsValid = GPS.IsValid;
            return myPosition;
        }

        private PositionStruct InsertCANDataIntoPosition(PositionStruct myPosition)
        {
            PowerStatesManager myPwr = PowerStatesManager.Instance;

            // Key-off positions report speed 0, rpm 0 and ENGOFF, while temperature and odometer
            // are still read from their VPRs.
            if (myPwr.IsKeyOn)
            {
                myPosition.EngineStatus = EngineStatus;
                myPosition.Odometer = CurrentOdometer;
                myPosition.PosSpeed = CurrentSpeed;
                myPosition.Rpm = CurrentEngineSpeed;
                myPosition.Temperature = CurrentTemperature;
            }
            else
            {
                myPosition.PosSpeed = 0;
                myPosition.Temperature = CurrentTemperature;
                myPosition.Rpm = 0;
                myPosition.EngineStatus = EngineStatusVpr.hEngineStatus.ENGOFF;
                myPosition.Odometer = CurrentOdometer;
            }
            return myPosition;
        }
    }
}
