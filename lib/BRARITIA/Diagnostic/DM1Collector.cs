/*
 * Collects J1939-style DM1 fault reports from the CAN grabber into one shared
 * DM1CollectionAndInfo, stamps them with the latest GPS fix and odometer, and turns them into XML
 * or SMS text on request. All state is static, and Start must run first, because it subscribes the
 * handlers, initialises the signals and grabber, loads the saved table and starts a timeout
 * watchdog thread and a periodic consistency timer. After that, key-on, key-off, alive, DM1 and
 * GPS-fix events arrive on other threads and update the shared fields. Pause and Run only gate the
 * DM1 and GPS handlers, while Stop unsubscribes, clears the table and resets the stored first
 * odometer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using BRARITIA.Utils;

using Fenvilia.Convergence;
using RegistryManager = Fenvilia.Convergence.RegistryManager;
using Fenvilia.Convergence.VehiclePerformanceRecord;
using Fenvilia.Convergence.Logging;

using Microsoft.Win32;
using POTRApp;
namespace BRARITIA.Diagnostic
{
    public class DM1Collector
    {
        //Member variables

        private const int CAN_TIMEOUT = 3000;
        /// <summary>
        /// The watchdog counts one timeout for each span of more than CAN_TIMEOUT milliseconds
        /// without an alive event, and raises CANTimeOut once CAN_MAXTIMEOUT timeouts have piled
        /// up.
        /// </summary>
        private const int CAN_MAXTIMEOUT = 3;        
        private static SignalAbstraction SignalAbs;     
        private static CANGrabber cg;
        /// <summary>
        /// Holds the result of the latest cg.Init call, made from Start, key-on or the consistency
        /// timer; nothing in this class reads it back.
        /// </summary>
        private static bool _bIsInitialized = false;
        /// <summary>
        /// Guards Start against a second run; Stop clears it so Start can subscribe again.
        /// </summary>
        private static bool _bIsStarted = false;
        /// <summary>
        /// Backing delegate for the CANTimeOut event, invoked by the watchdog thread once the
        /// timeout count reaches CAN_MAXTIMEOUT.
        /// </summary>
        private static CANTimeOutEventHandler m;
        /// <summary>
        /// Milliseconds since the last alive event, counted only while the key is on; cg_AliveEvent
        /// resets both counters to zero.
        /// </summary>
        private static int TimeElapsed;
        private static int TimeOutCounter;
        /// <summary>
        /// When true, incoming DM1 reports and GPS fixes are ignored; set by Pause and Stop,
        /// cleared by Start and Run.
        /// </summary>
        private static bool bPause;
        private static string ApplicationName;
        /// <summary>
        /// Created in Start with a 20 s first delay and a 30 s period, so the CAN grabber state is
        /// rechecked against the key state twice a minute.
        /// </summary>
        private static Timer CANConsistencyTimer;
        /// <summary>
        /// Single shared store for the DM1 table and the GPS and odometer data that goes into the
        /// outgoing XML and SMS text.
        /// </summary>
        private static DM1CollectionAndInfo DM1XML = new DM1CollectionAndInfo();
        /// <summary>
        /// Set while a watchdog thread is looping, so an alive event starts a new watchdog only
        /// after the previous one has ended.
        /// </summary>
        private static bool CANTimeOutControllerStarted = false;
        //Events definition

        public static event CANTimeOutEventHandler CANTimeOut
        {
            // On static accessors Synchronized locks the type, so adding and removing handlers
            // from different threads cannot interleave.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m -= value; }
        }
        //Properties

        public static double FirstOdometer
        {
            // Reads the value stored under the application's registry key; a missing value gives
            // -1, the same marker the setter uses for "not yet set".
            get 
            {
                Object val;
                RegistryManager.RegistryMgr.ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\" + ApplicationName, "FirstOdometer", out val);

                if (val != null)
                    return double.Parse((string)val, System.Globalization.CultureInfo.InvariantCulture);
                else
                    return -1;
            }
            // Writes only when nothing is stored or the stored value is -1, so the first real
            // odometer reading sticks until it is reset.
            set
            {
                Object val;
                RegistryManager.RegistryMgr.ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\" + ApplicationName, "FirstOdometer", out val);
                // The value is written with one decimal and the invariant culture, so 12345.67 is
                // stored as "12345.7" and parsed back by the getter regardless of locale.
                if (val == null || (double.Parse((string)val, System.Globalization.CultureInfo.InvariantCulture) == -1)){                
                    RegistryManager.RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\" + ApplicationName,
                      "FirstOdometer", value.ToString("#######0.0",System.Globalization.CultureInfo.InvariantCulture));
                }
                // -2 is a reset request: with an empty slot the first branch writes "-2.0", and
                // this branch then overwrites it with "-1.0", leaving the slot free for the next
                // real reading.
                if (value == -2)
                {
                    RegistryManager.RegistryMgr.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\" + ApplicationName,
                     "FirstOdometer", "-1.0");
                }

                
            }
        }
        /// <summary>
        /// Gives -1 when the distance signal is empty or flagged as an old value, so callers can
        /// tell a live reading from a missing one.
        /// </summary>
        public static double Odometer
        {
            get 
            {
                SignalVal sig = SignalAbs.GetSignalValue("VDHR.TotalDistance");
                return ((sig != String.Empty && !sig.IsOldValue) ? (double)sig : (double)-1);
            }
        }
        public static int EngineSpeed
        {
            get
            {              
                SignalVal sig = SignalAbs.GetSignalValue("EEC1.engine_speed");
                return ((sig != String.Empty && !sig.IsOldValue) ? (int)sig : -1);
            }
        }
        public static  int EngineTorque
        {
            get
            {
                SignalVal sig = SignalAbs.GetSignalValue("EEC1.percent_torque");
                return ((sig != String.Empty && !sig.IsOldValue) ? (int)sig : -1);
            }
        }
        /// <summary>
        /// Temperatures use -50 rather than -1 as the "no live value" result.
        /// </summary>
        public static int EngineOilTemperature
		{
			get
			{
                SignalVal sig = SignalAbs.GetSignalValue("ENG_TEMP.eng_oil_temp");
                return ((sig != String.Empty && !sig.IsOldValue) ? (int)sig : -50);
			}
		}
        public static int EngineCoolantTemperature
        {
            get
            {
              SignalVal sig = SignalAbs.GetSignalValue("ENG_TEMP.eng_cool_temp");
              return ((sig != String.Empty && !sig.IsOldValue) ? (int)sig : -50);
            }
        }
        /// <summary>
        /// Unlike Odometer, this ignores the old-value flag, so it still returns the last received
        /// distance after the signal has gone stale.
        /// </summary>
        public static double LastGoodOdometer
        {
            get
            {
                SignalVal sig = SignalAbs.GetSignalValue("VDHR.TotalDistance");
                return ((sig != String.Empty) ? (double)sig : (double)-1);

            }
        }
        /// <summary>
        /// Reads and writes the odometer stored in DM1XML, which Start fills from the saved fix and
        /// each new GPS fix overwrites.
        /// </summary>
        public static double OdometerAtLastGPSFix
        {
            get
            {
                return DM1XML.OdometerAtGPSFix;
            }
            set
            {
                DM1XML.OdometerAtGPSFix = value;
                
            }
        }
        /// <summary>
        /// Falls back in three steps: a live distance reading, then the last received one, then
        /// whatever CANInfo loads as its current odometer.
        /// </summary>
        public static double BestOdometer
        {
            get
            {
                double odo;
                odo = Odometer;
                if (odo != -1)          //VDHR available
                    return odo;
                else
                {
                    odo = LastGoodOdometer;  //last VDHR
                    if (odo != -1)
                        return odo;
                    else
                    {
                        BRARITIA.Utils.CANInfo.LoadOdometer(); //last odometer or zero
                        odo = BRARITIA.Utils.CANInfo.CurrentOdometer;
                        return odo;
                    }
                }

            }
        }
        /// <summary>
        /// True once a GPS quality string has been stored, either from saved coordinates in Start
        /// or from a live fix.
        /// </summary>
        public static bool IsGPSPresent
        {
            get
            {
                if (DM1XML.gps != "")
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// Number of entries currently held in the DM1 table.
        /// </summary>
        public static int DM1Count
        {
            get
            {
                return DM1XML.DM1Table.Count;
            }

        }



        public DM1Collector()     
        {}
        /// <summary>
        /// Every setup step runs inside one try; if any step throws, _bIsStarted stays false and a
        /// later call to Start retries the whole sequence.
        /// </summary>
        public static void Start(string AppName)
        {
            if (!_bIsStarted)
            {
                try
                {
                    DM1XML.SetApplicationName(AppName);
                    ApplicationName = AppName;
                    bPause = false;

                    //Make sure that appropriate Signal is Available
                    SignalAbs = SignalAbstraction.Instance;
                    // Each signal must be registered here before the properties above can read it
                    // through GetSignalValue.
                    SignalAbs.UseSignal("VDHR.TotalDistance");
                    SignalAbs.UseSignal("EEC1.engine_speed");
                    SignalAbs.UseSignal("ENG_TEMP.eng_cool_temp");
                    SignalAbs.UseSignal("ENG_TEMP.eng_oil_temp");
                    SignalAbs.UseSignal("EEC1.percent_torque");

                        
                    //INIT CANGrabber
                    cg = CANGrabber.Instance;
                    // Removing before adding means a handler is attached once only, because
                    // delegates built from the same static method compare equal.
                    cg.DM1Event -= new CANGrabber.DM1EventHandler(cg_DM1Event);
                    cg.DM1Event += new CANGrabber.DM1EventHandler(cg_DM1Event);
                    cg.AliveEvent -= new CANGrabber.AliveEventHandler(cg_AliveEvent);
                    cg.AliveEvent += new CANGrabber.AliveEventHandler(cg_AliveEvent);

                    //Enable event from C3DateTime
                    BRARITIA.Utils.C3DateTime.Instance.ValidGPSFixAvailable -= new BRARITIA.Utils.C3DateTime.ValidGPSFixAvailableEventHandler(Instance_ValidGPSFixAvailable);
                    BRARITIA.Utils.C3DateTime.Instance.ValidGPSFixAvailable += new BRARITIA.Utils.C3DateTime.ValidGPSFixAvailableEventHandler(Instance_ValidGPSFixAvailable);
                    
                    //Register to power events
                    BRARITIA.Utils.PowerEventDispatcher.KeyOff -= new BRARITIA.Utils.PowerEventDispatcher.KeyOffEventHandler(PowerEventDispatcher_KeyOff);
                    BRARITIA.Utils.PowerEventDispatcher.KeyOff += new BRARITIA.Utils.PowerEventDispatcher.KeyOffEventHandler(PowerEventDispatcher_KeyOff);
                    BRARITIA.Utils.PowerEventDispatcher.KeyOn -= new BRARITIA.Utils.PowerEventDispatcher.KeyOnEventHandler(PowerEventDispatcher_KeyOn);
                    BRARITIA.Utils.PowerEventDispatcher.KeyOn += new BRARITIA.Utils.PowerEventDispatcher.KeyOnEventHandler(PowerEventDispatcher_KeyOn);
                    // Init runs after the KeyOff and KeyOn handlers are attached, so no power
                    // event raised from that point on is missed.
                    BRARITIA.Utils.PowerEventDispatcher.Init();

                    //Init the CANgrabber according to Device type
                    if (BRARITIA.Utils.CANInfo.Device == "HEAVY")
                        _bIsInitialized = cg.Init(2, 0); //LightHeavyVehicle, LowSpeedCAN
                    else
                        _bIsInitialized = cg.Init(2, 1); //Light Vehicle, MediumSpeCAN

                     //LOAD SAVED DM1

                     DM1XML.LoadDM1Table();

                     //LOAD LAST GPS INFO

                     if (C3DateTime.Instance.OldCoordinatesAvailable)
                     {
                         GpsDataStruct gpsinfo = C3DateTime.Instance.ActualGPSPosition;
                         DM1XML.OdometerAtGPSFix = C3DateTime.Instance.OdometerAtOldFix;
                         DM1XML.TimeAtGPSFix = C3DateTime.Instance.DateTimeAtOldFix;
                         DM1XML.x = gpsinfo.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
                         DM1XML.y = gpsinfo.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);

                         // With fewer than three satellites, height and heading are stored as
                         // "N.A" instead of the GPS values.
                         if (gpsinfo.SatelliteCount >= 3)
                         {
                             DM1XML.a = gpsinfo.GeoidalHeight.ToString(System.Globalization.CultureInfo.InvariantCulture);
                             DM1XML.h = gpsinfo.Heading.ToString(System.Globalization.CultureInfo.InvariantCulture);
                         }
                         else
                         {
                             DM1XML.a = "N.A";
                             DM1XML.h = "N.A";
                         }
                         DM1XML.gps = gpsinfo.Quality.ToString();
                     }

                    // Counters are zeroed before the watchdog starts, so it begins a fresh count
                    // for this session.
                    TimeOutCounter = 0;
                    TimeElapsed = 0;
                    // A background thread does not keep the process alive on exit.
                    Thread th = new Thread(new ThreadStart(ThreadCANtimeOutController));
                    th.IsBackground = true;
                    th.Start();

                    LogManager.WriteLine("[DM1COllector::Start] DM1 collector started and all signal initialized");

                    //InitCANGrabber if not init on key on
                    CANConsistencyTimer = new Timer(new TimerCallback(CANconsistencyCallBack), null, 20000, 30000);

                    // Set last, so a throw anywhere above leaves the collector marked as not
                    // started.
                    _bIsStarted = true;
                }

                catch (Exception ex)
                {
                    // Failures are logged and swallowed; the caller gets no error, and the only
                    // sign is that DM1 data never arrives.
                    LogManager.WriteLine("[DM1Collector::Start] Exception!!---> " + ex.Message);
                }
            }
            else
                LogManager.WriteLine("[DM1Collector::Start] Already started!!!");
        }


        //Event Handlers

        
        //Set to do something on key on
        static void PowerEventDispatcher_KeyOn(EventArgs e)
        {
            // Reinitialises the grabber on every key-on, because key-off disposes it.
            LogManager.WriteLine("[DM1Collector::PowerEventDispatcher_KeyOn]KEy on, reINIT CANGRabber");
            if (CANInfo.Device == "HEAVY")
                _bIsInitialized = cg.Init(2, 0); //LightHeavyVehicle, LowSpeedCAN
            else
                _bIsInitialized = cg.Init(2, 1); //Light Vehicle, MediumSpeCAN
       
        }
        /// <summary>
        /// Runs on a timer thread and keeps the grabber in line with the key state: initialised
        /// while the key is on, disposed while it is off.
        /// </summary>
        static void CANconsistencyCallBack(object state)
        { 
        
            try {

                if (PowerEventDispatcher.IsKeyOn)
                {
                    if (!cg.IsInitilized)
                    {
                        if (CANInfo.Device == "HEAVY")
                            _bIsInitialized = cg.Init(2, 0); //LightHeavyVehicle, LowSpeedCAN
                        else
                            _bIsInitialized = cg.Init(2, 1); //Light Vehicle, MediumSpeCAN
                    }

                }
                else
                {
                    // Covers a key-off that was missed or ended before the grabber was disposed.
                    if (cg.IsInitilized)
                    {
                        cg.Dispose();
                    }
                }
            }
                
                catch (Exception ex)
                {
                    LogManager.WriteLine("[DM1Collector::CANConsistencyCallBack] Exception: " + ex.Message);
                }



        }
        //Called to save DM1 table on key off
        static void PowerEventDispatcher_KeyOff(EventArgs e)
        {
            //Save DM1 Collection
            DM1XML.SaveDM1Table();
            // The table is saved before the grabber is disposed, so DM1 data collected up to
            // key-off is kept.
            LogManager.WriteLine("[DM1Collector::PowerEventDispatcher_KeyOff]Ready to suspend dispose CANGrabber");
            cg.Dispose();
        }
        /// <summary>
        /// Any CAN traffic resets the timeout count; if an earlier watchdog has already ended, by
        /// firing CANTimeOut or by an exception, a new one is started.
        /// </summary>
        private static void cg_AliveEvent(object sender)
        {
            TimeElapsed = 0;
            TimeOutCounter = 0;
            if (!CANTimeOutControllerStarted)
            {
                Thread th = new Thread(new ThreadStart(ThreadCANtimeOutController));
                th.IsBackground = true;
                th.Start();
            }
        }
        /// <summary>
        /// Copies the current fix into DM1XML together with the best odometer and current time, so
        /// sent messages carry the most recent position.
        /// </summary>
        private static void Instance_ValidGPSFixAvailable()
        {
            if (!bPause)
            {
                // CurrentUTCTime is a Windows file time, 100 ns ticks since 1601 UTC, turned into
                // a DateTime here.
                DM1XML.TimeAtGPSFix = DateTime.FromFileTime(C3DateTime.Instance.CurrentUTCTime); //date

                // BestOdometer never fails: with no CAN distance it ends with CANInfo's stored
                // value.
                DM1XML.OdometerAtGPSFix = BestOdometer;  //best odometer
                GpsDataStruct Xy_tmp = C3DateTime.Instance.ActualGPSPosition;// Latitude,Longitude Altezza  Direzione
                DM1XML.x = Xy_tmp.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
                DM1XML.y = Xy_tmp.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (Xy_tmp.SatelliteCount >= 3)
                {
                    DM1XML.a = Xy_tmp.GeoidalHeight.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    DM1XML.h = Xy_tmp.Heading.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    DM1XML.a = "N.A";
                    DM1XML.h = "N.A";
                }
                DM1XML.gps = Xy_tmp.Quality.ToString();
            }
        }
        //Event Handler From CANGrabber
        static void cg_DM1Event(object sender, DM1EventArgs e)
        {

            // Exceptions are logged with a stack trace and swallowed so a bad report cannot break
            // the grabber's event dispatch.
            try
            {
                LogManager.WriteLine("[DM1Collector::DM1Event]DM1 IS COMING!!!");
                if (!bPause)
                {
                    // A false result is logged as already present and the table is left unchanged.
                    if (DM1XML.AddDM1(e.DM1Data))
                    {
                        LogManager.WriteLine("[DM1Collector::DM1Event]ADDED!!!");
                        LogManager.WriteLine("[DM1Collector::DM1Event]************************");
                        LogManager.WriteLine("[DM1Collector::DM1Event]ECU->> " + e.DM1Data.ECU_ID.ToString("X"));
                        foreach (DM1ECUFaultStruct dm1 in e.DM1Data.ErrorList)
                        {
                            LogManager.WriteLine("[DM1Collector::DM1Event]SPN->> " + dm1.DTC);
                            LogManager.WriteLine("[DM1Collector::DM1Event]FMI->> " + dm1.FMI);
                            LogManager.WriteLine("[DM1Collector::DM1Event]OC->>> " + dm1.OC);
                            
                        }
                        LogManager.WriteLine("[DM1Collector::DM1Event]************************");

                    }
                    else
                    {
                        LogManager.WriteLine("[DM1Collector::DM1Event] DM1 ALREADY PRESENT");
                    }
                }
                else
                {
                    LogManager.WriteLine("[DM1Collector::DM1Event]DM1COllector is in pause");
                }


            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[DM1Collector::DM1Event]Exception: " + ex.Message + " stacktrace: " + ex.StackTrace);
            }


        }

        /// <summary>
        /// Loop timing: TimeElapsed rises by 500 per sleep and a timeout counts once it passes
        /// 3000, which takes 7 sleeps the first time and 6 after that, so three timeouts and the
        /// event come after about 11 s of key-on silence.
        /// </summary>
        private static void ThreadCANtimeOutController()
        {
            try
            {
                CANTimeOutControllerStarted = true;
                // The loop exits only when the count reaches the limit, so the thread ends after
                // raising CANTimeOut and is restarted by the next alive event.
                while (TimeOutCounter < CAN_MAXTIMEOUT)
                {

                    if (PowerEventDispatcher.IsKeyOn)
                    {
                        // While the key is off, TimeElapsed is not increased, so time with the key
                        // off never counts toward a timeout.
                        if (TimeElapsed > CAN_TIMEOUT)
                        {
                            TimeElapsed = 0;
                            LogManager.WriteLine("[DM1Collector::ThreadCANTimeOutController]DM1Collector---> CAN Time Out ----->" + TimeOutCounter);
                            TimeOutCounter++;

                        }
                        Thread.Sleep(500);
                        TimeElapsed += 500;
                    }
                    else
                        Thread.Sleep(500);
                   
                }
                // Handlers run on this watchdog thread, not on the caller of Start.
                if (m != null)
                    m();
                // Cleared so that the next alive event starts a new watchdog.
                CANTimeOutControllerStarted = false;
            }
            catch(Exception ex){
                // Also cleared on failure, so an alive event can start a replacement thread.
                CANTimeOutControllerStarted = false;
                LogManager.WriteLine("[DM1Collector::ThreadCANTimeOutController] Exception: " + ex.Message);
            }


        }



        /// <summary>
        /// FinalizeXML puts the event type, phone numbers and odometer into DM1XML before the XML
        /// text is built from it.
        /// </summary>
        public static string Dm1XMLStream(string EventType,string driverPhoneNumber,string ownerPhoneNumber,double LastOdometer)
        {
          //Save the final decision about event types
           
           DM1XML.FinalizeXML(EventType,driverPhoneNumber,ownerPhoneNumber,LastOdometer);
           return DM1XML.XmlToSend();
        }
        /// <summary>
        /// Finalises with the same arguments as the XML path, then builds the SMS text from the
        /// same data.
        /// </summary>
        public static string Dm1SMSStream(string EventType, string driverPhoneNumber, string ownerPhoneNumber, double LastOdometer)
        {
            DM1XML.FinalizeXML(EventType, driverPhoneNumber, ownerPhoneNumber, LastOdometer);
            return DM1XML.SMSTosend();
        }

        /// <summary>
        /// Only the DM1 and GPS-fix handlers check the flag; the watchdog, timer and power handlers
        /// keep running.
        /// </summary>
        public static void Pause()
        {
            LogManager.WriteLine("[DM1Collector::Pause] Stopping DM1Collector");
            bPause = true;
        }
        /// <summary>
        /// Resumes collecting without calling Start again.
        /// </summary>
        public static void Run()
        {
            LogManager.WriteLine("[DM1Collector::Run] Restarting DM1Collector");
            bPause = false;
        }
        //Test
        public static void SaveXMLTest(double LastOdometer,string driverNumber,string ownerNumber)
        {
            // Finalises once through the XML path; the SMS text below reuses that finalised state
            // without calling FinalizeXML again.
            string Dm1toSend = Dm1XMLStream("AssistanceDebug",driverNumber,ownerNumber,LastOdometer);
            System.IO.StreamWriter sw = new System.IO.StreamWriter(@"\Assistance\Dm1xmlprova.xml");
            sw.Write(Dm1toSend);
            sw.Close();
            Dm1toSend = DM1XML.SMSTosend();
            sw = new System.IO.StreamWriter(@"\Assistance\provaSms.txt");
            sw.Write (Dm1toSend);
            sw.Close ();


        }
        /// <summary>
        /// Can run without Start having run, since it fetches the grabber instance itself before
        /// removing handlers.
        /// </summary>
        public static void Stop()
        {
            cg = CANGrabber.Instance; 
            cg.DM1Event -= new CANGrabber.DM1EventHandler(cg_DM1Event);
            cg.AliveEvent -= new CANGrabber.AliveEventHandler(cg_AliveEvent);
            BRARITIA.Utils.C3DateTime.Instance.ValidGPSFixAvailable -= new BRARITIA.Utils.C3DateTime.ValidGPSFixAvailableEventHandler(Instance_ValidGPSFixAvailable);
            BRARITIA.Utils.PowerEventDispatcher.KeyOff -= new BRARITIA.Utils.PowerEventDispatcher.KeyOffEventHandler(PowerEventDispatcher_KeyOff);
            BRARITIA.Utils.PowerEventDispatcher.KeyOn -= new BRARITIA.Utils.PowerEventDispatcher.KeyOnEventHandler(PowerEventDispatcher_KeyOn);
            bPause = true;
            _bIsStarted = false;
            // Clears the collected DM1 data so the next Start begins with whatever LoadDM1Table
            // then finds.
            DM1XML.DeleteDM1Table();
            // Writing -2 resets the stored first odometer to -1, so the next session stores a
            // fresh first reading.
            FirstOdometer=-2; //means stop
 
        }

    }

}
