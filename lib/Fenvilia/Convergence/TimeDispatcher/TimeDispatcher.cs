/*
 * Keeps an application-wide time offset from GPS fixes and externally supplied times, and
 * announces the first accepted time to listeners. The first instance created starts one static
 * background thread. Every second it polls the GPS service and, for a fix with nonzero quality and
 * at least three satellites, passes that fix's time to SyncDateTime. SetCurrentDateTimeAndSource
 * accepts a time whose hTimeSource ranks at or above the current one, and raises
 * ValidUTCTimeAvailable only while the source is still NotValid. SyncDateTime records offsets
 * against the network time and the system tick count and marks the source Estimated, with shared
 * state guarded by _locker.
 */
using System;
using Microsoft.Automotive.LocationServices;
using System.Threading;
using System.Security.Cryptography;
using Microsoft.Automotive.AutoDateTimeSignal;
using System.Runtime.CompilerServices;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.TimeDispatcher
{
    /// <summary>
    /// Read-only event payload pairing a time with the hTimeSource that supplied it; only code in
    /// this assembly can construct it.
    /// </summary>
    public class ValidUTCTimeAvailableEventArgs : EventArgs
    {
        protected DateTime _UTCTime;

        protected hTimeSource _source;

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="UTCTime">
        /// <see cref="UTCTime">See UTCTime</see>
        /// </param>
        /// <param name="Source">
        /// <see cref="Source">See Source</see>
        /// </param>
        internal ValidUTCTimeAvailableEventArgs(DateTime UTCTime, hTimeSource Source)
        {
            _UTCTime = UTCTime; 
            _source = Source;
        }

        /// <summary>
        /// Stores the new time
        /// </summary>
        public DateTime UTCTime
        {
            get { return _UTCTime; }
        }

        /// <summary>
        /// Stores which source has provided the new time
        /// </summary>
        public hTimeSource Source
        {
            get { return _source; }
        }
    }


    public class TimeDispatcher
    {
        public delegate void ValidUTCTimeAvailableEventHandler(object sender, ValidUTCTimeAvailableEventArgs e);

        public event ValidUTCTimeAvailableEventHandler ValidUTCTimeAvailable;

        /// <summary>
        /// Static, so one polling thread serves every instance; the first constructor creates it
        /// and marks it background so it does not keep the process alive.
        /// </summary>
        private static Thread _theThread;

        /// <summary>
        /// Rank of the currently accepted time; it starts NotValid and becomes Estimated once
        /// SyncDateTime runs.
        /// </summary>
        private static hTimeSource _theSource = hTimeSource.NotValid;

        private static GpsService _theGPSService = GpsService.Value;

        /// <summary>
        /// Instance fields written by SyncDateTime. The polling thread runs on the instance that
        /// started it, so GPS updates land in that instance only.
        /// </summary>
        private System.TimeSpan _timeDiff;

        private static System.DateTime _now;

        private static System.DateTime _canReadTime;

        private static bool _networkTimeAvailable = false;

        /// <summary>
        /// Milliseconds of the synchronized time minus Environment.TickCount at that moment.
        /// </summary>
        private long _ticksDiff;

        private static object _locker = new object();

        public TimeDispatcher()
        {
            if (_theThread == null)
            {
                _theThread = new Thread(new ThreadStart(TimeHandlerThread));
                _theThread.IsBackground = true;
                _theThread.Start();
            }
        }

        /// <summary>
        /// Ranking relies on the declared order of hTimeSource values: an equal or higher source is
        /// accepted and a lower one is ignored. Only ConvCenter updates the offsets, while other
        /// accepted sources change nothing but can still trigger the event.
        /// </summary>
        public void SetCurrentDateTimeAndSource(DateTime NewDateTime, hTimeSource NewSource)
        {
            bool FireEvent = false;
            lock (_locker)
            {
                if (NewSource >= _theSource) //imediatelly
                {
                    // FireEvent is decided before SyncDateTime moves the source to Estimated, so
                    // only a time accepted while the source is NotValid is announced.
                    if (_theSource == hTimeSource.NotValid) //imediatelly
                        FireEvent = true;

                    switch (NewSource)
                    {
                        case hTimeSource.ConvCenter:

                            // SyncDateTime takes _locker again; the lock is re-entrant on the same
                            // thread, so this does not block.
                            SyncDateTime(NewDateTime);

                            break;

                        default: //CANInfo
                            break;
                    }
                    
                }
            }

            // The event is raised after the lock is released, so handlers can call back into this
            // class without blocking on _locker.
            if (FireEvent)
            {
                FireEvent = false;
                if (ValidUTCTimeAvailable != null)
                {
                    ValidUTCTimeAvailable(this,
                        new ValidUTCTimeAvailableEventArgs(NewDateTime,
                                                           NewSource));
                }
            }
        }

        /// <summary>
        /// Resets _now and the source to NotValid once at start-up, then loops for the life of the
        /// process.
        /// </summary>
        private void TimeHandlerThread()
        {
            Microsoft.Automotive.LocationServices.GpsCoordinate GPSCoord;

            //[1] At beginning, the app has an invalid date time
            lock (_locker)
            {
                _now = new DateTime(2000, 1, 1, 0, 0, 0);
                _theSource = hTimeSource.NotValid;
            }

            _canReadTime = new DateTime(2000, 1, 1, 0, 0, 0);

            while (true)
            {
                GPSCoord = _theGPSService.CurrentFix;

                if (GPSCoord != null)
                {
                    // A zero quality or fewer than three satellites skips the fix, and the loop
                    // waits one second either way.
                    if (GPSCoord.Quality != 0)
                    {
                        if (GPSCoord.SatelliteCount >= 3)
                        {
                            SyncDateTime(GPSCoord.DateTimeOfFix);
                        }
                    }
                }
                Thread.Sleep(1000);
            }
        }

        private void SyncDateTime(DateTime NowTime)
        {
            // NetworkTime is read outside _locker; when reading it fails it yields the default
            // DateTime, so _timeDiff becomes a large negative span.
            _timeDiff = new TimeSpan();

            DateTime networkTime = NetworkTime;
            lock (_locker)
            {
                bool DateAndTimeAvailable = false;

                _timeDiff = networkTime - NowTime;

                // Ticks are 100-nanosecond units, so dividing by 10000 gives milliseconds to match
                // Environment.TickCount. For example 63,800,000,000,000 ms minus a tick count of
                // 5,000 stores 63,799,999,995,000, and adding a later tick count of 8,000 gives
                // 63,800,000,003,000, three seconds on.
                _ticksDiff = NowTime.Ticks/10000 - Environment.TickCount;
                _theSource = hTimeSource.Estimated; //imediatelly
            }
        }

        /// <summary>
        /// Returns the platform's network time, or the default DateTime when reading it throws for
        /// any reason.
        /// </summary>
        private DateTime NetworkTime
        {
            get
            {
                try
                {
                    AutoNetworkDateTime dateTime = new AutoNetworkDateTime();
                    return dateTime.DateTime;
                }
                catch
                {
                    
                } return new DateTime();

            }
        }

        /// <summary>
        /// Static variant that stores the network time in _canReadTime and records in
        /// _networkTimeAvailable whether the read succeeded, logging a failure.
        /// </summary>
        private static void RetrieveNetworkTime()
        {
            try
            {
                AutoNetworkDateTime dateTime = new AutoNetworkDateTime();
                _canReadTime = dateTime.DateTime;
                _networkTimeAvailable = true;
            }
            catch
            {
                LogManager.WriteLine("[TimeDispatcher::TimeHandlerThread] No network time available");
                _networkTimeAvailable = false;
            }
        }
    }
}
