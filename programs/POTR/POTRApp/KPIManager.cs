/*
 * Turns vehicle and driver signals into KPI messages that are queued for the modem. InitializeKPIs
 * registers named VPR counters with VPRCoordinator and groups them into KPI-* sets. Speed,
 * distance, timeout, overspeed and driver-status events push target states into the shared
 * PendingKPIs queue through EnqueueNewState, which checks each one against IsStateChangeAllowed. A
 * background thread drains that queue. Each assignment to CurrentState saves the state in the
 * registry and runs the matching Trigger* methods, which serialize a set through GetKPIData, wrap
 * it with GetFCCPString and reset the counters they report. Snapshots taken when motion starts or
 * stops are buffered and sent in place of live data when the state change is applied.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Fenvilia.Convergence.Logging;
using Fenvilia.Convergence.RegistryManager;
using Fenvilia.Convergence.VehiclePerformanceRecord;
using Microsoft.Win32;

#endregion

namespace POTRApp
{
    /// <summary>
    /// Reached only through Instance. Init registers the VPRs that the other methods look up by
    /// name, and OnApplicationActivated then subscribes to driver events and starts the queue
    /// thread. State lives in fields cached from the application's registry key, so a restart
    /// resumes the last state, the rest timer, the stop timer and the start-trip driver and
    /// odometer.
    /// </summary>
    public class KPIManager
    {
        /// <summary>
        /// Only STARTDAY, SWITCH, STARTTRIP and ENDTRIP are ever queued, loaded back from the
        /// registry and accepted by IsStateChangeAllowed. STARTTRIP, ENDTRIP and most of the
        /// remaining values also key the buffered snapshots in _preemptivelyBufferedKPIData.
        /// </summary>
        public enum StateSet
        {
            /// <summary>
            /// Zero, so a fresh field starts as "not loaded yet". GetNextState also returns it to
            /// mean there is nothing to process.
            /// </summary>
            UNKNOWN = 0,
            STARTDAY,
            SWITCH,
            STARTTRIP,
            ENDTRIP,
            SERVICE,
            TOTAL,
            FILL,
            DRAIN,
            LEVEL,
            MAXSPEED,
            IDLING,
            WEIGHT
        };

        /// <summary>
        /// Created on first use by Instance.
        /// </summary>
        static private KPIManager _instance = null;

        /// <summary>
        /// OnServiceDistantEvent compares the event's Distance argument with this value before it
        /// sets its one-time flag.
        /// </summary>
        private const long ServiceDistanceThreshold = 2500;
        /// <summary>
        /// Attempt count passed to the modem queue for vpr-set messages: service, total, fill,
        /// drain, level, max speed, idling, weight and the reboot resend. Start-day, switch and
        /// trip messages use the overload without a count.
        /// </summary>
        private const int NumberOfSendingAttempt = 2;
        /*Time for calculate yellow average and max values for over speeding condition*/
        private Timer timerOverSpeed;
        /// <summary>
        /// Time of the last start-day, switch or trip KPI, in the same 100-nanosecond ticks as
        /// C3DateTime.CurrentUTCTime. A value of 0 means no commit since start, and
        /// GetAdjustedKPITimes then falls back to a 1-second period.
        /// </summary>
        private long _UTCTimeOfLastKPI = 0;
        /// <summary>
        /// Cycles through 0 to 7. It is sent as DrvActCngSeq in every header and advances only when
        /// a VPR_TRIGGER_DRIVER_ACTIVITY_CHANGED request is serialized.
        /// </summary>
        private int _DrvActCngSeq = 0;
        /// <summary>
        /// Each list names the VPRs that one trigger resets after sending. InitializeKPIs fills
        /// them, and the SW list receives a copy of the ST names.
        /// </summary>
        private List<string> _kpiSDRelatedList = new List<string>();
        private List<string> _kpiSWRelatedList = new List<string>();
        private List<string> _kpiSTRelatedList = new List<string>();
        private List<string> _kpiETRelatedList = new List<string>();
        private List<string> _kpiSERVICERelatedList = new List<string>();
        private List<string> _kpiFILLRelatedList = new List<string>();
        private List<string> _kpiDRAINRelatedList = new List<string>();
        private List<string> _kpiMAXSPEEDRelatedList = new List<string>();
        private List<string> _kpiIDLINGRelatedList = new List<string>();
        /// <summary>
        /// Set by the first service-distance event below ServiceDistanceThreshold. Once set, later
        /// events leave it unchanged.
        /// </summary>
        private bool _bIsServiceDistantFirstSend = false;
        /// <summary>
        /// Tank level captured at the first zero-speed event of a stop during a trip. A value of -1
        /// means nothing was captured, and the ENDTRIP transition then reads the live FuelTankLevel
        /// instead.
        /// </summary>
        private long FuelLevelAtEndTripTemp = -1;
        /// <summary>
        /// Set when the ENDTRIP transition stores the end-of-trip level, and cleared on STARTTRIP.
        /// While it is set and the key is off, a signal timeout resets FuelTankLevel.
        /// </summary>
        private bool _mustResetLevel = false;

        // OverSpeed Period.
        private int OverSpeedSavingTime = 30000;
        /// <summary>
        /// Returned by IsResetKPINeeded. When true, a configuration update resets every KPI-* set.
        /// </summary>
        private bool _kpiCausingResetOnCfgUpdate = false;
        /// <summary>
        /// Cached state. It stays UNKNOWN until the CurrentState getter loads it from the registry.
        /// </summary>
        private StateSet _currentState = StateSet.UNKNOWN;
        /// <summary>
        /// Caches for StartRestingTime and StartStopTime. Null means the value is not yet read from
        /// the registry, and "0" means no time is recorded.
        /// </summary>
        private string _startRestingTime = null;
        private string _startStopTime = null;
        /// <summary>
        /// Serialized KPI bodies captured early, keyed by the state whose trigger will send them. A
        /// trigger that finds its key sends the snapshot instead of reading current values. The
        /// STARTDAY, STARTTRIP, ENDTRIP and SWITCH paths clear the whole map.
        /// </summary>
        private Dictionary<StateSet, string> _preemptivelyBufferedKPIData =
            new Dictionary<StateSet, string>();

        /// <summary>
        /// Previous speed seen while in STARTDAY or ENDTRIP. The minimum value means no speed seen
        /// yet, so the very first event can't count as a move off from 0.
        /// </summary>
        private long _lastSpeed = Int64.MinValue;
        /// <summary>
        /// Last total distance reported while in STARTDAY or ENDTRIP.
        /// </summary>
        private double _lastDistance = Double.MinValue;
        /// <summary>
        /// Total distance at which start-trip distance counting was armed. A value of -1 means it
        /// is not armed, and speed events that start or stop motion also set it back to -1.
        /// </summary>
        private double _DistanceAtStartTrip = -1;
        private int _noSwitchRetryCount = 0;
        /// <summary>
        /// Registry-backed caches for LastSTDriverCode and LastSTOdometer. Null means the value is
        /// not yet loaded.
        /// </summary>
        private string _lastSTDriverCode = null;
        private string _lastSTOdometer = null;

        /// <summary>
        /// Stays -1 until IsTimeEngineOnPatched reads the registry, then holds 0 or 1.
        /// </summary>
        private short _timeEngineOnPatched = -1;

        /// <summary>
        /// When true, the speed, distance and driver-status handlers return at once. The timeout
        /// handler returns after its fuel-level step. A timer then drives OnTimerTestTick instead.
        /// </summary>
        private bool _viTesting = false;
        private Timer _viTimerTest = null;
        /// <summary>
        /// Number of test ticks so far. Only the first tick skips the start-trip trigger.
        /// </summary>
        private int _viTestStatus = 0;

        /// <summary>
        /// Runs ProcessQueueThread. EnqueueNewState replaces it when its heartbeat stalls, and
        /// OnPOTRShutdown aborts it.
        /// </summary>
        private Thread _stateManagerThread = null;
        /// <summary>
        /// Heartbeat in Environment.TickCount milliseconds, refreshed by the queue thread after
        /// each 3-second wait. A gap over 30000 makes EnqueueNewState restart the thread.
        /// </summary>
        private int _lastTimeStamp = 0;
        /// <summary>
        /// Counts queue-thread passes, so the current state is logged on every fifth pass.
        /// </summary>
        private long _counter = 0;

        private KPIManager()
        {
            // Removing the handler before adding it keeps this instance subscribed to the shutdown
            // event exactly once.
            PowerStatesManager.Instance.POTRShutdown -= OnPOTRShutdown;
            PowerStatesManager.Instance.POTRShutdown += OnPOTRShutdown;
        }

        static public KPIManager Instance
        {
            get
            {
                // No lock is taken; the first caller builds the instance and its constructor hooks
                // the shutdown event.
                if (_instance == null)
                    _instance = new KPIManager();
                return _instance;
            }
        }

        internal void Init()
        {
            InitializeKPIs();
        }


        private void OnPOTRShutdown()
        {
            // The field stays null until OnApplicationActivated runs, so a shutdown before
            // activation does nothing here.
            if (_stateManagerThread != null)
                _stateManagerThread.Abort();
        }

        internal void OnApplicationActivated(EventArgs e)
        {
            // Order matters: driver-status changes are hooked, then the heartbeat is set just
            // before the thread starts so EnqueueNewState doesn't see it as stalled, and only then
            // is a saved overspeed resent on this caller's thread.
            C3DateTime.Instance.ValidUTCTimeAvailable += OnValidUTCTime;
            InitializeKPITriggers();
            _stateManagerThread = new Thread(ProcessQueueThread);
            _stateManagerThread.IsBackground = true;
            _lastTimeStamp = Environment.TickCount;
            _stateManagerThread.Start();
            TryToResendOverSpeedKPIAfterReboot();
        }

        /// <summary>
        /// Builds each KPI-* set in blocks. New VPRs get a protocol ID, are registered with
        /// AddVPRs, are flagged Supported and are listed in the set. Names registered in an earlier
        /// block, such as DriverActivity, join later sets by name only. The *RelatedList fields
        /// record which VPRs each trigger resets after sending.
        /// </summary>
        private void InitializeKPIs()
        {
            LogManager.WriteLine("[KPIManager::InitializeKPIs]");

            Dictionary<string, VprEngine> dicVPRs = new Dictionary<string, VprEngine>();
            List<string> VPRList = new List<string>();

            VPRCoordinator vprC = VPRCoordinator.Instance;
            // Calibration thresholds handed to the VPRs that take them; the other VPRs receive
            // null.
            Dictionary<string, object> calParams = CalibrationManager.Instance.Current.ParametersThresholds;

            VprEngine vpr = null;

            // ST block: idling and fuel-change counters for the period between trips. The same
            // objects form both the KPI-ST and KPI-SW sets.
            vpr = new DurationShortIdlingNoPTOVpr(calParams);
            vpr.ID = "101";
            dicVPRs["TotalShortIdlingDuration"] = vpr;
            _kpiSTRelatedList.Add("TotalShortIdlingDuration");

            vpr = new FuelShortIdlingNoPTOVpr(calParams);
            vpr.ID = "102";
            dicVPRs["TotalShortIdlingFuel"] = vpr;
            _kpiSTRelatedList.Add("TotalShortIdlingFuel");

            vpr = new DurationIdlingPTOVpr(null);
            vpr.ID = "103";
            dicVPRs["TotalPTOIdlingDuration"] = vpr;
            _kpiSTRelatedList.Add("TotalPTOIdlingDuration");

            vpr = new FuelIdlingPTOVpr(null);
            vpr.ID = "104";
            dicVPRs["TotalPTOIdlingFuel"] = vpr;
            _kpiSTRelatedList.Add("TotalPTOIdlingFuel");

            // 145
            vpr = new DurationLongIdlingNoPTOVpr(calParams);
            vpr.ID = "145";
            dicVPRs["TotalLongIdlingDuration"] = vpr;
            _kpiSTRelatedList.Add("TotalLongIdlingDuration");

            // 146
            vpr = new FuelLongIdlingNoPTOVpr(calParams);
            vpr.ID = "146";
            dicVPRs["TotalLongIdlingFuel"] = vpr;
            _kpiSTRelatedList.Add("TotalLongIdlingFuel");

            // FuelTankLevel is in the ST and SW sets but not in _kpiSTRelatedList, so trip
            // triggers never reset it. CalculateFuelChanges and the ENDTRIP transition read it by
            // name.
            vpr = new FuelLevelVpr(calParams);
            vpr.ID = "147";
            dicVPRs["FuelTankLevel"] = vpr;

            vpr = new FuelChangeAmountVpr(calParams);
            vpr.ID = " 148";
            dicVPRs["FuelChangeAmount"] = vpr;
            _kpiSTRelatedList.Add("FuelChangeAmount");

            // AddVPRs registers the whole block. The two loops below then collect the same names
            // for two sets.
            vprC.AddVPRs(dicVPRs);
            foreach (KeyValuePair<string, VprEngine> vpritem in dicVPRs)
            {
                vpritem.Value.Supported = true;
                VPRList.Add(vpritem.Key);
            }
            vprC.PutVPRIntoVPRSet("KPI-ST", VPRList);
            VPRList.Clear();

            // This second pass builds an identical name list for KPI-SW. The copied related list
            // makes SW resets hit exactly the ST counters.
            foreach (KeyValuePair<string, VprEngine> vpritem in dicVPRs)
            {
                vpritem.Value.Supported = true;
                VPRList.Add(vpritem.Key);
            }
            foreach (string str in _kpiSTRelatedList)
                _kpiSWRelatedList.Add(str);
            vprC.PutVPRIntoVPRSet("KPI-SW", VPRList);
            // Clearing both collections starts the next block empty. The VPR objects stay
            // registered in the coordinator.
            dicVPRs.Clear();
            VPRList.Clear();

            // ET block: per-trip counters, reset when a trip starts and reported when it ends.
            // Several classes also appear in the ST block as separate instances, so the
            // between-trip and per-trip totals accumulate independently.
            vpr = new DurationEngineOnVpr(null);
            ((DurationEngineOnVpr)vpr).CurrentUM = DurationEngineOnVpr.hUnitOfMeasurement.SECONDS;
            vpr.ID = "110";
            dicVPRs["TripDuration"] = vpr;
            _kpiETRelatedList.Add("TripDuration");

            // TripDistance starts at "0". Before each end-trip message, GetKPIData overwrites it
            // with the odometer difference since the last start trip.
            vpr = new ApplicationCustomizedVpr(null);
            vpr.ID = "111";
            ((ApplicationCustomizedVpr)vpr).Value = "0";
            dicVPRs["TripDistance"] = vpr;
            _kpiETRelatedList.Add("TripDistance");

            vpr = new FuelUsedVpr(null);
            ((FuelUsedVpr)vpr).CurrentUM = FuelUsedVpr.hUnitOfMeasurement.UM_INTERNAL;
            vpr.ID = "112";
            dicVPRs["TripFuelUsed"] = vpr;
            _kpiETRelatedList.Add("TripFuelUsed");

            vpr = new NumberOfOverSpeedingEventsVpr(calParams);
            vpr.ID = "113";
            dicVPRs["TotalOverSpeedingNumberDuringTrip"] = vpr;
            _kpiETRelatedList.Add("TotalOverSpeedingNumberDuringTrip");

            vpr = new DurationOfOverSpeedingConditionVpr(calParams);
            vpr.ID = "114";
            dicVPRs["TotalOverSpeedingDurationDuringTrip"] = vpr;
            _kpiETRelatedList.Add("TotalOverSpeedingDurationDuringTrip");

            vpr = new NumberOfOverRevvingEventsVpr(calParams);
            vpr.ID = "115";
            dicVPRs["TotalOverRevvingNumberDuringTrip"] = vpr;
            _kpiETRelatedList.Add("TotalOverRevvingNumberDuringTrip");

            vpr = new DurationOfOverRevvingConditionVpr(calParams);
            vpr.ID = "116";
            dicVPRs["TotalOverRevvingDurationDuringTrip"] = vpr;
            _kpiETRelatedList.Add("TotalOverRevvingDurationDuringTrip");

            vpr = new NumberOfCoastingEventsVpr(null);
            vpr.ID = "149";
            dicVPRs["TotalCoastingNumberEventDuringTrip"] = vpr;
            _kpiETRelatedList.Add("TotalCoastingNumberEventDuringTrip");

            vpr = new DurationOfCoastingConditionVpr(null);
            vpr.ID = "150";
            dicVPRs["TotalCoastingDurationDuringTrip"] = vpr;
            _kpiETRelatedList.Add("TotalCoastingDurationDuringTrip");

            vpr = new NumberOfHarshBrakingsVpr(calParams);
            vpr.ID = "119";
            dicVPRs["TotalHarshBreakingNumberDuringTrip"] = vpr;
            _kpiETRelatedList.Add("TotalHarshBreakingNumberDuringTrip");

            vpr = new DistanceInCruiseControlVpr(null);
            vpr.ID = "120";
            dicVPRs["TotalCruiseControlDistanceDuringTrip"] = vpr;
            _kpiETRelatedList.Add("TotalCruiseControlDistanceDuringTrip");

            vpr = new DurationShortIdlingNoPTOVpr(calParams);
            vpr.ID = "151";
            dicVPRs["TotalShortIdlingDurationDuringTrip"] = vpr;
            _kpiETRelatedList.Add("TotalShortIdlingDurationDuringTrip");

            vpr = new DurationLongIdlingNoPTOVpr(calParams);
            vpr.ID = "152";
            dicVPRs["TotalLongIdlingDurationDuringTrip"] = vpr;
            _kpiETRelatedList.Add("TotalLongIdlingDurationDuringTrip");

            vpr = new DurationBelowGreenZoneVpr(calParams);
            vpr.ID = "153";
            dicVPRs["LowRPMDurationDuringTrip"] = vpr;
            _kpiETRelatedList.Add("LowRPMDurationDuringTrip");

            vpr = new DurationInGreenZoneVpr(calParams);
            vpr.ID = "154";
            dicVPRs["EcoRPMDurationDuringTrip"] = vpr;
            _kpiETRelatedList.Add("EcoRPMDurationDuringTrip");

            vpr = new DurationAboveGreenZoneVpr(calParams);
            vpr.ID = "155";
            dicVPRs["HighRPMDurationDuringTrip"] = vpr;
            _kpiETRelatedList.Add("HighRPMDurationDuringTrip");

            vpr = new NumberOfStopsVpr(null);
            vpr.ID = "156";
            dicVPRs["TotalNumberStopDuringTrip"] = vpr;
            _kpiETRelatedList.Add("TotalNumberStopDuringTrip");

            // FuelLevelTrip is a FuelLevelVpr separate from FuelTankLevel, so the end-trip set
            // carries its own instance.
            vpr = new FuelLevelVpr(calParams);
            vpr.ID = "157";
            dicVPRs["FuelLevelTrip"] = vpr;
            _kpiETRelatedList.Add("FuelLevelTrip");

            vprC.AddVPRs(dicVPRs);
            foreach (KeyValuePair<string, VprEngine> vpritem in dicVPRs)
            {
                vpritem.Value.Supported = true;
                VPRList.Add(vpritem.Key);
            }
            // KPI-ET receives the eighteen VPRs created in this block.
            vprC.PutVPRIntoVPRSet("KPI-ET", VPRList);

            // SummaryAxleWeightInstantInfo joins KPI-ET by name in a second call; it is not
            // constructed in this method.
            VPRList.Clear();
            VPRList.Add("SummaryAxleWeightInstantInfo");
            vprC.PutVPRIntoVPRSet("KPI-ET", VPRList);

            dicVPRs.Clear();
            VPRList.Clear();

            // SD block: maintenance values and total engine time for the start-of-day message.
            // None of them is on a reset list.
            vpr = new ApplicationCustomizedVpr(calParams);
            vpr.ID = "130";
            ((ApplicationCustomizedVpr)vpr).Value = "0";
            ((ApplicationCustomizedVpr)vpr).SetAttribute("um", "min");
            dicVPRs["ServiceIDNeedingMaintenance"] = vpr;

            vpr = new ApplicationCustomizedVpr(calParams);
            vpr.ID = "131";
            ((ApplicationCustomizedVpr)vpr).SetAttribute("um", "km");
            ((ApplicationCustomizedVpr)vpr).Value = "0";
            dicVPRs["DistanceToNextMaintenance"] = vpr;

            // TotalEngineTime is a DurationEngineOnVpr separate from TripDuration and counts
            // seconds. Only TriggerStartDay resets it, and only while the registry flag behind
            // IsTimeEngineOnPatched is 0.
            vpr = new DurationEngineOnVpr(null);
            ((DurationEngineOnVpr)vpr).CurrentUM = DurationEngineOnVpr.hUnitOfMeasurement.SECONDS;
            vpr.ID = "132";
            dicVPRs["TotalEngineTime"] = vpr;

            vprC.AddVPRs(dicVPRs);
            foreach (KeyValuePair<string, VprEngine> vpritem in dicVPRs)
            {
                vpritem.Value.Supported = true;
                VPRList.Add(vpritem.Key);
            }
            vprC.PutVPRIntoVPRSet("KPI-SD", VPRList);
            dicVPRs.Clear();
            VPRList.Clear();

            // DriverActivity starts from the current driver status, and OnDriverStatusChanged
            // rewrites it. Every later set includes it by name.
            vpr = new ApplicationCustomizedVpr(null);
            vpr.ID = "61";
            ((ApplicationCustomizedVpr)vpr).Value = DriverHandling.Instance.CurrentDriverStatus.ToString();
            dicVPRs["DriverActivity"] = vpr;
            _kpiSERVICERelatedList.Add("DriverActivity");

            // The two maintenance values were registered in the SD block, so they join KPI-SERVICE
            // by name. They and DriverActivity are on _kpiSERVICERelatedList, so a service message
            // resets all three.
            _kpiSERVICERelatedList.Add("DistanceToNextMaintenance");
            VPRList.Add("DistanceToNextMaintenance");

            _kpiSERVICERelatedList.Add("ServiceIDNeedingMaintenance");
            VPRList.Add("ServiceIDNeedingMaintenance");

            vprC.AddVPRs(dicVPRs);
            foreach (KeyValuePair<string, VprEngine> vpritem in dicVPRs)
            {
                vpritem.Value.Supported = true;
                VPRList.Add(vpritem.Key);
            }
            vprC.PutVPRIntoVPRSet("KPI-SERVICE", VPRList);
            dicVPRs.Clear();
            VPRList.Clear();

            // In the TOTAL set, DriverActivity is listed first, ahead of the newly created
            // TotalFuelUsed. FILL and DRAIN below follow the same pattern.
            VPRList.Add("DriverActivity");

            vpr = new TotalFuelUsedVpr(calParams);
            vpr.ID = "203";
            dicVPRs["TotalFuelUsed"] = vpr;

            vprC.AddVPRs(dicVPRs);
            foreach (KeyValuePair<string, VprEngine> vpritem in dicVPRs)
            {
                vpritem.Value.Supported = true;
                VPRList.Add(vpritem.Key);
            }
            vprC.PutVPRIntoVPRSet("KPI-TOTAL", VPRList);
            dicVPRs.Clear();
            VPRList.Clear();

            VPRList.Add("DriverActivity");

            // FuelFill and FuelDrain carry a "dl" unit attribute and are written by
            // CalculateFuelChanges. A value of "0" means no change over the threshold.
            vpr = new ApplicationCustomizedVpr(null);
            vpr.Attributes["um"] = "dl";
            vpr.ID = "204";
            dicVPRs["FuelFill"] = vpr;

            vprC.AddVPRs(dicVPRs);
            foreach (KeyValuePair<string, VprEngine> vpritem in dicVPRs)
            {
                vpritem.Value.Supported = true;
                VPRList.Add(vpritem.Key);
            }
            vprC.PutVPRIntoVPRSet("KPI-FILL", VPRList);
            dicVPRs.Clear();
            VPRList.Clear();

            VPRList.Add("DriverActivity");

            vpr = new ApplicationCustomizedVpr(null);
            vpr.Attributes["um"] = "dl";
            vpr.ID = "205";
            dicVPRs["FuelDrain"] = vpr;

            vprC.AddVPRs(dicVPRs);
            foreach (KeyValuePair<string, VprEngine> vpritem in dicVPRs)
            {
                vpritem.Value.Supported = true;
                VPRList.Add(vpritem.Key);
            }
            vprC.PutVPRIntoVPRSet("KPI-DRAIN", VPRList);
            dicVPRs.Clear();

            // Registered but in no set. It holds the tank level saved at the last end of trip, and
            // "-1" tells CalculateFuelChanges there is no reference yet.
            vpr = new ApplicationCustomizedVpr(null);
            vpr.ID = "300";
            ((ApplicationCustomizedVpr)vpr).Value = "-1";
            dicVPRs["FuelLevelAtEndTrip"] = vpr;

            vprC.AddVPRs(dicVPRs);
            dicVPRs.Clear();
            VPRList.Clear();

            // KPI-LEVEL reuses the FuelTankLevel object from the ST block.
            VPRList.Add("DriverActivity");
            VPRList.Add("FuelTankLevel");
            vprC.PutVPRIntoVPRSet("KPI-LEVEL", VPRList);
            dicVPRs.Clear();

            VPRList.Clear();
            VPRList.Add("DriverActivity");

            // MAXSPEED block: overspeed duration, peak speed and average speed. These are reset
            // when an overspeed starts and after the message is sent, and SaveOverSpeedInformation
            // mirrors them to the registry.
            vpr = new DurationOfOverSpeedingConditionVpr(null);
            vpr.ID = "207";
            dicVPRs["DurationOfOverSpeeding"] = vpr;
            _kpiMAXSPEEDRelatedList.Add("DurationOfOverSpeeding");

            vpr = new MaxSpeedVpr(calParams);
            vpr.ID = "167";
            dicVPRs["MaxSpeedInOverspeed"] = vpr;
            _kpiMAXSPEEDRelatedList.Add("MaxSpeedInOverspeed");

            vpr = new AverageSpeedVpr(calParams);
            vpr.ID = "209";
            dicVPRs["AverageSpeed"] = vpr;
            _kpiMAXSPEEDRelatedList.Add("AverageSpeed");

            vprC.AddVPRs(dicVPRs);
            foreach (KeyValuePair<string, VprEngine> vpritem in dicVPRs)
            {
                vpritem.Value.Supported = true;
                VPRList.Add(vpritem.Key);
            }
            vprC.PutVPRIntoVPRSet("KPI-MAXSPEED", VPRList);
            dicVPRs.Clear();
            VPRList.Clear();

            VPRList.Add("DriverActivity");

            // IDLING block: idling duration, PTO duration and idling fuel, reset after each idling
            // message.
            vpr = new DurationIdlingVpr(calParams);
            vpr.ID = "210";
            dicVPRs["IdlingDuration"] = vpr;
            _kpiIDLINGRelatedList.Add("IdlingDuration");

            vpr = new DurationPTOVpr(calParams);
            vpr.ID = "211";
            dicVPRs["PTODuration"] = vpr;
            _kpiIDLINGRelatedList.Add("PTODuration");

            vpr = new FuelIdlingVpr(calParams);
            vpr.ID = "212";
            dicVPRs["TotalFuelIdling"] = vpr;
            _kpiIDLINGRelatedList.Add("TotalFuelIdling");

            vprC.AddVPRs(dicVPRs);
            foreach (KeyValuePair<string, VprEngine> vpritem in dicVPRs)
            {
                vpritem.Value.Supported = true;
                VPRList.Add(vpritem.Key);
            }
            vprC.PutVPRIntoVPRSet("KPI-IDLING", VPRList);
            dicVPRs.Clear();
            VPRList.Clear();


            // KPI-WEIGHT holds only names registered elsewhere, so no VPR is created for it.
            VPRList.Add("DriverActivity");
            VPRList.Add("SummaryAxleWeightInstantInfo");

            vprC.PutVPRIntoVPRSet("KPI-WEIGHT", VPRList);
            dicVPRs.Clear();

            // KPI info
            KPITriggersInfoVpr vprInfo = new KPITriggersInfoVpr(calParams);

            // KPITriggersInfo raises the motion, timeout, overspeed and service events; its
            // handlers feed EnqueueNewState and the overspeed timer. It joins no set, and
            // ResetKPIInfoTriggers resets it after each message.
            vprInfo.SpeedEvent += OnSpeedEvent;
            vprInfo.DistanceEvent += OnDistanceEvent;
            vprInfo.SignalTimeoutEvent += OnSignalTimeoutEvent;
            vprInfo.StartOfOverSpeedingEvent += OnStartOfOverSpeedingEvent;
            vprInfo.EndOfOverSpeedingEvent += OnEndOfOverSpeedingEvent;
            vprInfo.ServiceDistanceEvent += OnServiceDistantEvent;

            // Registered under this name so ResetKPIInfoTriggers and the CurrentState setter can
            // fetch it.
            dicVPRs["KPITriggersInfo"] = vprInfo;
            vprC.AddVPRs(dicVPRs);
        }

        /// <summary>
        /// Hooks driver-status changes. In test mode only, it also starts a timer that first fires
        /// after 30 s and then every 60 s.
        /// </summary>
        private void InitializeKPITriggers()
        {
            DriverHandling.Instance.DriverStatusChanged += OnDriverStatusChanged;

            LogManager.WriteLine("[KPIManager::InitializeKPITriggers] _  _______ _____  _____ _             _           _ ");
            LogManager.WriteLine("[KPIManager::InitializeKPITriggers]| |/ /  __ \\_   _|/ ____| |           | |         | |");
            LogManager.WriteLine("[KPIManager::InitializeKPITriggers]| ' /| |__) || | | (___ | |_ __ _ _ __| |_ ___  __| |");
            LogManager.WriteLine("[KPIManager::InitializeKPITriggers]|  < |  ___/ | |  \\___ \\| __/ _` | '__| __/ _ \\/ _` |");
            LogManager.WriteLine("[KPIManager::InitializeKPITriggers]| . \\| |    _| |_ ____) | || (_| | |  | ||  __/ (_| |");
            LogManager.WriteLine("[KPIManager::InitializeKPITriggers]|_|\\_\\_|   |_____|_____/ \\__\\__,_|_|   \\__\\___|\\__,_|");

            // The test timer is the only caller of OnTimerTestTick.
            if (_viTesting)
                _viTimerTest = new Timer(OnTimerTestTick, null, 30000, 60000);

        }

        /// <summary>
        /// Test cycle: the first tick only resets the ST values. Each later tick first sends a
        /// start-trip KPI, so the ST counters in each message cover the time since the previous
        /// tick.
        /// </summary>
        private void OnTimerTestTick(object sender)
        {
            LogManager.WriteLine("[KPIManager::OnTimerTestTick] Trigger TEST!");
            if (_viTestStatus != 0)
            {
                TriggerStartTrip(StateSet.UNKNOWN, StateSet.UNKNOWN);
            }
            ResetKPIValues("ST-TEST", _kpiSTRelatedList);
            _viTestStatus++;
        }

        /// <summary>
        /// Puts the current driver ID into SegmentDriverCode for one serialization and returns the
        /// previous value for ResumeSegmentDriverCode. Returns null when the VPR is not registered,
        /// which makes the resume do nothing.
        /// </summary>
        private string PatchSegmentDriverCode()
        {
            ApplicationCustomizedVpr objVPRSegmentCode = (ApplicationCustomizedVpr)VPRCoordinator.Instance.GetVPR("SegmentDriverCode");
            if (objVPRSegmentCode != null)
            {
                String oldValue = ((VprEngine)objVPRSegmentCode).Value;
                ((VprEngine)objVPRSegmentCode).Value = DriverHandling.Instance.CurrentDriverID;
                LogManager.WriteLine("[KPIManager::PatchSegmentDriverCode] SegmentDriverCode patched to " + ((VprEngine)objVPRSegmentCode).Value);
                return oldValue;
            }
            return null;
        }

        /// <summary>
        /// Restores the value saved by PatchSegmentDriverCode. A null argument leaves the patched
        /// ID in place.
        /// </summary>
        private void ResumeSegmentDriverCode(string val)
        {
            ApplicationCustomizedVpr objVPRSegmentCode = (ApplicationCustomizedVpr)VPRCoordinator.Instance.GetVPR("SegmentDriverCode");
            if (objVPRSegmentCode != null && val != null)
            {
                ((VprEngine)objVPRSegmentCode).Value = val;
                LogManager.WriteLine("[KPIManager::ResumeSegmentDriverCode] SegmentDriverCode resumed to " + val);
            }

        }
        /// <summary>
        /// Builds the header attributes (time, GPS position, language, start, duration, sequence
        /// and progId) and serializes the VPR set for the trigger. Returns null without a valid
        /// clock or GPS fix. It doesn't commit the KPI time, so preemptive snapshots can call it
        /// without moving the next duration's start; each call still advances progId, snapshots
        /// included.
        /// </summary>
        public String GetKPIData(hTriggerId ID)
        {
            LogManager.WriteLine("[KPIManager::GetKPIData] Trigger ID: " + ID);
            Dictionary<string, string> dicAdditionalProperties = new Dictionary<string, string>();

            long startTimeOfKPI;
            long duration;
            long utcTimeOfKPI;
            // start is the last committed KPI time and duration is the whole seconds since then;
            // GetAdjustedKPITimes supplies both.
            if (!GetAdjustedKPITimes(out startTimeOfKPI, out duration, out utcTimeOfKPI))
            {
                LogManager.WriteLine("[KPIManager::GetKPIData] Unable to retrieve correct KPI timings. KPI skipped.");
                return null;
            }

            // Every KPI needs a valid fix. Without one, callers get null, so nothing is sent or
            // buffered.
            GpsDataStruct gpsPos = C3DateTime.Instance.ActualGPSPosition;
            if (!gpsPos.IsValid)
            {
                LogManager.WriteLine("[KPIManager::GetKPIData] Unable to retrieve valid GPS data.");
                return null;
            }
            
            dicAdditionalProperties["eventTrigger"] = ((int)ID).ToString();
            dicAdditionalProperties["gmt"] = XMLApplicationProtocol.Instance.FormatDateToSend(utcTimeOfKPI);
            dicAdditionalProperties["x"] = gpsPos.Latitude.ToString(CultureInfo.InvariantCulture.NumberFormat);
            dicAdditionalProperties["y"] = gpsPos.Longitude.ToString(CultureInfo.InvariantCulture.NumberFormat);
            // Altitude and heading are added only when the fix quality is 1.
            if (gpsPos.Quality == 1)
            {
                dicAdditionalProperties["a"] = ((int)gpsPos.GeoidalHeight).ToString(CultureInfo.InvariantCulture.NumberFormat);
                dicAdditionalProperties["h"] = gpsPos.Heading.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
            dicAdditionalProperties["gps"] = gpsPos.Quality.ToString();

            dicAdditionalProperties["language"] = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

            dicAdditionalProperties["start"] = XMLApplicationProtocol.Instance.FormatDateToSend(startTimeOfKPI);
            // Start trip, end trip, start day and switch report the seconds since the last
            // committed KPI. The other listed triggers are point-in-time and report 0, and any
            // unlisted ID gets no duration attribute.
            switch (ID)
            {
                case hTriggerId.KPI_TRIGGER_START_TRIP:
                case hTriggerId.KPI_TRIGGER_END_TRIP:
                case hTriggerId.KPI_TRIGGER_START_DAY:
                case hTriggerId.KPI_TRIGGER_SWITCH:
                    dicAdditionalProperties["duration"] = duration.ToString();
                    break;
                case hTriggerId.KPI_TRIGGER_SERVICE:
                case hTriggerId.KPI_TRIGGER_TOTAL:
                case hTriggerId.KPI_TRIGGER_FILL:
                case hTriggerId.KPI_TRIGGER_DRAIN:
                case hTriggerId.KPI_TRIGGER_LEVEL:
                case hTriggerId.KPI_TRIGGER_MAX_SPEED:
                case hTriggerId.KPI_TRIGGER_IDLING:
                case hTriggerId.KPI_TRIGGER_WEIGHT:
                    dicAdditionalProperties["duration"] = "0";
                    break;
            }

            // The sequence is sent before it advances. A driver-activity request sent at 7 carries
            // 7 and leaves 0 for the next message.
            dicAdditionalProperties["DrvActCngSeq"] = _DrvActCngSeq.ToString();
            if (ID == hTriggerId.VPR_TRIGGER_DRIVER_ACTIVITY_CHANGED)
                _DrvActCngSeq = (_DrvActCngSeq + 1) % 8;

            long lngTotalVehicleVPRCounter = 0;
            VprEngine vprInt = null;
            // progId is TotalVehicleVPRCounter plus one, written back so the next message gets the
            // following number. Without that VPR there is no progId. If the stored value doesn't
            // parse, the counter restarts from 0, and the message and VPR both carry 1.
            if ((vprInt = VPRCoordinator.Instance.GetVPR("TotalVehicleVPRCounter")) != null)
            {
                try
                {
                    lngTotalVehicleVPRCounter = Int64.Parse(vprInt.Value);
                }
                catch
                {
                    LogManager.WriteLine("[KPIManager::GetKPIData] Exception parsing current TotalVehicleVPRCounter value.");
                    dicAdditionalProperties["progId"] = "0";
                }
                lngTotalVehicleVPRCounter = lngTotalVehicleVPRCounter + 1;
                vprInt.Value = lngTotalVehicleVPRCounter.ToString(CultureInfo.InvariantCulture);
                dicAdditionalProperties["progId"] = vprInt.Value;
            }

            string strXMLContent = string.Empty;

            // An iddDisabled value of "1" switches the serializer from PRINT_ALWAYS to
            // PRINT_IF_NOT_EMPTY.
            int iddDisabled = 0;
            if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.iddDisabled == "1")
                iddDisabled = 1;
            VprEngine.IdPrintType idPrint = VprEngine.IdPrintType.PRINT_ALWAYS;
            if (iddDisabled == 1)
                idPrint = VprEngine.IdPrintType.PRINT_IF_NOT_EMPTY;

            // Waits while TotalVehicleDistance is paused, with at most three 500 ms sleeps (1.5
            // s), then serializes anyway. A missing VPR skips the wait.
            TotalVehicleDistanceVpr objTotalVehicleDistanceVpr = (TotalVehicleDistanceVpr)VPRCoordinator.Instance.GetVPR("TotalVehicleDistance");
            for (int iAttempt = 0; iAttempt < 3; iAttempt++)
            {
                if (objTotalVehicleDistanceVpr == null || objTotalVehicleDistanceVpr.Paused == false)
                    break;
                Thread.Sleep(500);
            }
            switch (ID)
            {
                case hTriggerId.KPI_TRIGGER_START_DAY:
                    strXMLContent = VPRCoordinator.Instance.XmlSerialize(dicAdditionalProperties, "KPI-SD", true, false, idPrint);
                    break;
                case hTriggerId.KPI_TRIGGER_SWITCH:
                    strXMLContent = VPRCoordinator.Instance.XmlSerialize(dicAdditionalProperties, "KPI-SW", true, false, idPrint);
                    break;
                case hTriggerId.KPI_TRIGGER_START_TRIP:
                    // Start trip stores the driver code and odometer through registry-backed
                    // properties, so the matching end-trip message can use them even after a
                    // restart.
                    ApplicationCustomizedVpr objVPRNextDriverCode = (ApplicationCustomizedVpr)VPRCoordinator.Instance.GetVPR("NextDriverCode");
                    if (objVPRNextDriverCode != null)
                        LastSTDriverCode = ((VprEngine)objVPRNextDriverCode).Value;
                    // The odometer is stored as invariant-culture text so the end-trip case can
                    // read it back with int.Parse.
                    LastSTOdometer = VprManager.Instance.CurrentOdometer.ToString(CultureInfo.InvariantCulture);
                    strXMLContent = VPRCoordinator.Instance.XmlSerialize(dicAdditionalProperties, "KPI-ST", true, false, idPrint);
                    break;
                case hTriggerId.KPI_TRIGGER_END_TRIP:
                    // End trip serializes with the driver code recorded at start trip in
                    // NextDriverCode, then puts the current value back.
                    objVPRNextDriverCode = (ApplicationCustomizedVpr)VPRCoordinator.Instance.GetVPR("NextDriverCode");
                    string strTmp = ((VprEngine)objVPRNextDriverCode).Value;
                    ((VprEngine)objVPRNextDriverCode).Value = LastSTDriverCode;
                    ApplicationCustomizedVpr objVPRmyDistance = (ApplicationCustomizedVpr)VPRCoordinator.Instance.GetVPR("TripDistance");
                    // TripDistance becomes the current odometer minus the start-trip odometer,
                    // e.g. 120532 - 120450 = 82. When the stored value is 0 or doesn't parse as an
                    // int, the VPR keeps its own value.
                    int KpiSTOdometer = 0;
                    try
                    {
                        KpiSTOdometer = int.Parse(LastSTOdometer);
                    }
                    catch { }
                    if (KpiSTOdometer > 0)
                        ((VprEngine)objVPRmyDistance).Value =
                            (VprManager.Instance.CurrentOdometer - KpiSTOdometer).ToString(CultureInfo.InvariantCulture);
                    strXMLContent = VPRCoordinator.Instance.XmlSerialize(dicAdditionalProperties, "KPI-ET", true, false, idPrint);
                    ((VprEngine)objVPRNextDriverCode).Value = strTmp;
                    break;
                case hTriggerId.KPI_TRIGGER_SERVICE:
                    // The remaining sets are serialized with SegmentDriverCode set to the current
                    // driver ID, then restored.
                    string oldstr = PatchSegmentDriverCode();
                    strXMLContent = VPRCoordinator.Instance.XmlSerialize(dicAdditionalProperties, "KPI-SERVICE", true, false, idPrint);
                    ResumeSegmentDriverCode(oldstr);
                    break;
                case hTriggerId.KPI_TRIGGER_TOTAL:
                    string oldstr2 = PatchSegmentDriverCode();
                    strXMLContent = VPRCoordinator.Instance.XmlSerialize(dicAdditionalProperties, "KPI-TOTAL", true, false, idPrint);
                    ResumeSegmentDriverCode(oldstr2);
                    break;
                case hTriggerId.KPI_TRIGGER_FILL:
                    string oldstr3 = PatchSegmentDriverCode();
                    strXMLContent = VPRCoordinator.Instance.XmlSerialize(dicAdditionalProperties, "KPI-FILL", true, false, idPrint);
                    ResumeSegmentDriverCode(oldstr3);
                    break;
                case hTriggerId.KPI_TRIGGER_DRAIN:
                    string oldstr4 = PatchSegmentDriverCode();
                    strXMLContent = VPRCoordinator.Instance.XmlSerialize(dicAdditionalProperties, "KPI-DRAIN", true, false, idPrint);
                    ResumeSegmentDriverCode(oldstr4);
                    break;
                case hTriggerId.KPI_TRIGGER_LEVEL:
                    string oldstr5 = PatchSegmentDriverCode();
                    strXMLContent = VPRCoordinator.Instance.XmlSerialize(dicAdditionalProperties, "KPI-LEVEL", true, false, idPrint);
                    ResumeSegmentDriverCode(oldstr5);
                    break;
                case hTriggerId.KPI_TRIGGER_MAX_SPEED:
                    string oldstr6 = PatchSegmentDriverCode();
                    strXMLContent = VPRCoordinator.Instance.XmlSerialize(dicAdditionalProperties, "KPI-MAXSPEED", true, false, idPrint);
                    ResumeSegmentDriverCode(oldstr6);
                    break;
                case hTriggerId.KPI_TRIGGER_IDLING:
                    string oldstr7 = PatchSegmentDriverCode();
                    strXMLContent = VPRCoordinator.Instance.XmlSerialize(dicAdditionalProperties, "KPI-IDLING", true, false, idPrint);
                    ResumeSegmentDriverCode(oldstr7);
                    break;
                case hTriggerId.KPI_TRIGGER_WEIGHT:
                    string oldstr8 = PatchSegmentDriverCode();
                    strXMLContent = VPRCoordinator.Instance.XmlSerialize(dicAdditionalProperties, "KPI-WEIGHT", true, false, idPrint);
                    ResumeSegmentDriverCode(oldstr8);
                    break;
            }
            // Empty when ID has no case above, such as VPR_TRIGGER_DRIVER_ACTIVITY_CHANGED, after
            // the sequence and progId have still advanced.
            return strXMLContent;
        }

        /// <summary>
        /// Resets the KPITriggersInfo VPR; does nothing if it is not registered.
        /// </summary>
        private void ResetKPIInfoTriggers()
        {
            LogManager.WriteLine("[KPIManager::ResetKPIInfoTriggers] Resetting KPI Info triggers...");
            KPITriggersInfoVpr vprInfo = (KPITriggersInfoVpr)VPRCoordinator.Instance.GetVPR("KPITriggersInfo");
            if (vprInfo != null)
                vprInfo.Reset();
        }

        /// <summary>
        /// Resets each listed VPR that the coordinator knows and logs the names. Unknown names are
        /// skipped, and an empty list only logs.
        /// </summary>
        private void ResetKPIValues(string reason, List<string> kpisToReset)
        {
            LogManager.WriteLine("[KPIManager::ResetKPIValues] Reason: " + reason);
            StringBuilder strbKPIReset = new StringBuilder();
            VPRCoordinator vprC = VPRCoordinator.Instance;
            VprEngine vprToReset = null;

            foreach (string vprName in kpisToReset)
            {
                if ((vprToReset = vprC.GetVPR(vprName)) != null)
                {
                    strbKPIReset.Append(vprToReset.Name + "/");
                    vprToReset.Reset();
                }
            }

            if (strbKPIReset.Length > 0)
                LogManager.WriteLine("[KPIManager::ResetKPIValues] Resetting " + strbKPIReset.ToString() + "...");
            else
                LogManager.WriteLine("[KPIManager::ResetKPIValues] No KPI to reset.");
        }

        //Use utcTimeOfKPI as the time of commit
        private void CommitKPI()
        {
            // Only the start-day, switch and trip triggers commit, so their durations run from one
            // such message to the next; other messages leave this mark alone. A clock reading 0
            // stored here makes the next call fall back to a 1-second period.
            long localUtcTimeOfKPI = C3DateTime.Instance.CurrentUTCTime;

            _UTCTimeOfLastKPI = localUtcTimeOfKPI;
        }

        /// <summary>
        /// Times are in 100-ns ticks, with 10,000,000 ticks per second. Example: a commit at T and
        /// now T + 1,800,000,000 give a duration of 180. With no commit yet, duration is 1 and
        /// start is now minus 10,000,000. Returns false with zeros when the clock reads 0, when
        /// time has gone backwards (negative duration), or when start is not positive.
        /// </summary>
        public bool GetAdjustedKPITimes(out long startTimeOfKPI, out long duration, out long utcTimeOfKPI)
        {
            utcTimeOfKPI = C3DateTime.Instance.CurrentUTCTime;
            if (utcTimeOfKPI == 0)
            {
                startTimeOfKPI = 0;
                duration = 0;
                LogManager.WriteLine("[VprManager::GetAdjustedKPITimes] Invalid data: utcTimeOfKPI=0.");
                return false;
            }

            if (_UTCTimeOfLastKPI != 0)
            {
                startTimeOfKPI = _UTCTimeOfLastKPI;
                duration = (utcTimeOfKPI - startTimeOfKPI) / 10000000;
            }
            else
            {
                duration = 1;// 1 second
                startTimeOfKPI = utcTimeOfKPI - duration * 10000000;
            }

            //	lngValidityDuration check
            if ((duration < 0) || (startTimeOfKPI <= 0))
            {
                LogManager.WriteLine("[KPIManager::GetAdjustedKPITimes] Invalid data: startTimeOfKPI="+startTimeOfKPI+"; duration=" + duration + ".");
                startTimeOfKPI = 0;
                duration = 0;
                return false;
            }

            return true;
        }


        /// <summary>
        /// Wraps a serialized body in an FCCP root with protocol version, device ID and software
        /// version. isKPI1 true selects a vpr-set child (service, total, fill, drain, level, max
        /// speed, idling, weight); false selects kpi-set (start day, switch, trips). Returns an
        /// empty string for empty input or when writing throws.
        /// </summary>
        private string GetFCCPString(string kpi, bool isKPI1)
        {
            LogManager.WriteLine("[KPIManager::GetFCCPString] ");
            string strResult = null;
            // Every caller treats the empty result as nothing to send.
            if (kpi == null || kpi == String.Empty)
                return String.Empty;
            try
            {
                Activation obj = Activation.Instance;
                StringBuilder str = new StringBuilder();
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = false;
                settings.IndentChars = "    ";
                // Force UTF8 instead of Activation.Instance.Cultureinfo
                settings.Encoding = Encoding.UTF8;
                XmlWriter textWriter = XmlWriter.Create(str, settings);
                try
                {
                    // The declaration is written by hand so it names utf-8.
                    textWriter.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
                    textWriter.WriteStartElement("FCCP");
                    textWriter.WriteAttributeString("ver", "1.0");
                    textWriter.WriteAttributeString("deviceId", ModemManager.DeviceID);
                    textWriter.WriteAttributeString("swVer", obj.SWVerInfo);
                    if (isKPI1)
                        textWriter.WriteStartElement("vpr-set");
                    else
                        textWriter.WriteStartElement("kpi-set");
                    // WriteRaw copies the body unchanged, so it must already be well-formed XML.
                    // The two WriteEndElement calls close the set element and then FCCP.
                    textWriter.WriteRaw(kpi);
                    textWriter.WriteEndElement();
                    textWriter.WriteEndElement();
                    textWriter.Flush();
                    textWriter.Close();
                    strResult = str.ToString();
                }
                finally
                {
                    if (textWriter != null)
                    {
                        ((IDisposable)textWriter).Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.WriteLine(string.Format("[KPIManager::GetFCCPString] Exception while serializing data: {0}", e.Message));
                // A writer exception yields an empty string, so the message is dropped instead of
                // being sent half-written.
                strResult = "";
            }

            return strResult;
        }

        /// <summary>
        /// A 0/1 flag backed by the registry, read once and then cached; only the stored string "1"
        /// counts as set. The setter writes only when the value changes, and any value other than 1
        /// is stored as "0".
        /// </summary>
        private short IsTimeEngineOnPatched
        {
            get
            {
                if (_timeEngineOnPatched < 0)
                {
                    object value = new object();
                    RegistryMgr.ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "TimeEngineOnPatched", out value);

                    if (value != null && !string.IsNullOrEmpty((string)value) && (string)value == "1")
                        _timeEngineOnPatched = 1;
                    else
                        _timeEngineOnPatched = 0;
                }

                return _timeEngineOnPatched;
            }
            set
            {
                // Comparing through the getter loads the cached value first, so an unchanged value
                // causes no registry write.
                if (IsTimeEngineOnPatched == value)
                    return;
                string writeMe = "0";
                if (value == 1)
                    writeMe = "1";
                RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "TimeEngineOnPatched", writeMe);
                _timeEngineOnPatched = value;
            }
        }

        /// <summary>
        /// While the registry flag is 0, resets TotalEngineTime and sets the flag, so later start
        /// days keep accumulating engine time. Then sends the KPI-SD set in a kpi-set envelope.
        /// </summary>
        private void TriggerStartDay(StateSet prevState, StateSet currState)
        {
            if (IsTimeEngineOnPatched == 0)
            {
                DurationEngineOnVpr vprTotalEngineTime =
                    (DurationEngineOnVpr)VPRCoordinator.Instance.GetVPR("TotalEngineTime");
                if (vprTotalEngineTime != null)
                {
                    vprTotalEngineTime.Reset();
                    IsTimeEngineOnPatched = 1;
                }
            }
            string strXMLData = GetKPIData(hTriggerId.KPI_TRIGGER_START_DAY);

            // The commit happens even when GetKPIData returned null, so the next duration starts
            // from now either way.
            CommitKPI();

            strXMLData = GetFCCPString(strXMLData, false);

            if (!string.IsNullOrEmpty(strXMLData))
            {
                LogManager.WriteLine("[KPIManager::TriggerStartDay]  _____ _             _   _____              ");
                LogManager.WriteLine("[KPIManager::TriggerStartDay] / ____| |           | | |  __ \\             ");
                LogManager.WriteLine("[KPIManager::TriggerStartDay]| (___ | |_ __ _ _ __| |_| |  | | __ _ _   _ ");
                LogManager.WriteLine("[KPIManager::TriggerStartDay] \\___ \\| __/ _` | '__| __| |  | |/ _` | | | |");
                LogManager.WriteLine("[KPIManager::TriggerStartDay] ____) | || (_| | |  | |_| |__| | (_| | |_| |");
                LogManager.WriteLine("[KPIManager::TriggerStartDay]|_____/ \\__\\__,_|_|   \\__|_____/ \\__,_|\\__, |");
                LogManager.WriteLine("[KPIManager::TriggerStartDay]                                        __/ |");
                LogManager.WriteLine("[KPIManager::TriggerStartDay]                                       |___/ ");

                ModemManager.PutStringIntoSendQueue(strXMLData, "cdr", "fleet_client");
            }

            // KPITriggersInfo is reset on every path, including when nothing was sent.
            ResetKPIInfoTriggers();
        }

        /// <summary>
        /// Sends the KPI-SW set from live values, then resets the SW and ST counters so the next
        /// driver's period starts from zero.
        /// </summary>
        private void TriggerSwitch(StateSet prevState, StateSet currState)
        {
            string strXMLData = GetKPIData(hTriggerId.KPI_TRIGGER_SWITCH);

            CommitKPI();

            strXMLData = GetFCCPString(strXMLData, false);

            // Cleared after serializing, so the switch message uses live values and no snapshot
            // from before the switch can be sent later.
            _preemptivelyBufferedKPIData.Clear();

            LogManager.WriteLine("[KPIManager::TriggerSwitch]  ____         __  __  _____ _      ");
            LogManager.WriteLine("[KPIManager::TriggerSwitch] |  _ \\       / _|/ _|/ ____| |     ");
            LogManager.WriteLine("[KPIManager::TriggerSwitch] | |_) |_   _| |_| |_| |    | |_ __ ");
            LogManager.WriteLine("[KPIManager::TriggerSwitch] |  _ <| | | |  _|  _| |    | | '__|");
            LogManager.WriteLine("[KPIManager::TriggerSwitch] | |_) | |_| | | | | | |____| | |   ");
            LogManager.WriteLine("[KPIManager::TriggerSwitch] |____/ \\__,_|_| |_|  \\_____|_|_|   ");

            if (!string.IsNullOrEmpty(strXMLData))
            {
                LogManager.WriteLine("[KPIManager::TriggerSwitch]  _____         _ _       _     ");
                LogManager.WriteLine("[KPIManager::TriggerSwitch] / ____|       (_) |     | |    ");
                LogManager.WriteLine("[KPIManager::TriggerSwitch]| (_____      ___| |_ ___| |__  ");
                LogManager.WriteLine("[KPIManager::TriggerSwitch] \\___ \\ \\ /\\ / / | __/ __| '_ \\ ");
                LogManager.WriteLine("[KPIManager::TriggerSwitch] ____) \\ V  V /| | || (__| | | |");
                LogManager.WriteLine("[KPIManager::TriggerSwitch]|_____/ \\_/\\_/ |_|\\__\\___|_| |_|");

                ModemManager.PutStringIntoSendQueue(strXMLData, "cdr", "fleet_client");
            }

            // _kpiSWRelatedList holds a copy of the ST names, so both calls reset the same VPRs;
            // the second call finds them already reset.
            ResetKPIValues("SW", _kpiSWRelatedList);
            ResetKPIValues("ST", _kpiSTRelatedList);

            ResetKPIInfoTriggers();
        }

        /// <summary>
        /// Prefers the snapshot taken when a speed or distance event saw motion begin, so the
        /// message shows the ST counters as they were at that moment. Without a snapshot, it reads
        /// current values now.
        /// </summary>
        private void TriggerStartTrip(StateSet prevState, StateSet currState)
        {
            string strXMLData = null;
            if (!_preemptivelyBufferedKPIData.TryGetValue(StateSet.STARTTRIP, out strXMLData))
                strXMLData = GetKPIData(hTriggerId.KPI_TRIGGER_START_TRIP);
            else
            {
                LogManager.WriteLine("[KPIManager::TriggerStartTrip]  _    _          ____         __  __ ");
                LogManager.WriteLine("[KPIManager::TriggerStartTrip] | |  | |        |  _ \\       / _|/ _|");
                LogManager.WriteLine("[KPIManager::TriggerStartTrip] | |  | |___  ___| |_) |_   _| |_| |_ ");
                LogManager.WriteLine("[KPIManager::TriggerStartTrip] | |  | / __|/ _ \\  _ <| | | |  _|  _|");
                LogManager.WriteLine("[KPIManager::TriggerStartTrip] | |__| \\__ \\  __/ |_) | |_| | | | |  ");
                LogManager.WriteLine("[KPIManager::TriggerStartTrip]  \\____/|___/\\___|____/ \\__,_|_| |_|  ");
            }

            // The commit uses the present time even for a buffered body, so the next duration
            // starts at the transition.
            CommitKPI();

            if (!string.IsNullOrEmpty(strXMLData))
                strXMLData = GetFCCPString(strXMLData, false);

            if (!string.IsNullOrEmpty(strXMLData))
            {
                LogManager.WriteLine("[KPIManager::TriggerStartTrip]  _____ _             _ _______   _       ");
                LogManager.WriteLine("[KPIManager::TriggerStartTrip] / ____| |           | |__   __| (_)      ");
                LogManager.WriteLine("[KPIManager::TriggerStartTrip]| (___ | |_ __ _ _ __| |_ | |_ __ _ _ __  ");
                LogManager.WriteLine("[KPIManager::TriggerStartTrip] \\___ \\| __/ _` | '__| __|| | '__| | '_ \\ ");
                LogManager.WriteLine("[KPIManager::TriggerStartTrip] ____) | || (_| | |  | |_ | | |  | | |_) |");
                LogManager.WriteLine("[KPIManager::TriggerStartTrip]|_____/ \\__\\__,_|_|   \\__||_|_|  |_| .__/ ");
                LogManager.WriteLine("[KPIManager::TriggerStartTrip]                                   | |    ");
                LogManager.WriteLine("[KPIManager::TriggerStartTrip]                                   |_|    ");

                ModemManager.PutStringIntoSendQueue(strXMLData, "cdr", "fleet_client");
            }

            // Per-trip counters start from zero with each trip, and the next end trip reports
            // them.
            ResetKPIValues("ET", _kpiETRelatedList);
        }

        /// <summary>
        /// Prefers the snapshot taken at the first zero-speed event of the stop, so the per-trip
        /// values exclude the waiting time before ENDTRIP was queued.
        /// </summary>
        private void TriggerEndTrip(StateSet prevState, StateSet currState)
        {
            string strXMLData = null;
            if (!_preemptivelyBufferedKPIData.TryGetValue(StateSet.ENDTRIP, out strXMLData))
                strXMLData = GetKPIData(hTriggerId.KPI_TRIGGER_END_TRIP);
            else
            {
                LogManager.WriteLine("[KPIManager::TriggerEndTrip]  _    _          ____         __  __ ");
                LogManager.WriteLine("[KPIManager::TriggerEndTrip] | |  | |        |  _ \\       / _|/ _|");
                LogManager.WriteLine("[KPIManager::TriggerEndTrip] | |  | |___  ___| |_) |_   _| |_| |_ ");
                LogManager.WriteLine("[KPIManager::TriggerEndTrip] | |  | / __|/ _ \\  _ <| | | |  _|  _|");
                LogManager.WriteLine("[KPIManager::TriggerEndTrip] | |__| \\__ \\  __/ |_) | |_| | | | |  ");
                LogManager.WriteLine("[KPIManager::TriggerEndTrip]  \\____/|___/\\___|____/ \\__,_|_| |_|  ");
            }

            // Commits now, so the next start-trip duration covers the stop between trips.
            CommitKPI();

            if (!string.IsNullOrEmpty(strXMLData))
                strXMLData = GetFCCPString(strXMLData, false);

            if (!string.IsNullOrEmpty(strXMLData))
            {
                LogManager.WriteLine("[KPIManager::TriggerEndTrip] ______           _ _______   _       ");
                LogManager.WriteLine("[KPIManager::TriggerEndTrip]|  ____|         | |__   __| (_)      ");
                LogManager.WriteLine("[KPIManager::TriggerEndTrip]| |__   _ __   __| |  | |_ __ _ _ __  ");
                LogManager.WriteLine("[KPIManager::TriggerEndTrip]|  __| | '_ \\ / _` |  | | '__| | '_ \\ ");
                LogManager.WriteLine("[KPIManager::TriggerEndTrip]| |____| | | | (_| |  | | |  | | |_) |");
                LogManager.WriteLine("[KPIManager::TriggerEndTrip]|______|_| |_|\\__,_|  |_|_|  |_| .__/ ");
                LogManager.WriteLine("[KPIManager::TriggerEndTrip]                               | |    ");
                LogManager.WriteLine("[KPIManager::TriggerEndTrip]                               |_|    ");

                ModemManager.PutStringIntoSendQueue(strXMLData, "cdr", "fleet_client");
            }

            // Between-trip counters restart at each end of trip, so the next start-trip message
            // covers only the stop.
            ResetKPIValues("ST", _kpiSTRelatedList);
            ResetKPIValues("SW", _kpiSWRelatedList);
            ResetKPIInfoTriggers();
        }

        /// <summary>
        /// Sends KPI-SERVICE in a vpr-set envelope. The KPI time mark is untouched, so trip
        /// durations still run from the previous trip message. Afterwards DriverActivity and the
        /// two maintenance values are reset.
        /// </summary>
        private void TriggerService()
        {
            string strXMLData = null;

            strXMLData = GetKPIData(hTriggerId.KPI_TRIGGER_SERVICE);

            //Don't CommitKPI();

            if (!string.IsNullOrEmpty(strXMLData))
                strXMLData = GetFCCPString(strXMLData, true);

            if (!string.IsNullOrEmpty(strXMLData))
            {
                LogManager.WriteLine("[KPIManager::TriggerService] SERVICE!!!!");
                // Queued with NumberOfSendingAttempt attempts.
                ModemManager.PutStringIntoSendQueue(strXMLData, "cdr", "fleet_client", NumberOfSendingAttempt);
            }

            ResetKPIValues("SERVICE", _kpiSERVICERelatedList);
            ResetKPIInfoTriggers();
        }

        /// <summary>
        /// Sends the buffered or live KPI-TOTAL set without moving the KPI time mark.
        /// </summary>
        private void TriggerTotal()
        {
            string strXMLData = null;
            if (!_preemptivelyBufferedKPIData.TryGetValue(StateSet.TOTAL, out strXMLData))
                strXMLData = GetKPIData(hTriggerId.KPI_TRIGGER_TOTAL);
            else
            {
                LogManager.WriteLine("[KPIManager::TriggerTotal] USE BUFFER!");
            }

            //Don't CommitKPI();
            if (!string.IsNullOrEmpty(strXMLData))
                strXMLData = GetFCCPString(strXMLData, true);

            if (!string.IsNullOrEmpty(strXMLData))
            {
                LogManager.WriteLine("[KPIManager::TriggerTotal] TOTAL!!!!");
                ModemManager.PutStringIntoSendQueue(strXMLData, "cdr", "fleet_client", NumberOfSendingAttempt);
            }

            // Nothing is reset, so TotalFuelUsed keeps accumulating across messages.
            ResetKPIInfoTriggers();
        }

        /// <summary>
        /// Without a snapshot, it recomputes fuel changes and sends only when FuelFill is not "0".
        /// A snapshot is sent as it is, because it was buffered only when a fill was found.
        /// </summary>
        private void TriggerFill()
        {
            string strXMLData = null;
            if (!_preemptivelyBufferedKPIData.TryGetValue(StateSet.FILL, out strXMLData))
            {
                // Recomputing overwrites FuelFill and FuelDrain from the saved end-of-trip level.
                CalculateFuelChanges();

                ApplicationCustomizedVpr objVPRfille = (ApplicationCustomizedVpr)VPRCoordinator.Instance.GetVPR("FuelFill");
                if (objVPRfille != null && (((VprEngine)objVPRfille).Value != "0"))
                {
                    strXMLData = GetKPIData(hTriggerId.KPI_TRIGGER_FILL);
                    LogManager.WriteLine("[KPIManager::TriggerFill]" + "BUFFER NOT LOADED, TAKE ACTUAL DATA");
                }
                else
                {
                    LogManager.WriteLine("[KPIManager::TriggerFill] FILL dont go over threshold");
                    // Returns before the reset calls, so KPITriggersInfo is left as it is on this
                    // path.
                    return;
                }

            }
            else
            {
                LogManager.WriteLine("[KPIManager::TriggerFill] USE BUFFER!");
            }
            //Don't CommitKPI();

            if (!string.IsNullOrEmpty(strXMLData))
                strXMLData = GetFCCPString(strXMLData, true);

            if (!string.IsNullOrEmpty(strXMLData))
            {
                LogManager.WriteLine("[KPIManager::TriggerFill] FILL!!!!");
                ModemManager.PutStringIntoSendQueue(strXMLData, "cdr", "fleet_client", NumberOfSendingAttempt);
            }

            ResetKPIValues("FILL", _kpiFILLRelatedList);
            ResetKPIInfoTriggers();
        }
        /// <summary>
        /// Same flow as TriggerFill, for FuelDrain: without a snapshot, it recomputes and sends
        /// only a non-zero drain.
        /// </summary>
        private void TriggerDrain()
        {
            string strXMLData = null;
            if (!_preemptivelyBufferedKPIData.TryGetValue(StateSet.DRAIN, out strXMLData))
            {
                CalculateFuelChanges();

                ApplicationCustomizedVpr objVPrDrain = (ApplicationCustomizedVpr)VPRCoordinator.Instance.GetVPR("FuelDrain");
                if (objVPrDrain != null && (((VprEngine)objVPrDrain).Value != "0"))
                {
                    strXMLData = GetKPIData(hTriggerId.KPI_TRIGGER_DRAIN);
                    LogManager.WriteLine("[KPIManager::TriggerDrain] BUFFER NOT LOADED; TAKE ACTUAL DATA!");
                }
                else
                {
                    LogManager.WriteLine("[KPIManager::TriggerDrain] DRAIN dont go over threshold");
                    return;
                }
            }
            else
            {
                LogManager.WriteLine("[KPIManager::TriggerDrain] USE BUFFER!");
            }

            if (!string.IsNullOrEmpty(strXMLData))
                strXMLData = GetFCCPString(strXMLData, true);

            if (!string.IsNullOrEmpty(strXMLData))
            {
                LogManager.WriteLine("[KPIManager::TriggerDrain] DRAIN!!!!");
                ModemManager.PutStringIntoSendQueue(strXMLData, "cdr", "fleet_client", NumberOfSendingAttempt);
            }

            ResetKPIValues("DRAIN", _kpiDRAINRelatedList);
            ResetKPIInfoTriggers();
        }
        //Level
        private void TriggerLevel()
        {
            // Sends the KPI-LEVEL set, buffered or live. FuelTankLevel is not reset here; only the
            // key-off signal timeout after an end of trip resets it.
            string strXMLData = null;
            if (!_preemptivelyBufferedKPIData.TryGetValue(StateSet.LEVEL, out strXMLData))
                strXMLData = GetKPIData(hTriggerId.KPI_TRIGGER_LEVEL);
            else
            {
                LogManager.WriteLine("[KPIManager::TriggerLevel] USE BUFFER!");
            }

            //Don't CommitKPI();
            if (!string.IsNullOrEmpty(strXMLData))
                strXMLData = GetFCCPString(strXMLData, true);

            if (!string.IsNullOrEmpty(strXMLData))
            {
                LogManager.WriteLine("[KPIManager::TriggerLevel] LEVEL!!!!");
                ModemManager.PutStringIntoSendQueue(strXMLData, "cdr", "fleet_client", NumberOfSendingAttempt);
            }

            ResetKPIInfoTriggers();
        }

        //MaxSpeed
        private void TriggerMaxSpeed()
        {
            // Always reads live values, because overspeed episodes are never buffered.
            // OnEndOfOverSpeedingEvent is its caller.
            string strXMLData = null;

            strXMLData = GetKPIData(hTriggerId.KPI_TRIGGER_MAX_SPEED);

            //Don't CommitKPI();

            if (!string.IsNullOrEmpty(strXMLData))
                strXMLData = GetFCCPString(strXMLData, true);

            if (!string.IsNullOrEmpty(strXMLData))
            {
                LogManager.WriteLine("[KPIManager::TriggerMaxSpeed] MAX SPEED!!!!");
                ModemManager.PutStringIntoSendQueue(strXMLData, "cdr", "fleet_client", NumberOfSendingAttempt);
            }

            // Resetting after the send clears the values that SaveOverSpeedInformation would
            // otherwise keep mirroring.
            ResetKPIValues("MAXSPEED", _kpiMAXSPEEDRelatedList);
            ResetKPIInfoTriggers();
        }

        //Idling
        private void TriggerIdling()
        {
            // Sends the buffered or live KPI-IDLING set, then resets its three counters.
            string strXMLData = null;

            if (!_preemptivelyBufferedKPIData.TryGetValue(StateSet.IDLING, out strXMLData))
                strXMLData = GetKPIData(hTriggerId.KPI_TRIGGER_IDLING);
            else
            {
                LogManager.WriteLine("[KPIManager::TriggerIdling] USE BUFFER!");
            }
            //Don't CommitKPI();

            if (!string.IsNullOrEmpty(strXMLData))
                strXMLData = GetFCCPString(strXMLData, true);

            if (!string.IsNullOrEmpty(strXMLData))
            {
                LogManager.WriteLine("[KPIManager::TriggerIdling] IDLING!!!!");
                ModemManager.PutStringIntoSendQueue(strXMLData, "cdr", "fleet_client", NumberOfSendingAttempt);
            }

            ResetKPIValues("IDLING", _kpiIDLINGRelatedList);
            ResetKPIInfoTriggers();
        }

        /// <summary>
        /// Sends KPI-WEIGHT, buffered or live, with no reset, because it holds no VPR of its own.
        /// </summary>
        private void TriggerWeight()
        {
            string strXMLData = null;
            if (!_preemptivelyBufferedKPIData.TryGetValue(StateSet.WEIGHT, out strXMLData))
                strXMLData = GetKPIData(hTriggerId.KPI_TRIGGER_WEIGHT);
            else
            {
                LogManager.WriteLine("[KPIManager::TriggerWeight] USE BUFFER!");
            }
            //Don't CommitKPI();

            if (!string.IsNullOrEmpty(strXMLData))
                strXMLData = GetFCCPString(strXMLData, true);

            if (!string.IsNullOrEmpty(strXMLData))
            {
                LogManager.WriteLine("[KPIManager::TriggerWeight] WEIGHT!!!!");
                ModemManager.PutStringIntoSendQueue(strXMLData, "cdr", "fleet_client", NumberOfSendingAttempt);
            }

            ResetKPIInfoTriggers();
        }

        /// <summary>
        /// Loads the state from the registry on first read and runs the KPI triggers on each
        /// applied change. Both accessors lock the instance; Monitor locks are re-entrant, so the
        /// getter can call the setter.
        /// </summary>
        private StateSet CurrentState
        {
            get
            {
                lock (this)
                {
                    if (_currentState == StateSet.UNKNOWN)
                    {
                        object o = null;
                        RegistryMgr.ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "KPIState", out o);

                        // With no stored state, assigning STARTDAY through the setter saves it and
                        // sends the start-day KPIs on the calling thread.
                        if (o == null)
                        {
                            CurrentState = StateSet.STARTDAY;
                        }
                        else
                        {
                            string str = string.Empty;
                            try
                            {
                                str = ((string)o);
                            }
                            catch (Exception e)
                            {
                                LogManager.WriteLine("[KPIManager::CurrentState] Exception retrieving KPIState from registry: " + e.Message);
                                str = string.Empty;
                            }
                            // Only the four queued states are recognized. Anything else falls back
                            // to STARTDAY the same way.
                            switch (str)
                            {
                                case "STARTDAY":
                                    _currentState = StateSet.STARTDAY;
                                    break;
                                case "SWITCH":
                                    _currentState = StateSet.SWITCH;
                                    break;
                                case "STARTTRIP":
                                    _currentState = StateSet.STARTTRIP;
                                    break;
                                case "ENDTRIP":
                                    _currentState = StateSet.ENDTRIP;
                                    break;
                                default:
                                    CurrentState = StateSet.STARTDAY;
                                    LogManager.WriteLine("[KPIManager::CurrentState] Error retrieving KPIState from registry; setting to STARTDAY.");
                                    break;
                            }
                        }
                    }
                }
                return _currentState;
            }
            set
            {
                lock (this)
                {
                    // Applies when the state is not loaded yet, when it changes, or when STARTDAY
                    // repeats. The UNKNOWN test comes first, so the getter is not re-entered while
                    // it is assigning its own fallback.
                    if (_currentState == StateSet.UNKNOWN || value != CurrentState || (value == StateSet.STARTDAY && CurrentState == StateSet.STARTDAY))
                    {
                        StateSet prevState = _currentState;
                        // The new state is saved before the triggers run, so a restart during
                        // sending resumes in the new state.
                        RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "KPIState", value.ToString());
                        _currentState = value;
                        LogManager.WriteLine("[KPIManager::CurrentState] ** SWITCHING FROM " + prevState.ToString() + " TO " + value.ToString() + "...");
                        switch (value)
                        {
                            // Start of day sends the day, total and level messages, then drops all
                            // snapshots.
                            case StateSet.STARTDAY:
                                TriggerStartDay(prevState, _currentState);
                                TriggerTotal();
                                TriggerLevel();
                                _preemptivelyBufferedKPIData.Clear();
                                break;

                            // Start trip clears _mustResetLevel, so a key-off timeout no longer
                            // resets the tank level. Fill and drain send only when over the
                            // threshold.
                            case StateSet.STARTTRIP:
                                TriggerStartTrip(prevState, _currentState);
                                _mustResetLevel = false;
                                TriggerFill();
                                TriggerDrain();
                                TriggerTotal();
                                TriggerIdling();
                                // Weight is sent only when SummaryAxleWeightInstantInfo has a
                                // non-empty value.
                                SummaryAxleWeightInstantInfoVpr weightvpr = (SummaryAxleWeightInstantInfoVpr)VPRCoordinator.Instance.GetVPR("SummaryAxleWeightInstantInfo");
                                if (!string.IsNullOrEmpty(weightvpr.Value))
                                {
                                    TriggerWeight();
                                }

                                _preemptivelyBufferedKPIData.Clear();
                                break;

                            case StateSet.SWITCH:
                                TriggerSwitch(prevState, _currentState);
                                break;

                            // Stores the end-of-trip tank level, preferring the value captured at
                            // the first stop, and arms the key-off level reset. Any exception here
                            // is logged.
                            case StateSet.ENDTRIP:
                                try
                                {
                                    ApplicationCustomizedVpr objvprFuleLevelAtEndTrip = (ApplicationCustomizedVpr)VPRCoordinator.Instance.GetVPR("FuelLevelAtEndTrip");
                                    if (FuelLevelAtEndTripTemp < 0)
                                    {
                                        FuelLevelAtEndTripTemp = Int64.Parse(((FuelLevelVpr)VPRCoordinator.Instance.GetVPR("FuelTankLevel")).Value);
                                    }
                                    ((VprEngine)objvprFuleLevelAtEndTrip).Value = FuelLevelAtEndTripTemp.ToString();
                                    // Writes all VPRs, including the new FuelLevelAtEndTrip, to
                                    // the data-store file.
                                    VPRCoordinator.Instance.SaveVPRs(@"\POTR\VPR_DS.xml");
                                    _mustResetLevel = true;
                                }
                                catch
                                {
                                    LogManager.WriteLine("[KPIManager::CurrentState] Exception on FuelLevelAtEndTrip calculation");
                                }
                                // The end-trip messages are sent even if the level step above
                                // failed.
                                TriggerEndTrip(prevState, _currentState);
                                TriggerTotal();
                                TriggerLevel();
                                _preemptivelyBufferedKPIData.Clear();
                                break;
                        }

                        // Every applied transition ends by resetting KPITriggersInfo.
                        KPITriggersInfoVpr vpr = (KPITriggersInfoVpr)VPRCoordinator.Instance.GetVPR("KPITriggersInfo");
                        if (vpr != null)
                            vpr.Reset();
                    }
                }

            }
        }

        /// <summary>
        /// Driver code captured at start trip and backed by the registry. With nothing stored, the
        /// first read stores and returns "".
        /// </summary>
        private string LastSTDriverCode
        {
            get
            {
                lock (this)
                {
                    if (_lastSTDriverCode == null)
                    {
                        object o = null;
                        RegistryMgr.ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "LastSTDriverCode", out o);

                        if (o == null)
                        {
                            LastSTDriverCode = String.Empty;
                        }
                        else
                        {
                            string str = string.Empty;
                            try
                            {
                                str = ((string)o);
                            }
                            catch (Exception e)
                            {
                                LogManager.WriteLine("[KPIManager::LastSTDriverCode] Exception retrieving LastSTDriverCode from registry: " + e.Message);
                                str = string.Empty;
                            }
                            _lastSTDriverCode = str;
                        }
                    }
                    return _lastSTDriverCode;
                }
            }
            set
            {
                lock (this)
                {
                    // Null assignments are ignored, and an unchanged value is not rewritten.
                    if (value != null && _lastSTDriverCode != value)
                    {
                        RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "LastSTDriverCode", value);
                        _lastSTDriverCode = value;
                    }
                }
            }
        }

        /// <summary>
        /// Start-trip odometer text backed by the registry. With nothing stored, the first read
        /// stores and returns "0", which the end-trip case treats as "don't compute TripDistance".
        /// </summary>
        private string LastSTOdometer
        {
            get
            {
                lock (this)
                {
                    if (_lastSTOdometer == null)
                    {
                        object o = null;
                        RegistryMgr.ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "LastSTOdometer", out o);

                        if (o == null)
                        {
                            LastSTOdometer = "0";
                        }
                        else
                        {
                            string str = "0";
                            try
                            {
                                str = ((string)o);
                            }
                            catch (Exception e)
                            {
                                LogManager.WriteLine("[KPIManager::LastSTOdometer] Exception retrieving LastSTOdometer from registry: " + e.Message);
                                str = "0";
                            }
                            _lastSTOdometer = str;
                        }
                    }
                    return _lastSTOdometer;
                }
            }
            set
            {
                lock (this)
                {
                    if (value != null && _lastSTOdometer != value)
                    {
                        RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "LastSTOdometer", value);
                        _lastSTOdometer = value;
                    }
                }
            }
        }

        /// <summary>
        /// Checks the request against the last queued state, or the current state when the queue is
        /// empty, and adds implied steps. Leaving STARTTRIP for STARTDAY or SWITCH first queues
        /// ENDTRIP, and SWITCH always has a STARTDAY appended. Example: from STARTTRIP, a SWITCH
        /// request queues ENDTRIP, SWITCH, STARTDAY.
        /// </summary>
        private void EnqueueNewState(StateSet nextState)
        {
            bool bDoNotIncludeState = false;
            lock (PendingKPIs.Instance)
            {
                // Reading CurrentState can load it from the registry, which may itself send
                // start-day KPIs.
                StateSet currentState = CurrentState;
                if (PendingKPIs.Instance.Count > 0)
                    currentState = PendingKPIs.Instance.LastPendingKPI;
                bool bIsStateChangeAllowed = IsStateChangeAllowed(currentState, nextState);
                if (bIsStateChangeAllowed)
                {
                    LogManager.WriteLine("[KPIManager::EnqueueNewState] Change to " + nextState.ToString() + " allowed.");
                    // The ENDTRIP is inserted ahead of the requested state, so the trip is closed
                    // before the day or driver changes.
                    if (currentState == StateSet.STARTTRIP)
                    {
                        if (nextState == StateSet.STARTDAY)
                        {
                            LogManager.WriteLine("[KPIManager::EnqueueNewState] Auto-inserting ENDTRIP...");
                            PendingKPIs.Instance.Add(StateSet.ENDTRIP);
                        }
                        else if (nextState == StateSet.SWITCH)
                        {
                            LogManager.WriteLine("[KPIManager::EnqueueNewState] Auto-inserting ENDTRIP...");
                            PendingKPIs.Instance.Add(StateSet.ENDTRIP);
                        }
                    }
                    else if (currentState == StateSet.SWITCH)
                    {
                        // SWITCH after SWITCH queues STARTDAY in place of the second SWITCH. With
                        // the append below, the queue gains STARTDAY twice.
                        if (nextState == StateSet.SWITCH)
                        {
                            LogManager.WriteLine("[KPIManager::EnqueueNewState] Auto-inserting STARTDAY...");
                            PendingKPIs.Instance.Add(StateSet.STARTDAY);
                            bDoNotIncludeState = true;
                        }
                    }
                }
                else
                {
                    LogManager.WriteLine("[KPIManager::EnqueueNewState] Cannot move from " + currentState.ToString() + " to " + nextState.ToString() + ".");
                    LogManager.WriteLine("[KPIManager::EnqueueNewState] _   _       _____         _ _       _     ");
                    LogManager.WriteLine("[KPIManager::EnqueueNewState]| \\ | |     / ____|       (_) |     | |    ");
                    LogManager.WriteLine("[KPIManager::EnqueueNewState]|  \\| | ___| (_____      ___| |_ ___| |__  ");
                    LogManager.WriteLine("[KPIManager::EnqueueNewState]| . ` |/ _ \\\\___ \\ \\ /\\ / / | __/ __| '_ \\ ");
                    LogManager.WriteLine("[KPIManager::EnqueueNewState]| |\\  | (_) |___) \\ V  V /| | || (__| | | |");
                    LogManager.WriteLine("[KPIManager::EnqueueNewState]|_| \\_|\\___/_____/ \\_/\\_/ |_|\\__\\___|_| |_|");

                    bDoNotIncludeState = true;
                }

                // Refused requests and the SWITCH-after-SWITCH case are not added themselves.
                if (!bDoNotIncludeState)
                {
                    LogManager.WriteLine("[KPIManager::EnqueueNewState] Inserting " + nextState.ToString() + "...");
                    PendingKPIs.Instance.Add(nextState);
                }

                // Appended even when the SWITCH itself was refused.
                if (nextState == StateSet.SWITCH)
                {
                    LogManager.WriteLine("[KPIManager::EnqueueNewState] Auto-inserting STARTDAY...");
                    PendingKPIs.Instance.Add(StateSet.STARTDAY);
                }
            }
            // Runs outside the queue lock. The queue thread refreshes _lastTimeStamp every 3 s, so
            // more than 30000 ms without a refresh counts as a stall, and the thread is aborted
            // and replaced.
            if (Environment.TickCount - _lastTimeStamp > 30000)
            {
                if (_stateManagerThread != null)
                {
                    _stateManagerThread.Abort();
                    LogManager.WriteLine("[KPIManager::EnqueueNewState] Queue processing thread seems stalled...");
                }
                _stateManagerThread = new Thread(ProcessQueueThread);
                _stateManagerThread.IsBackground = true;
                _lastTimeStamp = Environment.TickCount;
                _stateManagerThread.Start();
                LogManager.WriteLine("[KPIManager::EnqueueNewState] Queue processing thread recovered!");
            }
        }

        private bool ArePendingKPIPresent()
        {
            if (PendingKPIs.Instance.Count > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Looks at the head without removing it. UNKNOWN means an empty queue or no valid
        /// date-time, and it ends the processing loop.
        /// </summary>
        private StateSet GetNextState()
        {
            int cnt = 0;
            StateSet result;
            lock (PendingKPIs.Instance)
            {
                cnt = PendingKPIs.Instance.Count;
                if (cnt <= 0)
                    return StateSet.UNKNOWN;
                // An invalid date-time pauses processing but leaves the queue intact.
                if (C3DateTime.Instance.DateTimeSource == hDateTimeSource.NOT_VALID)
                {
                    LogManager.WriteLine("[KPIManager::GetNextState] DateTime not valid. KPI queue processing delayed!");
                    return StateSet.UNKNOWN;
                }
                result = PendingKPIs.Instance.NextPendingKPI;
            }
            return result;
        }

        /// <summary>
        /// Called only after the head's transition has been applied.
        /// </summary>
        private void RemoveNextState()
        {
            lock (PendingKPIs.Instance)
            {
                PendingKPIs.Instance.RemoveNextPendingKPI();
            }
        }

        /// <summary>
        /// Allowed moves: STARTDAY to STARTDAY, STARTTRIP or SWITCH; SWITCH to STARTDAY or SWITCH;
        /// STARTTRIP to STARTDAY, ENDTRIP or SWITCH; ENDTRIP to STARTTRIP, SWITCH or STARTDAY.
        /// Everything else is refused, including any move from UNKNOWN. So ENDTRIP is accepted only
        /// after STARTTRIP, and a trip can't start straight after SWITCH.
        /// </summary>
        private bool IsStateChangeAllowed(StateSet prevState, StateSet nextState)
        {
            bool bIsChangeAllowed = false;
            switch (prevState)
            {
                case StateSet.STARTDAY:
                    switch (nextState)
                    {
                        case StateSet.STARTDAY:
                            bIsChangeAllowed = true;
                            break;
                        case StateSet.STARTTRIP:
                            bIsChangeAllowed = true;
                            break;
                        case StateSet.SWITCH:
                            bIsChangeAllowed = true;
                            break;
                    }
                    break;
                case StateSet.SWITCH:
                    switch (nextState)
                    {
                        case StateSet.STARTDAY:
                            bIsChangeAllowed = true;
                            break;
                        case StateSet.SWITCH:
                            bIsChangeAllowed = true;
                            break;
                    }
                    break;
                case StateSet.STARTTRIP:
                    switch (nextState)
                    {
                        case StateSet.STARTDAY:
                            bIsChangeAllowed = true;
                            break;
                        case StateSet.ENDTRIP:
                            bIsChangeAllowed = true;
                            break;
                        case StateSet.SWITCH:
                            bIsChangeAllowed = true;
                            break;
                    }
                    break;
                case StateSet.ENDTRIP:
                    switch (nextState)
                    {
                        case StateSet.STARTTRIP:
                            bIsChangeAllowed = true;
                            break;
                        case StateSet.SWITCH:
                            bIsChangeAllowed = true;
                            break;
                        case StateSet.STARTDAY:
                            bIsChangeAllowed = true;
                            break;
                    }
                    break;
            }

            return bIsChangeAllowed;
        }

        /// <summary>
        /// Loops while the application is activated and wakes every 3 s. Pending states are applied
        /// only while the date-time source is at least UP_SECONDS. Each state is applied by
        /// assigning CurrentState, which sends its KPIs, and is then removed. Exceptions are logged
        /// and the loop goes on.
        /// </summary>
        private void ProcessQueueThread()
        {
            while (Activation.Instance.IsActivated)
            {
                try
                {
                    lock (PendingKPIs.Instance)
                    {
                        // This only logs; the inner loop below checks the time source itself.
                        if (ArePendingKPIPresent() && C3DateTime.Instance.DateTimeSource < hDateTimeSource.UP_SECONDS)
                        {
                            LogManager.WriteLine("[KPIManager::ProcessQueueThread] Move to next state delayed due to time unavailability!");
                        }
                        // EnqueueNewState always queues STARTDAY behind SWITCH, so sitting in
                        // SWITCH with an empty queue is completed here by clearing the rest clock
                        // and queuing STARTDAY.
                        if (!ArePendingKPIPresent() && CurrentState == StateSet.SWITCH)
                        {
                            LogManager.WriteLine("[KPIManager::ProcessQueueThread] Recovery...!");
                            StartRestingTime = "0";
                            EnqueueNewState(StateSet.STARTDAY);
                        }
                    }

                    StateSet nextState = StateSet.UNKNOWN;
                    // The time source is checked again before each state, so processing pauses
                    // partway through the queue if time becomes unavailable.
                    while (C3DateTime.Instance.DateTimeSource >= hDateTimeSource.UP_SECONDS && (nextState = GetNextState()) != StateSet.UNKNOWN)
                    {
                        PendingKPIs.Instance.PrintPendingKPIs();
                        bool bMustRemoveState = false;
                        // If the driver has rested for the minimum daily period and is now doing
                        // something else, STARTDAY is applied first. The queued state stays at the
                        // head and is applied on the next pass, once the cleared rest clock makes
                        // this test false.
                        if (nextState != StateSet.STARTDAY && IsNonRestingActivityAfterMinDailyRestPeriod())
                        {
                            nextState = StateSet.STARTDAY;
                            StartRestingTime = "0";
                        }
                        else
                            bMustRemoveState = true;
                        LogManager.WriteLine("[KPIManager::ProcessQueueThread] Switching to " + nextState.ToString() + "...");
                        // Assigning the state sends its KPIs synchronously on this thread.
                        CurrentState = nextState;
                        if (bMustRemoveState)
                            RemoveNextState();

                        PendingKPIs.Instance.PrintPendingKPIs();
                    }
                }
                catch (Exception e)
                {
                    LogManager.WriteLine("[KPIManager::ProcessQueueThread] Exception: " + e.Message);
                }
                // Joining the current thread with a timeout just waits 3000 ms. EnqueueNewState
                // watches the heartbeat refreshed after it.
                Thread.CurrentThread.Join(3000);
                _lastTimeStamp = Environment.TickCount;
                // At 3 s per pass, the state is logged about every 15 s.
                if (_counter % 5 == 0)
                    LogManager.WriteLine("[KPIManager::ProcessQueueThread] Current state: " + CurrentState.ToString());
                _counter++;
            }
        }

        /// <summary>
        /// With the key off after an end of trip, resets FuelTankLevel, and any failure is ignored.
        /// The timeout is then handled as a speed of 0.
        /// </summary>
        private void OnSignalTimeoutEvent(KPITriggersInfoVpr sender)
        {
            try
            {
                if (!PowerStatesManager.Instance.IsKeyOn && _mustResetLevel == true)
                {
                    LogManager.WriteLine("[KPIManager::OnSignalTimeoutEvent] Reset Fuel Level");
                    VPRCoordinator.Instance.GetVPR("FuelTankLevel").Reset();
                }
            }
            catch { }
            if (_viTesting)
                return;

            // A speed of 0 can start the end-trip stop timer or drop start-trip snapshots.
            OnSpeedEvent(sender, 0);
        }

        /// <summary>
        /// Outside a trip, motion is detected from speed. A move off from 0 that stays below
        /// StartTripSpeed takes snapshots, a return to 0 drops them, and reaching the threshold
        /// queues STARTTRIP. Example with threshold 5: speeds 0, 3, 6 take snapshots at 3 and queue
        /// at 6, so TriggerStartTrip sends the values from 3; a jump from 0 straight to 6 takes
        /// none. During a trip, a long enough stop queues ENDTRIP.
        /// </summary>
        private void OnSpeedEvent(KPITriggersInfoVpr sender, int speed)
        {
            if (_viTesting)
                return;
            if (CurrentState == StateSet.STARTDAY ||
                CurrentState == StateSet.ENDTRIP)
            {
                // Defaults to 1 when calibration has no StartTripSpeed or it doesn't parse.
                long startTripSpeed = 1;
                object objSpeed = null;
                if (CalibrationManager.Instance.Current.ParametersThresholds.TryGetValue("StartTripSpeed", out objSpeed))
                {
                    try
                    {
                        startTripSpeed = long.Parse((string)objSpeed);
                    }
                    catch { }
                }

                // Each snapshot is taken only when its key is missing, so the first move off since
                // the last clear is the one reported. Distance counting is disarmed so it re-arms
                // from here.
                if (_lastSpeed == 0 && speed > 0 && speed < startTripSpeed)
                {
                    _DistanceAtStartTrip = -1;
                    String str;
                    if (!_preemptivelyBufferedKPIData.ContainsKey(StateSet.STARTTRIP))
                    {
                        str = GetKPIData(hTriggerId.KPI_TRIGGER_START_TRIP);
                        if (!String.IsNullOrEmpty(str))
                        {
                            _preemptivelyBufferedKPIData[StateSet.STARTTRIP] = str;
                            LogManager.WriteLine("[KPIManager::OnSpeedEvent] Speed: " + speed + " (>0) km/h.");
                            LogManager.WriteLine("[KPIManager::OnSpeedEvent]  ____         __  __ _____ _______ ");
                            LogManager.WriteLine("[KPIManager::OnSpeedEvent] |  _ \\       / _|/ _/ ____|__   __|");
                            LogManager.WriteLine("[KPIManager::OnSpeedEvent] | |_) |_   _| |_| || (___    | |   ");
                            LogManager.WriteLine("[KPIManager::OnSpeedEvent] |  _ <| | | |  _|  _\\___ \\   | |   ");
                            LogManager.WriteLine("[KPIManager::OnSpeedEvent] | |_) | |_| | | | | ____) |  | |   ");
                            LogManager.WriteLine("[KPIManager::OnSpeedEvent] |____/ \\__,_|_| |_||_____/   |_|   ");
                        }
                    }

                    // Fill and drain are buffered only when a change over the threshold is found
                    // at this moment.
                    CalculateFuelChanges();
                    ApplicationCustomizedVpr objVPRfille = (ApplicationCustomizedVpr)VPRCoordinator.Instance.GetVPR("FuelFill");
                    ApplicationCustomizedVpr objVPrDrain = (ApplicationCustomizedVpr)VPRCoordinator.Instance.GetVPR("FuelDrain");

                    if (objVPRfille != null && (((VprEngine)objVPRfille).Value != "0"))
                    {
                        if (!_preemptivelyBufferedKPIData.ContainsKey(StateSet.FILL))
                        {
                            str = GetKPIData(hTriggerId.KPI_TRIGGER_FILL);
                            if (!String.IsNullOrEmpty(str))
                                _preemptivelyBufferedKPIData[StateSet.FILL] = str;
                        }
                    }
                    if (objVPrDrain != null && ((VprEngine)objVPrDrain).Value != "0")
                    {
                        if (!_preemptivelyBufferedKPIData.ContainsKey(StateSet.DRAIN))
                        {
                            str = GetKPIData(hTriggerId.KPI_TRIGGER_DRAIN);
                            if (!String.IsNullOrEmpty(str))
                                _preemptivelyBufferedKPIData[StateSet.DRAIN] = str;
                        }
                    }
                    // Total, idling and weight are buffered whenever missing; TriggerWeight later
                    // sends the weight snapshot only if the weight VPR has a value.
                    if (!_preemptivelyBufferedKPIData.ContainsKey(StateSet.TOTAL))
                    {
                        str = GetKPIData(hTriggerId.KPI_TRIGGER_TOTAL);
                        if (!String.IsNullOrEmpty(str))
                            _preemptivelyBufferedKPIData[StateSet.TOTAL] = str;
                    }
                    if (!_preemptivelyBufferedKPIData.ContainsKey(StateSet.IDLING))
                    {
                        str = GetKPIData(hTriggerId.KPI_TRIGGER_IDLING);
                        if (!String.IsNullOrEmpty(str))
                            _preemptivelyBufferedKPIData[StateSet.IDLING] = str;
                    }
                    if (!_preemptivelyBufferedKPIData.ContainsKey(StateSet.WEIGHT))
                    {
                        str = GetKPIData(hTriggerId.KPI_TRIGGER_WEIGHT);
                        if (!String.IsNullOrEmpty(str))
                            _preemptivelyBufferedKPIData[StateSet.WEIGHT] = str;
                    }
                }

                // Stopping again before reaching the threshold drops all snapshots and disarms
                // distance counting.
                if (_lastSpeed > 0 && speed == 0)
                {
                    _DistanceAtStartTrip = -1;
                    _preemptivelyBufferedKPIData.Clear();
                    LogManager.WriteLine("[KPIManager::OnSpeedEvent]  ____         __  __  _____ _      ");
                    LogManager.WriteLine("[KPIManager::OnSpeedEvent] |  _ \\       / _|/ _|/ ____| |     ");
                    LogManager.WriteLine("[KPIManager::OnSpeedEvent] | |_) |_   _| |_| |_| |    | |_ __ ");
                    LogManager.WriteLine("[KPIManager::OnSpeedEvent] |  _ <| | | |  _|  _| |    | | '__|");
                    LogManager.WriteLine("[KPIManager::OnSpeedEvent] | |_) | |_| | | | | | |____| | |   ");
                    LogManager.WriteLine("[KPIManager::OnSpeedEvent] |____/ \\__,_|_| |_|  \\_____|_|_|   ");
                }
                // Queued on every event at or above the threshold. Once STARTTRIP is last in line,
                // EnqueueNewState refuses the repeats.
                if (speed >= startTripSpeed)
                {
                    LogManager.WriteLine("[KPIManager::OnSpeedEvent] Vehicle speed >= start trip speed (" + speed + " >= " + startTripSpeed + ")!");
                    EnqueueNewState(StateSet.STARTTRIP);
                }
                // _lastSpeed changes only outside a trip.
                _lastSpeed = speed;
            }
            else if (CurrentState == StateSet.STARTTRIP)
            {
                // During a trip only zero speed matters. The stop timer uses EndTripStopTime, in
                // seconds, with a default of 300.
                if (speed == 0)
                {
                    long endTripTime = 300;
                    object objTime = null;
                    if (CalibrationManager.Instance.Current.ParametersThresholds.TryGetValue("EndTripStopTime", out objTime))
                    {
                        try
                        {
                            endTripTime = long.Parse((string)objTime);
                        }
                        catch { }
                    }

                    // The first zero-speed event of a stop records its time and always replaces
                    // the end-trip snapshot. It also captures the tank level for the end-of-trip
                    // reference, and takes total and level snapshots only if they are missing.
                    if (StartStopTime == "0")
                    {
                        StartStopTime = C3DateTime.Instance.CurrentUTCTime.ToString();
                        string str = GetKPIData(hTriggerId.KPI_TRIGGER_END_TRIP);
                        if (!String.IsNullOrEmpty(str))
                        {
                            _preemptivelyBufferedKPIData[StateSet.ENDTRIP] = str;
                            LogManager.WriteLine("[KPIManager::OnSpeedEvent] Speed: " + speed + " (==0) km/h.");
                            LogManager.WriteLine("[KPIManager::OnSpeedEvent]  ____         __  __ ______ _______ ");
                            LogManager.WriteLine("[KPIManager::OnSpeedEvent] |  _ \\       / _|/ _|  ____|__   __|");
                            LogManager.WriteLine("[KPIManager::OnSpeedEvent] | |_) |_   _| |_| |_| |__     | |   ");
                            LogManager.WriteLine("[KPIManager::OnSpeedEvent] |  _ <| | | |  _|  _|  __|    | |   ");
                            LogManager.WriteLine("[KPIManager::OnSpeedEvent] | |_) | |_| | | | | | |____   | |   ");
                            LogManager.WriteLine("[KPIManager::OnSpeedEvent] |____/ \\__,_|_| |_| |______|  |_|   ");
                        }
                        FuelLevelAtEndTripTemp = Int64.Parse(VPRCoordinator.Instance.GetVPR("FuelTankLevel").Value);
                        LogManager.WriteLine("[KPIManager::OnSpeedEvent]FuelLevelAtEndTrip: " + FuelLevelAtEndTripTemp.ToString() + " !");
                        if (!_preemptivelyBufferedKPIData.ContainsKey(StateSet.TOTAL))
                        {
                            str = GetKPIData(hTriggerId.KPI_TRIGGER_TOTAL);
                            if (!String.IsNullOrEmpty(str))
                                _preemptivelyBufferedKPIData[StateSet.TOTAL] = str;
                        }
                        if (!_preemptivelyBufferedKPIData.ContainsKey(StateSet.LEVEL))
                        {
                            str = GetKPIData(hTriggerId.KPI_TRIGGER_LEVEL);
                            if (!String.IsNullOrEmpty(str))
                                _preemptivelyBufferedKPIData[StateSet.LEVEL] = str;
                        }
                    }
                    else
                    {
                        // A stored stop time that doesn't parse stays 0, and the end-trip check
                        // below is skipped.
                        long lngStartStop = 0;
                        try
                        {
                            lngStartStop = long.Parse(StartStopTime);
                        }
                        catch { }

                        // Times are in 100-ns ticks, so 300 s is 3,000,000,000. The stop time is
                        // reset after queuing, so the next stop starts afresh.
                        if ((lngStartStop != 0) && (C3DateTime.Instance.CurrentUTCTime - lngStartStop >= endTripTime * 10000000))
                        {
                            LogManager.WriteLine("[KPIManager::OnSpeedEvent] Vehicle stops for more than end trip time (" + endTripTime + ")!");
                            EnqueueNewState(StateSet.ENDTRIP);
                            StartStopTime = "0";
                        }
                    }
                }
                else
                {
                    // Movement resets the stop time but leaves any buffered snapshots in place.
                    StartStopTime = "0";
                }
            }
        }

        /// <summary>
        /// Distance counterpart of the speed check, using StartTripDistance (default 1). It arms on
        /// an event whose distance is below the threshold, stores Total as the reference and takes
        /// the same snapshots, then queues STARTTRIP once Total has grown by the threshold.
        /// Example: armed at 5000.2 with threshold 1, it queues at 5001.2 and disarms.
        /// </summary>
        private void OnDistanceEvent(KPITriggersInfoVpr sender, double distance, double Total)
        {
            if (_viTesting)
                return;
            if (CurrentState == StateSet.STARTDAY ||
                CurrentState == StateSet.ENDTRIP)
            {
                double startTripDistance = 1;
                object objDistance = null;
                if (CalibrationManager.Instance.Current.ParametersThresholds.TryGetValue("StartTripDistance", out objDistance))
                {
                    try
                    {
                        startTripDistance = double.Parse((string)objDistance);
                    }
                    catch { }
                }

                // Arming needs counting to be disarmed and the event's distance to be below the
                // threshold.
                if (_DistanceAtStartTrip == -1 && distance < startTripDistance)
                {
                    _DistanceAtStartTrip = Total;
                    String str;
                    if (!_preemptivelyBufferedKPIData.ContainsKey(StateSet.STARTTRIP))
                    {
                        str = GetKPIData(hTriggerId.KPI_TRIGGER_START_TRIP);
                        if (!String.IsNullOrEmpty(str))
                        {
                            _preemptivelyBufferedKPIData[StateSet.STARTTRIP] = str;
                            LogManager.WriteLine("[KPIManager::OnDistanceEvent] Distance: " + distance + " km.");
                            LogManager.WriteLine("[KPIManager::OnDistanceEvent]  ____         __  __ _____ _______ ");
                            LogManager.WriteLine("[KPIManager::OnDistanceEvent] |  _ \\       / _|/ _/ ____|__   __|");
                            LogManager.WriteLine("[KPIManager::OnDistanceEvent] | |_) |_   _| |_| || (___    | |   ");
                            LogManager.WriteLine("[KPIManager::OnDistanceEvent] |  _ <| | | |  _|  _\\___ \\   | |   ");
                            LogManager.WriteLine("[KPIManager::OnDistanceEvent] | |_) | |_| | | | | ____) |  | |   ");
                            LogManager.WriteLine("[KPIManager::OnDistanceEvent] |____/ \\__,_|_| |_||_____/   |_|   ");
                        }
                    }
                    // Same snapshots as the speed path, each skipped when already buffered.
                    CalculateFuelChanges();
                    ApplicationCustomizedVpr objVPRfille = (ApplicationCustomizedVpr)VPRCoordinator.Instance.GetVPR("FuelFill");
                    ApplicationCustomizedVpr objVPrDrain = (ApplicationCustomizedVpr)VPRCoordinator.Instance.GetVPR("FuelDrain");

                    LogManager.WriteLine("[KPIManager::OnSpeedEvent]***************************************");
                    LogManager.WriteLine("[KPIManager::OnSpeedEvent]fill:" + objVPRfille.Value + " Drain:" + objVPrDrain.Value);
                    LogManager.WriteLine("[KPIManager::OnSpeedEvent]***************************************");

                    if (objVPRfille != null && (((VprEngine)objVPRfille).Value != "0"))
                    {
                        if (!_preemptivelyBufferedKPIData.ContainsKey(StateSet.FILL))
                        {
                            str = GetKPIData(hTriggerId.KPI_TRIGGER_FILL);
                            if (!String.IsNullOrEmpty(str))
                                _preemptivelyBufferedKPIData[StateSet.FILL] = str;
                        }
                    }
                    if (objVPrDrain != null && ((VprEngine)objVPrDrain).Value != "0")
                    {
                        if (!_preemptivelyBufferedKPIData.ContainsKey(StateSet.DRAIN))
                        {
                            str = GetKPIData(hTriggerId.KPI_TRIGGER_DRAIN);
                            if (!String.IsNullOrEmpty(str))
                                _preemptivelyBufferedKPIData[StateSet.DRAIN] = str;
                        }
                    }
                    if (!_preemptivelyBufferedKPIData.ContainsKey(StateSet.TOTAL))
                    {
                        str = GetKPIData(hTriggerId.KPI_TRIGGER_TOTAL);
                        if (!String.IsNullOrEmpty(str))
                            _preemptivelyBufferedKPIData[StateSet.TOTAL] = str;
                    }
                    if (!_preemptivelyBufferedKPIData.ContainsKey(StateSet.IDLING))
                    {
                        str = GetKPIData(hTriggerId.KPI_TRIGGER_IDLING);
                        if (!String.IsNullOrEmpty(str))
                            _preemptivelyBufferedKPIData[StateSet.IDLING] = str;
                    }
                    if (!_preemptivelyBufferedKPIData.ContainsKey(StateSet.WEIGHT))
                    {
                        str = GetKPIData(hTriggerId.KPI_TRIGGER_WEIGHT);
                        if (!String.IsNullOrEmpty(str))
                            _preemptivelyBufferedKPIData[StateSet.WEIGHT] = str;
                    }
                }

                // After queuing, counting is disarmed, so a stay in STARTDAY or ENDTRIP re-arms on
                // the next qualifying event.
                if (_DistanceAtStartTrip >= 0 && Total - _DistanceAtStartTrip >= startTripDistance)
                {
                    LogManager.WriteLine("[KPIManager::OnDistanceEvent] Covered distance >= start trip distance (" + (Total - _DistanceAtStartTrip) + " >= " + startTripDistance + ")!");
                    EnqueueNewState(StateSet.STARTTRIP);
                    _DistanceAtStartTrip = -1;
                }

                // Recorded only outside a trip, like _lastSpeed.
                _lastDistance = Total;
            }
        }

        /// <summary>
        /// Subscribed in OnApplicationActivated; it has no body.
        /// </summary>
        private void OnValidUTCTime(object sender, ValidUTCTimeAvailableEventArgs e)
        {

        }

        /// <summary>
        /// Copies the new status into DriverActivity, then queues states. A different driver ID
        /// queues SWITCH. Otherwise RESTING starts the rest clock. A non-resting status after a
        /// long enough rest queues STARTDAY and stops there. Any other change to a non-driving
        /// status queues ENDTRIP.
        /// </summary>
        public void OnDriverStatusChanged(string newDriverID, string oldDriverID, hDriverState nextState, hDriverState currState)
        {

            if (_viTesting)
                return;
            ApplicationCustomizedVpr vpr = (ApplicationCustomizedVpr)VPRCoordinator.Instance.GetVPR("DriverActivity");
            // Known statuses are written by name, and NOT_VALID clears the value. Any other status
            // leaves it unchanged.
            switch (nextState)
            {
                case hDriverState.AVAILABLE:
                    ((VprEngine)vpr).Value = "AVAILABLE";
                    break;
                case hDriverState.DRIVING:
                    ((VprEngine)vpr).Value = "DRIVING";
                    break;
                case hDriverState.LOAD_UNLOAD:
                    ((VprEngine)vpr).Value = "LOAD_UNLOAD";
                    break;
                case hDriverState.RESTING:
                    ((VprEngine)vpr).Value = "RESTING";
                    break;
                case hDriverState.NOT_VALID:
                    ((VprEngine)vpr).Value = "";
                    break;
            }
            // A login or logout changes the ID; the rest and end-trip checks below are skipped for
            // it.
            if (newDriverID != oldDriverID)
            {
                if (String.IsNullOrEmpty(oldDriverID))
                    LogManager.WriteLine("[KPIManager::OnDriverStatusChanged] Unknown driver logout!");
                else
                    LogManager.WriteLine("[KPIManager::OnDriverStatusChanged] Driver " + oldDriverID + " logout!");
                EnqueueNewState(StateSet.SWITCH);
            }
            else
            {
                // Each RESTING notification restarts the rest clock.
                if (nextState == hDriverState.RESTING)
                    StartRestingTime = C3DateTime.Instance.CurrentUTCTime.ToString();
                else
                {
                    // Returns right after queuing STARTDAY, so this notification doesn't also
                    // queue ENDTRIP.
                    if (IsNonRestingActivityAfterMinDailyRestPeriod())
                    {
                        StartRestingTime = "0";
                        LogManager.WriteLine("[KPIManager::OnDriverStatusChanged] Non-resting activity after resting for minimum daily rest period!");
                        EnqueueNewState(StateSet.STARTDAY);
                        return;
                    }
                }
                // RESTING also counts as non-driving, so starting a rest queues ENDTRIP as well.
                // The queue accepts it only after STARTTRIP.
                if (currState != nextState && nextState != hDriverState.DRIVING)
                {
                    LogManager.WriteLine("[KPIManager::OnDriverStatusChanged] New non-driving activity!");
                    EnqueueNewState(StateSet.ENDTRIP);
                }
            }
        }

        /// <summary>
        /// True when the tachograph state is not RESTING and a rest start is recorded at least
        /// MinimumDailyRestPeriod minutes ago (default 540). Example: a rest started at 21:00 and
        /// activity at 06:30 gives 570 minutes, so true.
        /// </summary>
        private bool IsNonRestingActivityAfterMinDailyRestPeriod()
        {
            // Still resting means the rest isn't over, whatever its length.
            if (DriverHandling.Instance.CurrentTachoDriverState == hDriverState.RESTING)
                return false;
            if (StartRestingTime == "0")
                return false;
            long MinimumDailyRestPeriod = 540;
            object objMinimumDailyRestPeriod = null;
            if (CalibrationManager.Instance.Current.ParametersThresholds.TryGetValue("MinimumDailyRestPeriod", out objMinimumDailyRestPeriod))
            {
                try
                {
                    MinimumDailyRestPeriod = long.Parse((string)objMinimumDailyRestPeriod);
                }
                catch { }
            }
            // TimeSpan normalizes minutes above 59, so 540 becomes 9 hours.
            TimeSpan tspMinimumDailyRestPeriod = new TimeSpan(0, (int)MinimumDailyRestPeriod, 0);
            // Both times are FILETIME ticks converted with DateTime.FromFileTime.
            DateTime dtRestPeriodStart = DateTime.FromFileTime(long.Parse(StartRestingTime));
            DateTime dtRestPeriodEnd = DateTime.FromFileTime(C3DateTime.Instance.CurrentUTCTime);
            if (dtRestPeriodEnd - dtRestPeriodStart >= tspMinimumDailyRestPeriod)
            {
                LogManager.WriteLine("[KPIManager::IsNonRestingActivityAfterMinDailyRestPeriod] Non resting activity after resting for minimum daily rest period (" + tspMinimumDailyRestPeriod.TotalMinutes + ")!");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rest start time as FILETIME text, backed by the registry. A missing or empty stored
        /// value reads as "0", meaning no rest is being timed.
        /// </summary>
        public string StartRestingTime
        {
            get
            {
                lock (this)
                {
                    if (_startRestingTime == null)
                    {
                        object objStartRestingTime = new object();
                        RegistryMgr.ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "StartRestingTime", out objStartRestingTime);
                        if (objStartRestingTime != null && !string.IsNullOrEmpty((string)objStartRestingTime))
                            _startRestingTime = (string)objStartRestingTime;
                        else
                            _startRestingTime = "0";
                    }

                    return _startRestingTime;
                }
            }
            set
            {
                lock (this)
                {
                    // Comparing through the getter loads the cached value first, so an equal value
                    // causes no registry write.
                    if (StartRestingTime != value)
                    {
                        _startRestingTime = value;
                        RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "StartRestingTime", value);
                    }
                }
            }
        }

        /// <summary>
        /// Start time of the current stop during a trip, as FILETIME text backed by the registry. A
        /// missing or empty stored value reads as "0", meaning no stop is being timed.
        /// </summary>
        public string StartStopTime
        {
            get
            {
                lock (this)
                {
                    if (_startStopTime == null)
                    {
                        object objStartStopTime = new object();
                        RegistryMgr.ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "StartStopTime", out objStartStopTime);
                        if (objStartStopTime != null && !string.IsNullOrEmpty((string)objStartStopTime))
                            _startStopTime = (string)objStartStopTime;
                        else
                            _startStopTime = "0";
                    }

                    return _startStopTime;
                }
            }
            set
            {
                lock (this)
                {
                    if (StartStopTime != value)
                    {
                        _startStopTime = value;
                        RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "StartStopTime", value);
                    }
                }
            }
        }

        /// <summary>
        /// When IsResetKPINeeded allows it, resets all twelve KPI-* sets through the coordinator.
        /// </summary>
        internal void OnConfigurationUpdated(CalibrationParametersStruct oldCalibration)
        {
            LogManager.WriteLine("[KPIManager::OnConfigurationUpdated] ");

            if (IsResetKPINeeded(oldCalibration))
            {
                List<string> vprNames = new List<string>();
                vprNames.Add("KPI-SD");
                vprNames.Add("KPI-SW");
                vprNames.Add("KPI-ST");
                vprNames.Add("KPI-ET");
                vprNames.Add("KPI-SERVICE");
                vprNames.Add("KPI-TOTAL");
                vprNames.Add("KPI-FILL");
                vprNames.Add("KPI-DRAIN");
                vprNames.Add("KPI-LEVEL");
                vprNames.Add("KPI-MAXSPEED");
                vprNames.Add("KPI-IDLING");
                vprNames.Add("KPI-WEIGHT");
                VPRCoordinator.Instance.ResetVPRValues(vprNames);
            }
        }

        /// <summary>
        /// Decides only from _kpiCausingResetOnCfgUpdate; the old calibration passed in is not
        /// consulted.
        /// </summary>
        private bool IsResetKPINeeded(CalibrationParametersStruct oldCalibration)
        {
            LogManager.WriteLine("[KPIManager::IsResetKPINeeded] Reset needed: " + _kpiCausingResetOnCfgUpdate);

            return _kpiCausingResetOnCfgUpdate;
        }

        /// <summary>
        /// Starts a timer that mirrors the running overspeed values to the registry every 30 s, so
        /// TryToResendOverSpeedKPIAfterReboot can send them after a restart.
        /// </summary>
        private void OnStartOfOverSpeedingEvent(KPITriggersInfoVpr sender, double odom)
        {
            LogManager.WriteLine("[KPIManager::OnStartOfOverSpeedingEvent] OverSpeeding Started, odometro: " + odom);

            /*KPI event started condition, that one one can compute overSpeed information calculate yellow until condition is complete*/
            timerOverSpeed = new Timer(new TimerCallback(SaveOverSpeedInformation),
                                    null, OverSpeedSavingTime, OverSpeedSavingTime);
            // Clears duration, peak and average, so the new episode starts from zero.
            VPRCoordinator.Instance.ResetVPRValues(_kpiMAXSPEEDRelatedList);
        }

        /// <summary>
        /// Stops the mirroring and marks the saved episode as handled. A message is sent only when
        /// Duration exceeds 30000.
        /// </summary>
        private void OnEndOfOverSpeedingEvent(KPITriggersInfoVpr sender, int Duration, double odom)
        {
            LogManager.WriteLine("[KPIManager::OnEndOfOverSpeedingEvent] OverSpeeding End, odometro" + odom + " Duration:" + Duration);
            timerOverSpeed.Dispose();
            // Writing a duration of 0 keeps a later reboot from resending this episode.
            ResetOverSpeedValues();
            if (Duration > 30000)
                TriggerMaxSpeed();
        }

        private void OnServiceDistantEvent(KPITriggersInfoVpr sender, long Distance)
        {
            // Service distant event, to be sent just one time (at first available connection after)
            if (!_bIsServiceDistantFirstSend && Distance < ServiceDistanceThreshold)
            {
                // Nothing is sent here; the flag is only set and logged.
                _bIsServiceDistantFirstSend = true;
                LogManager.WriteLine("[KPIManager::OnServiceDistantEvent] Service Distant Event Trigger distance:" + Distance);
            }
        }
        /// <summary>
        /// Fuel level change calculation
        /// </summary>
        private void CalculateFuelChanges()
        {
            // Compares the tank level with the level saved at the last end of trip and writes the
            // difference to FuelFill or FuelDrain. Example: MinFuelChangeLimit "5" gives 50; a
            // saved 4200 and a current 3900 give -300, so FuelDrain is "300", while a current 4230
            // differs by 30 and both stay "0".
            LogManager.WriteLine("[KPIManager::CalculateFuelChange]Start calculation");

            // Both start at "0", so any early return leaves no fill or drain to report.
            VPRCoordinator.Instance.GetVPR("FuelFill").Value = "0";
            VPRCoordinator.Instance.GetVPR("FuelDrain").Value = "0";

            ApplicationCustomizedVpr objvprFuleLevelAtEndTrip = (ApplicationCustomizedVpr)VPRCoordinator.Instance.GetVPR("FuelLevelAtEndTrip");
            FuelLevelVpr objVPRfuelLevel = (FuelLevelVpr)VPRCoordinator.Instance.GetVPR("FuelTankLevel");

            Double fuelLevelValue = 0;
            object objmin = new object();
            Double minimumFuelChangeThreshold =0;

            if (!CalibrationManager.Instance.Current.ParametersThresholds.TryGetValue("MinFuelChangeLimit", out objmin))
                //Read minimum fuel change threshold from calibration, If there exist the threshold in calibration use it else do not calculate the fuel change.
                return;

            // multiply by 10 to make the value similar to Fuel tank value. which is in decilitre
            minimumFuelChangeThreshold = double.Parse((string)objmin) * 10;
            LogManager.WriteLine("[KPIManager::CalculateFuelChange]Threshold:" + minimumFuelChangeThreshold);
            // Needs a saved end-trip level and a registered FuelTankLevel that has a value.
            if (!string.IsNullOrEmpty(((VprEngine)objvprFuleLevelAtEndTrip).Value) && objVPRfuelLevel != null)
            {
                if (!string.IsNullOrEmpty(((VprEngine)objVPRfuelLevel).Value))
                {
                    try
                    {
                        fuelLevelValue = double.Parse(((VprEngine)objvprFuleLevelAtEndTrip).Value);
                        // -1, the initial value, means no trip has ended yet, so there is no
                        // reference.
                        if (fuelLevelValue < 0)
                            return;
                        LogManager.WriteLine("[KPIManager::CalculateFuelChange]Fuel LEvle At previous End Trip=" + fuelLevelValue);
                        // Parse errors here are swallowed below, leaving both values at "0".
                        Double fuellevelDifference = double.Parse(((VprEngine)objVPRfuelLevel).Value) - fuelLevelValue;
                        //If fuel change is negative show it as a drain in KPI else show it as fill.
                        if (Math.Abs(fuellevelDifference) >= minimumFuelChangeThreshold)
                        {
                            if (fuellevelDifference < 0)
                            {
                                VPRCoordinator.Instance.GetVPR("FuelDrain").Value = (Math.Round(-fuellevelDifference)).ToString();
                            }
                            else if (fuellevelDifference > 0)
                            {
                                VPRCoordinator.Instance.GetVPR("FuelFill").Value = (Math.Round(fuellevelDifference)).ToString();
                            }
                        }
                    }
                    catch
                    {
                    }

                }

            }
            LogManager.WriteLine("[KPIManager::CalculateFuelChange]End Calculation");
        }

        /// <summary>
        /// Runs once at activation. A saved duration other than "0" means the last mirrored
        /// overspeed was not cleared by its end handler or an earlier resend. The saved values are
        /// loaded back into the MAXSPEED VPRs and sent as a KPI-MAXSPEED message stamped with the
        /// saved time. If any entry is missing, nothing is sent.
        /// </summary>
        private void TryToResendOverSpeedKPIAfterReboot()
        {
            try
            {
                long lngStartTimeOfKPI;
                long lngDuration;											
                long lngUtcTimeOfKPI;

                Dictionary<string, string> dicCustomizableProperties = new Dictionary<string, string>();

                object objOverSpeedSavedTime;
                object objStr;
                C3DateTime.Instance.LoadPreviousGPSCoordinates();
                LogManager.WriteLine("[KPIManager::TryToResendOverSpeedKPIAfterReboot] Read values from registry and decide to send");
                objOverSpeedSavedTime = new object();
                // The duration is checked first, because ResetOverSpeedValues zeroes only this
                // entry.
                RegistryMgr.ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "LastSavedOverSpeedDuration", out objOverSpeedSavedTime);
                if (objOverSpeedSavedTime == null || (string)objOverSpeedSavedTime == "0")
                { LogManager.WriteLine("[KPIManager::TryToResendOverSpeedKPIAfterReboot]No send OVerSPeed KPI!"); return; }
                ((VprEngine)VPRCoordinator.Instance.GetVPR("DurationOfOverSpeeding")).Value=(string)objOverSpeedSavedTime ;
                objStr = new object();
                RegistryMgr.ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "LastSavedOverSpeedAverage", out objStr);
                if (objStr == null )
                { LogManager.WriteLine("[KPIManager::TryToResendOverSpeedKPIAfterReboot]No send OVerSPeed KPI!"); return; }
                ((VprEngine)VPRCoordinator.Instance.GetVPR("AverageSpeed")).Value = (string)objStr;
                objStr = new object();
                RegistryMgr.ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "LastSavedOverSpeedMaxSpeed", out objStr);
                if (objStr == null)
                { LogManager.WriteLine("[KPIManager::TryToResendOverSpeedKPIAfterReboot]No send OVerSPeed KPI!"); return; }
                ((VprEngine)VPRCoordinator.Instance.GetVPR("MaxSpeedInOverspeed")).Value = (string)objStr;
                objStr = new object();
                RegistryMgr.ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "LastSavedOverSpeedTime", out objStr);
                if (objStr == null)
                { LogManager.WriteLine("[KPIManager::TryToResendOverSpeedKPIAfterReboot]No send OVerSPeed KPI!"); return; }
                // The saved clock reading becomes the message time.
                lngUtcTimeOfKPI = long.Parse((string)objStr);
                LogManager.WriteLine("[KPIManager::TryToResendOverSpeedKPIAfterReboot]SEND OverSpeed KPI!");

                //Use utcTimeOfKPI as the time of commit
                lngDuration = 1;// 1 second
                // Same fallback as GetAdjustedKPITimes with no commit: start is one second
                // (10,000,000 ticks) before the saved time.
                lngStartTimeOfKPI = lngUtcTimeOfKPI - lngDuration * 10000000;

                if (lngStartTimeOfKPI <= 0)
                {
                    LogManager.WriteLine("[KPIManager::TryToResendOverSpeedKPIAfterReboot] Invalid data: startTimeOfKPI=" + lngStartTimeOfKPI + "; duration=" + lngDuration + ".");
                    return;
                }

                GpsDataStruct gpsPos = C3DateTime.Instance.ActualGPSPosition;
                if (!gpsPos.IsValid)
                {
                    LogManager.WriteLine("[KPIManager::TryToResendOverSpeedKPIAfterReboot] Unable to retrieve valid GPS data.");
                    return;
                }
                // The header mirrors GetKPIData, but it has no progId, its duration is 0, and it
                // sends the sequence without advancing it.
                dicCustomizableProperties["eventTrigger"] = ((int)hTriggerId.KPI_TRIGGER_OVERSPEED_REBOOT_SEND).ToString();
                dicCustomizableProperties["gmt"] = XMLApplicationProtocol.Instance.FormatDateToSend(lngUtcTimeOfKPI);
                dicCustomizableProperties["x"] = gpsPos.Latitude.ToString(CultureInfo.InvariantCulture.NumberFormat);
                dicCustomizableProperties["y"] = gpsPos.Longitude.ToString(CultureInfo.InvariantCulture.NumberFormat);
                if (gpsPos.Quality == 1)
                {
                    dicCustomizableProperties["a"] = ((int)gpsPos.GeoidalHeight).ToString(CultureInfo.InvariantCulture.NumberFormat);
                    dicCustomizableProperties["h"] = gpsPos.Heading.ToString(CultureInfo.InvariantCulture.NumberFormat);
                }
                dicCustomizableProperties["gps"] = gpsPos.Quality.ToString();

                dicCustomizableProperties["language"] = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

                dicCustomizableProperties["start"] = XMLApplicationProtocol.Instance.FormatDateToSend(lngStartTimeOfKPI);

                dicCustomizableProperties["duration"] = "0";

                dicCustomizableProperties["DrvActCngSeq"] = _DrvActCngSeq.ToString();

                int iddDisabled = 0;
                if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.iddDisabled == "1")
                    iddDisabled = 1;
                VprEngine.IdPrintType idPrint = VprEngine.IdPrintType.PRINT_ALWAYS;
                if (iddDisabled == 1)
                    idPrint = VprEngine.IdPrintType.PRINT_IF_NOT_EMPTY;
                // The restored values are serialized as a max-speed set and wrapped in a vpr-set
                // envelope.
                string strKpi = VPRCoordinator.Instance.XmlSerialize(dicCustomizableProperties, "KPI-MAXSPEED", true, false, idPrint);
                if (!string.IsNullOrEmpty(strKpi))
                {
                    strKpi = GetFCCPString(strKpi, true);
                }
                if (!string.IsNullOrEmpty(strKpi))
                {
                    LogManager.WriteLine("[KPIManager::TryToResendOverSpeedKPIAfterReboot] MAX SPEED!!!!");
                    // Only a successful send zeroes the registry duration and resets the VPRs;
                    // other paths leave the saved episode for the next start.
                    ModemManager.PutStringIntoSendQueue(strKpi, "cdr", "fleet_client", NumberOfSendingAttempt);
                    ResetOverSpeedValues();
                    ResetKPIValues("MAXSPEED", _kpiMAXSPEEDRelatedList);
                    ResetKPIInfoTriggers();
                }


            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[KPIManager::TryToResendOverSpeedKPIAfterReboot] Excception:" + ex.Message);
            }
        }

        /// <summary>
        /// Timer callback. It writes the time first, then the duration, average and maximum.
        /// Exceptions are logged.
        /// </summary>
        private void SaveOverSpeedInformation(object sender)
        {
            string StrTime;
            try
            {
                LogManager.WriteLine("[KPIManager::SaveOverSpeedInformation]Save values for overspeed");
                StrTime = C3DateTime.Instance.CurrentUTCTime.ToString();
                // Before a valid time exists, the clock reads 0 and nothing is saved.
                if (StrTime == "0")
                {
                    LogManager.WriteLine("[KPIManager::SaveOverSpeedInformation]Time not valid, don't save values");
                    return;
                }
                RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "LastSavedOverSpeedTime", StrTime);
                StrTime= VPRCoordinator.Instance.GetVPR("DurationOfOverSpeeding").Value;
                RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "LastSavedOverSpeedDuration", StrTime);
                StrTime = VPRCoordinator.Instance.GetVPR("AverageSpeed").Value;
                RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "LastSavedOverSpeedAverage",StrTime);
                StrTime = VPRCoordinator.Instance.GetVPR("MaxSpeedInOverspeed").Value;
                RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "LastSavedOverSpeedMaxSpeed", StrTime);
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[KPIManager::SaveOverSpeedInformation] Excception:" + ex.Message);
            }
        }

        /// <summary>
        /// Only the duration is zeroed. TryToResendOverSpeedKPIAfterReboot treats "0" as nothing to
        /// resend, so the other saved entries can stay.
        /// </summary>
        private void ResetOverSpeedValues()
        {
            LogManager.WriteLine("[KPIManager::ResetOverSpeedValues]Reset values for overspeedin registry");
            //Duration maked 0 for not update registry, first.
            RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\POTR", "LastSavedOverSpeedDuration", "0");


        }
    }
}
