/*
 * Keeps a UTC clock and a last-known GPS position for the application, fed by three sources: GPS
 * fixes, a time string that CC sends back over the modem, and a network time corrected by an
 * offset saved in an XML file. InitC3DateTime attaches power and modem handlers, arms a timer that
 * asks CC for the time, and starts background threads that poll the GPS every 3.5 seconds.
 * Whichever source is accepted, SetCorrectUTCTime stores the gap between that time and
 * Environment.TickCount, and CurrentUTCTime adds it back whenever no live fix is usable.
 * Separately, a 15-second timer compares odometer readings taken with and without a fix to raise
 * or clear the GPS error events. The last good coordinates, odometer and fix time are written to
 * XML and the registry so they survive key-off and restarts.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Threading;

using Microsoft.Automotive.LocationServices;
using Microsoft.Automotive.AutoDateTimeSignal;

using Fenvilia.Convergence.RegistryManager;
using Fenvilia.Convergence.Logging;
using POTRApp;

/*
 INTERFACE:
  Call InitC3DateTime()
 
  Use ActualGPSPosition to get GPS position

  Use OldCoordinatesAvailable to check for valid fix

  Subscribe to events:
       ValidUTCTimeAvailable: When a valid UTC time is received from CC, GPS or whatever
       GPSErrorPresent / GPSErrorNotPresent: if no movement detected (using odometer with GPS and Without GPS)
*/

namespace BRARITIA.Utils
{
    public sealed partial class C3DateTime
    {
        private const int GpsFaultEvent = 1;

        /// <summary>
        /// Set by StopDateTimePollingThread and read by DateTimePollingThread on each 3.5-second
        /// pass. The thread clears it again as it exits, so a thread started later is not stopped
        /// straight away by a stale request.
        /// </summary>
        private bool _bExitDateTimePollingThread = false;
        /// <summary>
        /// True while a get_time request queued by GetSyncTimeFromCC is waiting for its answer.
        /// OnDataReceivedFromCC and InitC3DateTime clear it, so at most one request is outstanding
        /// at a time.
        /// </summary>
        private bool _bGetSyncTimePending = false;
        /// <summary>
        /// Any time at or before this value counts as invalid. Network reads, CC answers and
        /// computed UTC times equal to or earlier than it are rejected, or reported as 0 by
        /// CurrentUTCTime.
        /// </summary>
        private System.DateTime _minAllowedDateTime = new System.DateTime(2009, 5, 24);

        /// <summary>
        /// Records which source last set the clock. The code compares it with &lt; and &gt; against
        /// NOT_VALID, NETWORK and CONV_CENTER to decide whether another source may still overwrite
        /// the time. Any rank above NOT_VALID counts as a usable time.
        /// </summary>
        private hDateTimeSource _DateTimeSource = hDateTimeSource.NOT_VALID;
        /// <summary>
        /// Serialises access to _DifferenceBetweenTimes between SetCorrectUTCTime and
        /// UnlinkTickCountToGPS, which run on timer, polling and caller threads.
        /// </summary>
        private Mutex _mutUTC = new Mutex();

        /// <summary>
        /// Set by DateTimePollingThread itself when it starts and cleared when it ends;
        /// InitC3DateTime starts a new thread only while it is false.
        /// </summary>
        private bool _bIsDateTimePolling = false;
        /// <summary>
        /// Set by GPSPollingThread on start and also used as its loop condition, so
        /// StopGPSPollingThread ends the loop by clearing it.
        /// </summary>
        private bool _bIsGPSPolling = false;

        /// <summary>
        /// Latest accepted fix, or coordinates restored from GPS_LastGoodCoord.xml.
        /// ActualGPSPosition returns them when the live fix is rejected. CheckGPSDataAfterSuspend
        /// and SaveLastGoodGPSCoordinates treat a value of 0 as no position.
        /// </summary>
        private double _dlLastPositionLatitude = 0;
        private double _dlLastPositionLongitude = 0;
        /// <summary>
        /// True once the latitude and longitude fields hold usable coordinates. It lets
        /// ActualGPSPosition report stored coordinates as valid, and it is required before
        /// SaveLastGoodGPSCoordinates writes anything.
        /// </summary>
        private bool _bOldCoordinatesAvailable = false;

        /// <summary>
        /// Odometer reading given through the OdometerOnSuspend setter. CheckGPSDataAfterSuspend
        /// compares positions only once the current odometer is at least 3 above this value. At its
        /// default of 0, any reading of 3 or more triggers the position comparison.
        /// </summary>
        private double _OdometerOnSuspend = 0;

        /// <summary>
        /// When false, GetSyncTimeFromCC queues nothing and simply returns true.
        /// </summary>
        private bool _bAllowTimeSyncWithCC = false;
        /// <summary>
        /// When true, ActualGPSPosition accepts a NormalFix or DifferentialFix reported with zero
        /// satellites as ded reckoning. The first fix with enough satellites turns it on.
        /// </summary>
        private bool _bAcceptDedReckoning = false;
        /// <summary>
        /// Starts at 4 and is lowered to 3 by the first good fix seen in ActualGPSPosition,
        /// GPSPollingThread, GPSFixAvailable or CurrentUTCTime. The first fix therefore needs one
        /// more satellite than the ones after it.
        /// </summary>
        private int _iMinimumNumberOfSatellitesForFix = 4;
        /// <summary>
        /// Read by CheckGPSError on devices other than "LIGHT": while true, passing the no-GPS
        /// distance limit resets the distance counters instead of going on to the error flag.
        /// </summary>
        private bool _bCheckOnGPSFaultAfterColdBoot = true;
        /// <summary>
        /// Set when the no-GPS distance limit is passed while the key is on. It is cleared on the
        /// next check that stays under the limit.
        /// </summary>
        private bool _bTriggeredGPSError = false;
        /// <summary>
        /// Stops TimerCallbackBeforeSync from running twice at once when the CC timer fires again
        /// before the previous callback has finished.
        /// </summary>
        private bool _bTimerCallbackReEntrance = false;
        private Timer _GPSCheckTimer = null;
        /// <summary>
        /// TimeSpan.MaxValue means no network-to-UTC offset has been recorded yet; the PreviousDiff
        /// getter then tries the registry.
        /// </summary>
        private TimeSpan _previousDiff = TimeSpan.MaxValue;

        /// <summary>
        /// Created on the first read of Instance and reused afterwards.
        /// </summary>
        private static C3DateTime _Instance = null;

        /// <summary>
        /// Native SetSystemTime sets the system clock from a SYSTEMTIME, which the Windows API
        /// reads as UTC. Only OnDataReceivedFromCC calls it.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "SetSystemTime", SetLastError = true)]
        public static extern bool SetSystemTime(ref SYSTEMTIME Time);

        /// <summary>
        /// Empty: every field has an initializer, and the real setup (handlers, timers, threads)
        /// happens in InitC3DateTime.
        /// </summary>
        public C3DateTime()
        {
        }

        #region External events

        /// <summary>
        /// CheckGPSError raises GPSErrorPresent on "LIGHT" devices once the no-GPS distance limit
        /// is passed. GPSErrorNotPresent is raised on each 15-second check that stays under it.
        /// </summary>
        public event GPSErrorPresentEventHandler GPSErrorPresent;
        public event GPSErrorNotPresentEventHandler GPSErrorNotPresent;
        public delegate void GPSErrorPresentEventHandler(System.EventArgs e);
        public delegate void GPSErrorNotPresentEventHandler(System.EventArgs e);

        /// <summary>
        /// ValidUTCTimeAvailable carries the accepted time and is raised by LoadNetworkTimeSync,
        /// DateTimePollingThread, GPSPollingThread and OnDataReceivedFromCC, each only while
        /// activated. ValidGPSFixAvailable is raised on each polling pass with a good fix and when
        /// saved coordinates are restored.
        /// </summary>
        public event ValidUTCTimeAvailableEventHandler ValidUTCTimeAvailable;
        public event ValidGPSFixAvailableEventHandler ValidGPSFixAvailable;
        public delegate void ValidUTCTimeAvailableEventHandler(object sender, ValidUTCTimeAvailableEventArgs e);
        public delegate void ValidGPSFixAvailableEventHandler();
       
        #endregion

        /// <summary>
        /// The setter lets outside code change the rank directly, as SetDateTimeQuality does. A
        /// lower rank makes CC answers and network time accepted again.
        /// </summary>
        public hDateTimeSource DateTimeSource
        {
            get {
                return _DateTimeSource;
            }
            set {
                _DateTimeSource = value;
            }
        }
        public bool AllowTimeSyncWithCC
        {
            set {
                _bAllowTimeSyncWithCC = value;
            }
            get {
                return _bAllowTimeSyncWithCC;
            }
        }
        public bool AcceptDedReckoning
        {
            set {
                _bAcceptDedReckoning = value;
            }
            get {
                return _bAcceptDedReckoning;
            }
        }
        /// <summary>
        /// The internal code writes this setter to relax the threshold to 3 after the first good
        /// fix; an outside write raises or lowers it for all later fix checks.
        /// </summary>
        public int MinimumNumberOfSatellitesForFix
        {
            set {
                _iMinimumNumberOfSatellitesForFix = value;
            }
            get {
                return _iMinimumNumberOfSatellitesForFix;
            }
        }

        /// <summary>
        /// Returns the same object on every read after the first one.
        /// </summary>
        public static C3DateTime Instance
        {
            get    {
                if(_Instance==null)    {
                    _Instance = new C3DateTime();
                }
                return _Instance;
            }
        }
        /// <summary>
        /// Coordinates are saved first, while the fix state and time source still allow it. Then
        /// the error timer, the DateTime thread flag, the CC timer and the GPS loop flag are
        /// stopped. The polling threads end on their next 3.5-second check, not at once.
        /// </summary>
        public void Stop()
        {
            SaveLastGoodGPSCoordinates();
            StopGPSErrorCheck();
            StopDateTimePollingThread();
            StopGetTimeFromCCTimer();
            StopGPSPollingThread();

            // Disposes the 60-second timer that InitC3DateTime created to call GPSTimerCheck.
            if (_GPSCheckTimer != null)
                _GPSCheckTimer.Dispose();
        }

        /// <summary>
        /// _tGPS holds the thread running DateTimePollingThread; the GPS polling thread is started
        /// without being kept in a field.
        /// </summary>
        private System.Threading.Thread _tGPS;
        private string ApplicationName;
        private System.Threading.Timer _tmFetchDateFromCC;
        /// <summary>
        /// Milliseconds to add to Environment.TickCount to get UTC as milliseconds since year 1. A
        /// value of 0 means no offset is set, and CurrentUTCTime then does not use the tick count.
        /// </summary>
        private long _DifferenceBetweenTimes;
        /// <summary>
        /// Fires CheckGPSError every 15 seconds once StartGPSErrorCheck has run; StopGPSErrorCheck
        /// disposes it and sets it to null.
        /// </summary>
        private Timer _GPSErrorCheckTimer;
        /// <summary>
        /// _DistWithGPS is the odometer at the last check that had a fix. _DistWithoutGPS is the
        /// latest reading taken without one, or 0 after key-off. Their difference is the distance
        /// driven without GPS.
        /// </summary>
        private double _DistWithGPS;
        private double _DistWithoutGPS;


        private void GPSTimerCheck(object obj)
        {           
            // The read itself is what matters: ActualGPSPosition logs the fix state and, on a good
            // fix, updates the stored position, enables ded reckoning, lowers the satellite
            // threshold and resets the error distance. The returned struct is discarded.
            GpsDataStruct info = ActualGPSPosition;            
        }

        public void InitC3DateTime(string AppName)
        {           
            // The order matters. The error timer starts first, then ApplicationName is set.
            // Handlers are attached before network time is tried. The CC timer and DateTime thread
            // start only if no better source is set, and the GPS thread and saved coordinates come
            // last.
            try {
                // Clears a request flag left over from an earlier initialisation, so the first CC
                // timer tick can queue a new request.
                _bGetSyncTimePending = false;
                StartGPSErrorCheck();
                // ApplicationName names the folder at the file-system root and the registry key
                // under which every file and registry value of this class is kept. It must be set
                // before LoadNetworkTimeSync and LoadPreviousGPSCoordinates build their paths.
                this.ApplicationName = AppName;
                // create directory if not present
                try {
                    // A failure here is only logged and startup goes on; file reads and writes
                    // later fail inside their own try blocks.
                    if (!Directory.Exists("\\" + ApplicationName))
                    {
                        Directory.CreateDirectory("\\" + ApplicationName);
                    }
                } catch (Exception ex1) {
                    LogManager.WriteLine("[C3DateTime::InitC3DateTime]Error during directory creation: " + ex1.Message);
                }

                // Removing before adding keeps a single subscription when InitC3DateTime runs more
                // than once, since removing a handler that is not attached does nothing. The same
                // pattern is used for the three power events below.
                ModemManager.DataReceived -= new ModemManager.DataReceivedEventHandler(OnDataReceivedFromCC);
                ModemManager.DataReceived += new ModemManager.DataReceivedEventHandler(OnDataReceivedFromCC);

                PowerEventDispatcher.Shutdown -= new PowerEventDispatcher.ShutdownEventHandler(OnShutdown);
                PowerEventDispatcher.Shutdown += new PowerEventDispatcher.ShutdownEventHandler(OnShutdown);
                PowerEventDispatcher.KeyOn -= new PowerEventDispatcher.KeyOnEventHandler(OnKeyOn);
                PowerEventDispatcher.KeyOn += new PowerEventDispatcher.KeyOnEventHandler(OnKeyOn);
                PowerEventDispatcher.KeyOff -= new PowerEventDispatcher.KeyOffEventHandler(OnKeyOff);
                PowerEventDispatcher.KeyOff += new PowerEventDispatcher.KeyOffEventHandler(OnKeyOff);
                // The handlers are attached before Init is called, and IsKeyOn is read only after
                // it.
                PowerEventDispatcher.Init();               

                // With the key on, the saved network offset is tried first. If it succeeds it sets
                // the NETWORK source and fires ValidUTCTimeAvailable, which affects the rank test
                // that follows.
                if(PowerEventDispatcher.IsKeyOn) {
                    LoadNetworkTimeSync();
                }

                LogManager.WriteLine("[C3DateTime::InitC3DateTime] Previous GPS coordinates loaded");
                //  If the date/time was not verified using GPS signal, poll
                //  CC until the GPS synchronization is available.
                if (_DateTimeSource < hDateTimeSource.CONV_CENTER)
                {
                    //  First subscribe to the event on valid UTC time receipt
                    this.ValidUTCTimeAvailable += new ValidUTCTimeAvailableEventHandler(OnValidUTCTimeReceived);
                    //  As soon as valid date/time is received from
                    //  CC, the GPS thread should stop polling the GPS device.
                    //  So the GPS and CC 
                    //  will never operate together

                    //  Set the timer for the start
                    TimerCallback cbNext = new TimerCallback(TimerCallbackBeforeSync);
                    // The timer first fires after TimeBeforeFirstSync and then every
                    // TimeBeforeLaterSync. TimerCallbackBeforeSync stops it once a CC request is
                    // queued or a higher source is in place. OnValidUTCTimeReceived, subscribed
                    // just above, only logs the source.
                    _tmFetchDateFromCC = new Timer(
                       cbNext, null,
                       UtilsParameters.TimeBeforeFirstSync,   //  due
                       UtilsParameters.TimeBeforeLaterSync);  //  repeat based on ....
                    LogManager.WriteLine("[C3DateTime::InitC3DateTime] Timer armed for CC getDateTime");
                    
                    // Started only when no DateTime thread is running. The thread waits for a fix,
                    // sets the clock once, and then ends.
                    if (_bIsDateTimePolling == false)
                    {
                        LogManager.WriteLine("[C3DateTime::InitC3DateTime] Starting DateTime polling thread");
                        _tGPS = new Thread(new ThreadStart(DateTimePollingThread));
                        _tGPS.IsBackground = true;
                        _tGPS.Start();
                    }
                }

                // The GPS thread is started whatever the time source. It keeps running until
                // StopGPSPollingThread clears the flag.
                if (_bIsGPSPolling == false)
                {
                    LogManager.WriteLine("[C3DateTime::InitC3DateTime] Starting GPS polling thread");
                    Thread tWGPS = new Thread(new ThreadStart(GPSPollingThread));
                    tWGPS.IsBackground = true;
                    tWGPS.Start();
                }
                // Coordinates are loaded after the threads start; a live fix at this moment marks
                // coordinates available at once. After this, a 60-second timer calls GPSTimerCheck
                // so that ActualGPSPosition is read at least once a minute.
                LoadPreviousGPSCoordinates();

                //this part of code creates a timer that once each minute checks the GPS signal 
                _GPSCheckTimer = new System.Threading.Timer(new System.Threading.TimerCallback(GPSTimerCheck), null, 60000, 60000); 
            } catch (Exception ex) {
                // A failure in any step is logged and the remaining steps are skipped, so the
                // object may be only partly started.
                LogManager.WriteLine("[C3DateTime::InitC3DateTime] Exception: " + ex.Message);
            }          
        }

        /// <summary>
        /// On key-off the current coordinates are written so the next start can restore them.
        /// </summary>
        private void OnKeyOff(System.EventArgs e)
        {
            SaveLastGoodGPSCoordinates();
        }
        /// <summary>
        /// On key-on the saved network offset is tried again. This can restore a clock that was
        /// lost during the key-off period.
        /// </summary>
        private void OnKeyOn(System.EventArgs e)
        {
            LoadNetworkTimeSync();
        }

        /// <summary>
        /// Only raises the flag; the thread notices it within one 3.5-second wait, and only while
        /// it is still waiting for a fix.
        /// </summary>
        public void StopDateTimePollingThread()
        {
            _bExitDateTimePollingThread = true;
        }
        /// <summary>
        /// Clearing the flag ends GPSPollingThread's loop on its next pass; the thread then logs
        /// its exit.
        /// </summary>
        public void StopGPSPollingThread()
        {
            _bIsGPSPolling = false;
        }

        private void OnValidUTCTimeReceived(Object sender, ValidUTCTimeAvailableEventArgs e)
        {
            LogManager.WriteLine("[C3DateTime::OnValidUTCTimeReceived] Source received = " + _DateTimeSource.ToString());
        }

        /// <summary>
        /// Runs only when the application is activated. Unlike Stop, it does not save coordinates
        /// or dispose the 60-second check timer.
        /// </summary>
        private void OnShutdown()
        {
            LogManager.WriteLine("[C3DateTime::OnShutdown]");
            if(Activation.Instance.IsActivated) { // 12.03.2007: Called only if the application has checkin.
                StopDateTimePollingThread();
                StopGetTimeFromCCTimer();
                StopGPSErrorCheck();
                StopGPSPollingThread();
            }
        }
         
        //
        //  Try to get a valid NetworkTime using data on CCClientAgent.
        //  If we don't have valid GPS time it could be important to have at least
        //  network time and extrapolate the correct UTC time
        //
        public void LoadNetworkTimeSync()
        {
            // Three guards come before any work. The key must be on, the current source must rank
            // at or below NETWORK, and NetworkTimeSync.xml must exist. That file is written by
            // SaveNetworkTimeForSync and deleted when an offset jump is rejected.
            if (!PowerEventDispatcher.IsKeyOn)
            {   
                LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] Not loading data: Key off state.");
                return;
            }                
            if (_DateTimeSource > hDateTimeSource.NETWORK)
            {
                LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] No need to sync DateTime with network time");
                return;
            }

            if (!File.Exists("\\" + ApplicationName + "\\NetworkTimeSync.xml"))
            {
                LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] Sync file not found");
                return;
            }
            try
            {   
                XmlSerializer xmlSer = new XmlSerializer(typeof(DateTimeRecoveryStruct));
                DateTimeRecoveryStruct p = new DateTimeRecoveryStruct();
                // Opening or deserialising a damaged file throws, which the outer catch logs
                // before returning without touching the clock.
                using (Stream xmlStream = new FileStream("\\" + ApplicationName + "\\NetworkTimeSync.xml", FileMode.Open))
                {   
                    p = (DateTimeRecoveryStruct)xmlSer.Deserialize(xmlStream);
                    xmlStream.Close();
                }
                LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] DateTimeValid loaded = " + p.DateTimeValid.ToString());
                LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] DateTimeNetwork loaded = " + p.DateTimeReadFromNetwork.ToString());

                // Up to three reads, one second apart. The loop stops at the first network time
                // above the minimum date; after three misses (about 3 seconds) it gives up without
                // setting a time.
                bool bValid = false;
                DateTime dtRead = new DateTime();
				
				int iCnt = 0;
                do
                {
                    //  Every time we call "ActualNetworkTime",
                    //  the call is forwarded to CCClientAgent.
                    //  However, wait for a valid date, before doing 
                    //  any calculations or checks.
                    dtRead = ActualNetworkTime;
                    if (dtRead > _minAllowedDateTime)
                    {
                        bValid = true;
                        LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] Actual NetworkTime: " + dtRead.ToString() + " valid.");
                        break;
                    }
                    else
                    {
                        LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] Actual NetworkTime: " + dtRead.ToString() + " Not valid.");
                    }
                    //  Wait a second before attempting to read the time again.
                    System.Threading.Thread.CurrentThread.Join(1000);
                    iCnt++;
                } while (iCnt < 3);

                if (!bValid)
                {
                    LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] Can't retrieve NetworkTime!");
                    return;
                }
                
                //  Calcolate the time: 
                //  e.g. Oct 10 16:00 was the network time saved  
                //      Oct 22 12:00   is the latest read valid UTC file time
                //  When I am reading on 
                //      Oct 30 12:00   the network time UTC time is calculated:
                //                      Difference saved - GPS time   = 
                //                      Oct 30 16:00 - Oct 22 12:00   =
                //                      8 days       4h
                //   
                TimeSpan spDiff = p.DateTimeValid - p.DateTimeReadFromNetwork;
                // Example: at save time UTC was 12:00 and network time 14:00, so DateTimeValid
                // minus DateTimeReadFromNetwork is -2 h. If the network now reads 18:00, the
                // expected UTC is 16:00. This assumes the network clock has kept the same offset
                // since the file was written.
                DateTime dtExpected = dtRead + spDiff;

                LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] Diff = " + spDiff.TotalHours.ToString() + ":" + spDiff.TotalMinutes.ToString());
                LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] UTC time calculated = " + dtExpected.ToString());

                //  Set calculated time: it should not be necessary to read it from GPS.
                SetCorrectUTCTime(dtExpected);

                // The source is set after the offset is stored. CurrentUTCTime's tick-count branch
                // needs both a rank above NOT_VALID and a non-zero offset.
                _DateTimeSource = hDateTimeSource.NETWORK;

                // The event is raised only for an activated application. An exception from a
                // subscriber is logged and does not undo the time already set.
                if (ValidUTCTimeAvailable != null && Activation.Instance.IsActivated)
                {
                    LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] Firing ValidUTCTimeAvailable event...");
                    try
                    {
                        ValidUTCTimeAvailable(null, new ValidUTCTimeAvailableEventArgs(dtExpected));
                    }
                    catch (Exception exU)
                    {
                        LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] ValidUTCTimeAvailable Exception: " + exU.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] Exception: " + ex.ToString());
            }
        }
        
        //  Try to save Network Time.
        //  If Network Time is valid, we should also have valid a long
        //  enough taken from GPS, so we can extrapolate UTC time from 
        //  Network time
        //
        public void SaveNetworkTimeForSync()
        {
            // Saving needs three things: the key on, a network time above the minimum, and a valid
            // current UTC. CurrentUTCTime returns 0 when it has no time, and FromFileTime(0) gives
            // a date far before the minimum, so that case is rejected.
            DateTimeRecoveryStruct p = new DateTimeRecoveryStruct();
            try
            {
                if (!PowerEventDispatcher.IsKeyOn)
                {   
                    LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] Not saving data: Key off state.");
                    return;
                }
                DateTime dtRead = ActualNetworkTime;

                if (dtRead <= _minAllowedDateTime)
                {
                    LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] Wrong NetworkTime: " + dtRead.ToString());
                    return;
                }

                // CurrentUTCTime may itself take a live GPS fix and reset the tick offset while
                // computing this value.
                p.DateTimeValid = DateTime.FromFileTime(CurrentUTCTime);
                if (p.DateTimeValid <= _minAllowedDateTime)
                {
                    LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] Wrong CurrentUTCTime: " + p.DateTimeValid.ToString());
                    return;
                }

                p.DateTimeReadFromNetwork = dtRead;

                // The sign is the reverse of the one used in LoadNetworkTimeSync: here it is
                // network minus UTC. PreviousDiff stores this form.
                TimeSpan spCurrentDiff = p.DateTimeReadFromNetwork - p.DateTimeValid;
                TimeSpan spPreviousDiff = TimeSpan.Zero;
                if (PreviousDiff != TimeSpan.MaxValue)
                {
                    spPreviousDiff = PreviousDiff;
                }
                // Example: with PreviousDiff +2 h, a current offset of +2 h 30 min gives 30 min
                // and is saved. A current +3 h gives 1 h, which is over 45 min, so it is rejected.
                // With no baseline yet, the baseline counts as zero but the check below is
                // skipped.
                TimeSpan spDiffDiff = spCurrentDiff - spPreviousDiff;
                if (spDiffDiff < TimeSpan.Zero)
                    spDiffDiff = spDiffDiff.Negate();

                LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] DateTimeValid = " + p.DateTimeValid.ToString());
                LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] DateTimeReadFromNetwork = " + p.DateTimeReadFromNetwork.ToString());
                LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] CurrentDiff = " + spCurrentDiff.ToString());
                LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] PreviousDiff = " + spPreviousDiff.ToString());
                LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] DiffDiff = " + spDiffDiff.ToString());
                
                //  If network time and UTC time difference rely on more than 45 minutes where we previously saved a valid time
                //  at most one hour ago, or previous diff is not set 
                if ( spDiffDiff > new TimeSpan(0,45,0) && PreviousDiff != TimeSpan.MaxValue)
                {
                    // The rejected offset becomes the new baseline and the file is deleted.
                    // LoadNetworkTimeSync then has nothing to use until a later call with a
                    // consistent offset, for example +3 h again, saves a new file.
                    LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] Diff-Diff exceeded. Network time won't be saved!");                    
                    PreviousDiff = spCurrentDiff;

                    if (File.Exists("\\" + ApplicationName + "\\NetworkTimeSync.xml"))
                        File.Delete("\\" + ApplicationName + "\\NetworkTimeSync.xml");
                    return;
                }

                //  Each time we are going deeper in the sync protocol, 
                //  we save the diff as previous;
                //  when we recover, we can compare the diff to see if we 
                //  lost a lot of precision on GPS; so if the previous diff is not set
                //  but we have a diff measured, we set it.
                if (PreviousDiff == TimeSpan.MaxValue)
                {
                    // The first offset measured becomes the baseline. After that the baseline
                    // changes only when a jump is rejected, so small drifts are measured against
                    // the same value.
                    PreviousDiff = spCurrentDiff;
                }

                // File.Create replaces any earlier sync file, so only the latest pair of times is
                // kept.
                using (Stream xml = File.Create("\\" + ApplicationName + "\\NetworkTimeSync.xml"))
                {
                    XmlSerializer xmlSer = new XmlSerializer(typeof(DateTimeRecoveryStruct));
                    xmlSer.Serialize(xml, p);
                    xml.Close();
                }

                LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] Saved!");
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Network-to-UTC offset baseline, cached in _previousDiff and kept in the registry under
        /// the key named by ApplicationName. lock(this) serialises the GPS thread, the CC handler
        /// and other callers. The getter reads the registry only while the cache is MaxValue. It
        /// parses a string value; a value that is missing, empty or not parseable leaves MaxValue,
        /// meaning no baseline.
        /// </summary>
        private TimeSpan PreviousDiff
        {
            set
            {
                lock (this)
                {
                    _previousDiff = value;
                    RegistryMgr.WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\" + ApplicationName,
                                                "PreviousDiff", value);
                }
            }
            get
            {
                lock (this)
                {
                    if (_previousDiff == TimeSpan.MaxValue)
                    {
                        object rOut = new object();
                        RegistryMgr.ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\" + ApplicationName,
                                                    "PreviousDiff", out rOut);
                        if (rOut != null && !string.IsNullOrEmpty(((string)rOut)))
                        {
                            try
                            {
                                _previousDiff = TimeSpan.Parse(((string)rOut));
                            }
                            catch
                            {
                                _previousDiff = TimeSpan.MaxValue;
                            }
                        }
                        else
                            _previousDiff = TimeSpan.MaxValue;
                    }
                    return _previousDiff;
                }
            }
        }



        /// <summary>
        /// True once a live fix or the saved file has given usable coordinates; ActualGPSPosition
        /// then reports stored coordinates as valid.
        /// </summary>
        public bool OldCoordinatesAvailable
        {
            get {return _bOldCoordinatesAvailable;}
        }

        public System.DateTime ActualNetworkTime
        {
            get
            {
                // The value is chosen in order: CAN network time when positive, else
                // AutoNetworkDateTime on a "LIGHT" device when above the minimum, else a fixed
                // year-2000 date. That date is below the minimum, so LoadNetworkTimeSync and
                // SaveNetworkTimeForSync reject it.
                DateTime dtRetVal;
                DateTime temp = new DateTime(2000, 1, 1, 0, 0, 0);
                try
                {
                    Microsoft.Automotive.AutoDateTimeSignal.AutoNetworkDateTime dt = new AutoNetworkDateTime();
                    temp = dt.DateTime;
                    // Readings at hour 18 or later are moved back by one whole day, so 19:30
                    // becomes 19:30 of the day before. temp is also written to the log as the
                    // adjusted value.
                    if (temp.Hour >= 18)
                        temp = temp.Subtract(new TimeSpan(1, 0, 0, 0));  // -1 day
                    
                    // A positive CAN value is taken as seconds since the Unix epoch, with the
                    // fraction dropped by the cast: 90.9 gives 90 seconds after the epoch.
                    double dNetworkTime = CANInfo.NetworkTime;
                    if (dNetworkTime > 0)
                    {
                        dtRetVal = new DateTime(1970, 1, 1, 0, 0, 0);
                        dtRetVal = dtRetVal.AddSeconds((long)dNetworkTime);
                    }
                    else
                    {
                        // The AutoNetworkDateTime reading is used only when there is no CAN time,
                        // the device string is "LIGHT", and the reading is above the minimum date.
                        if (temp > _minAllowedDateTime && CANInfo.Device == "LIGHT")
                            dtRetVal = temp;
                        else
                            dtRetVal = new DateTime(2000, 1, 1, 0, 0, 0);
                    }
                }
                catch
                {
                    dtRetVal = new DateTime(2000, 1, 1, 0, 0, 0);
                }
                LogManager.WriteLine("[C3DateTime::ActualNetworkTime] NetTime is: " + dtRetVal.ToString() + ", while adj AutoNetTime is: " + temp.ToString());
                return dtRetVal;
            }
        }

        public GpsDataStruct ActualGPSPosition
        {
            get
            {
                // Each fix is put in one of five classes. A null fix is rejected. NormalFix or
                // DifferentialFix with zero satellites is ded reckoning. Unknown quality is
                // rejected. Enough satellites is a good fix. Anything else is rejected. An
                // accepted fix must then pass the odometer check; otherwise the stored coordinates
                // are returned.
                bool bValidGPSData = false;
                GpsDataStruct GPSD= new GpsDataStruct();
                GpsService gpsService = GpsService.Value;
                bool bDedReckoning = false;
                try
                {
                    if (gpsService.CurrentFix == null)
                    {   
                        LogManager.WriteLine("[C3DateTime::ActualGPSPosition] NUll Fix !!! -> OLD ");
                        bValidGPSData = false;
                    }
                    else if((gpsService.CurrentFix.Quality == GpsQuality.NormalFix ||
                    gpsService.CurrentFix.Quality == GpsQuality.DifferentialFix) &&
                    gpsService.CurrentFix.SatelliteCount == 0)
                    {
                        // Ded reckoning is accepted only after AcceptDedReckoning is on, which the
                        // good-fix branch below does on the first good fix.
                        if (!AcceptDedReckoning)
                        {
                            LogManager.WriteLine("[C3DateTime::ActualGPSPosition] Ignoring Estimated fix !!!");
                            bValidGPSData = false;
                        }
                        else
                        {
                            LogManager.WriteLine("[C3DateTime::ActualGPSPosition] Estimated Fix !!! -> DED RECKONING");
                            bValidGPSData = true;
                            bDedReckoning = true;
                        }
                    }
                    else if(gpsService.CurrentFix.Quality == GpsQuality.Unknown)
                    {
                        // Only reached with a non-zero satellite count, since a NormalFix or
                        // DifferentialFix with zero satellites went to the branch above.
                        LogManager.WriteLine("[C3DateTime::ActualGPSPosition] Unknown Fix !!! -> OLD");
                        bValidGPSData = false;
                    }
					else if(gpsService.CurrentFix.SatelliteCount >= MinimumNumberOfSatellitesForFix)
					{
						//	Normal fix - OR - the fix acquired without the first number of satellites
						LogManager.WriteLine("[C3DateTime::ActualGPSPosition] Good Fix (>3 satellites)!!! -> FIX OK");
						// Any quality other than Unknown reaches this branch, ManualEstimate
						// included, once there are enough satellites. A good fix also turns on ded
						// reckoning, lowers the threshold from 4 to 3 and resets the no-GPS
						// distance counters.
						bValidGPSData = true;
                        AcceptDedReckoning = true;
                        MinimumNumberOfSatellitesForFix = 3;  // Once the first fix is valid, be flexible
                        ResetKmForGPSErrorChecking();
                    }
					else
					{
						//	Normal fix - but it has been taken with not enough satellites
						LogManager.WriteLine("[C3DateTime::ActualGPSPosition] Good Fix (<3 satellites)!!! -> OLD");
						// A fix with at least one satellite but fewer than the threshold; with the
						// initial threshold of 4, a 3-satellite first fix ends here.
						bValidGPSData = false;
                    }	

                    if (bValidGPSData)
                    {
                        double dlActLat = gpsService.CurrentFix.Latitude;
                        double dlActLon = gpsService.CurrentFix.Longitude;
                        // Even a fix that passed the quality checks is dropped here if it jumped
                        // too far after the vehicle moved since suspend.
                        bValidGPSData = CheckGPSDataAfterSuspend(dlActLat,dlActLon);
                        if (!bValidGPSData) LogManager.WriteLine("[C3DateTime::ActualGPSPosition] GPS data invalidated with odometer check");
                    }

                    if (bValidGPSData)
                    {
                        // Only accepted fixes update the stored position that is returned later
                        // when fixes are rejected.
                        _dlLastPositionLatitude = gpsService.CurrentFix.Latitude;
                        _dlLastPositionLongitude = gpsService.CurrentFix.Longitude;
                        GPSD.Heading = gpsService.CurrentFix.Heading;
                        GPSD.GeoidalHeight = gpsService.CurrentFix.GeoidalHeight;
                        // Ded reckoning is reported as ManualEstimate, which TranslateGPSQuality
                        // turns into 3.
                        if (bDedReckoning)
                            GPSD.Quality = TranslateGPSQuality(GpsQuality.ManualEstimate);
                        else
                            GPSD.Quality = TranslateGPSQuality(gpsService.CurrentFix.Quality);
                            
                        GPSD.IsValid = true;
                        GPSD.Latitude = _dlLastPositionLatitude;
                        GPSD.Longitude = _dlLastPositionLongitude;
                        GPSD.SatelliteCount = gpsService.CurrentFix.SatelliteCount;
                    }
                    else
                    {
                        // Rejected fix: the stored position is returned with heading 0,
                        // GeoidalHeight at float.MaxValue, and quality 4 (the same code
                        // TranslateGPSQuality gives Unknown). IsValid follows
                        // _bOldCoordinatesAvailable.
                        GPSD.Heading = 0;
                        GPSD.GeoidalHeight = float.MaxValue;
                        GPSD.Latitude = _dlLastPositionLatitude;
                        GPSD.Longitude = _dlLastPositionLongitude;
                        GPSD.Quality = 4;
                        GPSD.SatelliteCount = gpsService.CurrentFix != null ? gpsService.CurrentFix.SatelliteCount : 0;
                        if (!_bOldCoordinatesAvailable)
                        {
                            LogManager.WriteLine("[C3DateTime::ActualGPSPosition] No old coordinates !!! Using unknown data !!!");
                            GPSD.IsValid = false;
                        }
                        else
                        {
                            LogManager.WriteLine("[C3DateTime::ActualGPSPosition] Using old coordinates !!!! " + GPSD.Latitude.ToString(CultureInfo.InvariantCulture) + " " + GPSD.Longitude.ToString(CultureInfo.InvariantCulture));
                            GPSD.IsValid = true;
                        }
                    }
                    LogManager.WriteLine("[C3DateTime::ActualGPSPosition] ****************************************");
				    // Diagnostic logging only. Satellite IDs are joined with "-", so IDs 3 and 7
				    // log as "3-7-".
				    if(gpsService == null)
					    LogManager.WriteLine("[C3DateTime::ActualGPSPosition] *** NULL GPSService.");
				    else
				    {
					    if(gpsService.CurrentFix == null)
						    LogManager.WriteLine("[C3DateTime::ActualGPSPosition] *** NULL Fix.");
					    else
					    {
						    LogManager.WriteLine("[C3DateTime::ActualGPSPosition] *** SatelliteCount: " + gpsService.CurrentFix.SatelliteCount);
					    }
						
					    string s = "";
					    if( (gpsService.Satellites!=null) && (gpsService.Satellites.Count>0)  )
						    foreach(GpsSatellite sat in gpsService.Satellites)
						    {
							    s += sat.ID + "-";
						    }
					    if(!String.IsNullOrEmpty(s))
						    LogManager.WriteLine("[C3DateTime::ActualGPSPosition] ***      " + s);
				    }
                    LogManager.WriteLine("[C3DateTime::ActualGPSPosition] ****************************************");
                }
                catch (Exception)
                {
                    // On an exception the stored coordinates are returned but IsValid is false,
                    // even when old coordinates are available.
                    GPSD.Heading = 0;
                    GPSD.GeoidalHeight = float.MaxValue;
                    GPSD.Latitude = _dlLastPositionLatitude;
                    GPSD.Longitude = _dlLastPositionLongitude;
                    GPSD.Quality = 4;
                    GPSD.IsValid = false;
                    GPSD.SatelliteCount = 0;
                    LogManager.WriteLine("[C3DateTime::ActualGPSPosition] Exception retrieving GPS coordinates !!!!");
                }
                return GPSD;
            }
        }

        private bool CheckGPSDataAfterSuspend(double dlActLat, double dlActLon)
        {
            // Example: with _OdometerOnSuspend 1000 and odometer 1002 there is no check, and the
            // fix is accepted. At 1005, with stored (45.0, 9.0) and a fix at (45.2, 9.0), latitude
            // moved by 0.2, more than 0.1, so the fix is rejected.
            bool bValidData = true;
			double dlActOdometer = CANInfo.CurrentOdometer;
            LogManager.WriteLine("[C3DateTime::CheckGPSDataAfterSuspend] BestAvailableOdometer = " + dlActOdometer + ", _OdometerOnSuspend = " + _OdometerOnSuspend) ;
            if (dlActOdometer < (_OdometerOnSuspend + 3))
            {
                LogManager.WriteLine("[C3DateTime::ActualGPSPosition] No check needed on odometer read at suspend time");
            }
            else
            {
                if (Math.Abs(dlActLat - _dlLastPositionLatitude) > 0.1 || Math.Abs(dlActLon - _dlLastPositionLongitude) > 0.1)
                {
                    // A stored latitude or longitude of exactly 0 counts as no earlier position.
                    // The fix is accepted and _bOldCoordinatesAvailable is cleared, so
                    // GPSPollingThread marks and saves coordinates again on its next good fix.
                    if (_dlLastPositionLongitude == 0 || _dlLastPositionLatitude == 0)
                    {
                        _bOldCoordinatesAvailable = false;
                        LogManager.WriteLine("[C3DateTime::CheckGPSDataAfterSuspend] No valid old coordinates. Accepting actual fix");
                        return true;
                    }
                    else
                    {
                        LogManager.WriteLine("[C3DateTime::CheckGPSDataAfterSuspend] Forcing FIX to OLD due to check on odometer at suspend!!!");
                        LogManager.WriteLine("[C3DateTime::CheckGPSDataAfterSuspend] Actual LAT: " + dlActLat.ToString() + "  Actual LON: " + dlActLon.ToString());
                        LogManager.WriteLine("[C3DateTime::CheckGPSDataAfterSuspend] Old LAT: " + _dlLastPositionLatitude.ToString() + "  Old LON: " + _dlLastPositionLongitude.ToString());
                        bValidData = false;
                    }
                }
                else
                {
                    // Reached when the vehicle moved past the odometer margin but the position
                    // changed by 0.1 or less in both axes.
                    LogManager.WriteLine("[C3DateTime::ActualGPSPosition] Fix good despite <3 km from suspend position");
                }
            }
            return bValidData;
        }

        public void LoadPreviousGPSCoordinates()
        {
            try
            {                
                // A live fix takes priority over the file. Coordinates are marked available and
                // saved straight away, and the file is not read.
                if (GPSFixAvailable)
                {
                    _bOldCoordinatesAvailable = true;
                    SaveLastGoodGPSCoordinates();
                    return;
                }                
                if (File.Exists("\\" + ApplicationName + "\\GPS_LastGoodCoord.xml"))
                {
                    // The file is read at most once per run; once coordinates are available, later
                    // calls only log.
                    if (!_bOldCoordinatesAvailable)
                    {
                        XmlSerializer xmlSer = new XmlSerializer(typeof(GpsDataSaved));
                        GpsDataSaved p = new GpsDataSaved();
                        using (Stream xmlStream = new FileStream("\\" + ApplicationName + "\\GPS_LastGoodCoord.xml", FileMode.Open))
                        {
                            p = (GpsDataSaved)xmlSer.Deserialize(xmlStream);
                            xmlStream.Close();
                        }

                        LogManager.WriteLine("[C3DateTime::LoadPreviousGPSCoordinates] Loading old GPS coordinates");

                        // A zero latitude or longitude counts as bad data, so the file is ignored
                        // and no old coordinates are available.
                        if (p.LastGoodLatitude != 0 && p.LastGoodLongitude != 0)
                        {
                            _dlLastPositionLatitude = p.LastGoodLatitude;
                            _dlLastPositionLongitude = p.LastGoodLongitude;
                            _bOldCoordinatesAvailable = true;
                            try
                            {
                                if (ValidGPSFixAvailable != null)
                                    ValidGPSFixAvailable();
                            }
                            catch (Exception ex)
                            {
                                LogManager.WriteLine("[C3DateTime::LoadPreviousGPSCoordinates] Excepton: " + ex.Message);
                            }
                        }
                        else
                        {
                            _bOldCoordinatesAvailable = false;
                            LogManager.WriteLine("[C3DateTime::LoadPreviousGPSCoordinates] Wrong old GPS coordinates. data not loaded");
                        }
                    }
                    else
                        LogManager.WriteLine("[C3DateTime::LoadPreviousGPSCoordinates] Old GPS coordinates already loaded");
                }
                else
                {
                    LogManager.WriteLine("[C3DateTime::LoadPreviousGPSCoordinates] No old GPS coordinates to load");
                    // The fake option marks coordinates available at (0, 0) and fires
                    // ValidGPSFixAvailable. SaveLastGoodGPSCoordinates then returns early because
                    // both values are 0, so nothing is written.
                    if (UtilsParameters.ForceFakeOldGPSCoordinates)
                    {
                        LogManager.WriteLine("[C3DateTime::LoadPreviousGPSCoordinates] Loading fake GPS coordinates");
                        _dlLastPositionLongitude = 0;
                        _dlLastPositionLatitude = 0;
                        _bOldCoordinatesAvailable = true;
                        try
                        {
                            if (ValidGPSFixAvailable != null)
                                ValidGPSFixAvailable();
                        }
                        catch (Exception ex)
                        {
                            LogManager.WriteLine("[C3DateTime::LoadPreviousGPSCoordinates] Excepton: " + ex.Message);
                        }
                    }
                    SaveLastGoodGPSCoordinates();
                    // Makes sure the stored position is zero whenever no old coordinates are
                    // available.
                    if (!_bOldCoordinatesAvailable)
                    {
                        _dlLastPositionLongitude = 0;
                        _dlLastPositionLatitude = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading clears the position and the availability flag.
                _dlLastPositionLongitude = 0;
                _dlLastPositionLatitude = 0;
                _bOldCoordinatesAvailable = false;
                LogManager.WriteLine("[C3DateTime::LoadPreviousGPSCoordinates] Exception: " + ex.Message);
            }
        }
        
        public void SaveLastGoodGPSCoordinates()
        {
            // Writing needs five things: a current fix of known quality, a valid time source,
            // coordinates marked available, and a latitude and longitude that are not both 0.
            // After a write, the odometer and fix time go to the registry.
            bool bCoordinateAccurate;
            try
            {
                // A missing fix or service throws here, and the catch treats that as not accurate.
                if (GpsService.Value.CurrentFix.Quality != GpsQuality.Unknown)
                    bCoordinateAccurate = true;
                else
                    bCoordinateAccurate = false;
            }
            catch
            {
                bCoordinateAccurate = false;
            }
            //	Only data with a known fix quality and a valid time source is saved
            if((_DateTimeSource == hDateTimeSource.NOT_VALID) || !bCoordinateAccurate)
                return;

            if (!_bOldCoordinatesAvailable)
                return;

            // The write is skipped only when both values are 0; a single zero coordinate is still
            // written.
            if (_dlLastPositionLatitude == 0 && _dlLastPositionLongitude == 0)
                return;

            GpsDataSaved gpsDataSaved = new GpsDataSaved();
            gpsDataSaved.LastGoodLatitude = _dlLastPositionLatitude;
            gpsDataSaved.LastGoodLongitude = _dlLastPositionLongitude;
            try
            {
                using (Stream xml = File.Create("\\" + ApplicationName + "\\GPS_LastGoodCoord.xml"))
                {
                    XmlSerializer xmlSer = new XmlSerializer(typeof(GpsDataSaved));
                    xmlSer.Serialize(xml, gpsDataSaved);
                    xml.Close();
                }

                // A positive odometer is saved through CANInfo.SaveOdometer; otherwise
                // LoadOdometer restores the saved one before it is read below.
                if (CANInfo.CurrentOdometer > 0)
                {
                    CANInfo.SaveOdometer();
                }
                else
                {
                    CANInfo.LoadOdometer();
                }
                OdometerAtOldFix = CANInfo.CurrentOdometer;
                // If CurrentUTCTime returns 0, FromFileTime(0) falls before year 1900 and
                // FormatDateToString stores the all-zero string.
                DateTimeAtOldFix = DateTime.FromFileTime(CurrentUTCTime);
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[C3DateTime::LoadPreviousGPSCoordinates] Exception: " + ex.Message);
                return;
            }
            
            LogManager.WriteLine("[C3DateTime::SaveLastGoodGPSCoordinates] Old GPS coordinates saved " + _dlLastPositionLatitude.ToString(CultureInfo.InvariantCulture) + " " + _dlLastPositionLongitude.ToString(CultureInfo.InvariantCulture));
        }

        //  DateTime thread: get time from network or GPS, in order
        //  to get a valid UTC time
        private void DateTimePollingThread()
        {
            // Runs once. It waits in 3.5-second steps until GPSFixAvailable is true, sets the
            // clock from the fix, and exits. It does not poll CC or the network itself.
            _bIsDateTimePolling = true;
            try
            {
                //  DateTimePolling will not cyclically try to get time through the network of through CC,
                //  it will only wait for a valid GPS signal.
                //  When a valid GPS signal is achieved, DateTime will be set and the thread will exit, 
                //  publishing the new correct sync.

                //  This is a fail-safe condition
                while (!GPSFixAvailable)
                {
                    // A stop request ends the wait; the flag is reset here so a thread started
                    // later can run.
                    if (_bExitDateTimePollingThread)
                    {
                        LogManager.WriteLine("[C3DateTime::DateTimePollingThread] Aborting thread!");
                        _bExitDateTimePollingThread = false;
                        _bIsDateTimePolling = false;
                        return;
                    }
                    LogManager.WriteLine("[C3DateTime::DateTimePollingThread] Polling on DateTime");
                    System.Threading.Thread.CurrentThread.Join(3500);
                }
                
                //  GPS fix available: the date of the fix is in UTC format
                GpsService gpsService = GpsService.Value;
                // A ded-reckoning fix with zero satellites passes GPSFixAvailable but fails the
                // 3-satellite test below. The thread then ends without setting the clock, and only
                // a later InitC3DateTime call starts a new one.
                DateTime dtNew = new DateTime();
                if (gpsService.CurrentFix != null)
                {
                    dtNew = gpsService.CurrentFix.DateTimeOfFix;
                    if (gpsService.CurrentFix.SatelliteCount >= 3)
                    {
                        // The tick offset is set first, then the CC timer is stopped and the
                        // source raised to GPS, so CC answers arriving later no longer change the
                        // clock.
                        SetCorrectUTCTime(dtNew);

                        StopGetTimeFromCCTimer();

                        Activation    ActInstance = Activation.Instance;
                        DateTimeSource = hDateTimeSource.GPS;
                        //  If it is the first valid CurrentUTCTime, inform the 
                        //  process that GPS is active and send the date.
                        try
                        {
                            // Unlike the CC and network paths, this event also needs the key to be
                            // on.
                            if (ValidUTCTimeAvailable != null && ActInstance.IsActivated && PowerEventDispatcher.IsKeyOn)
                                ValidUTCTimeAvailable(null, new ValidUTCTimeAvailableEventArgs(dtNew));
                        }
                        catch (Exception ex)
                        {
                            LogManager.WriteLine("[C3DateTime::DateTimePollingThread] Exception: " + ex.Message);
                        }
                        LogManager.WriteLine("[C3DateTime::DateTimePollingThread] DateTimeSource = " + DateTimeSource.ToString());
                    }
                }

                // Cleared on normal exit so InitC3DateTime may start the thread again.
                _bIsDateTimePolling = false;

                LogManager.WriteLine("[C3DateTime::DateTimePollingThread] Exiting DateTime polling thread");
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[C3DateTime::DateTimePollingThread] Exception: " + ex.Message);
                _bIsDateTimePolling = false;
            }
        }

        private void GPSPollingThread()
        {
            // Loops every 3.5 seconds while _bIsGPSPolling is true. Each good fix updates the
            // stored position and marks GPS as the source. ValidUTCTimeAvailable fires once per
            // acquisition, and the network offset is saved at that moment.
            GpsService ListenToGPS = GpsService.Value;

            _bIsGPSPolling = true;
            int iWritten = 0;
            bool bValidTimeEventFired = false;

            //  Exit when polling is stopped
            while (_bIsGPSPolling)
            {
                // If the fix is estimated, it is logged out
                if(ListenToGPS.CurrentFix != null)
                {
                    // ManualEstimate fixes are only logged here; with enough satellites they still
                    // count as good in the test below.
                    if(ListenToGPS.CurrentFix.Quality == GpsQuality.ManualEstimate )
                    {
                        LogManager.WriteLine("[C3DateTime::GPSPollingThread] ESTIMATED FIX !!!!!");
                        LogManager.WriteLine("[C3DateTime::GPSPollingThread] " + ListenToGPS.CurrentFix.ToString());
                    }
                }

                // Good fix: known quality and at least the current satellite threshold. The
                // threshold is 4 until a first good fix lowers it to 3.
                if(ListenToGPS.CurrentFix != null && ListenToGPS.CurrentFix.Quality != GpsQuality.Unknown &&
                    ListenToGPS.CurrentFix.SatelliteCount >= MinimumNumberOfSatellitesForFix)
                {
                    _dlLastPositionLatitude = ListenToGPS.CurrentFix.Latitude;
                    _dlLastPositionLongitude = ListenToGPS.CurrentFix.Longitude;
                    MinimumNumberOfSatellitesForFix = 3;  // Once the first fix is valid, be flexible

                    // On the first good fix of the run, coordinates are marked and saved.
                    // SaveLastGoodGPSCoordinates still needs a valid time source. If the source is
                    // NOT_VALID here, nothing is written, since DateTimeSource is set to GPS only
                    // further down this pass.
                    if (!_bOldCoordinatesAvailable)
                    {
                        _bOldCoordinatesAvailable = true;
                        SaveLastGoodGPSCoordinates();
                    }

                    try
                    {
                        if (ValidGPSFixAvailable != null)
                            ValidGPSFixAvailable();
                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteLine("[C3DateTime::LoadPreviousGPSCoordinates] Excepton: " + ex.Message);
                    }
                    
                    //  Debug: only every minute show latitude and longitude
                    if (iWritten == 0)
                    {
                        // The counter runs from 0 to 20 and then wraps, so one log line is written
                        // every 21 passes, about 73.5 seconds. Both branches share it.
                        LogManager.WriteLine("[C3DateTime::GPSPollingThread] Fix:" + _dlLastPositionLatitude.ToString(CultureInfo.InvariantCulture) + " " + _dlLastPositionLongitude.ToString(CultureInfo.InvariantCulture));
                        iWritten++;
                    }
                    else
                    {
                        iWritten++;
                        if (iWritten >= 21)
                            iWritten = 0;
                    }

                    Activation    ActInstance = Activation.Instance;
                    // Every good pass sets the GPS source, but the tick offset is not refreshed
                    // here; CurrentUTCTime refreshes it whenever it sees a good fix.
                    DateTimeSource = hDateTimeSource.GPS;
                    //  If it is the first valid CurrentUTCTime, inform the 
                    //  process that GPS is active and send the date.
                    try
                    {
                        // Fires once per acquisition. bValidTimeEventFired is cleared whenever a
                        // pass has no good fix, so each reacquisition fires the event and saves
                        // the network offset again.
                        if (ValidUTCTimeAvailable != null && ActInstance.IsActivated &&
                                !bValidTimeEventFired && PowerEventDispatcher.IsKeyOn)
                        {   
                            LogManager.WriteLine("[C3DateTime::GPSPollingThread] Firing ValidUTCTimeAvailable event !!!");
                            if (bValidTimeEventFired == false)
                            {
                                ValidUTCTimeAvailable(null, new ValidUTCTimeAvailableEventArgs(ListenToGPS.CurrentFix.DateTimeOfFix));
                                SaveNetworkTimeForSync();
                                bValidTimeEventFired = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteLine("[C3DateTime::GPSPollingThread] Exception: " + ex.Message);
                    }
                }
                else
                {
                    bValidTimeEventFired = false;
                    if (iWritten == 0)
                    {
                        LogManager.WriteLine("[C3DateTime::GPSPollingThread] Polling GPS fix");
                        iWritten++;
                    }
                    else
                    {
                        iWritten++;
                        if (iWritten >= 21)
                            iWritten = 0;
                    }
                }
                System.Threading.Thread.CurrentThread.Join(3500);
            }
            // Also reached when the flag was cleared from outside; setting it false again is
            // harmless.
            _bIsGPSPolling = false;
            LogManager.WriteLine("[C3DateTime::GPSPollingThread] Exiting GPS polling thread");
        }

        //  Check for valid GPS signal: (S>3 + Quality>0) 
        //  a call to this function takes 15ms
        private bool GPSFixAvailable
        {
            get
            {
                // Unlike ActualGPSPosition, ded reckoning (a NormalFix or DifferentialFix with
                // zero satellites) is accepted here even when AcceptDedReckoning is off. A fix
                // that passes is then checked against the odometer.
                bool bRetValue = false;

                GpsService  ListenToGPS = GpsService.Value;
                // Two different behaviours for waiting fix
                //  1) If _bOldCoordinatesAvailable==false (i.e. unit installed for first time) 
                //      we wait for a valid GPS fix
                //  2) If a valid GPS fix was taken we want to check the data relative to the odometer
                if (ListenToGPS.CurrentFix != null)
                {
                    // A good fix here also lowers the threshold to 3 as a side effect, so even a
                    // check for availability relaxes the rule.
                    if (ListenToGPS.CurrentFix.Quality != GpsQuality.Unknown &&
                        ListenToGPS.CurrentFix.SatelliteCount >= MinimumNumberOfSatellitesForFix)
                    {   // Valid data with good quality
						MinimumNumberOfSatellitesForFix = 3;
						bRetValue = true;
                    }
                    else
                    {
                        if ((ListenToGPS.CurrentFix.Quality == GpsQuality.NormalFix ||
                        ListenToGPS.CurrentFix.Quality == GpsQuality.DifferentialFix) &&
                        ListenToGPS.CurrentFix.SatelliteCount == 0)
                        {   // Ded Reckoning: presence but no signal, valid data while driving despite signal loss
                            bRetValue = true;
                        }
                        else
                        {
                            bRetValue = false;
                        }
                    }
                }
                else
                {   // GPS sensor not mounted (quality 0)
                    bRetValue = false;
                }

                // A fix that passed the quality tests is still rejected if it jumped after the
                // vehicle moved since suspend.
                if (bRetValue)
                {
                    double dlActLat = ListenToGPS.CurrentFix.Latitude;
                    double dlActLon = ListenToGPS.CurrentFix.Longitude;
                    bRetValue = CheckGPSDataAfterSuspend(dlActLat, dlActLon);
                    if (!bRetValue) LogManager.WriteLine("[C3DateTime::GPSFixAvailable] GPS data invalidated with odometer check");
                }

                return bRetValue;
            }
        }

        /// <summary>
        /// Write-only; the owner of the suspend logic writes the odometer reading here for
        /// CheckGPSDataAfterSuspend to compare against.
        /// </summary>
        public double OdometerOnSuspend
        {
            set
            {
                _OdometerOnSuspend = value;
            }
        }

        public void ResetKmForGPSErrorChecking()
        {
            // Sets both counters to the current odometer, so the distance without GPS starts again
            // from zero.
            try {
                _DistWithGPS = _DistWithoutGPS = CANInfo.CurrentOdometer;
                LogManager.WriteLine("[C3DateTime::ResetKmForGPSErrorChecking] Resetting GPS error: Dist = " + _DistWithGPS.ToString());
            }
            catch (Exception ex) {
                LogManager.WriteLine("[C3DateTime::ResetKmForGPSErrorChecking] Exception: " + ex.Message);
            }
        }

        //	GPS error checking: start timer to count kilometers with and without GPS
        private void StartGPSErrorCheck()
        {
            // Both counters start at the current odometer. The timer first fires after 15 seconds
            // and then every 15 seconds. A failure is logged with a message naming a different
            // thread.
            try {
                _DistWithGPS = CANInfo.CurrentOdometer;
                _DistWithoutGPS = _DistWithGPS;
                
				TimerCallback cbCheckGPSError = new TimerCallback(CheckGPSError);
				_GPSErrorCheckTimer = new Timer(cbCheckGPSError, null, 15000, 15000);
            }
            catch {
                LogManager.WriteLine("[C3DateTime::StartGPSErrorCheck] Cannot start _ModemCheckThread");
            }
        }

        private void CheckGPSError(object stateInfo)
        {
            // Example: _DistWithGPS 1200 and, after a stretch without a fix, _DistWithoutGPS 1260,
            // with RaiseGPSErrorDistance 50. The gap of 60 is over 50, so the error path runs. A
            // fix on the next check resets both counters to the odometer.
            try {
                if (GPSFixAvailable)
                {
                    _DistWithGPS = CANInfo.CurrentOdometer;
                    _DistWithoutGPS = _DistWithGPS;
                }
                else
                    _DistWithoutGPS = CANInfo.CurrentOdometer;

                // With the key off the counter is forced to 0. This sends the check to the else
                // branch, which resets the counters and raises GPSErrorNotPresent, so no distance
                // builds up during key-off.
                if (!PowerEventDispatcher.IsKeyOn)
                    _DistWithoutGPS = 0;

                if (_DistWithoutGPS > 0)
                {
                    LogManager.WriteLine("[C3DateTime::CheckGPSError] Km without GPS: " + (_DistWithoutGPS - _DistWithGPS));
                }

                if (_DistWithoutGPS > 0 && _DistWithoutGPS - _DistWithGPS > UtilsParameters.RaiseGPSErrorDistance)
                {
                    LogManager.WriteLine("[C3DateTime::CheckGPSError] _DistWithoutGPS = " + _DistWithoutGPS + "; _DistWithGPS = " + _DistWithGPS);
                    
                    // Only "LIGHT" devices raise GPSErrorPresent. Other devices either reset the
                    // counters and return, while the cold-boot flag is set, or only log.
                    if(CANInfo.Device == "LIGHT")
                    {
                        FireGPSErrorPresent();
                    }
                    else
                    {
                        if (_bCheckOnGPSFaultAfterColdBoot)
                        {
                            ResetKmForGPSErrorChecking();
                            LogManager.WriteLine("[C3DateTime::CheckGPSError] Resetting GPS error on cold boot");
                            return;
                        }
                        else
                        {
                            LogManager.WriteLine("[C3DateTime::CheckGPSError] Sono su un PESANTE non visualizzo errore NO GPS");

                        }
                    }

                    // The trigger flag is set only with the key on. It is reached on "LIGHT"
                    // devices or when the cold-boot flag is false.
                    if (!_bTriggeredGPSError)
                    {   // Try to trigger the GPSError to skip next key on MissingGPS
                        if (PowerEventDispatcher.IsKeyOn)  
                        {
                            _bTriggeredGPSError = true;
                        }
                    }
                }
                else
                {
                    // Runs on each check under the limit. A zero counter, after key-off, resets
                    // the baseline. GPSErrorNotPresent then fires, and before firing it also saves
                    // coordinates.
                    if (_DistWithoutGPS == 0)
                        ResetKmForGPSErrorChecking();
                    FireGPSErrorNotPresent();
                    _bTriggeredGPSError = false;
                }
            }
            catch (Exception ex) {
                LogManager.WriteLine("[C3DateTime::CheckGPSError] Exception: " + ex.Message);
            }
        }
        public void StopGPSErrorCheck()
        {
            try {
                // The timer is stopped before it is disposed and set to null, so a later
                // StartGPSErrorCheck creates a fresh one. The distances are zeroed even if no
                // timer existed.
                if (_GPSErrorCheckTimer != null)
                {
                    _GPSErrorCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _GPSErrorCheckTimer.Dispose();
                    _GPSErrorCheckTimer = null;
                }
                _DistWithGPS = 0;
                _DistWithoutGPS = 0;
            }
            catch (Exception ex) {
                LogManager.WriteLine("[C3DateTime::StopGPSErrorCheck] Exception; " + ex.Message);
            }
        }

        //
        //	Fire the events
        //
        private void FireGPSErrorPresent()
        {
            // Subscriber exceptions are logged and do not stop the error timer.
            EventArgs   e = new System.EventArgs();
            try {
                if(this.GPSErrorPresent != null)
                {
                    LogManager.WriteLine("[C3DateTime::FireGPSErrorPresent] Firing GPS error present");
                    GPSErrorPresent(e);
                }
            }
            catch(Exception ex) {
                LogManager.WriteLine("[C3DateTime::FireGPSErrorPresent] Exception: " + ex.Message);
            }
        }

        private void FireGPSErrorNotPresent()
        {
            // Coordinates are saved before the event, so each check under the distance limit also
            // writes the last good position when the conditions for saving hold.
            SaveLastGoodGPSCoordinates();
            EventArgs   e = new System.EventArgs();
            try{
            if(this.GPSErrorNotPresent != null)
					GPSErrorNotPresent(e);
            }
            catch(Exception ex){
                LogManager.WriteLine("[C3DateTime::FireGPSErrorNotPresent] Exception: " + ex.Message);
            }
        }

        //  This callback acts once every X hours and a Y hours.
        //  It attempts to get the correct date and time from CC
        //  before the GPS is been verified and the date/time is 
        //  synchronized through GPS.
        private void TimerCallbackBeforeSync(Object stateInfo)
        {
            // Runs on each CC timer tick. While the source ranks below CONV_CENTER it asks CC for
            // the time; once the source is CONV_CENTER or higher it only stops the timer.
            LogManager.WriteLine("[C3DateTime::TimerCallbackBeforeSync] ");

            if (_bTimerCallbackReEntrance)
            {
                LogManager.WriteLine("[C3DateTime::TimerCallbackBeforeSync] _bTimerCallbackReEntrance == true!");
                return;
            }
            _bTimerCallbackReEntrance = true;
            if (_DateTimeSource < hDateTimeSource.CONV_CENTER)
            {
                LogManager.WriteLine("[C3DateTime::TimerCallbackBeforeSync] _DateTimeSource < hDateTimeSource.CONV_CENTER");
                try {
                    // GetSyncTimeFromCC returns false only when queuing fails. In every other case
                    // the timer stops after this tick, including when CC sync is not allowed or a
                    // request is already pending. Only a failed queue attempt leaves the timer
                    // repeating.
                    if (GetSyncTimeFromCC())
                    {
                        StopGetTimeFromCCTimer();
                    }
                }
                catch (Exception ex) {
                    // On an exception the flag is cleared and the timer keeps running, so the next
                    // tick tries again.
                    LogManager.WriteLine("[C3DateTime::TimerCallbackBeforeSync] Exception: " + ex);
                    _bTimerCallbackReEntrance = false;
                    return;
                }
            }
            else
            {
                LogManager.WriteLine("[C3DateTime::TimerCallbackBeforeSync] _DateTimeSource >= hDateTimeSource.CONV_CENTER");
                // Reached when another source took over before this tick; the timer is no longer
                // needed.
                if (_tmFetchDateFromCC != null)
                {
                    LogManager.WriteLine("[C3DateTime::TimerCallbackBeforeSync] DateTime already sync by GPS fix !!");
                    try {
                        StopGetTimeFromCCTimer();
                    }
                    catch (Exception ex) {
                        LogManager.WriteLine("[C3DateTime::TimerCallbackBeforeSync] Exception: " + ex.Message);
                    }
                }
            }
            // The guard is cleared on every path except the early return at the top.
            _bTimerCallbackReEntrance = false;
        }

        public void StopGetTimeFromCCTimer()
        {
            // Stops the timer before disposing it and sets the field to null. Later calls and
            // TimerCallbackBeforeSync's null check then see it as already stopped.
            LogManager.WriteLine("[C3DateTime::StopGetTimeFromCCTimer]");
            try
            {
                if (_tmFetchDateFromCC != null)
                {
                    _tmFetchDateFromCC.Change(Timeout.Infinite, Timeout.Infinite);
                    _tmFetchDateFromCC.Dispose();
                    _tmFetchDateFromCC = null;
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[C3DateTime::StopGetTimeFromCCTimer] Exception: " + ex.Message);
            }
        }

        public bool GetSyncTimeFromCC()
        {   
            // Queues at most one get_time request at a time; the answer comes back through
            // OnDataReceivedFromCC, which clears the pending flag.
            LogManager.WriteLine("[C3DateTime::GetSyncTimeFromCC]");
            if (_bAllowTimeSyncWithCC)
            {
                if (!_bGetSyncTimePending)
                {
                    // The answer is expected through ModemManager.DataReceived. A false return
                    // from the queue leaves the pending flag clear, so the next tick retries.
                    bool r = ModemManager.PutStringIntoSendQueue("Get time request", "get_time", "fleet_client", true);

                    if (!r)
                    {
                        LogManager.WriteLine("[C3DateTime::GetSyncTimeFromCC] Error in PutStringIntoSendQueue()");
                        return false;
                    }
                    _bGetSyncTimePending = true;
                    LogManager.WriteLine("[C3DateTime::GetSyncTimeFromCC] _bGetSyncTimePending is now true.");
                }
                else
                {
                    LogManager.WriteLine("[C3DateTime::GetSyncTimeFromCC] Return true");
                    return true;
                }
            }
            LogManager.WriteLine("[C3DateTime::GetSyncTimeFromCC] Leaving...");
            return true;
        }

        private void OnDataReceivedFromCC(DataReceivedEventArgs e)
        {
            // Takes each modem message as a possible time string from CC. An accepted time sets
            // the system clock and the tick offset, raises the source to CONV_CENTER, saves the
            // network offset, and fires ValidUTCTimeAvailable.
            try
            {
                if (String.IsNullOrEmpty(e.Data))
                    return;

                // Only sources ranking above CONV_CENTER block this. A second answer while the
                // source is already CONV_CENTER still sets the system clock again.
                if (_DateTimeSource > hDateTimeSource.CONV_CENTER)
                    return;

                // Text that cannot be parsed gives a year-2000 date, which the minimum-date test
                // below rejects.
                DateTime dtNewTime = ConvertStringIntoDateTime(e.Data);
                if (dtNewTime <= _minAllowedDateTime)
                {   // if before 24/05/2009 wait...
                    return;
                }

                // Only day, month, year, hour and minute are copied into the shared _Time; any
                // field not assigned keeps what the static struct already held.
                _Time.day = (short)dtNewTime.Day;
                _Time.month = (short)dtNewTime.Month;
                _Time.year = (short)dtNewTime.Year;
                _Time.hour = (short)dtNewTime.Hour;
                _Time.minute = (short)dtNewTime.Minute;              

                SetSystemTime(ref _Time);

                // The log reads DateTime.Now after the call, so it shows the clock as the OS
                // reports it afterwards.
                LogManager.WriteLine("[C3DateTime::OnDataReceivedFromCC] System date/time set to " + DateTime.Now.ToString());

                // The offset and the saved network time are updated only when the source ranked
                // below CONV_CENTER; a repeated CC answer only sets the system clock and fires the
                // event again.
                if (_DateTimeSource < hDateTimeSource.CONV_CENTER)
                {
                    _DateTimeSource = hDateTimeSource.CONV_CENTER;
                    SetCorrectUTCTime(dtNewTime);
                    LogManager.WriteLine("[C3DateTime::OnDataReceivedFromCC] dateTimeSource = CONV_CENTER");
                    SaveNetworkTimeForSync();
                }
                
                // Cleared after every accepted answer so a later request can be queued.
                _bGetSyncTimePending = false;

                Activation    ActInstance = Activation.Instance;
                // Unlike the GPS thread, this event does not check the key state.
                if (ValidUTCTimeAvailable != null && ActInstance.IsActivated)
                {
                    LogManager.WriteLine("[C3DateTime::OnDataReceivedFromCC] Firing ValidUTCTimeAvailable events");
                    ValidUTCTimeAvailable(null, new ValidUTCTimeAvailableEventArgs(dtNewTime));
                }
                else
                        LogManager.WriteLine("[C3DateTime::OnDataReceivedFromCC] Not firing ValidUTCTimeAvailable events");
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[C3DateTime::OnDataReceivedFromCC] Exception: " + ex.Message);
            }
        }

        private DateTime ConvertStringIntoDateTime(string InputString)
        {
            // Parses with the "it-IT" culture, so day comes before month. NoCurrentDateDefault
            // makes a text with only a time get a date of year 1 rather than today, which the
            // minimum-date check rejects. Any parse failure returns a year-2000 date, which is
            // below the minimum as well.
            DateTime retDT = new DateTime(2000, 1, 1);
            try
            {
                IFormatProvider iFP = new CultureInfo("it-IT", true);
                retDT = DateTime.Parse(InputString, iFP, DateTimeStyles.NoCurrentDateDefault);
            }
            catch
            {
                retDT = new DateTime(2000, 1, 1); //Not valid
            }
            return retDT;
        }

        public void SetDateTimeQuality(hDateTimeSource newSource)
        {
            // Sets the rank directly with no other side effect; lowering it lets CC answers and
            // network time replace the clock again.
            _DateTimeSource = newSource;
        }

        public void UnlinkTickCountToGPS()
        {
            // Drops the clock back to NOT_VALID and zeroes the tick offset. CurrentUTCTime then
            // returns 0 until a live fix, a CC answer or a network offset sets it again.
            LogManager.WriteLine("[C3DateTime::UnlinkTickCountToGPS] Resetting TickCounter for synchronizing");

            // The reset goes ahead even if the mutex is not obtained within 10 seconds; the mutex
            // is released only when it was actually taken.
            bool bGotMutex = _mutUTC.WaitOne(10000,false);
            if (!bGotMutex)
            {
                LogManager.WriteLine("[C3DateTime::UnlinkTickCountToGPS] WaitOne on Mutex failed");
            }

            _DateTimeSource = hDateTimeSource.NOT_VALID;
            LogManager.WriteLine("[C3DateTime::UnlinkTickCountToGPS] dateTimeSource = NOT_VALID");
            _DifferenceBetweenTimes = 0;

            if (bGotMutex) _mutUTC.ReleaseMutex();
        }

        private void SetCorrectUTCTime(DateTime dtCT)
        {
            // Ticks / 10000 is milliseconds since year 1; subtracting TickCount (milliseconds
            // since boot) gives an offset. Example: with TickCount 1,000 when set and 61,000
            // later, the sum is 60,000 ms past the given time, one minute later. If the mutex is
            // not obtained in 10 seconds, the time is dropped.
            bool bGotMutex = _mutUTC.WaitOne(10000, false);
            if (!bGotMutex)
            {
                LogManager.WriteLine("[C3DateTime::SetCorrectUTCTime] WaitOne on Mutex failed");
                return;
            }
            _DifferenceBetweenTimes = dtCT.Ticks / 10000 - Environment.TickCount;
            _mutUTC.ReleaseMutex();
        }

        //  CurrentUTCTime computation algorithm:
        //  If _DateTimeSource = GPS, i.e. GPS triggered,
        //  get the date and time from GPS. Else, uses TickCount
        //  converted in UTC adding _DifferenceBetweenTimes.
        //
        public long CurrentUTCTime
        {
            // A live NormalFix or DifferentialFix with enough satellites wins: it refreshes the
            // tick offset, marks GPS as the source, and returns the fix time. Without one, the
            // stored offset plus TickCount is used if a source is set. Otherwise the result is 0.
            // Values are Windows FILETIME (100-ns units since 1601), and 0 means no valid time.
            get
            {
                GpsCoordinate gpsFix;
                GpsService ListenToGPS = GpsService.Value;
                gpsFix = ListenToGPS.CurrentFix;
                
                long lNewTime;
                DateTime dtCurr;

                try
                {
                    if (gpsFix != null)
                    {
                        if (gpsFix.Quality == GpsQuality.NormalFix ||
                            gpsFix.Quality == GpsQuality.DifferentialFix)
                        {
                            if (gpsFix.SatelliteCount >= MinimumNumberOfSatellitesForFix)
                            {
                                SetCorrectUTCTime(gpsFix.DateTimeOfFix);

                                _DateTimeSource = hDateTimeSource.GPS;
                                LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] dateTimeSource = GPS");
                                MinimumNumberOfSatellitesForFix = 3;
                                // A fix time at or before the minimum date returns 0 even though
                                // the source and the offset were just updated from it.
                                if (gpsFix.DateTimeOfFix <= _minAllowedDateTime)
                                    return 0;

                                return gpsFix.DateTimeOfFix.ToFileTime();
                            }
                        }
                    }

                    // The tick count is used only when a source is set and an offset exists; then
                    // TickCount plus offset, times 10000, is converted back to ticks for the
                    // DateTime.
                    if (_DateTimeSource > hDateTimeSource.NOT_VALID && _DifferenceBetweenTimes != 0)
                    {
                        LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] Calculate with Tickcounter difference: " + _DifferenceBetweenTimes.ToString());
                        lNewTime = Environment.TickCount + _DifferenceBetweenTimes;

                        dtCurr = new DateTime(lNewTime * 10000);
                    }
                    else
                    {
                        // No usable time: the source is reset to NOT_VALID and a fixed year-2006
                        // date is used. That date is below the minimum, so the method returns 0.
                        _DateTimeSource = hDateTimeSource.NOT_VALID;
                        LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] dateTimeSource = NOT_VALID");

                        dtCurr = new DateTime(2006, 9, 18, 0, 0, 0);
                        lNewTime = dtCurr.ToFileTime();
                    }

                    LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] CurrentUTC = " + dtCurr.ToString());
                    LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] dateTimeSource = " + _DateTimeSource.ToString());
                    if (dtCurr <= _minAllowedDateTime)
                        return 0;

                    return dtCurr.ToFileTime();
                }
                catch (Exception ex)
                {
                    LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] Exception: " + ex.Message);
                    // After an exception, the same choice is made without the offset check: a set
                    // source uses TickCount plus offset, anything else gets a fixed year-2006
                    // date, which again returns 0.
                    if (_DateTimeSource > hDateTimeSource.NOT_VALID)
                    {
                        LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] _bVerified ... getting time from TickCounter");
                        lNewTime = Environment.TickCount + _DifferenceBetweenTimes;

                        dtCurr = new DateTime(lNewTime * 10000);
                        if (dtCurr.Year < 2006)
                            dtCurr.AddYears(2006);
                    }
                    else
                    {
                        LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] _bVerified ... setting date to 2006 !!!!");
                        dtCurr = new DateTime(2006, 2, 2, 0, 0, 0);
                        _DateTimeSource = hDateTimeSource.NOT_VALID;
                        lNewTime = dtCurr.ToFileTime();
                    }

                    LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] dateTimeSource = " + _DateTimeSource.ToString());
                    if (dtCurr <= _minAllowedDateTime)
                        return 0;

                    return dtCurr.ToFileTime();
                }
            }
        }

        /// <summary>
        /// Turns GpsQuality into the integer codes stored in GpsDataStruct.Quality.
        /// ActualGPSPosition also writes 4 directly for rejected fixes, and any value not listed
        /// gives 0.
        /// </summary>
        private int TranslateGPSQuality(GpsQuality OriginalQuality)
        {   //  Unknown        Returned if the GPS system is unable to obtain a solution. (QualityRaw == 0 or 8)
            //  ManualEstimate Returned if the GPS system is extrapolating a location when the device is not available (QualityRaw == 6)
            //  NormalFix      Returned if a GPS fix is available. (QualityRaw == 1)
            //  DifferentialFix Returned if a DGPS fix is available. (QualityRaw == 2)
            switch(OriginalQuality)
			{
			case GpsQuality.Unknown: 
				LogManager.WriteLine("[C3DateTime::TranslateGPSQuality] Quality unkown !! Forcing OLD quality !!");
				return 4;  //  No Fix
			case GpsQuality.NormalFix: return 1;          //  Gps Fix
			case GpsQuality.DifferentialFix: return 2;  //  Dgps Fix 
			case GpsQuality.ManualEstimate: return 3;    //  Estimated Fix
			default: return 0;     //  Invalide fix
			}
        }

        public double OdometerAtOldFix
        {   
            get
            {
                // Returns -1 when no value exists in the registry. A stored value is parsed with
                // the invariant culture, so a decimal point is expected regardless of the device
                // culture.
                object retVal = default(object);
                RegistryMgr.ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\" + ApplicationName,
                                            "OdometerAtLastFix", out retVal);
                if (retVal != null)
                {
                    return double.Parse((string)retVal,CultureInfo.InvariantCulture);
                }
                else
                {
                    return -1;
                }
            }
            set
            {
                // The write is skipped when the stored value already equals the new one. The value
                // is stored with one decimal, so 1234.56 is written as "1234.6". A later write of
                // 1234.56 compares unequal to 1234.6 and writes again.
                object retVal = default(object);
                RegistryMgr.ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\" + ApplicationName,
                                            "OdometerAtLastFix", out retVal);
                if (retVal != null)
                {
                    if (double.Parse((string)retVal, CultureInfo.InvariantCulture) == value)
                        return;
                    RegistryMgr.WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\" + ApplicationName,
                                            "OdometerAtLastFix", value.ToString("#######0.0", CultureInfo.InvariantCulture));   
                }
                else
                {
                    RegistryMgr.WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\" + ApplicationName,
                                            "OdometerAtLastFix", value.ToString("#######0.0", CultureInfo.InvariantCulture));   
                }
            }
        }

        public DateTime DateTimeAtOldFix
        {
            get
            {
                // Stored as a 14-digit string by FormatDateToString. When missing, FromFileTime(0)
                // is returned, which is in local time, unlike the UTC value ReadDTFromString gives
                // for the all-zero string.
                object retVal = default(object);
                RegistryMgr.ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\" + ApplicationName,
                                            "DateTimeAtOldFix", out retVal);
                if (retVal != null)
                {
                    return ReadDTFromString(retVal.ToString());
                }
                else
                {
                    return DateTime.FromFileTime(0);
                }
            }
            set
            {
                RegistryMgr.WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\" + ApplicationName,
                                        "DateTimeAtOldFix", FormatDateToString(value));
            }
        }
        
        public static string FormatDateToString(DateTime tempDT)
        {
            // Builds a fixed-width string of year (4 digits), then month, day, hour, minute and
            // second (2 digits each), with no separators: 07:05:09 ends in "070509". Years up to
            // 1900, such as FromFileTime(0), become fourteen zeros.
            if (tempDT.Year > 1900)
            {
                string ssToRet;
                string sYear = tempDT.Year.ToString("0000");
                string sMonth = tempDT.Month.ToString("00");
                string sDay = tempDT.Day.ToString("00");
                string sHour = tempDT.Hour.ToString("00");
                string sMinute = tempDT.Minute.ToString("00");
                string sSecond = tempDT.Second.ToString("00");

                ssToRet = String.Format("{0}{1}{2}{3}{4}{5}", sYear, sMonth, sDay, sHour, sMinute, sSecond);

                return ssToRet;
            }
            else
                return "00000000000000";
        }

        public static DateTime ReadDTFromString(string strDT)
        {
            DateTime retDT;
            // Reverses FormatDateToString by reading fixed positions: 0-3 year, 4-5 month, 6-7
            // day, 8-9 hour, 10-11 minute, 12-13 second. A shorter or non-numeric string throws.
            if (strDT != "00000000000000")
            {
                retDT = new DateTime(int.Parse(strDT.Substring(0, 4)), int.Parse(strDT.Substring(4, 2)),
                                   int.Parse(strDT.Substring(6, 2)), int.Parse(strDT.Substring(8, 2)),
                                   int.Parse(strDT.Substring(10, 2)), int.Parse(strDT.Substring(12, 2)));
            }
            else
                retDT = DateTime.FromFileTimeUtc(0);

            return retDT;
        }

        /// <summary>
        /// A single static SYSTEMTIME shared by all instances. OnDataReceivedFromCC fills it and
        /// passes it to SetSystemTime.
        /// </summary>
        public static SYSTEMTIME _Time = new SYSTEMTIME();
    }
}
