/*
 * Keeps a time base and a vehicle position for the application, drawing on GPS fixes, time strings
 * received through ModemManager, a network time read from the vehicle, and offsets and coordinates
 * kept in XML files and the registry. Each accepted time is stored as a millisecond offset from
 * Environment.TickCount, so CurrentUTCTime can extrapolate it later. _DateTimeSource records which
 * source set the time, and the network and ModemManager paths skip their update when that source
 * already ranks above them. OnStartingUp must run first to hook the activation and modem events.
 * Activation then starts background polling threads and timers that share the position, odometer
 * and source fields, and deactivation or shutdown stops them.
 */
using System;
using System.Threading;
using System.IO;
using System.Xml.Serialization;
using System.Globalization;
using Fenvilia.Convergence.Logging;

using Fenvilia.Convergence.RegistryManager;
using System.Runtime.InteropServices; // Needed for GPS Device interface
using Microsoft.Automotive;
using Microsoft.Automotive.LocationServices;
using Microsoft.Automotive.AutoDateTimeSignal;


namespace POTRApp
{
  /// <summary>
  /// Holds all state in instance fields plus the static _Time buffer. Two background threads and
  /// three System.Threading.Timer callbacks read and write these fields concurrently; _mutUTC
  /// serialises offset writes and a lock surrounds PreviousDiff.
  /// </summary>
  public sealed class C3DateTime
  {
    #region Instance
    /// <summary>
    /// Returns the object stored in Nested.instance_C3DateTime, so every caller that goes through
    /// this property shares one set of polling threads, timers and cached position and time state.
    /// </summary>
    public static C3DateTime Instance
    {
      get
      {
        return Nested.instance_C3DateTime;
      }
    }
    #endregion Instance

    #region Constructor
    /// <summary>
    /// _Time is static and reused: OnDataReceivedFromCC overwrites only day, month, year, hour and
    /// minute before passing it to SetSystemTime, so the other SYSTEMTIME fields keep whatever
    /// values they already held.
    /// </summary>
    public static SYSTEMTIME _Time = new SYSTEMTIME();

    //-- Define DLL function
    [DllImport("coredll.dll", SetLastError = true)]
    public static extern bool SetSystemTime(ref SYSTEMTIME Time);

    #endregion Constructor


    #region Events
    //
    // Delegates
    //
    public delegate void GPSErrorPresentEventHandler(System.EventArgs e);
    public delegate void GPSErrorNotPresentEventHandler(System.EventArgs e);
    /// <summary>
    /// Every raise site in this class passes a null sender; the event args carry the DateTime that
    /// was accepted, which is a GPS fix time, a parsed ModemManager string or the network-derived
    /// time.
    /// </summary>
    public delegate void ValidUTCTimeAvailableEventHandler(object sender, ValidUTCTimeAvailableEventArgs e);
    public delegate void ValidGPSFixAvailableEventHandler();

    // Members
    private Thread _tGPS;
    /// <summary>
    /// Milliseconds to add to Environment.TickCount to get the current time as DateTime ticks
    /// divided by 10000. Zero means no offset has been set, and CurrentUTCTime's normal path then
    /// treats the time as unknown.
    /// </summary>
    private long _DifferenceBetweenTimes;
    /// <summary>
    /// Set by StopDateTimePollingThread and cleared by DateTimePollingThread itself when it exits
    /// on seeing it.
    /// </summary>
    private bool _bExitDateTimePollingThread = false;
    /// <summary>
    /// True once a time request has been queued to ModemManager; while it is set, GetSyncTimeFromCC
    /// queues nothing more. It is cleared on activation and when a usable time string arrives.
    /// </summary>
    private bool _bGetSyncTimePending = false;
    /// <summary>
    /// Lower bound for every time this class accepts: network, ModemManager and computed times at
    /// or before it are rejected, and CurrentUTCTime returns 0 for them.
    /// </summary>
    private DateTime _minAllowedDateTime = new DateTime(2009, 5, 24);
    /// <summary>
    /// Ranks the source of the current time. The code compares it with &lt; and &gt;, so the
    /// declared order of the hDateTimeSource members decides which updates are skipped.
    /// </summary>
    private hDateTimeSource _DateTimeSource = hDateTimeSource.NOT_VALID;
    /// <summary>
    /// Serialises writes of _DifferenceBetweenTimes in SetCorrectUTCTime and UnlinkTickCountToGPS.
    /// </summary>
    private Mutex _mutUTC = new Mutex();
    /// <summary>
    /// Set by DateTimePollingThread while it runs, so InitC3DateTime does not start a second one.
    /// </summary>
    private bool _bIsDateTimePolling = false;
    /// <summary>
    /// Set by GPSPollingThread when it starts. Clearing it through StopGPSPollingThread ends the
    /// loop after its current 3.5 s wait.
    /// </summary>
    private bool _bIsGPSPolling = false;
    /// <summary>
    /// Last accepted position, shared by both polling threads, ActualGPSPosition and the suspend
    /// check. The suspend check treats 0 in either coordinate as no stored position, and the save
    /// treats 0 in both as nothing to save.
    /// </summary>
    private double _dlLastPositionLatitude = 0;
    private double _dlLastPositionLongitude = 0;
    /// <summary>
    /// True when the stored last position may be handed out as a last good position after the live
    /// fix is rejected.
    /// </summary>
    private bool _bOldCoordinatesAvailable = false;
    /// <summary>
    /// Odometer reading stored through the write-only OdometerOnSuspend property;
    /// CheckGPSDataAfterSuspend compares the current odometer against it.
    /// </summary>
    private double _OdometerOnSuspend = 0.0;
    /// <summary>
    /// Starts false, so ActualGPSPosition ignores zero-satellite Autonomous or Differential fixes
    /// until it has seen one good fix, which turns this on.
    /// </summary>
    private bool _bAcceptDedReckoning = false;
    /// <summary>
    /// Starts at 4, so the first fix needs four satellites; each fix check lowers it to 3 once a
    /// fix passes.
    /// </summary>
    private int _iMinimumNumberOfSatellitesForFix = 4;
    /// <summary>
    /// While true, a distance over the GPS error limit on a non-LIGHT device only resets the
    /// counters. CheckGPSError clears it once VprManager reports Started.
    /// </summary>
    private bool _bCheckOnGPSFaultAfterColdBoot = true;


    //
    // Events
    //
    public event GPSErrorPresentEventHandler GPSErrorPresent;
    /// <summary>
    /// Raised from CheckGPSError on every 15 s tick that is not over the GPS error distance, so
    /// handlers see it repeatedly rather than once per change.
    /// </summary>
    public event GPSErrorNotPresentEventHandler GPSErrorNotPresent;
    /// <summary>
    /// Raised with a null sender by LoadNetworkTimeSync, DateTimePollingThread, GPSPollingThread
    /// and OnDataReceivedFromCC when a time is accepted.
    /// </summary>
    public event ValidUTCTimeAvailableEventHandler ValidUTCTimeAvailable;
    /// <summary>
    /// Raised when last good coordinates first become available: from a loaded file, from forced
    /// fake coordinates, or from the first qualifying fix in GPSPollingThread.
    /// </summary>
    public event ValidGPSFixAvailableEventHandler ValidGPSFixAvailable;

    #endregion Events

    #region Properties
    /// <summary>
    /// The setter writes the rank directly without touching the tick-count offset;
    /// SetDateTimeQuality does the same.
    /// </summary>
    public hDateTimeSource DateTimeSource
    {
      get { return _DateTimeSource; }
      set { _DateTimeSource = value; }
    }

    /// <summary>
    /// Turned on by ActualGPSPosition after its first good fix, and nothing in this class turns it
    /// off again.
    /// </summary>
    public bool AcceptDedReckoning
    {
      get { return _bAcceptDedReckoning; }
      set { _bAcceptDedReckoning = value; }
    }


    /// <summary>
    /// Lowered to 3 as a side effect whenever GPSFixAvailable, CurrentUTCTime, ActualGPSPosition or
    /// GPSPollingThread accepts a fix.
    /// </summary>
    public int MinimumNumberOfSatellitesForFix
    {
      get { return _iMinimumNumberOfSatellitesForFix; }
      set { _iMinimumNumberOfSatellitesForFix = value; }
    }

    #endregion Properties


    #region OnStartingUp
    /// <summary>
    /// Call once before activation. Each call adds another subscription to the activation and
    /// ModemManager events, and this class never removes them.
    /// </summary>
    public void OnStartingUp()
    {
      Activation act_instance = Activation.Instance;

      // Attach to on starting up and on shutting down methods to C3DateTime class in order to poll the GPS when the device starts.
      act_instance.ApplicationActivated += new Activation.ApplicationActivatedEventHandler(this.OnApplicationActivated);
      act_instance.ApplicationDeactivated += new Activation.ApplicationDeactivatedEventHandler(this.OnApplicationDeactivated);

      // Event raised from ModemManager when a time is received. This is used to sync clock.
      ModemManager.DataReceived += new ModemManager.DataReceivedEventHandler(this.OnDataReceivedFromCC);
    }

    /// <summary>
    /// Saves the coordinates before stopping anything, so the file holds the last position the
    /// polling thread stored. It then stops the error-check timer, both polling loops, the
    /// ModemManager time timer and the 60 s position timer.
    /// </summary>
    private void OnApplicationDeactivated(System.EventArgs e)
    {
      SaveLastGoodGPSCoordinates();
      StopGPSErrorCheck();
      StopDateTimePollingThread();
      StopGetTimeFromCCTimer();
      StopGPSPollingThread();
      if (_GPSCheckTimer != null) _GPSCheckTimer.Dispose();
    }

    /// <summary>
    /// Clearing _bGetSyncTimePending lets the new session send a fresh time request even if the
    /// previous session's request was never answered.
    /// </summary>
    private void OnApplicationActivated(System.EventArgs e)
    {
      _bGetSyncTimePending = false;

      // Error checking starts before InitC3DateTime, so its odometer baseline is taken before the
      // polling threads start.
      StartGPSErrorCheck();
      this.InitC3DateTime();

      // Reads ActualGPSPosition every 60 s after an initial 60 s delay. The value read is
      // discarded, but the getter's side effects still happen: the stored position, the
      // ded-reckoning flag, the satellite minimum, the GPS error km reset and the logging.
      _GPSCheckTimer = new Timer(new TimerCallback(GPSTimerCheck), null, 60000, 60000);
    }

    private void GPSTimerCheck(object obj)
    {
      GpsDataStruct gds = this.ActualGPSPosition;
    }

    #endregion OnStartingUp

    #region InitC3DateTime
    /// <summary>
    /// Repeated calls keep a single shutdown handler, because the handler is removed before it is
    /// added. The ModemManager time timer and the DateTime polling thread are set up only while the
    /// time source ranks below CONV_CENTER; the GPS polling thread is started only when none is
    /// marked as running.
    /// </summary>
    public void InitC3DateTime()
    {
      try
      {
        // Attach to Power Manager events to manage system shutdown
        PowerStatesManager.Instance.POTRShutdown -= new PowerStatesManager.ShutdownEventHandler(this.OnPOTRShutdown);
        PowerStatesManager.Instance.POTRShutdown += new PowerStatesManager.ShutdownEventHandler(this.OnPOTRShutdown);

        // Loads or seeds the last good coordinates before the polling threads start, so the
        // suspend check and the fallback position have a baseline.
        LoadPreviousGPSCoordinates();
        LogManager.WriteLine("[C3DateTime::InitC3DateTime] Previous GPS coordinates loaded");


        // Synchronize the DateTime if we don't already have the information from the gps signal.
        if (_DateTimeSource < hDateTimeSource.CONV_CENTER)
        {
          // Initialize the sync with convergence center. Attach to fired event, set a timer to poll schedule the time fetch.
          ValidUTCTimeAvailable += new ValidUTCTimeAvailableEventHandler(this.OnValidUTCTimeReceived);

          TimerCallback tm_cb = new TimerCallback(TimerCallbackBeforeSync);
          // The first callback comes after TimeBeforeFirstSync, then one every TimeBeforeLaterSync
          // until StopGetTimeFromCCTimer disposes the timer. Both values are in milliseconds, as
          // System.Threading.Timer expects.
          _tmFetchDateFromCC = new Timer(tm_cb, null, POTRApplicationParameters.TimeBeforeFirstSync, POTRApplicationParameters.TimeBeforeLaterSync);
          LogManager.WriteLine("[C3DateTime::InitC3DateTime] Timer armed for CC getDateTime");


          // _bIsDateTimePolling is set inside the thread, not here, so it becomes true only once
          // the new thread is running.
          if (!_bIsDateTimePolling)
          {
            LogManager.WriteLine("[C3DateTime::InitC3DateTime] Starting DateTime polling thread");
            _tGPS = new Thread(new ThreadStart(DateTimePollingThread));
            _tGPS.IsBackground = true;
            _tGPS.Start();
          }
        }


        // Start the GPS Polling in ordet to update the position. 
        if (!_bIsGPSPolling)
        {
          LogManager.WriteLine("[C3DateTime::InitC3DateTime] Starting GPS polling thread");
          // Background threads, so they do not keep the process alive at exit.
          Thread _thrGPSPolling = new Thread(new ThreadStart(GPSPollingThread));
          _thrGPSPolling.IsBackground = true;
          _thrGPSPolling.Start();
        }
      }
      catch (Exception exc)
      {
        // Any failure, including one in LoadPreviousGPSCoordinates or in thread creation, is
        // logged and the remaining steps are skipped.
        LogManager.WriteLine("[C3DateTime::InitC3DateTime] Exception: " + exc.Message);
      }
    }

    /// <summary>
    /// Only raises a flag. The DateTime thread notices it on its next loop check, at most about 3.5
    /// s later; once the thread has left its wait loop, the flag no longer stops it.
    /// </summary>
    public void StopDateTimePollingThread()
    {
      _bExitDateTimePollingThread = true;
    }

    /// <summary>
    /// Clears the loop flag; the GPS thread finishes its current 3.5 s wait and then exits.
    /// </summary>
    public void StopGPSPollingThread()
    {
      _bIsGPSPolling = false;
    }



    /// <summary>
    /// Subscribed by InitC3DateTime; it only logs the current source rank.
    /// </summary>
    private void OnValidUTCTimeReceived(object sender, ValidUTCTimeAvailableEventArgs e)
    {
      LogManager.WriteLine("[C3DateTime::OnValidUTCTimeReceived] Source received = " + _DateTimeSource.ToString());
    }


    #endregion InitC3DateTime

    #region OnPOTRShutdown
    /// <summary>
    /// Stops the polling loops and timers only while Activation reports the application active.
    /// Unlike deactivation, it neither saves the coordinates nor disposes the 60 s position timer.
    /// </summary>
    private void OnPOTRShutdown()
    {
      LogManager.WriteLine("[C3DateTime::OnPOTRShutdown]");
      if (Activation.Instance.IsActivated)
      {
        StopDateTimePollingThread();
        StopGetTimeFromCCTimer();
        StopGPSErrorCheck();
        StopGPSPollingThread();
      }

    }
    #endregion OnPOTRShutdown

    #region Time Sync
    //------------------------
    public void LoadNetworkTimeSync()
    {
        // Restores the time from the file written by SaveNetworkTimeForSync: the stored gap
        // between a trusted time and a network reading is added to a network reading taken now. It
        // does nothing when the key is off, when the source already ranks above NETWORK, or when
        // the file is missing.
        if (!PowerStatesManager.Instance.IsKeyOn)
        {
          LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] Not loading data: Key off state.");
          return;
        }

        // Check if we have to read any stored time FROM network
        if (_DateTimeSource > hDateTimeSource.NETWORK)
        {
          LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] No need to sync DateTime with network time");
          return;
        }

        if (!File.Exists(@"\POTR\NetworkTimeSync.xml"))
        {
          LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] Sync file not found");
          return;
        }

        DateTimeRecoveryStruct readData = new DateTimeRecoveryStruct();

        try
        {
          XmlSerializer serializer = new XmlSerializer(typeof(DateTimeRecoveryStruct));

          // FileMode.Open throws if the file is gone after the Exists check; the outer catch logs
          // that.
          using (Stream s = new FileStream(@"\POTR\NetworkTimeSync.xml", FileMode.Open))
          {
            readData = (DateTimeRecoveryStruct)serializer.Deserialize(s);
            s.Close();
          }


          LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] DateTimeValid loaded = " + readData.DateTimeValid.ToString());
          LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] DateTimeNetwork loaded = " + readData.DateTimeReadFromNetwork.ToString());


          // Fast and dirty fix: try to read the network time for 3 secs.
          bool bReadResult = false;
          DateTime actualNetworkTime = new DateTime();
          // Up to three attempts one second apart. Join with a timeout on the current thread
          // simply blocks it for that long, so this call can take about 3 s.
          for (int i = 0; i < 3; i++)
          {
            // Check network time
            actualNetworkTime = ActualNetworkTime;

            // ActualNetworkTime returns a placeholder earlier than _minAllowedDateTime when it has
            // no real value, so this comparison is the validity test.
            if (actualNetworkTime > _minAllowedDateTime)
            {
              bReadResult = true;
              LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] Actual NetworkTime: " + actualNetworkTime.ToString() + " valid.");
              break;
            }
            else
            {
              LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] Actual NetworkTime: " + actualNetworkTime.ToString() + " Not valid.");
              Thread.CurrentThread.Join(1000);
            }
          } // for


          // After three failed reads nothing changes: no offset, no rank and no event.
          if (!bReadResult)
          {
            LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] Can't retrieve NetworkTime!");
            return;
          }


          // Worked example: a stored valid time of 12:00 and a stored network reading of 10:30
          // give +1:30, so a network reading of 14:00 now yields 15:30, which becomes the clock.
          TimeSpan actualDiff = readData.DateTimeValid - readData.DateTimeReadFromNetwork;
          DateTime adjustedDate = actualNetworkTime+actualDiff;

          LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] Diff = " + actualDiff.TotalHours.ToString() + ":" + actualDiff.TotalMinutes.ToString());
          LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] UTC time calculated = " + adjustedDate.ToString());

          // The offset is set before the rank is raised, so a reader that sees NETWORK also finds
          // the new offset.
          SetCorrectUTCTime(adjustedDate);
          _DateTimeSource = hDateTimeSource.NETWORK;

          // Handler exceptions are caught here so that a failing subscriber does not abort the
          // method after the clock was already set.
          if ((ValidUTCTimeAvailable != null) && (Activation.Instance.IsActivated))
          {
            LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] Firing ValidUTCTimeAvailable event...");
            ValidUTCTimeAvailableEventArgs vuEventArgs = new ValidUTCTimeAvailableEventArgs(adjustedDate);
            try
            {
              ValidUTCTimeAvailable(null, vuEventArgs);
            }
            catch (Exception e)
            {
              LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] ValidUTCTimeAvailable Exception: " + e.Message);
            }
          } // if

        }
        catch (Exception exc)
        {
          LogManager.WriteLine("[C3DateTime::LoadNetworkTimeSync] Exception: " + exc.ToString());
        }
    }
    //------------------------
    public void SaveNetworkTimeForSync()
    {
      // Stores a pair of times for LoadNetworkTimeSync: the current trusted time from
      // CurrentUTCTime and the network reading at that moment. It refuses to save when the key is
      // off, when either time is not after _minAllowedDateTime, or when the gap between them has
      // moved more than 45 minutes from the gap recorded in PreviousDiff.
      DateTimeRecoveryStruct ReadData = new DateTimeRecoveryStruct();

      try
      {
        if (!PowerStatesManager.Instance.IsKeyOn)
        {
          LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] Not saving data: Key off state.");
          return;
        }


        // Check network time
        DateTime dtNet = ActualNetworkTime;
        // The placeholder from ActualNetworkTime fails this test, so nothing is saved when no
        // network time is available.
        if (dtNet <= _minAllowedDateTime)
        {
          LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] Wrong NetworkTime: " + dtNet.ToString());
          return;
        }


        // CurrentUTCTime returns 0 when no time is usable; FromFileTime(0) is the file-time epoch,
        // which fails the check below.
        ReadData.DateTimeValid = DateTime.FromFileTime(CurrentUTCTime);
        if (ReadData.DateTimeValid <= _minAllowedDateTime)
        {
          LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] Wrong CurrentUTCTime: " + ReadData.DateTimeValid.ToString());
          return;
        }

        ReadData.DateTimeReadFromNetwork = dtNet;


        // Network minus trusted, the opposite sign to the gap LoadNetworkTimeSync computes.
        // PreviousDiff only ever holds values of this form.
        TimeSpan currentDiff = ReadData.DateTimeReadFromNetwork - ReadData.DateTimeValid;
        TimeSpan prevDiff = TimeSpan.Zero;

        // TimeSpan.MaxValue in PreviousDiff means no gap has been recorded yet. prevDiff then
        // stays zero and the 45 minute test below is skipped.
        if (PreviousDiff!=TimeSpan.MaxValue)
          prevDiff = PreviousDiff;

        // Absolute change of the gap. Example: previous −2:00 and current −1:10 give 0:50, which
        // is over the limit; previous −2:00 and current −2:20 give 0:20, so that pair is saved.
        TimeSpan diffDiff = currentDiff - prevDiff;
        if (diffDiff<TimeSpan.Zero)
          diffDiff = diffDiff.Negate();


        LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] DateTimeValid = " + ReadData.DateTimeValid.ToString());
        LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] DateTimeReadFromNetwork = " + ReadData.DateTimeReadFromNetwork.ToString());
        LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] CurrentDiff = " + currentDiff.ToString());
        LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] PreviousDiff = " + prevDiff.ToString());
        LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] DiffDiff = " + diffDiff.ToString());

        // On a jump, the new gap replaces PreviousDiff and the sync file is deleted. A later call
        // with a similar gap then passes, and LoadNetworkTimeSync finds no pair until it does.
        if ((diffDiff > new TimeSpan(0, 45, 0)) && (PreviousDiff != TimeSpan.MaxValue))
        {
          LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] Diff-Diff exceeded. Network time won't be saved!");
          PreviousDiff=currentDiff;

          if (System.IO.File.Exists(@"\POTR\NetworkTimeSync.xml"))
            System.IO.File.Delete(@"\POTR\NetworkTimeSync.xml");


          return;
        }

        // PreviousDiff is written only here and on a jump, so while saves keep passing it stays at
        // the first recorded gap instead of following each save.
        if (PreviousDiff == TimeSpan.MaxValue)
          PreviousDiff = currentDiff;


        // Serialize to XML
        using (Stream s = File.Create(@"\POTR\NetworkTimeSync.xml"))
        {
          // The file created above replaces any earlier pair, so only the latest accepted pair
          // survives.
          XmlSerializer serializer = new XmlSerializer(typeof(DateTimeRecoveryStruct));
          serializer.Serialize(s, ReadData);
          s.Close();
        }

        LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] Saved!");
      }
      catch (Exception e)
      {
        LogManager.WriteLine("[C3DateTime::SaveNetworkTimeForSync] Exception: " + e.ToString());
      }
    }

    //------------------------
    private TimeSpan _previousDiff = TimeSpan.MaxValue;

    /// <summary>
    /// Cached copy of a registry value under LocalMachine, where TimeSpan.MaxValue means unknown.
    /// The getter rereads the registry whenever the cache is unknown, so a missing or unparseable
    /// value causes a read on every access. The setter updates the cache and the registry together.
    /// </summary>
    private TimeSpan PreviousDiff
		{
			get
			{
        lock (this)
        {
          if (_previousDiff==TimeSpan.MaxValue)
          {
            object o = new Object();

            // The out parameter replaces the placeholder object; a null or empty string is treated
            // as no stored gap.
            RegistryMgr.ReadRegistry(Microsoft.Win32.Registry.LocalMachine, @"Software\Fenvilia\POTR", "PreviousDiff", out o);

            if ((o != null) && (!string.IsNullOrEmpty((string)o)))
            {
              try
              {
                // The value is parsed as TimeSpan text; any parse failure falls back to unknown
                // instead of throwing.
                _previousDiff = TimeSpan.Parse((string)o);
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
			set
			{
        lock (this)
        {
          _previousDiff = value;
          RegistryMgr.WriteRegistry(Microsoft.Win32.Registry.LocalMachine, @"Software\Fenvilia\POTR", "PreviousDiff", value);
        }
			}
		}
    //---------------------
    public bool OldCoordinatesAvailable
    {
      // True once last good coordinates are held, whether loaded from file, forced as fake values
      // or taken from a live fix.
      get
      {
        return _bOldCoordinatesAvailable;
      }
    }


    // This property retrieves the Actual time from Autolink on Network folder. If time is wrong check this features.
    public DateTime ActualNetworkTime
    {
      // Returns the network time, or a placeholder earlier than _minAllowedDateTime. A positive
      // VprManager NetworkTime in seconds wins. Otherwise the AutoNetworkDateTime reading is used
      // only on a LIGHT device, and any exception yields the placeholder. Callers test the result
      // against _minAllowedDateTime instead of catching errors.
      get
      {

        DateTime autoNetTime;
        DateTime autoDateTime = new DateTime(2000, 1, 1, 0, 0, 0);

        try
        {
          AutoNetworkDateTime Source = new AutoNetworkDateTime();

          autoDateTime = Source.DateTime;

          // Readings at or after 18:00 are moved back one day. Only the LIGHT branch below uses
          // this adjusted value, and it is also logged.
          if (autoDateTime.Hour >= 18)
            autoDateTime = autoDateTime.Subtract(new TimeSpan(1, 0, 0, 0));


          // The above code has been used to avoid Microsoft Autolink bug (tracked as EL-457).
          // However we have found that VprManager.Instance.NetworkTime is a reliable
          // source of time so we have to consider it then.
          double dlTime = VprManager.Instance.NetworkTime;

          // If >0 then events on bus: we can use the time on CAN bus
          if (dlTime > 0)
          {
            // NetworkTime counts seconds from the Unix epoch; the cast drops any fraction, so
            // 3600.9 becomes exactly one hour after the epoch.
            autoNetTime = new DateTime(1970, 1, 1, 0, 0, 0);
            autoNetTime = autoNetTime.AddSeconds((long)dlTime);
          }
          else
          {
            // Otherwise it could mean that:
            // 1) VPR failed --> No EasyLink event :-( Calculated quantities have unknown values
            // 2) No events coming from signals TEMPDATETIME and HRPROD

            // If a device for sure without plumbing or with failed plumbing (e.g. a light device) skip the check on the DateTime just got from VPR and forcing the use of event EvPowerStateChanged
            if (autoDateTime > _minAllowedDateTime && VprManager.Instance.Device == "LIGHT")
              autoNetTime = autoDateTime;
            else
              autoNetTime = new DateTime(2000, 1, 1, 0, 0, 0);
          } // if

        } // try
        catch
        {
          // It seams not possible to retrieve any sort of plumbing from that device:
          // probably a PESANTE without plumbing, we cannot get reliable time this way so
          // we trust GPS time.
          autoNetTime = new DateTime(2000, 1, 1, 0, 0, 0);
        }
        LogManager.WriteLine("[C3DateTime::ActualNetworkTime] NetTime is: " + autoNetTime.ToString() + ", while adj AutoNetTime is: " + autoDateTime.ToString());

        return autoNetTime;

      }	//get
    }


    /// <summary>
    /// Builds a position for callers and updates shared state while doing so. A live fix is used
    /// when it has enough satellites, or when it is a zero-satellite Autonomous or Differential fix
    /// and AcceptDedReckoning is on, and only if the odometer check passes. Otherwise the stored
    /// last position is returned with quality 4, marked valid only if old coordinates are
    /// available.
    /// </summary>
    public GpsDataStruct ActualGPSPosition
    {

      get
      {
        bool bConsiderFix = false;
        bool bForceDedReckoning = false;
        GpsDataStruct gpsActualPos = new GpsDataStruct();

        // GpsService.Value is read once, so every check below uses the same service object, while
        // CurrentFix is re-read at each access.
        GpsService googleGps = GpsService.Value;

        try
        {
          //------------
          if (googleGps.CurrentFix == null)
          {
            LogManager.WriteLine("[C3DateTime::ActualGPSPosition] NUll Fix !!! -> OLD ");
            bConsiderFix = false;
          }
          else
              if (((googleGps.CurrentFix.Quality == GpsQuality.Autonomous) || (googleGps.CurrentFix.Quality == GpsQuality.Differential)) && (googleGps.CurrentFix.SatelliteCount == 0))
            {
              // An Autonomous or Differential fix with zero satellites counts as an estimated fix.
              // It is rejected until AcceptDedReckoning is set, then reported with the
              // DeadReckoned quality, which translates to 3.
              if (!AcceptDedReckoning)
              {
                LogManager.WriteLine("[C3DateTime::ActualGPSPosition] Ignoring Estimated fix !!!");
                bConsiderFix = false;
              }
              else
              {
                LogManager.WriteLine("[C3DateTime::ActualGPSPosition] Estimated Fix !!! -> DED RECKONING");
                bConsiderFix = true;
                bForceDedReckoning = true;
              }
            }
            else
                  if (googleGps.CurrentFix.Quality == GpsQuality.Unknown)
              {
                LogManager.WriteLine("[C3DateTime::ActualGPSPosition] Unknown Fix !!! -> OLD");
                bConsiderFix = false;
              }
              else
                      if (googleGps.CurrentFix.SatelliteCount >= MinimumNumberOfSatellitesForFix)
                {
                  LogManager.WriteLine("[C3DateTime::ActualGPSPosition] Good Fix (>3 satellites)!!! -> FIX OK");
                  bConsiderFix = true;
                  // The first fix that meets the minimum switches on ded-reckoning acceptance and
                  // lowers the minimum to 3 for every later check.
                  AcceptDedReckoning = true;
                  MinimumNumberOfSatellitesForFix = 3;

                  // We got a good fix: we can reset odometer values for CheckGPSFaultEvent
                  ResetKmForGPSErrorChecking();
                }
                else
                {
                  // Any fix that is not Unknown but has fewer satellites than the current minimum
                  // ends up here, including DeadReckoned fixes with too few satellites.
                  LogManager.WriteLine("[C3DateTime::ActualGPSPosition] Good Fix (<3 satellites)!!! -> OLD");
                  bConsiderFix = false;
                }

          // Now we check if odometer reading at suspend contradicts the actual GPS coordinates
          if (bConsiderFix)
          {
            double dlActLat = googleGps.CurrentFix.Latitude;
            double dlActLon = googleGps.CurrentFix.Longitude;

            // The odometer check can still reject a fix that passed the quality tests, or accept
            // it when no earlier position is stored.
            bConsiderFix = CheckGPSDataAfterSuspend(dlActLat, dlActLon);

            if (!bConsiderFix)
              LogManager.WriteLine("[C3DateTime::ActualGPSPosition] GPS data invalidated with odometer check");
          } // if (bConsiderFix)


          if (bConsiderFix)
          {
            //------------
            _dlLastPositionLatitude = googleGps.CurrentFix.Latitude;
            // Accepted coordinates replace the stored last position, which the next suspend check
            // compares against.
            _dlLastPositionLongitude = googleGps.CurrentFix.Longitude;
            gpsActualPos.Heading = googleGps.CurrentFix.Heading;
            gpsActualPos.GeoidalHeight = googleGps.CurrentFix.GeoidalHeight;

            if (bForceDedReckoning)
              gpsActualPos.Quality = TranslateGPSQuality(GpsQuality.DeadReckoned);
            else
              gpsActualPos.Quality = TranslateGPSQuality(googleGps.CurrentFix.Quality);

            gpsActualPos.IsValid = true;
            gpsActualPos.Latitude = _dlLastPositionLatitude;
            gpsActualPos.Longitude = _dlLastPositionLongitude;
          }
          else
          {
            // This is a fix we prefer to discard since it could be inaccurate.
            // We have two options:
            // a/ last good coordinates have been found
            // b/ no good coordinates found --> quality=INVALID

            gpsActualPos.Heading = 0.0f;
            // float.MaxValue in GeoidalHeight marks a position that did not come from the live
            // fix.
            gpsActualPos.GeoidalHeight = float.MaxValue;
            gpsActualPos.Latitude = _dlLastPositionLatitude;
            gpsActualPos.Longitude = _dlLastPositionLongitude;

            // The same value TranslateGPSQuality gives an Unknown fix.
            gpsActualPos.Quality = 4/*GHDEAD_RECKONED*/;


            if (!_bOldCoordinatesAvailable)
            { // this is ok: we have to wait to a good fix!
              LogManager.WriteLine("[C3DateTime::ActualGPSPosition] No old coordinates !!! Using unknown data !!!");

              // Without old coordinates, the stored zeros go out marked invalid, so callers must
              // check IsValid before using the coordinates.
              gpsActualPos.IsValid = false;
            }
            else
            { // hold Old (last good) coordinates!
              LogManager.WriteLine("[C3DateTime::ActualGPSPosition] Using old coordinates !!!! " + gpsActualPos.Latitude.ToString(CultureInfo.InvariantCulture) + " " + gpsActualPos.Longitude.ToString(CultureInfo.InvariantCulture));
              gpsActualPos.IsValid = true;
            }

          } // else if (bConsiderFix)

          //------------

          LogManager.WriteLine("[C3DateTime::ActualGPSPosition] ****************************************");


          // This block and the satellite listing only log; they do not change the returned
          // position.
          if (googleGps == null)
            LogManager.WriteLine("[C3DateTime::ActualGPSPosition] *** NULL GPSService.");
          else
          {
            if (googleGps.CurrentFix == null)
              LogManager.WriteLine("[C3DateTime::ActualGPSPosition] *** NULL Fix.");
            else
            {
              LogManager.WriteLine("[C3DateTime::ActualGPSPosition] *** SatelliteCount: " + googleGps.CurrentFix.SatelliteCount);
            }

            string szSat = "";
            if (googleGps.Satellites != null)
            {
              if (googleGps.Satellites.Count > 0)
              {
                // Builds an ID list such as 5-12-17- for the log.
                foreach (GpsSatellite gs in googleGps.Satellites)
                {
                  szSat += gs.ID.ToString() + "-";
                } // foreach
              }
            }


            if (!String.IsNullOrEmpty(szSat))
              LogManager.WriteLine("[C3DateTime::ActualGPSPosition] ***      " + szSat);
          }

          LogManager.WriteLine("[C3DateTime::ActualGPSPosition] ****************************************");
        }
        catch (System.Exception)
        {
          // On any exception the stored position is returned marked invalid, whatever
          // _bOldCoordinatesAvailable says.
          gpsActualPos.Heading = 0.0f;
          gpsActualPos.GeoidalHeight = float.MaxValue;
          gpsActualPos.Latitude = _dlLastPositionLatitude;
          gpsActualPos.Longitude = _dlLastPositionLongitude;

          gpsActualPos.Quality = 4;
          gpsActualPos.IsValid = false;

          LogManager.WriteLine("[C3DateTime::ActualGPSPosition] Exception retrieving GPS coordinates !!!!");
        }

        return gpsActualPos;

      } // get

    } // ActualGPSPosition

    /// <summary>
    /// This function check the GPS data after vehicle ignition in order to check if the actual GPS fix is valid or not.
    /// This is done recovering the actual odometer value and the odometer value at ignition suspend.
    /// Function return TRUE means consider the fix. FALSE results in a no-fix situation and LastGood value in coordinate.
    /// </summary>
    /// <returns></returns>    
    private bool CheckGPSDataAfterSuspend(double dlActLat, double dlActLon)
    {
      // The check applies only within 3 km of the odometer reading stored at suspend; there, a
      // move of more than 0.1 in latitude or longitude from the stored position rejects the fix.
      // Example: suspend at 100, odometer now 101.5, stored latitude 45.00 and fix latitude 45.25
      // give a change of 0.25 and a rejection. At odometer 104 the fix is accepted without any
      // comparison.
      bool bRetVal = true;

      double dlActOdometerValue = VprManager.Instance.CurrentOdometer;

      LogManager.WriteLine("[C3DateTime::CheckGPSDataAfterSuspend] BestAvailableOdometer = " + dlActOdometerValue + ", _OdometerOnSuspend = " + _OdometerOnSuspend);
      if (dlActOdometerValue<_OdometerOnSuspend+3)
      {
        // If odometer reading is less than 3 KM wrt suspend reading, we check coordinate change
        if ((Math.Abs(dlActLat-_dlLastPositionLatitude) > 0.1) || (Math.Abs(dlActLon-_dlLastPositionLongitude) > 0.1))
        {
          // GPS data invalidated!
          if ((_dlLastPositionLongitude == 0) || (_dlLastPositionLatitude == 0))
          {
            // With a zero stored coordinate there is nothing to compare against, so the fix is
            // accepted and old coordinates are marked unavailable.
            _bOldCoordinatesAvailable = false;
            LogManager.WriteLine("[C3DateTime::CheckGPSDataAfterSuspend] No valid old coordinates. Accepting actual fix");
            return true;
          }


          LogManager.WriteLine("[C3DateTime::CheckGPSDataAfterSuspend] Forcing FIX to OLD due to check on odometer at suspend!!!");
          LogManager.WriteLine("[C3DateTime::CheckGPSDataAfterSuspend] Actual LAT: " + dlActLat.ToString() + "  Actual LON: " + dlActLon.ToString());
          LogManager.WriteLine("[C3DateTime::CheckGPSDataAfterSuspend] Old LAT: " + _dlLastPositionLatitude.ToString() + "  Old LON: " + _dlLastPositionLongitude.ToString());
          bRetVal = false;
        }
        else
        {
          LogManager.WriteLine("[C3DateTime::ActualGPSPosition] Fix good despite <3 km from suspend position");
        }

      }
      else
      {
        LogManager.WriteLine("[C3DateTime::ActualGPSPosition] No check needed on odometer read at suspend time");
      }

      return bRetVal;

    }



    //---------------------
    public void LoadPreviousGPSCoordinates()
    {
      // Chooses the starting last position. A live fix makes the current stored position good and
      // saves it. Otherwise the saved file is read, but only when no old coordinates are held yet;
      // with no file, fake zero coordinates may be marked available. Any exception clears the
      // position and the flag.
      try
      {
        if (GPSFixAvailable)
        {
          _bOldCoordinatesAvailable = true;
          // With a live fix the stored coordinates may still be zeros here;
          // SaveLastGoodGPSCoordinates writes nothing in that case.
          SaveLastGoodGPSCoordinates();
        }
        else
          if (File.Exists(@"\POTR\GPS_LastGoodCoord.xml"))
        {
          // We do not attempt to load if we have loaded a previous instance of HMI!!
          if (!_bOldCoordinatesAvailable)
          {
            XmlSerializer serializer = new XmlSerializer(typeof(GpsDataSaved));
            GpsDataSaved readData = new GpsDataSaved();

            using (Stream s = new FileStream(@"\POTR\GPS_LastGoodCoord.xml", FileMode.Open))
            {
              readData = (GpsDataSaved)serializer.Deserialize(s);
              s.Close();
            }

            LogManager.WriteLine("[C3DateTime::LoadPreviousGPSCoordinates] Loading old GPS coordinates");

            // A zero in either coordinate rejects the file contents, matching the suspend check's
            // treatment of zero.
            if (readData.LastGoodLatitude != 0 && readData.LastGoodLongitude != 0)
            {
              _dlLastPositionLatitude = readData.LastGoodLatitude;
              _dlLastPositionLongitude = readData.LastGoodLongitude;
              _bOldCoordinatesAvailable = true;
              // Handlers learn that a position exists as soon as the file is loaded, before any
              // live fix.
              if (ValidGPSFixAvailable != null)
                ValidGPSFixAvailable(); // Avoid asking for ping to the controller!
            }
            else
            {
              _bOldCoordinatesAvailable = false;
              LogManager.WriteLine("[C3DateTime::LoadPreviousGPSCoordinates] Wrong old GPS coordinates. data not loaded");
            }
          }
          else
            LogManager.WriteLine("[C3DateTime::LoadPreviousGPSCoordinates] Old GPS coordinates already loaded");

        } // if (File.Exists(@"\POTR\GPS_LastGoodCoord.xml"))
        else
        {
          LogManager.WriteLine("[C3DateTime::LoadPreviousGPSCoordinates] No old GPS coordinates to load");

          // Try an initial fix from approximate coordinates. This should speed up GPS position fix.
          if (POTRApplicationParameters.ForceFakeOldGPSCoordinates)
          {
            LogManager.WriteLine("[C3DateTime::LoadPreviousGPSCoordinates] Loading fake GPS coordinates");
            // The fake coordinates are zero, so the suspend check later treats them as no stored
            // position and accepts the first fix.
            _dlLastPositionLongitude = 0;
            _dlLastPositionLatitude = 0;
            _bOldCoordinatesAvailable = true;
            if (ValidGPSFixAvailable != null)
              ValidGPSFixAvailable(); // Avoid asking for ping to the controller!
          }

          SaveLastGoodGPSCoordinates();

          if (!_bOldCoordinatesAvailable)
          {
            _dlLastPositionLongitude = 0;
            _dlLastPositionLatitude = 0;

          }
        }

      }
      catch (Exception e)
      {
        _dlLastPositionLongitude = 0;
        _dlLastPositionLatitude = 0;
        _bOldCoordinatesAvailable = false;
        LogManager.WriteLine("[C3DateTime::LoadPreviousGPSCoordinates] Exception: " + e.Message);
      }

    }

    //---------------------
    public void SaveLastGoodGPSCoordinates()
    {

      // Overwrites the coordinates file with the stored last position, unless no old coordinates
      // are flagged or both coordinates are zero. This file is what LoadPreviousGPSCoordinates
      // reads on the next start.
      if (!_bOldCoordinatesAvailable)
        return;

      // if gps coordinate not valid
      if ((_dlLastPositionLatitude == 0) && (_dlLastPositionLongitude == 0))
        return;

      GpsDataSaved saveData = new GpsDataSaved();
      saveData.LastGoodLatitude = _dlLastPositionLatitude;
      saveData.LastGoodLongitude = _dlLastPositionLongitude;

      using (Stream s = File.Create(@"\POTR\GPS_LastGoodCoord.xml"))
      {
        XmlSerializer serializer = new XmlSerializer(typeof(GpsDataSaved));
        serializer.Serialize(s, saveData);
        s.Close();
      }

      LogManager.WriteLine("[C3DateTime::SaveLastGoodGPSCoordinates] Old GPS coordinates saved " + _dlLastPositionLatitude.ToString(CultureInfo.InvariantCulture) + " " + _dlLastPositionLongitude.ToString(CultureInfo.InvariantCulture));
    }

    #endregion Time Sync


    #region DateTimePollingThread
    // Account also for an initial threshold to say GPS wake up, in order to avoid mixed data.

    private void DateTimePollingThread()
    {
      // Waits, checking every 3.5 s, until GPSFixAvailable reports a usable fix. If that fix has
      // at least 3 satellites, it sets the clock offset from it, stops the ModemManager time timer
      // and raises ValidUTCTimeAvailable. The thread runs once per start and exits after one fix
      // or on StopDateTimePollingThread.
      _bIsDateTimePolling = true;


      try
      {

        bool bRet = GPSFixAvailable;

        while (!bRet)
        {
          if (_bExitDateTimePollingThread)
          {
            LogManager.WriteLine("[C3DateTime::DateTimePollingThread] Aborting thread!");
            // Clearing the stop flag here means a polling thread started later by InitC3DateTime
            // does not exit at once.
            _bExitDateTimePollingThread = false;
            _bIsDateTimePolling = false;
            return;
          }

          LogManager.WriteLine("[C3DateTime::DateTimePollingThread] Polling on DateTime");
          // Join with a timeout on the current thread acts as a 3.5 s sleep.
          Thread.CurrentThread.Join(3500);

          bRet = GPSFixAvailable;

        } // while (!bRet)


        // If we got to this point, it means that a valid date/time fix is available
        GpsService googleGps = GpsService.Value;

        DateTime dtFix = new DateTime();

        if (googleGps.CurrentFix != null)
        {
          dtFix = googleGps.CurrentFix.DateTimeOfFix;


          // GPSFixAvailable also passes zero-satellite estimated fixes. This test keeps their time
          // from setting the clock, and the thread then exits without having set a time.
          if (googleGps.CurrentFix.SatelliteCount >= 3)
          {
            SetCorrectUTCTime(dtFix);

            StopGetTimeFromCCTimer();

            Activation actInstance = Activation.Instance;

            // Set after the offset, so a reader that sees GPS also finds the new offset.
            DateTimeSource = hDateTimeSource.GPS;

            // Fired only while the application is active and the key is on.
            if ((ValidUTCTimeAvailable != null) && (actInstance.IsActivated) && (PowerStatesManager.Instance.IsKeyOn))
              ValidUTCTimeAvailable(null, new ValidUTCTimeAvailableEventArgs(dtFix));

            LogManager.WriteLine("[C3DateTime::DateTimePollingThread] DateTimeSource = " + DateTimeSource.ToString());
          } // if (googleGps.CurrentFix.SatelliteCount >= 3)
        } // if (googleGps.CurrentFix != null)


        _bIsDateTimePolling = false;
        LogManager.WriteLine("[C3DateTime::DateTimePollingThread] Exiting DateTime polling thread");

      }
      catch (Exception e)
      {
        LogManager.WriteLine("[C3DateTime::DateTimePollingThread] Exception: " + e.Message);
        _bIsDateTimePolling = false;
      }
    }
    #endregion DateTimePollingThread

    #region GPSPollingThread
    /// <summary>
    /// Loop that runs every 3.5 s and copies each fix with a known quality and enough satellites
    /// into the stored last position, without the odometer check used elsewhere. The first such fix
    /// marks old coordinates available, saves them and raises ValidGPSFixAvailable.
    /// ValidUTCTimeAvailable is raised once per unbroken run of good fixes, and again after a loss.
    /// </summary>
    private void GPSPollingThread()
    {
      GpsService googleGps = GpsService.Value;
      _bIsGPSPolling = true;

      // iCount throttles logging: a message on count 0, then 20 silent passes before it wraps, so
      // about one message every 73.5 s (21 × 3.5 s). Both branches share the counter.
      int iCount = 0;
      bool bValidGPSFixSent = false;

      while (_bIsGPSPolling)
      {

        if (googleGps.CurrentFix != null)
        {
          if (googleGps.CurrentFix.Quality == GpsQuality.DeadReckoned)
          {
            LogManager.WriteLine("[C3DateTime::GPSPollingThread] ESTIMATED FIX !!!!!");
            LogManager.WriteLine("[C3DateTime::GPSPollingThread] " + googleGps.CurrentFix.ToString());
          } // if (googleGps.CurrentFix.Quality == GpsQuality.DeadReckoned)
        } // if (googleGps.CurrentFix != null)


        // Unlike GPSFixAvailable, this test accepts DeadReckoned fixes that have enough
        // satellites.
        if ((googleGps.CurrentFix != null) && (googleGps.CurrentFix.Quality != GpsQuality.Unknown) && (googleGps.CurrentFix.SatelliteCount >= MinimumNumberOfSatellitesForFix))
        {
          _dlLastPositionLatitude = googleGps.CurrentFix.Latitude;
          _dlLastPositionLongitude = googleGps.CurrentFix.Longitude;
          MinimumNumberOfSatellitesForFix = 3;

          if (!_bOldCoordinatesAvailable)
          {
            _bOldCoordinatesAvailable = true;
            SaveLastGoodGPSCoordinates();
            if (ValidGPSFixAvailable != null)
              ValidGPSFixAvailable();
          }


          if (iCount == 0)
          {
            LogManager.WriteLine("[C3DateTime::GPSPollingThread] Fix:" +
              _dlLastPositionLatitude.ToString(CultureInfo.InvariantCulture) + " " +
              _dlLastPositionLongitude.ToString(CultureInfo.InvariantCulture));
            iCount++;
          }
          else
          {
            iCount++;
            if (iCount >= 21)
              iCount = 0;
          }

          Activation actInstance = Activation.Instance;
          // Sets the rank without updating the offset; only CurrentUTCTime and
          // DateTimePollingThread set the offset from a fix.
          DateTimeSource = hDateTimeSource.GPS;

          if ((ValidUTCTimeAvailable != null) && (actInstance.IsActivated) && (!bValidGPSFixSent) && (PowerStatesManager.Instance.IsKeyOn))
          {
            LogManager.WriteLine("[C3DateTime::GPSPollingThread] Firing ValidUTCTimeAvailable event !!!");
            ValidUTCTimeAvailable(null, new ValidUTCTimeAvailableEventArgs(googleGps.CurrentFix.DateTimeOfFix));
            bValidGPSFixSent = true;
          } // if ((ValidUTCTimeAvailable != null) && (actInstance.IsActivated) && (!bValidGPSFixSent))


        }
        else
        {
          // Resetting GPS data sent flag, otherwise we are not able to notify convergence center when GPS fix is lost!!
          bValidGPSFixSent = false;

          if (iCount == 0)
          {
            LogManager.WriteLine("[C3DateTime::GPSPollingThread] Polling GPS fix");
            iCount++;
          }
          else
          {
            iCount++;
            if (iCount >= 21)
              iCount = 0;
          }
        }

        Thread.CurrentThread.Join(3500);
      } // while (_bIsGPSPolling)

      _bIsGPSPolling = false;
      LogManager.WriteLine("[C3DateTime::GPSPollingThread] Exiting GPS polling thread");
    }
    #endregion GPSPollingThread

    #region GPSFixAvailble
    // GPS Fix Available is functional only for 3 satellites fix. At the end of function execution,
    // if bRetVal=TRUE then the returned current fix by GPS is valid.
    private bool GPSFixAvailable
    {
      // True for a fix that is not Unknown and meets the satellite minimum, or for a
      // zero-satellite Autonomous or Differential fix, provided CheckGPSDataAfterSuspend agrees.
      // Passing the first test also lowers the minimum to 3. Example: with the minimum at 4, a
      // 3-satellite Autonomous fix is rejected; after one 4-satellite fix, 3 satellites are
      // enough.
      get
      {
        bool bRetVal = false;
        GpsService googleGps = GpsService.Value;

        if (googleGps.CurrentFix != null)
        {
          if ((googleGps.CurrentFix.Quality != GpsQuality.Unknown) && (googleGps.CurrentFix.SatelliteCount >= MinimumNumberOfSatellitesForFix))
          {
            MinimumNumberOfSatellitesForFix = 3;
            bRetVal = true;
          }
          else
          {
            // If in ded reckoning then this fix is good.
            if (((googleGps.CurrentFix.Quality == GpsQuality.Autonomous) || (googleGps.CurrentFix.Quality == GpsQuality.Differential)) && (googleGps.CurrentFix.SatelliteCount == 0))
              bRetVal = true;
            else
              bRetVal = false;
          }
        }
        else
          bRetVal = false;

        // Now check if suspend odometer is accepted with GPS Coordinates
        if (bRetVal)
        {
          double dlActLat = googleGps.CurrentFix.Latitude;
          double dlActLon = googleGps.CurrentFix.Longitude;

          bRetVal = CheckGPSDataAfterSuspend(dlActLat, dlActLon);

          if (!bRetVal)
            LogManager.WriteLine("[C3DateTime::GPSFixAvailable] GPS data invalidated with odometer check");
        }

        return bRetVal;
      } // get


    } // GPSFixAvailable
    #endregion GPSFixAvailble


    #region OdometerOnSuspend
    /// <summary>
    /// Write-only; the value is kept in _OdometerOnSuspend for the suspend check.
    /// </summary>
    public double OdometerOnSuspend
    {
      set
      {
        _OdometerOnSuspend=value;
      } // set
    } // OdometerOnSuspend


    #endregion OdometerOnSuspend




    #region GPS Error Check

    /// <summary>
    /// Timer created on activation to read ActualGPSPosition every 60 s.
    /// </summary>
    private Timer _GPSCheckTimer = null;
    /// <summary>
    /// 15 s timer that runs CheckGPSError.
    /// </summary>
    private Timer _GPSErrorCheckTimer;
    /// <summary>
    /// Limits the VPR GPS fault trigger to one shot until the distance without a fix falls back
    /// under the limit.
    /// </summary>
    private bool _bTriggeredGPSError=false;

    /// <summary>
    /// Odometer at the last tick with a fix, and odometer now; their difference is the distance
    /// driven without a fix.
    /// </summary>
    private double _DistWithGPS = 0.0;
    private double _DistWithoutGPS = 0.0;
    /// <summary>
    /// Keeps TimerCallbackBeforeSync from running its body twice when timer callbacks overlap.
    /// </summary>
    private bool _bTimerCallbackReEntrance = false;

    /// <summary>
    /// Sets both odometer marks to the current reading, so the distance without a fix counts from
    /// now.
    /// </summary>
    public void ResetKmForGPSErrorChecking()
    {
      try
      {
        _DistWithGPS = _DistWithoutGPS = VprManager.Instance.CurrentOdometer;
        LogManager.WriteLine("[C3DateTime::ResetKmForGPSErrorChecking] Resetting GPS error: Dist = " + _DistWithGPS.ToString());
      } // try
      catch (Exception e)
      {
        LogManager.WriteLine("[C3DateTime::ResetKmForGPSErrorChecking] Exception: " + e.Message);
      } // catch
    } // ResetKmForGPSErrorChecking

    /// <summary>
    /// Takes the odometer baseline and starts CheckGPSError, first after 15 s and then every 15 s.
    /// </summary>
    private void StartGPSErrorCheck()
    {
      try
      {
        _DistWithGPS = VprManager.Instance.CurrentOdometer;
        _DistWithoutGPS = _DistWithGPS;

        TimerCallback tm_cb = new TimerCallback(CheckGPSError);
        _GPSErrorCheckTimer = new Timer(tm_cb, null, 15000, 15000);

      }
      catch
      {
        LogManager.WriteLine("[C3DateTime::StartGPSErrorCheck] Cannot start _ModemCheckThread");
      }
    }

    /// <summary>
    /// Compares the odometer now with the odometer at the last fix. If the gap is over
    /// RaiseGPSErrorDistance with the key on, a LIGHT device raises GPSErrorPresent, while other
    /// devices reset the counters instead as long as the cold-boot flag holds. The VPR GPS fault
    /// trigger then fires once if calibration enables it. Example: last fix at 1000, now 1012,
    /// limit 10, and 12 exceeds 10. Otherwise GPSErrorNotPresent is raised and the trigger is
    /// re-armed.
    /// </summary>
    private void CheckGPSError(object stateInfo)
    {
      PowerStatesManager pwr = PowerStatesManager.Instance;

      // If GPSFix OK then we set both KM-ages to actual km value
      if (GPSFixAvailable)
      {
        _DistWithGPS=VprManager.Instance.CurrentOdometer;
        _DistWithoutGPS=_DistWithGPS;
      }
      else
        _DistWithoutGPS=VprManager.Instance.CurrentOdometer;


      // If key is off then we set to zero to avoid triggering GPS error
      if (!pwr.IsKeyOn)
        _DistWithoutGPS = 0;


      // With the key off, _DistWithoutGPS is 0, so this test and the next fail and control goes to
      // the reset branch.
      if (_DistWithoutGPS>0)
      {
        LogManager.WriteLine("[C3DateTime::CheckGPSError] Km without GPS: " + (_DistWithoutGPS-_DistWithGPS));
      }

      if ((_DistWithoutGPS>0) && ((_DistWithoutGPS-_DistWithGPS)>POTRApplicationParameters.RaiseGPSErrorDistance))
      {
        LogManager.WriteLine("[C3DateTime::CheckGPSError] _DistWithoutGPS = " + _DistWithoutGPS + "; _DistWithGPS = " + _DistWithGPS);

				if (VprManager.Instance.Device=="LIGHT")
				{
					FireGPSErrorPresent(); // I'm on a light device
				}
				else
				{
          if (_bCheckOnGPSFaultAfterColdBoot)
          {
            ResetKmForGPSErrorChecking();
						// The cold-boot flag is cleared only once VprManager reports Started, so
						// the counters keep resetting until then.
						if (VprManager.Instance.Started)
							_bCheckOnGPSFaultAfterColdBoot = false;
						LogManager.WriteLine("[C3DateTime::CheckGPSError] Resetting GPS error on cold boot");

						// Returning here skips the fault trigger for this tick.
						return;
          }
          else
            LogManager.WriteLine("[C3DateTime::CheckGPSError] Sono su un PESANTE non visualizzo errore NO GPS");

				} // else if (VprManager.Instance.Device=="LIGHT")


				if (!_bTriggeredGPSError)
				{
					// The trigger needs the calibration's GpsFaultEvent to be 1 and the key to be
					// on. If either is missing, the test repeats on each tick without setting the
					// one-shot flag.
					if ((CalibrationManager.Instance.Current.ParametersTrigger.GpsFaultEvent == 1) && (pwr.IsKeyOn))
					{
						VprManager.Instance.GenericVPRTriggerHandler(hTriggerId.VPR_TRIGGER_GPSFAULT);      // spec RS027
						_bTriggeredGPSError = true;
					}
				} // if (!_bTriggeredGPSError)
      }	//if ((_DistWithoutGPS>0) && ((_DistWithoutGPS-_DistWithGPS)>POTRApplicationParameters.RaiseGPSErrorDistance))
      else
      {
        // Zero arises when the key is off or the odometer reads 0; the reset gives a fresh
        // baseline for the next tick.
        if (_DistWithoutGPS==0.0)
          ResetKmForGPSErrorChecking();

        FireGPSErrorNotPresent();
        _bTriggeredGPSError=false;
      }

    } // CheckGPSError


    /// <summary>
    /// Stops and disposes the 15 s timer and zeros both marks; StartGPSErrorCheck must run again to
    /// resume checking.
    /// </summary>
    public void StopGPSErrorCheck()
    {
      try
      {
        if (_GPSErrorCheckTimer!=null)
        {
          // Change(-1,-1) stops further callbacks before disposal; a callback that is already
          // running may still finish.
          _GPSErrorCheckTimer.Change(-1,-1);
          _GPSErrorCheckTimer.Dispose();
          _GPSErrorCheckTimer=null;
        }
        _DistWithGPS=0.0;
        _DistWithoutGPS=0.0;


      }  //try
      catch (Exception e)
      {
        LogManager.WriteLine("[C3DateTime::StopGPSErrorCheck] Exception; " + e.Message);
      } //catch
    } //StopGPSErrorCheck



    /// <summary>
    /// Handler exceptions are logged here instead of escaping into the timer callback.
    /// </summary>
    private void FireGPSErrorPresent()
    {
      EventArgs e = new EventArgs();
      try
      {
        if (GPSErrorPresent != null)
        {
          LogManager.WriteLine("[C3DateTime::FireGPSErrorPresent] Firing GPS error present");
          GPSErrorPresent(e);
        }

      }
      catch (Exception exc)
      {
        LogManager.WriteLine("[C3DateTime::FireGPSErrorPresent] Exception: " + exc.Message);
      }


    }

    private void FireGPSErrorNotPresent()
    {
      EventArgs e = new EventArgs();
      try
      {
        if (GPSErrorNotPresent != null)
        {
          GPSErrorNotPresent(e);
        }

      }
      catch (Exception exc)
      {
        LogManager.WriteLine("[C3DateTime::FireGPSErrorNotPresent] Exception: " + exc.Message);
      }


    }
    #endregion GPS Error Check



    #region Sync Manager - Time Synchronization

    /// <summary>
    /// Runs on the ModemManager time timer. While the time source ranks below CONV_CENTER, it asks
    /// GetSyncTimeFromCC to queue a request and stops the timer once that call returns true. Once
    /// the source ranks at or above CONV_CENTER, it stops the timer and, if the application is
    /// active with old coordinates available, starts VprManager.
    /// </summary>
    private void TimerCallbackBeforeSync(object stateInfo)
    {
      LogManager.WriteLine("[C3DateTime::TimerCallbackBeforeSync] ");

      if (_bTimerCallbackReEntrance)
      {
        LogManager.WriteLine("[C3DateTime::TimerCallbackBeforeSync] _bTimerCallbackReEntrance == true!");
        return;
      }


      // The flag is cleared on every exit path below, including after an exception from
      // GetSyncTimeFromCC.
      _bTimerCallbackReEntrance = true;



      if (_DateTimeSource < hDateTimeSource.CONV_CENTER) // Date or Time (GPS or UTC) not valid
      {
        LogManager.WriteLine("[C3DateTime::TimerCallbackBeforeSync] _DateTimeSource < hDateTimeSource.CONV_CENTER");
        try
        {
          // GetSyncTimeFromCC returns false only when queueing fails, so the timer keeps retrying
          // only in that case.
          if (GetSyncTimeFromCC())        // change the System Date and Time, the UTC time
          {
            StopGetTimeFromCCTimer();
          }
        }
        catch (Exception e)
        {
          LogManager.WriteLine("[C3DateTime::TimerCallbackBeforeSync] Exception: " + e);

          _bTimerCallbackReEntrance = false;
          return;
        }
      }
      else	// DateTimeSource >= hDateTimeSource.CONV_CENTER
      {
        LogManager.WriteLine("[C3DateTime::TimerCallbackBeforeSync] _DateTimeSource >= hDateTimeSource.CONV_CENTER");
        if (_tmFetchDateFromCC != null)
        {
          LogManager.WriteLine("[C3DateTime::TimerCallbackBeforeSync] DateTime already sync by GPS fix !!");
          try
          {
            StopGetTimeFromCCTimer();
          }
          catch (Exception exc)
          {
            LogManager.WriteLine("[C3DateTime::TimerCallbackBeforeSync] Exception: " + exc.Message);
          }

          // New: TimerCallBack can execute after DateTimeCasultation (GPS)
          Activation instance = Activation.Instance;
          // The timer is stopped just above, so no later callback reaches this VprManager start.
          if (instance.IsActivated)
            if (_bOldCoordinatesAvailable)
              VprManager.Instance.Start();

        }
      }

      _bTimerCallbackReEntrance = false;
    } // TimerCallBackBeforeSync

    // Implement a timer fo calling GetSyncTimeFromCC function
    private Timer _tmFetchDateFromCC;

    /// <summary>
    /// Stops and disposes the time request timer and clears the field, so later calls and the
    /// checks in TimerCallbackBeforeSync see null.
    /// </summary>
    public void StopGetTimeFromCCTimer()
    {
      LogManager.WriteLine("[C3DateTime::StopGetTimeFromCCTimer]");
      try
      {
        if (_tmFetchDateFromCC != null)
        {
          _tmFetchDateFromCC.Change(-1, -1);              // stop the timer
          _tmFetchDateFromCC.Dispose();
          _tmFetchDateFromCC = null;                      // var = null
        }
      }
      catch (Exception e)
      {
        LogManager.WriteLine("[C3DateTime::StopGetTimeFromCCTimer] Exception: " + e.Message);
      }
    }

    //---- query the curren time from the CONVERGENCE CENTER
    public bool GetSyncTimeFromCC()
    {

      // Queues one get_time request through ModemManager when AllowTimeSyncWithCC is set and no
      // request is pending. It returns false only if queueing fails; a pending request, a disabled
      // setting or a successful queue all return true.
      LogManager.WriteLine("[C3DateTime::GetSyncTimeFromCC]");
      // Ask for the time
      if (POTRApplicationParameters.AllowTimeSyncWithCC)
      {
        if (!_bGetSyncTimePending)    // To receive a sync only for one time at start up. 
        {
          // A false result leaves _bGetSyncTimePending clear, so the next timer tick tries again.
          bool bRetVal = ModemManager.PutStringIntoSendQueue("Get time request", "get_time", "fleet_client", true);
          if (!bRetVal)
          {
            LogManager.WriteLine("[C3DateTime::GetSyncTimeFromCC] Error in PutStringIntoSendQueue()");
            return false;
          }

          // Stays true until OnDataReceivedFromCC accepts a time or the application is activated
          // again, so at most one request is outstanding.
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
    } // GetSyncTimeFromCC


    /// <summary>
    /// Treats every ModemManager DataReceived message as a possible time string. It ignores empty
    /// data, a source already above CONV_CENTER, and a parse result not after _minAllowedDateTime.
    /// Otherwise it sets the system clock through SetSystemTime, updates the offset and rank if the
    /// rank was lower, saves the network pair and raises ValidUTCTimeAvailable.
    /// </summary>
    private void OnDataReceivedFromCC(DataReceivedEventArgs e)
    {

      try
      {


        if (string.IsNullOrEmpty(e.Data))
          return;

        // Above CONV_CENTER means a higher-ranked source already set the time, so received strings
        // no longer touch the clock.
        if (_DateTimeSource > hDateTimeSource.CONV_CENTER) // Date Time from GPGGA is valid!
        {
          return;
        }

        // Unparseable text comes back as a fallback earlier than _minAllowedDateTime and is
        // dropped by the next check.
        DateTime dt = ConvertStringIntoDateTime(e.Data);

        if (dt <= _minAllowedDateTime)
          return;

        // Only the date, hour and minute are copied; seconds and milliseconds in _Time are not set
        // here.
        _Time.day = (short)dt.Day;
        _Time.month = (short)dt.Month;
        _Time.year = (short)dt.Year;
        _Time.hour = (short)dt.Hour;
        _Time.minute = (short)dt.Minute;

        // SetSystemTime interprets the SYSTEMTIME fields as UTC.
        SetSystemTime(ref _Time);     // exec. the windows funct. SetSystemTime
        LogManager.WriteLine("[C3DateTime::OnDataReceivedFromCC] System date/time set to " + DateTime.Now.ToString());

        // When the rank already equals CONV_CENTER, the system clock is still set but the offset
        // and rank are left as they are.
        if (_DateTimeSource < hDateTimeSource.CONV_CENTER)
        {
          _DateTimeSource = hDateTimeSource.CONV_CENTER;
          SetCorrectUTCTime(dt);
          LogManager.WriteLine("[C3DateTime::OnDataReceivedFromCC] dateTimeSource = CONV_CENTER");

          // Saving after the offset is set means the CurrentUTCTime call inside the save reflects
          // the time just received, unless a qualifying live GPS fix takes precedence.
          SaveNetworkTimeForSync();
        }

        // Clearing the pending flag lets GetSyncTimeFromCC queue a new request later.
        _bGetSyncTimePending = false;

        Activation act_instance = Activation.Instance;

        if ((ValidUTCTimeAvailable != null) && (act_instance.IsActivated))
        {
          LogManager.WriteLine("[C3DateTime::OnDataReceivedFromCC] Firing ValidUTCTimeAvailable events");
          ValidUTCTimeAvailable(null, new ValidUTCTimeAvailableEventArgs(dt));
        }
        else
          LogManager.WriteLine("[C3DateTime::OnDataReceivedFromCC] Not firing ValidUTCTimeAvailable events");

      }
      catch (Exception exc)
      {
        LogManager.WriteLine("[C3DateTime::OnDataReceivedFromCC] Exception: " + exc.Message);
      }
    }

    /// <summary>
    /// Parses with the it-IT culture, so numeric dates are read day first: 03/04 means day 3 of
    /// month 4. NoCurrentDateDefault gives a time-only string the minimum DateTime date instead of
    /// today, so it fails the _minAllowedDateTime check.
    /// </summary>
    private DateTime ConvertStringIntoDateTime(string InputString)
    {
      DateTime dateDecoded = new DateTime(2000, 1, 1);

      try
      {
        // "it-IT" expresses that the parser engine has to assume italian format
        IFormatProvider provider = new CultureInfo("it-IT", true);

        dateDecoded = DateTime.Parse(InputString, provider, System.Globalization.DateTimeStyles.NoCurrentDateDefault);

      }
      catch
      {
        // If date is corrupted, let's return an "old" one, but that is not 1/1/1970 !!
        dateDecoded = new DateTime(2000, 1, 1);
      }
      return dateDecoded;
    }

    #endregion Sync Manager - Time Synchronization

    #region SetDateTimeQuality
    /*
     * if Antenna not available -> Set UTC to worst value (previous value stored)
     * if Antenna Ok -> Set UTC to best value (GPS value)
     */

    public void SetDateTimeQuality(hDateTimeSource newSource)
    {
      // Overwrites the rank only and leaves the tick-count offset as it was, so raising the rank
      // without an offset leaves CurrentUTCTime on its fallback path.
      _DateTimeSource = newSource;
    } // end SetDateTimeQuality

    #endregion SetDateTimeQuality


    #region UnlinkTickCountToGPS
    /*
     * FUNCTION: UnlinkTickCountToGPS
     * DESCRIPTION:
     * Used for resynchronizing the ticcount to GPS time
     * The reason for this is that the time on PPC is not 
     * that precise (seems to drift)
     * so the counting has to start over.
     */

    public void UnlinkTickCountToGPS()
    {
      // Drops the current time: the rank goes to NOT_VALID and the offset to 0, so CurrentUTCTime
      // returns 0 until a qualifying fix or another source sets a new offset. The reset happens
      // even when the mutex wait times out after 10 s; the mutex is released only if it was
      // acquired.
      LogManager.WriteLine("[C3DateTime::UnlinkTickCountToGPS] Resetting TickCounter for synchronizing");
      bool bMutOK = _mutUTC.WaitOne(10000, false);						// mutex on

      if (!bMutOK)
      {
        LogManager.WriteLine("[C3DateTime::UnlinkTickCountToGPS] WaitOne on Mutex failed");
      }

      _DateTimeSource = hDateTimeSource.NOT_VALID;
      LogManager.WriteLine("[C3DateTime::UnlinkTickCountToGPS] dateTimeSource = NOT_VALID");
      _DifferenceBetweenTimes = 0;

      if (bMutOK)
        _mutUTC.ReleaseMutex();										        // mutex off
    }
    #endregion UnlinkTickCountToGPS


    #region SetCorrectUTCTime
    /// <summary>
    /// Stores the given time as an offset from Environment.TickCount in milliseconds. Example: a
    /// time whose Ticks/10000 is M, stored when TickCount is 5000, gives M − 5000; at TickCount
    /// 65000, CurrentUTCTime rebuilds M + 60000, one minute later. If the mutex is not acquired
    /// within 10 s, the old offset is kept.
    /// </summary>
    private void SetCorrectUTCTime(DateTime dtCT)
    {
        bool bMutOK = _mutUTC.WaitOne(10000, false); // mutex on
        if (!bMutOK)
        {
          LogManager.WriteLine("[C3DateTime::SetCorrectUTCTime] WaitOne on Mutex failed");
        } // if (!bMutOK)
        else
        {
        // Ticks count 100 ns units, so dividing by 10000 gives milliseconds, the unit of
        // TickCount.
        _DifferenceBetweenTimes = dtCT.Ticks / 10000 - Environment.TickCount;
        _mutUTC.ReleaseMutex();										        // mutex off
        } // else if (!bMutOK)

    } // SetCorrectUTCTime
    #endregion SetCorrectUTCTime

    #region CurrentUTCTime
    /*
     * Property to retrieve current UTC time to be used in the system
     */
    public long CurrentUTCTime
    {
      // Returns the current time as a Windows file time, or 0 when no time after
      // _minAllowedDateTime is known. A live Autonomous or Differential fix that meets the
      // satellite minimum wins and also resets the offset and rank. Otherwise the tick-count
      // offset is extrapolated while the rank is above NOT_VALID and the offset is nonzero;
      // failing that, the rank is set to NOT_VALID and 0 is returned.
      get
      {
        GpsCoordinate gc;
        GpsService googleGps = GpsService.Value;
        gc = googleGps.CurrentFix;

        try
        {

          if (gc != null)
          {
            // DeadReckoned and Unknown fixes never reach this branch, however many satellites they
            // report.
            if (((gc.Quality == GpsQuality.Autonomous) || (gc.Quality == GpsQuality.Differential)) && (gc.SatelliteCount >= MinimumNumberOfSatellitesForFix))
            {
              SetCorrectUTCTime(gc.DateTimeOfFix);
              _DateTimeSource = hDateTimeSource.GPS;
              LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] dateTimeSource = GPS");




              MinimumNumberOfSatellitesForFix = 3;




              // A fix whose own time is not past the lower bound yields 0, even though the offset
              // and rank were already updated from it.
              if (gc.DateTimeOfFix <= _minAllowedDateTime)
                return 0;

              return gc.DateTimeOfFix.ToFileTime();
            }
          }





          long ret;
          DateTime dtRet;

          if (_DateTimeSource > hDateTimeSource.NOT_VALID && _DifferenceBetweenTimes != 0)
          {
            LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] Calculate with Tickcounter difference: " + _DifferenceBetweenTimes);
            ret = Environment.TickCount + _DifferenceBetweenTimes;
            // Multiplying milliseconds by 10000 gives DateTime ticks again.
            dtRet = new DateTime(ret * 10000);
          }
          else
          {
            _DateTimeSource = hDateTimeSource.NOT_VALID;
            LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] dateTimeSource = NOT_VALID");
            dtRet = new DateTime(2006, 9, 18, 0, 0, 0);

            ret = dtRet.ToFileTime();
          }
          LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] CurrentUTC = " + dtRet.ToString());
          LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] dateTimeSource = " + _DateTimeSource.ToString());

          // The NOT_VALID fallback date is earlier than _minAllowedDateTime, so that path always
          // ends here with 0.
          if (dtRet <= _minAllowedDateTime)
            return 0;

          return dtRet.ToFileTime();
        }
        catch (Exception e)
        {
          LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] Exception: " + e.Message);

          long ret;
          DateTime dtRet;

          // In the exception path a rank above NOT_VALID is enough, and the offset is used even
          // when it is 0.
          if (_DateTimeSource > hDateTimeSource.NOT_VALID)
          {
            LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] _bVerified ... getting time from TickCounter");     //  UTCTIMEFROMTICK
            ret = Environment.TickCount + _DifferenceBetweenTimes;
            dtRet = new DateTime(ret * 10000);

            if (dtRet.Year < 2006)
              dtRet.AddYears(2006);
          }
          else
          {
            LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] _bVerified ... setting date to 2006 !!!!");           // UTCDATE2006
            dtRet = new DateTime(2006, 2, 2, 0, 0, 0);
            _DateTimeSource = hDateTimeSource.NOT_VALID;
            ret = dtRet.ToFileTime();
          }

          LogManager.WriteLine("[C3DateTime::get_CurrentUTCTime] dateTimeSource = " + _DateTimeSource.ToString());

          // The fixed fallback in the exception path likewise ends here with 0.
          if (dtRet <= _minAllowedDateTime)
            return 0;

          return dtRet.ToFileTime();
        }  // catch
      } // get
    } // CurrentUTCTime
    #endregion CurrentUTCTime



    #region TranslateGPSQuality
    /// <summary>
    /// This function converts the AutoGPS quality to the convergence protocol quality.
    /// </summary>
    /// <param name="OriginalQuality">AutoGPS enum value</param>
    /// <returns>Conv. center Enum value</returns>
    private int TranslateGPSQuality(GpsQuality OriginalQuality)
    {
      // Maps the fix quality to the integer codes the rest of the application reports: Autonomous
      // 1, Differential 2, DeadReckoned 3, Unknown 4, and 0 for any other value. ActualGPSPosition
      // uses 4 directly for positions that did not come from the live fix.
      switch (OriginalQuality)
      {
        case GpsQuality.Unknown:
          LogManager.WriteLine("[C3DateTime::TranslateGPSQuality] Quality unkown !! Forcing OLD quality !!");
          return 4; /*GHDEAD_RECKONED*/
        case GpsQuality.Autonomous:
          return 1; /*GHGPS_ORIGINATED*/
        case GpsQuality.Differential:
          return 2; /*GHGPS_CORRECTED*/
        case GpsQuality.DeadReckoned:
          return 3; /*GHNET_ORIGINATED*/
        default:
          return 0; /*GHMANUAL_INPUT*/
      }

    } // TranslateGPSQuality
    #endregion TranslateGPSQuality

  } // C3DateTime
} // POTRApp
