/*
 * Tracks the tachograph's driver 1 state on a vehicle CAN bus through one shared instance: card
 * presence, working status and driver ID, each cached in memory and mirrored to registry values
 * under LocalMachine so they survive a restart. Incoming signals registered in ConfigureMessageMap
 * drive the state: the card signal updates presence and status and may launch a background ID
 * read, and speed alone sets the status when no tachograph is detected. An ID read sends a request
 * signal, then the total-packets handler sizes the transfer and the seven byte handlers fill a
 * shared char buffer, which RetrieveDriverID polls and DecodeDriverIDs splits on '*'. A flag under
 * its own lock lets only one ID read run at a time, whether a card event or the timer armed by
 * Start launched it. Changes to ID and status are raised through events after the registry is
 * written.
 */
namespace Fenvilia.Convergence.Dtco
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using Fenvilia.Convergence.RegistryManager;
    using Fenvilia.Convergence.VehiclePerformanceRecord;
    using Fenvilia.Convergence.Logging;
    using Microsoft.Win32;
    using Microsoft.Automotive.Power;
    using Fenvilia.Convergence;

    
    /// <summary>
    /// Lazily created singleton whose private constructor registers the power and CAN handlers;
    /// Start must be called before CAN reception and the periodic ID check run.
    /// </summary>
    public class DTCODriverID 
    {
        /// <summary>
        /// Handlers receive the new value first and the old value second; for the ID, an empty
        /// string means no driver is known.
        /// </summary>
        public delegate void DriverChangeHandler(string NewDriverID, string OldDriverID);
        public delegate void DriverStatusChangeHandler(int NewStatus, int OldStatus);

        /// <summary>
        /// Raised from the CurrentDriver1ID setter only when the value differs, on whatever thread
        /// made the change and while that setter still holds the lock on this instance.
        /// </summary>
        public event DriverChangeHandler Driver1ChangeEvent;
       
        /// <summary>
        /// Raised from the CurrentDriver1Status setter on an actual change, with the same threading
        /// as Driver1ChangeEvent; values 0 to 3 match the labels in
        /// CurrentDriver1StatusDescription.
        /// </summary>
        public event DriverStatusChangeHandler Driver1StatusChangeEvent;

        /// <summary>
        /// Created on first access without locking; because the constructor subscribes to power
        /// notifications and CAN signals, that first access has those side effects.
        /// </summary>
        public static DTCODriverID Instance
        {
            get
            {
                if (_Instance == null)
                    _Instance = new DTCODriverID();
                return _Instance;                      
            }
        }

        /// <summary>
        /// Sequence number of the latest multi-packet frame, held as a double because the signal
        /// value is cast to double.
        /// </summary>
        private double _seq_num = 0;
        /// <summary>
        /// Packet count from the last total-packets signal; zeroed once the final sequence number
        /// arrives so a repeat of that number does not match again.
        /// </summary>
        private int _ExpectedMPMs = 0;

        //ID driver
        string _currentDriver1ID = "";
        /// <summary>
        /// -1 means not yet loaded; the getter then reads the registry once and replaces it with
        /// the stored value or 0.
        /// </summary>
        private int _currentDriver1Status = -1;
        /// <summary>
        /// Same -1 sentinel as the status: 1 means a card is present, 0 none, loaded from the
        /// registry on first read.
        /// </summary>
        private int _bCard1Inserted = -1;
        private bool _bLastFrame = false;
        /// <summary>
        /// Trace text appended by every signal handler, restarted as "Tot" at each announcement and
        /// written to the log when decoding.
        /// </summary>
        private string DEBUGDriverId = "";
        private bool _bBAMArrived = false;

        /// <summary>
        /// Receives the reply payload, 128 slots; a '\0' left in the part that becomes the first ID
        /// makes decoding fail. Locked on itself when cleared or copied.
        /// </summary>
        private char[] _code = new char[128];
        /// <summary>
        /// Announced packet count times seven, the number of byte handler calls one transfer should
        /// produce; RetrieveDriverID waits until _ByteReaded equals it.
        /// </summary>
        private int _TotalByteToRead = 0;
        /// <summary>
        /// Running position into _code, advanced by every byte handler call and reset to 0 by each
        /// total-packets signal.
        /// </summary>
        private int _ByteReaded = 0;
        private bool _bEndBAM;

        private bool _bDTCOExists = false;

        AutomotivePowerNotifications _power = null;
        SignalAbstraction _signalAbstraction;

        /// <summary>
        /// Set while an ID read runs; tested and changed under _oDriverDetectionInProgressSync so a
        /// timer tick and a card event cannot run RetrieveDriverIDThread at the same time.
        /// </summary>
        private bool _bDriverDetectionInProgress = false;
        private object _oDriverDetectionInProgressSync = new object();

        /// <summary>
        /// Counts card-status signals so the ID check in OnCard1StsSignal runs on the first one and
        /// then every hundredth.
        /// </summary>
        private UInt16 _checkCount = 0;
        /// <summary>
        /// Created disarmed in the constructor and armed by Start.
        /// </summary>
        private Timer _checkDriverIDTimer = null;
        private Boolean _started = false;
     
        private int _lastSpeed = 0;

        //Set queste property riscriviamo i valori anche nei registri per conservarli in casi di riavvio
        //del Convergence

        /// <summary>
        /// Onstruttore
        /// </summary>
        private DTCODriverID()
        {
            _power = new AutomotivePowerNotifications(15);
            // OnPowerEvent resets the status to 0 whenever the key is found off after a power
            // notification.
            _power.Notify += new AutomotivePowerNotificationsEventHandler(OnPowerEvent);
            _power.Start(PowerNotificationTypes.All);

            //Carico la mappa delle variabili CAN


            //il valore di DTCOExists viene definitivo in OnCard1Status                       
            ConfigureMessageMap();
            // ConfigureMessageMap must run first because it assigns _signalAbstraction used here;
            // HEAVY devices start assuming a tachograph, others without one, and OnCard1StsSignal
            // later overrides this guess.
            if (_signalAbstraction.DeviceType == "HEAVY")
                DTCOExists = true;
            else
                DTCOExists = false;
        
            // Timeout.Infinite for both due time and period keeps the timer idle; the callback is
            // the object overload of RetrieveDriverIDThread.
            _checkDriverIDTimer = new Timer(new TimerCallback(RetrieveDriverIDThread), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Synchronized on an instance method locks this object, the same monitor the property
        /// accessors take with lock(this), so Start and Stop also exclude those accessors.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public bool Start()
        {
            // A second call returns true without restarting CAN or reprogramming the timer.
            if (_started)
            {
                LogManager.WriteLine("[DTCODriverID::Start] Already started!");
                return true;
            }
            else
            {
                Boolean res = _signalAbstraction.StartCAN();
                if (res)
                {
                    // First tick after 60 000 ms (one minute), then every 600 000 ms (ten
                    // minutes); each tick attempts an ID read, which returns at once if one is
                    // already running or no card is inserted.
                    _checkDriverIDTimer.Change(60 * 1000, 60 * 1000 * 10);
                    LogManager.WriteLine("[DTCODriverID::Start] Started!");
                    // Set only when StartCAN succeeded, so a failed Start can simply be called
                    // again.
                    _started = true;
                    return true;
                }
                else
                {
                    LogManager.WriteLine("[DTCODriverID::Start] Error while starting!");
                    return false;
                }
            }
        }

        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public void Stop()
        {
            // Stopping calls StopCAN and clears _started; the timer keeps the schedule Start gave
            // it, and a later Start reprograms it.
            if (_started)
            {
                LogManager.WriteLine("[DTCODriverID::Stop] Stopped!");
                _signalAbstraction.StopCAN();
                _started = false;

            }
            else
                LogManager.WriteLine("[DTCODriverID::Stop] Already stopped!");
        }

        /// <summary>
        /// Persisted as a decimal string in the CurrentDriver1Status registry value and restored
        /// lazily by the getter.
        /// </summary>
        public Int32 CurrentDriver1Status
        {
            get
            {
                lock (this)
                {
                    if (_currentDriver1Status < 0)
                    {
                        object obj = new object();
                        RegistryMgr.ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\Fenvilia_Convergence", "CurrentDriver1Status", out obj);
                        // A missing or empty registry value yields 0; a stored string that is not
                        // a number makes Int32.Parse throw out of the getter.
                        if ((obj != null) && (!String.IsNullOrEmpty((string)obj)))
                            _currentDriver1Status = Int32.Parse((string)obj);
                        else
                            _currentDriver1Status = 0;
                    }
                    return _currentDriver1Status;
                }
            }
            set
            {
                lock (this)
                {
                    // Comparing through the getter loads the registry value first if needed, so
                    // oldValue below holds that loaded value rather than -1; Monitor locks are
                    // re-entrant, so the nested lock does not block.
                    if (CurrentDriver1Status != value)
                    {
                        int oldValue = _currentDriver1Status;
                        // The registry is written before the field changes and before the event,
                        // so handlers run after the new value is persisted.
                        RegistryMgr.WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\Fenvilia_Convergence", "CurrentDriver1Status", value.ToString());
                        _currentDriver1Status = value;
                        OnDriver1StatusChange(_currentDriver1Status, oldValue);
                    }
                }
            }
        }

        public String CurrentDriver1ID
        {
            get
            {
                lock (this)
                {
                    // Only an empty cache triggers a registry read, so while no driver is known
                    // every access reads the registry again.
                    if (String.IsNullOrEmpty(_currentDriver1ID))
                    {
                        object obj = new object();
                        RegistryMgr.ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\Fenvilia_Convergence", "CurrentDriver1ID", out obj);
                        if ((obj != null) && (!String.IsNullOrEmpty((string)obj)))
                            _currentDriver1ID = (string)obj;
                        else
                            _currentDriver1ID = "";
                    }
                    return _currentDriver1ID;
                }
            }
            set
            {
                lock (this)
                {
                    if (CurrentDriver1ID != value)
                    {
                        string oldValue = _currentDriver1ID;
                        // Here the field is updated before the registry write, unlike the status
                        // setter; the event is raised last in both.
                        _currentDriver1ID = value;
                        RegistryMgr.WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\Fenvilia_Convergence", "CurrentDriver1ID", value);
                        OnDriver1Change(_currentDriver1ID, oldValue);
                    }
                }
            }
        }
      
        /// <summary>
        /// Stored in the Card1Inserted registry value; set by OnCard1StsSignal and UnAuthentcate.
        /// </summary>
        public int Card1Inserted
        {
            get
            {
                lock (this)
                {
                    if (_bCard1Inserted < 0)
                    {
                        object obj = new object();
                        RegistryMgr.ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\Fenvilia_Convergence", "Card1Inserted", out obj);
                        if ((obj != null) && (!String.IsNullOrEmpty((string)obj)))
                            _bCard1Inserted = Int32.Parse((string)obj);
                        else
                            _bCard1Inserted = 0;
                    }
                    return _bCard1Inserted;
                }
            }
            set
            {
                lock (this)
                {
                    if (Card1Inserted != value)
                    {
                        RegistryMgr.WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\Fenvilia_Convergence", "Card1Inserted", value.ToString());
                        _bCard1Inserted = value;                        
                        // OnCard1StatusChange runs while this lock is held; it clears the driver
                        // ID on removal or starts a background ID read on insertion.
                        OnCard1StatusChange(_bCard1Inserted);
                    }
                }
            }
        }

        /// <summary>
        /// Every ID read depends on these registrations: the total-packets handler sizes the
        /// transfer and the seven byte handlers fill _code in order.
        /// </summary>
        private void ConfigureMessageMap()
        {
            //Creo una mappa dei messaggi CAN che interesano al driver
            _signalAbstraction = SignalAbstraction.Instance;

            // Registered without a handler; OnCard1StsSignal reads its current value through
            // GetSignalValue.
            _signalAbstraction.UseSignal("TCO1.driver1_ws");
            _signalAbstraction.UseSignal("TCO1.driver2_ws");
            _signalAbstraction.UseSignal("TCO1.driver_card_1", 50, new SignalEntity.SignalAbstractionEventHandler(OnCard1StsSignal));
            _signalAbstraction.UseSignal("TCO1.driver_card_2", 50, new SignalEntity.SignalAbstractionEventHandler(OnCard2StsSignal));

            _signalAbstraction.UseSignal("DTCO_MPM.DTCO_conf_seq_num", 0, new SignalEntity.SignalAbstractionEventHandler(OnSeqNumSignal));
            _signalAbstraction.UseSignal("DTCO_MPM.DTCO_byte2", 0, new SignalEntity.SignalAbstractionEventHandler(OnByte2Signal));
            _signalAbstraction.UseSignal("DTCO_MPM.DTCO_byte3", 0, new SignalEntity.SignalAbstractionEventHandler(OnByte3Signal));
            _signalAbstraction.UseSignal("DTCO_MPM.DTCO_byte4", 0, new SignalEntity.SignalAbstractionEventHandler(OnByte4Signal));
            _signalAbstraction.UseSignal("DTCO_MPM.DTCO_byte5", 0, new SignalEntity.SignalAbstractionEventHandler(OnByte5Signal));
            _signalAbstraction.UseSignal("DTCO_MPM.DTCO_byte6", 0, new SignalEntity.SignalAbstractionEventHandler(OnByte6Signal));
            _signalAbstraction.UseSignal("DTCO_MPM.DTCO_byte7", 0, new SignalEntity.SignalAbstractionEventHandler(OnByte7Signal));
            _signalAbstraction.UseSignal("DTCO_MPM.DTCO_byte8", 0, new SignalEntity.SignalAbstractionEventHandler(OnByte8Signal));

            _signalAbstraction.UseSignal("DTCO_BAM.DTCO_total_mess_pack", 0, new SignalEntity.SignalAbstractionEventHandler(OnTotPackSignal));

            _signalAbstraction.UseSignal("CCVS.wheel_vehicle_speed", 10, new SignalEntity.SignalAbstractionEventHandler(OnVehicleSpeed));

            // Only the request signal matching the device type is registered, and RetrieveDriverID
            // and ThreadCheckDTCO choose the same name when sending; other device types register
            // neither.
            if (_signalAbstraction.DeviceType == "LIGHT")
                _signalAbstraction.UseSignal("REQUEST_PGN_Tele2DTCO.PGN_requested");
            if (_signalAbstraction.DeviceType == "HEAVY")
                _signalAbstraction.UseSignal("REQUEST_PGN_Tele2DTCO.DTCO_requested");

            // Any signal timeout resets the status to 0 through OnSignalTimeout.
            _signalAbstraction.SignalTimedout += new SignalAbstraction.SignalTimeoutEventHandler(OnSignalTimeout);
        }

        private void OnSignalTimeout()
        {
            LogManager.WriteLine("[DTCODriverID::OnSignalTimeout] Signal timedout.");
            CurrentDriver1Status = 0;
        }

        /// <summary>
        /// Goes through the Card1Inserted setter, so the driver ID is cleared only when the stored
        /// value actually changes from nonzero to 0.
        /// </summary>
        private void UnAuthentcate(object obj)
        {
            LogManager.WriteLine("[DTCODriverID::UnAuthentcate]");
            Card1Inserted = 0;
        }

         
        /// <summary>
        /// Not locked; written by the constructor and signal handlers and read by the ID read
        /// threads.
        /// </summary>
        public bool DTCOExists
        {
            get
            {
                return _bDTCOExists;
            }
            set
            {
                //Se cambio
                if (value != DTCOExists)
                {

                    if (value)
                    {
                        LogManager.WriteLine("[DTCODriverID::DTCOExists] _____ _______ _____ ____     ____  _  __");
                        LogManager.WriteLine("[DTCODriverID::DTCOExists]|  __ \\__   __/ ____/ __ \\   / __ \\| |/ /");
                        LogManager.WriteLine("[DTCODriverID::DTCOExists]| |  | | | | | |   | |  | | | |  | | ' / ");
                        LogManager.WriteLine("[DTCODriverID::DTCOExists]| |  | | | | | |   | |  | | | |  | |  <  ");
                        LogManager.WriteLine("[DTCODriverID::DTCOExists]| |__| | | | | |___| |__| | | |__| | . \\ ");
                        LogManager.WriteLine("[DTCODriverID::DTCOExists]|_____/  |_|  \\_____\\____/   \\____/|_|\\_\\");
                    }
                    else
                    {
                        LogManager.WriteLine("[DTCODriverID::DTCOExists] _____ _______ _____ ____    _   _  ____  _  __");
                        LogManager.WriteLine("[DTCODriverID::DTCOExists]|  __ \\__   __/ ____/ __ \\  | \\ | |/ __ \\| |/ /");
                        LogManager.WriteLine("[DTCODriverID::DTCOExists]| |  | | | | | |   | |  | | |  \\| | |  | | ' / ");
                        LogManager.WriteLine("[DTCODriverID::DTCOExists]| |  | | | | | |   | |  | | | . ` | |  | |  <  ");
                        LogManager.WriteLine("[DTCODriverID::DTCOExists]| |__| | | | | |___| |__| | | |\\  | |__| | . \\ ");
                        LogManager.WriteLine("[DTCODriverID::DTCOExists]|_____/  |_|  \\_____\\____/  |_| \\_|\\____/|_|\\_\\");
                    }
                }
                _bDTCOExists = value;
            }
        }

        /// <summary>
        /// Gestiamo lo stato di accensione del quadro
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPowerEvent(object sender, AutomotivePowerNotificationEventArgs e)
        {
            // KeyOff queries the power state at call time rather than reading the event args.
            LogManager.WriteLine("[DTCODriverID::OnPowerEvent] Key status: "+KeyOff);
            if (KeyOff)
                CurrentDriver1Status = 0;
        }

        /// <summary>
        /// Gestiamo la velocita'
        /// </summary>
        /// <param name="speed"></param>
        private void OnVehicleSpeed(SignalVal speed)
        {
            // With a tachograph present, status comes from its working-state signal in
            // OnCard1StsSignal and speed is ignored.
            if (DTCOExists)
            {
            }
            else
            {
                try
                {
                    // Example: 50 gives 3 (Drive), while 3 or 180 give 0 because both bounds are
                    // exclusive; a value that cannot be cast is swallowed by the catch and leaves
                    // status unchanged.
                    if ((Int32)speed > 3 && (Int32)speed < 180)
                        CurrentDriver1Status = 3;
                    else
                        CurrentDriver1Status = 0;
                    _lastSpeed = (Int32)speed;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Verifichiamo solo la presenza della smart card se la carta e presente settiamo la variabile con valore 1
        /// </summary>
        /// <param name="card1Status"></param>
        private void OnCard1StsSignal(SignalVal card1Status)
        {
            try
            {
                // Values 1 and 0 report a card state and mark the tachograph present; any other
                // value marks it absent and leaves Card1Inserted as it was.
                switch ((Int32)card1Status)
                {
                    case 0x01:
                        //Card1 inserted
                        Card1Inserted = 1;
                        DTCOExists = true;
                        break;
                    case 0x00:
                        //Card1 not inserted
                        Card1Inserted = 0;
                        DTCOExists = true;
                        break;
                    default:
                        DTCOExists = false;
                        break;
                }

                // The working-state value decides DTCOExists again, so an out-of-range value here
                // overrides a valid card state above; a missing value is replaced with a new
                // SignalVal before the cast.
                SignalVal TCO1_driver1_ws = SignalAbstraction.Instance.GetSignalValue("TCO1.driver1_ws");
                if (TCO1_driver1_ws == null)
                    TCO1_driver1_ws = new SignalVal(null, true);
                if ((Int32)TCO1_driver1_ws >= 0 && (Int32)TCO1_driver1_ws <= 3)
                {
                    // Example: a working state of 2 sets status 2 (Work); a value of 4 leaves
                    // status unchanged and marks the tachograph absent.
                    CurrentDriver1Status = (Int32)TCO1_driver1_ws;
                    DTCOExists = true;
                }
                else
                {
                    DTCOExists = false;
                }

                // The in-progress flag is read here without its lock; RetrieveDriverIDThread
                // repeats the test under the lock, so a thread started here exits at once if a
                // read is already running.
                if (DTCOExists && ((_checkCount % 100) == 0) && (!_bDriverDetectionInProgress))
                {
                    if (Card1Inserted > 0)
                    {
                        // A read starts only when a card is in and no ID is known; with no card, a
                        // known ID is cleared instead.
                        if (CurrentDriver1ID == "")
                        {
                            try
                            {
                                Thread rDTCC = new Thread(new ThreadStart(RetrieveDriverIDThread));
                                rDTCC.IsBackground = true;
                                rDTCC.Start();
                            }
                            catch
                            {
                                _bDriverDetectionInProgress = false;
                            }
                        }
                    }
                    else
                    {
                        if (CurrentDriver1ID != "")
                            CurrentDriver1ID = "";
                    }
                }
                _checkCount++;
            }
            catch (Exception excp)
            {
                LogManager.WriteLine("[DTCODriverID::OnCard1StsSignal] Exception --->" + excp.Message);
            }
        }

        private void OnCard2StsSignal(SignalVal card2Status)
        {
        }

        private void OnTotPackSignal(SignalVal val)
        {
            // Each multi-packet frame carries seven payload bytes, so 3 packets give a total of 21
            // and expected positions 0 to 20; _bBAMArrived lets the wait in RetrieveDriverID end
            // only after this announcement.
            _TotalByteToRead = ((Int32)(val)) * 7;
            _ByteReaded = 0;
            _ExpectedMPMs = (Int32)val;
            _bBAMArrived = true;
            DEBUGDriverId = "Tot";
        }

        private void OnSeqNumSignal(SignalVal seqNum)
        {
            _seq_num = ((double)(seqNum)); 
            DEBUGDriverId = DEBUGDriverId + "S" + _seq_num;
            // Example: with 3 packets announced, sequence number 3 marks the last frame and zeroes
            // the expected count.
            if (_seq_num == _ExpectedMPMs)
            {
                _bLastFrame = true;
                _ExpectedMPMs = 0;//se ci sono duplicazioni, non parsare!
            }
        }

        private void OnByte2Signal(SignalVal val)
        {
            // Each byte handler refreshes the sequence number from the current signal value,
            // writes only when _ByteReaded sits on its own column modulo 7, and always advances
            // the counter. Byte2 owns positions 0, 7, 14, and so on, up to byte8 at 6, 13, 20;
            // handlers arriving in order fill 0 to 6, then 7 to 13. A handler arriving out of turn
            // advances the counter without writing, and positions 128 and beyond are never
            // written.
            _seq_num = (double)(SignalAbstraction.Instance.GetSignalValue("DTCO_MPM.DTCO_conf_seq_num"));
            DEBUGDriverId = DEBUGDriverId + "B2_" + _seq_num;
            if ((_ByteReaded % 7) == 0 && _ByteReaded >= 0 && _ByteReaded < _code.Length)
                _code[_ByteReaded] = (char)(Int32)val;
            _ByteReaded++;
        }

        private void OnByte3Signal(SignalVal val)
        {
            _seq_num = (double)(SignalAbstraction.Instance.GetSignalValue("DTCO_MPM.DTCO_conf_seq_num"));
            DEBUGDriverId = DEBUGDriverId + "B3_" + _seq_num;
            // Column 1: positions 1, 8, 15, and so on.
            if ((_ByteReaded % 7) == 1 && _ByteReaded >= 0 && _ByteReaded < _code.Length)
                _code[_ByteReaded] = (char)(Int32)val;
            _ByteReaded++;
        }

        private void OnByte4Signal(SignalVal val)
        {
            _seq_num = (double)(SignalAbstraction.Instance.GetSignalValue("DTCO_MPM.DTCO_conf_seq_num"));
            DEBUGDriverId = DEBUGDriverId + "B4_" + _seq_num;
            // Column 2: positions 2, 9, 16, and so on.
            if ((_ByteReaded % 7) == 2 && _ByteReaded >= 0 && _ByteReaded < _code.Length)
                _code[_ByteReaded] = (char)(Int32)val;
            _ByteReaded++;
        }

        private void OnByte5Signal(SignalVal val)
        {
            _seq_num = (double)(SignalAbstraction.Instance.GetSignalValue("DTCO_MPM.DTCO_conf_seq_num"));
            DEBUGDriverId = DEBUGDriverId + "B5_" + _seq_num;
            // Column 3: positions 3, 10, 17, and so on.
            if ((_ByteReaded % 7) == 3 && _ByteReaded >= 0 && _ByteReaded < _code.Length)
                _code[_ByteReaded] = (char)(Int32)val;
            _ByteReaded++;
        }

        private void OnByte6Signal(SignalVal val)
        {
            _seq_num = (double)(SignalAbstraction.Instance.GetSignalValue("DTCO_MPM.DTCO_conf_seq_num"));
            DEBUGDriverId = DEBUGDriverId + "B6_" + _seq_num;
            // Column 4: positions 4, 11, 18, and so on.
            if ((_ByteReaded % 7) == 4 && _ByteReaded >= 0 && _ByteReaded < _code.Length)
                _code[_ByteReaded] = (char)(Int32)val;
            _ByteReaded++;
        }

        private void OnByte7Signal(SignalVal val)
        {
            _seq_num = (double)(SignalAbstraction.Instance.GetSignalValue("DTCO_MPM.DTCO_conf_seq_num"));
            DEBUGDriverId = DEBUGDriverId + "B7_" + _seq_num;
            // Column 5: positions 5, 12, 19, and so on.
            if ((_ByteReaded % 7) == 5 && _ByteReaded >= 0 && _ByteReaded < _code.Length)
                _code[_ByteReaded] = (char)(Int32)val;
            _ByteReaded++;
        }

        private void OnByte8Signal(SignalVal val)
        {
            _seq_num = (double)(SignalAbstraction.Instance.GetSignalValue("DTCO_MPM.DTCO_conf_seq_num"));
            DEBUGDriverId = DEBUGDriverId + "B8_" + _seq_num;
            // Column 6: positions 6, 13, 20, and so on, the last byte of each frame.
            if ((_ByteReaded % 7) == 6 && _ByteReaded >= 0 && _ByteReaded < _code.Length)
                _code[_ByteReaded] = (char)(Int32)val;
            _ByteReaded++;
        }

        /// <summary>
        /// Overload used by the ThreadStart threads; the object overload is the timer callback.
        /// </summary>
        private void RetrieveDriverIDThread()
        {
            RetrieveDriverIDThread(null);
        }

        private void RetrieveDriverIDThread(object obj)
        {
            // Test-and-set under the lock so a second caller returns immediately; every later exit
            // clears the flag again under the same lock.
            lock (_oDriverDetectionInProgressSync)
            {
                if (_bDriverDetectionInProgress)
                    return;
                _bDriverDetectionInProgress = true;
            }

            LogManager.WriteLine("[DTCODriverID::RetrieveDriverIDThread]");

            // With no card inserted the method skips the read and falls through to the final
            // reset.
            if ((Card1Inserted > 0))
            {
                if (KeyOff)
                {
                    LogManager.WriteLine("[DTCODriverID::RetrieveDriverIDThread] Exiting because KeyOff.");
                    lock (_oDriverDetectionInProgressSync)
                    {
                        _bDriverDetectionInProgress = false;
                    }
                    return;
                }

                if (!DTCOExists)
                {
                    LogManager.WriteLine("[DTCODriverID::RetrieveDriverIDThread] Exiting because DTCO doesn't exist.");
                    lock (_oDriverDetectionInProgressSync)
                    {
                        _bDriverDetectionInProgress = false;
                    }
                    return;
                }

                try
                {
                    string[] drivers;
                    // Up to 10 rounds; a round succeeds only when three successive reads, one
                    // second apart, return the same first ID. A round that fails or disagrees is
                    // followed by a 10 s wait, so giving up takes at least about 130 s plus the
                    // time each read spends waiting for its reply.
                    for (int j = 0; j < 10; j++)
                    {
                        string[] newDrivers = new string[3];
                        int i = 0;
                        for (i = 0; i < 3; i++)
                        {
                            // A failed read ends the round early, leaving i below 3 so the
                            // comparison below is skipped.
                            if (RetrieveDriverID(out drivers))
                            {
                                newDrivers[i] = drivers[0];
                                LogManager.WriteLine("[DTCODriverID::RetrieveDriverIDThread] Driver " + newDrivers[i] + " detected.");
                            }
                            else
                            {
                                //No card or no driver id or key off or tacho not exists
                                break;
                            }
                            Thread.Sleep(1000);
                        }
                        // i reaches 3 only when all three reads in this round succeeded.
                        if (i == 3)
                        {
                            if ((newDrivers[0] == newDrivers[1]) && (newDrivers[1] == newDrivers[2]))
                            {
                                // The setter writes the registry and raises Driver1ChangeEvent
                                // only if this ID differs from the known one.
                                CurrentDriver1ID = newDrivers[0];
                                lock (_oDriverDetectionInProgressSync)
                                {
                                    _bDriverDetectionInProgress = false;
                                }
                                return;
                            }
                            else
                            {
                                LogManager.WriteLine("[DTCODriverID::RetrieveDriverIDThread] Incoherent read from tacho for driver ID. Retry in a few seconds...");
                            }
                        }
                        Thread.Sleep(10000);
                    }
                }
                catch (System.Exception ex)
                {
                    LogManager.WriteLine("[DTCODriverID::RetrieveDriverIDThread] Exception: " + ex.Message);
                }
            }

            lock (_oDriverDetectionInProgressSync)
            {
                _bDriverDetectionInProgress = false;
            }
        }

        /// <summary>
        /// Sends one request and returns the '*'-separated fields of the reply; drivers is null on
        /// every failure before decoding, while on a decode failure it holds the split result.
        /// </summary>
        private bool RetrieveDriverID(out string[] drivers)
        {
            LogManager.WriteLine("[DTCODriverID::RetrieveDriverID]");

            if (KeyOff)
            {
                LogManager.WriteLine("[DTCODriverID::RetrieveDriverID] Exiting because KeyOff.");
                drivers = null;
                return false;
            }

            if (!DTCOExists)
            {
                LogManager.WriteLine("[DTCODriverID::RetrieveDriverID] Exiting because DTCO doesn't exist.");
                drivers = null;
                return false;
            }
            LogManager.WriteLine("[DTCODriverID::RetrieveDriverID] Sending DriverID request...");
  
            int i = 0;
            // Clears the per-request state; the byte counters themselves are reset when the next
            // announcement arrives.
            _bEndBAM = false;
            _seq_num = 0;

            // Clearing under the buffer's lock means slots this reply does not fill stay '\0',
            // which DecodeDriverIDs treats as incomplete.
            lock (_code)
            {
                InitCode();
            }

            String req = String.Empty;
            if (_signalAbstraction.DeviceType == "LIGHT")
                req = "REQUEST_PGN_Tele2DTCO.PGN_requested";
            if (_signalAbstraction.DeviceType == "HEAVY")
                req = "REQUEST_PGN_Tele2DTCO.DTCO_requested";

            // Cleared before sending so an announcement from an earlier reply cannot end the wait
            // below.
            _bBAMArrived = false;
            // When the device type is neither LIGHT nor HEAVY, req stays empty and is passed as
            // is.
            if (!SignalAbstraction.Instance.SendSignal(req,65131))
            {
                LogManager.WriteLine("[DTCODriverID::RetrieveDriverID] Unable to send PGN request!");
                drivers = null;
                return false;
            }

            // Polls every 10 ms and gives up after 201 sleeps, roughly two seconds, unless the
            // announcement arrived and the byte count matches the announced total.
            while ((_ByteReaded != _TotalByteToRead) || !_bBAMArrived)
            {
                Thread.Sleep(10);
                i++;
                if (i > 200)
                {
                    _bEndBAM = true;
                    LogManager.WriteLine("[DTCODriverID::RetrieveDriverID] Unable to retrieve DriverID.");
                    drivers = null;
                    return false;
                }
            }
            LogManager.WriteLine("[DTCODriverID::RetrieveDriverID] DriverID retrieved.");

            if (!DecodeDriverIDs(out drivers))
            {
                LogManager.WriteLine("[DTCODriverID::RetrieveDriverID] Unable to decode driver 1 ID.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Asks repeatedly for a tachograph reply to learn whether one is present; quit being true
        /// means keep looping. Each pass sends a request if the key is on, waits 6 s, checks
        /// DTCOExists, then waits 60 s, about 66 s in all. It ends on the first pass that sees a
        /// tachograph or after 5 passes without one; exceptions are logged and the loop continues.
        /// </summary>
        private void ThreadCheckDTCO()
        {
            bool quit = true;
            int countSleep = 0;
            while (quit)
            {
                try
                {
                    LogManager.WriteLine("[DTCODriverID::ThreadCheckDTCO] PGN request per verifica presenza DTCO");
                    if (!KeyOff)
                    {
                        String req = String.Empty;
                        if (_signalAbstraction.DeviceType == "LIGHT")
                            req = "REQUEST_PGN_Tele2DTCO.PGN_requested";
                        if (_signalAbstraction.DeviceType == "HEAVY")
                            req = "REQUEST_PGN_Tele2DTCO.DTCO_requested";
                        if (!SignalAbstraction.Instance.SendSignal(req,65131))
                            LogManager.WriteLine("[DTCODriverID::ThreadCheckDTCO] Unable to send PGN request!");
                    }
                    Thread.Sleep(6000);

                    if (DTCOExists)
                    {
                        LogManager.WriteLine("[DTCODriverID::ThreadCheckDTCO] TACHIGRAFO COLLEGATO!!!");
                        quit = false;
                    }
                    else
                    {
                        LogManager.WriteLine("[DTCODriverID::ThreadCheckDTCO] TACHIGRAFO NON COLLEGATO!!!");
                        countSleep++;
                    }
                    System.Threading.Thread.Sleep(60000);

                    // countSleep grows only on passes without a tachograph, so five misses end the
                    // loop.
                    if (countSleep == 5)
                     quit = false;
                }
                catch (Exception ex)
                {
                    LogManager.WriteLine("[DTCODriverID::ThreadCheckDTCO] Exception ThreadVericaDTCO------> " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Logs, then invokes the handlers synchronously on the caller's thread, so a handler
        /// exception reaches the code that set the property.
        /// </summary>
        private void OnDriver1Change(string NewDriverID, string OldDriverID)
        {
            LogManager.WriteLine("[DTCODriverID::OnDriver1Change] DriverID changed from \"" + OldDriverID + "\" to \"" + NewDriverID + "\".");

            if (Driver1ChangeEvent != null)
                Driver1ChangeEvent(NewDriverID, OldDriverID);
        }

        private void OnDriver1StatusChange(int NewDriverStatus, int OldDriverStatus)
        {
            LogManager.WriteLine("[DTCODriverID::OnDriver1StatusChange] Driver status changed from \"" + OldDriverStatus + "\" to \"" + NewDriverStatus + "\".");

            if (Driver1StatusChangeEvent != null)
                Driver1StatusChangeEvent(NewDriverStatus, OldDriverStatus);
        }

        /// <summary>
        /// Called from the Card1Inserted setter with lock(this) held; the new thread reads
        /// properties that take the same lock, so its checks wait until the setter returns.
        /// </summary>
        private void OnCard1StatusChange(int isCardInserted)
        {
            LogManager.WriteLine("[DTCODriverID::OnCard1StatusChange] Card status changed to \"" + isCardInserted + "\".");

            if (isCardInserted <= 0)
                CurrentDriver1ID = "";
            else
            {
                Thread rDTCC = new Thread(new ThreadStart(RetrieveDriverIDThread));
                rDTCC.IsBackground = true;
                rDTCC.Start();
            }
        }

        /// <summary>
        /// Example: a buffer holding "ABC*DEF*" followed by '\0' gives drivers[0] "ABC" and
        /// succeeds; a buffer with no '*' keeps the trailing '\0' slots in drivers[0] and fails,
        /// unless all 128 slots were filled.
        /// </summary>
        private Boolean DecodeDriverIDs(out string[] drivers)
        {
            string code = string.Empty;
            drivers = null;

            //Aggiunta debug, dove sono gli errori?
            LogManager.WriteLine("[DTCODriverID::DecodeDriverIDs] String Debug = " + DEBUGDriverId);

            lock (_code)
            {
                // Copying under the lock takes a snapshot of all 128 characters, trailing '\0'
                // included.
                code = new string(_code);
            }

            drivers = code.Split('*');
            if (drivers == null)
                return false;

            // '\0' is logged as 'X' so unfilled slots are visible in the trace.
            LogManager.WriteLine("[DTCODriverID::DecodeDriverIDs] Decoded ID: \"" + drivers[0].Replace('\0','X') + "\".");
            if (drivers[0].IndexOf('\0') >= 0)
                return false;

            return true;
        }

        /// <summary>
        /// Recupera lo stato di accensione del quadro per verificare che il veicolo possa ricevere messaggi sul CAN
        /// </summary>
        public bool KeyOff
        {
            // Queried fresh on each access; only AccOff and EngineOff_WrongKeyStatus count as key
            // off, and every other state counts as key on.
            get
            {
                String sInputData = "";
                ExtendedAutomotivePowerState extEAPState;
                AutomotivePowerNotifications.GetSystemPowerState(out sInputData, out extEAPState);
                if (extEAPState == ExtendedAutomotivePowerState.AccOff || extEAPState == ExtendedAutomotivePowerState.EngineOff_WrongKeyStatus)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Labels are given in English and Italian; any status outside 0 to 3 gives an empty
        /// string, and reading it may load the status from the registry.
        /// </summary>
        public String CurrentDriver1StatusDescription
        {
            get
            {
                String driver = "";
                switch (CurrentDriver1Status)
                {
                    case 0: driver = "Break / Riposo"; break;
                    case 1: driver = "Available / Disponibile"; break;
                    case 2: driver = "Work / Lavoro"; break;
                    case 3: driver = "Drive / Guida"; break;
                    default: driver = ""; break;
                }
                return driver;
            }
        }

        /// <summary>
        /// Fills every slot with '\0'; both callers hold the lock on _code.
        /// </summary>
        private void InitCode()
        {
            for (int i = 0; i < 128; i++)
                _code[i] = '\0';
        }

        /// <summary>
        /// Backing field for Instance, assigned on first access.
        /// </summary>
        private static DTCODriverID _Instance = null;
    }
}
