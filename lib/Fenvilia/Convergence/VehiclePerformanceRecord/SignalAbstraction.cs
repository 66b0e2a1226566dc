/*
 * Wraps the SignalService access that POTRMessageMap provides behind a process-wide singleton
 * keyed by signal name. Callers first declare signals with UseSignal, optionally with an every-Nth
 * filter and a value handler, then call Init or StartCAN. Init registers the names with CANRef,
 * resolves each to a Signal and attaches a SignalEntity handler that drops invalid and
 * out-of-range values before raising SignalEvent with a SignalVal. The entity list is kept sorted
 * by name because every lookup uses BinarySearch. SignalVal converts raw values to double, long,
 * int or string, returning zero or an empty string for missing or invalid ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Automotive.VehicleNetworking.SignalService;
using Fenvilia.Convergence.Logging;
using Fenvilia.Convergence.CanReflection;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class SignalAbstraction : IDisposable
    {
        /// <summary>
        /// Created lazily by Instance with no locking; the private constructor makes Instance the
        /// only way to obtain one.
        /// </summary>
        private static SignalAbstraction _signalAbstraction = null;
        private List<SignalEntity> _signalEntities;
        private CanReflection.POTRMessageMap _canRef;
        private SignalService _ss;

        public delegate void SignalAliveHandler();
        public delegate void SignalTimeoutEventHandler();
        public event SignalAliveHandler SignalAlive;
        public event SignalTimeoutEventHandler SignalTimedout;

        public static SignalAbstraction Instance
        {
            get
            {
                if (_signalAbstraction == null)
                    _signalAbstraction = new SignalAbstraction();

                return _signalAbstraction;
            }
        }
        /// <summary>
        /// Set once Init has run, even if some signals failed, so later Init calls return at once.
        /// </summary>
        bool _initialized = false;
        object _activeLoadSync = new object();
        bool _started = false;

        private SignalAbstraction()
        {
            _signalEntities = new List<SignalEntity>();
            _canRef = new CanReflection.POTRMessageMap();
        }


        #region set signals limits
        public bool SetSignalLimits(string signalName, double min, double max)
        {
            try
            {
                // A throwaway entity serves only as the search key, since CompareTo looks at the
                // name alone.
                SignalEntity se = new SignalEntity(signalName, 0);
                int idx = _signalEntities.BinarySearch(se);

                if (idx < 0)
                    return false;
                // The setters only narrow the range: MinValidValue only rises and MaxValidValue
                // only falls, so a wider range than before has no effect.
                _signalEntities[idx].MinValidValue = min;
                _signalEntities[idx].MaxValidValue = max;

                return true;
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[SignalAbstraction::SetSignalLimits]" + " Exception while setting limits to " + signalName + ": " + e.Message);
                return false;
            }


        }
        #endregion

        public bool Started
        {
            get
            {
                return _started;
            }
        }

        public string DeviceType
        {
            get
            {
                return _canRef.GetDeviceType;
            }
        }

        public bool Init()
        {
            bool bError = true;

            // StartCAN holds this same monitor when it calls Init; C# locks are reentrant, so that
            // nested call does not block.
            lock (this)
            {
                if (_initialized)
                    return true;

                // Sorting again keeps BinarySearch valid for lookups made after Init.
                _signalEntities.Sort();

                LogManager.WriteLine("[SignalAbstraction::Init] Registering signals to CANRef...");
                try
                {
                    // Only names present now are registered. Signals added with UseSignal after
                    // Init are never passed to CANRef, because Init does not run again.
                    foreach(SignalEntity s in _signalEntities)
                    {
                        _canRef.AddSegnale(s.Name);
                    }
                    _canRef.POTRMessageMapStart();
                    _ss = _canRef.ssh.service;
                    // ReceiveTimeout is set to 5000, and the service's SignalTimeout event is
                    // forwarded to SignalTimedout.
                    _ss.ReceiveTimeout = 5000;
                    _ss.SignalTimeout += new System.EventHandler(OnSignalTimedout);
                }
                catch (Exception e)
                {
                    LogManager.WriteLine("[SignalAbstraction::Init] Exception " +  e.ToString() + ".");
                    // bError is true on success. A failure here is logged and the signal loop
                    // below still runs; if the service was not obtained, each registration below
                    // throws and is caught per signal.
                    bError = false;
                }

                LogManager.WriteLine("[SignalAbstraction::Init] Requesting to initialize signals to CANRef...");
                for (int i = 0; i < _signalEntities.Count; ++i)
                {
                    SignalEntity s = _signalEntities[i];
                    try
                    {
                        s.Signal = _canRef.AssegnaSegnale(s.Name);
                        if (s.Signal == null)
                        {
                            LogManager.WriteLine("[SignalAbstraction::Init] Unable to initialize " + s.Name + " signal.");
                            // Entities CANRef cannot resolve are removed, and i-- makes the next
                            // pass revisit the index the following entity shifted into. Removal
                            // keeps the list sorted.
                            _signalEntities.RemoveAt(i);
                            i--;
                            continue;
                        }
                        // A positive FilterEveryNth is passed to the filter; zero or negative uses
                        // the filter's default constructor.
                        if (s.FilterEveryNth > 0)
                        {
                            s.Filter = new SignalFilterEveryNth(s.Signal, s.FilterEveryNth);
                            _ss.RegisterSignalChangeHandler(s.Filter, s.OnSignalServiceEvent);
                            LogManager.WriteLine("[SignalAbstraction::Init] SignalFilter for " + s.Name + " is set to " + s.FilterEveryNth + ".");
                        }
                        else
                        {
                            s.Filter = new SignalFilterEveryNth(s.Signal);
                            _ss.RegisterSignalChangeHandler(s.Filter, s.OnSignalServiceEvent);
                            LogManager.WriteLine("[SignalAbstraction::Init] SignalFilter for " + s.Name + " is set to " + s.FilterEveryNth + ".");
                        }
                    }
                    catch (Exception e)
                    {
                        LogManager.WriteLine("[SignalAbstraction::Init] Exception " + e.Message + " initializing " + s.Name + " signal.");
                        // On an exception the entity stays in the list with a null Signal, so
                        // GetSignalValue falls back to its last valid value.
                        s.Signal = null;
                        bError = false;
                    }
                }

                _initialized = true;
            } // lock

            return bError;
        }


        public bool StartCAN()
        {
            lock (this)
            {
                // Init's return value is ignored here, so the start is attempted even if some
                // signals failed.
                if (!_initialized)
                    Init();

                if (_started)
                {
                    LogManager.WriteLine("[SignalAbstraction::StartCAN] CANRef is started and won't be restarted.");
                    return true;
                }

                LogManager.WriteLine("[SignalAbstraction::StartCAN] CANRef is going to start...");
                try
                {
                    // _started is whatever STARTCAN reports, and it stays false if that call
                    // throws.
                    _started = _canRef.STARTCAN();
                }
                catch (Exception e)
                {
                    LogManager.WriteLine("[SignalAbstraction::StartCAN] Exception " + e.ToString() + " starting CAN.");
                }

            } // lock

            return _started;
        }
        public bool StopCAN()
        {
            LogManager.WriteLine("[SignalAbstraction::StopCAN] CANRef is going to be stopped...");
            try
            {
                // _started is cleared and true is returned even when STOPCAN throws; this method
                // does not take the lock.
                _canRef.STOPCAN();
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[SignalAbstraction::StopCAN] Exception " + e.ToString() + " stopping CAN.");
            }

            _started = false;
            return true;
        }

        public void Dispose()
        {
            lock (this)
            {
                LogManager.WriteLine("[SignalAbstraction::Dispose] Signals are going to be disposed...");
                foreach (SignalEntity se in _signalEntities)
                    se.Dispose();
                // The singleton itself survives. After Dispose the list is empty, so signals must
                // be added again with UseSignal before a new Init registers any.
                _signalEntities.Clear();
                _initialized = false;
            }
        }

        /// <summary>
        /// Both accessors use _ss, which only Init sets, so they need Init to have run first.
        /// </summary>
        public bool ActiveLoad
        {
            set
            {
                if (value)
                {
                    LogManager.WriteLine("[SignalAbstraction::ActiveLoad] Forcing active load...");
                    _ss.ActiveLoad = value;
                }
                else
                {
                    // Clearing is retried up to 2000 times while the service still reports active
                    // load. It stops early when the service throws InvalidOperationException.
                    for (int i = 0; i < 2000; ++i)
                    {
                        if (_ss.ActiveLoad)
                        {
                            try
                            {
                                _ss.ActiveLoad = false;
                            }
                            catch (System.InvalidOperationException)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            get
            {
                return _ss.ActiveLoad;
            }
        }
        public void UseSignal(string signalName)
        {
            UseSignal(signalName, 0, null);
        }
        public void UseSignal(string signalName, int filterEveryNth, SignalEntity.SignalAbstractionEventHandler signalEventHandler)
        {
            // Names are matched with ==, so a second call for the same name updates the existing
            // entity instead of adding a duplicate.
            bool fOldEntity = false;
            //Check if it was already there.
            foreach(SignalEntity se in _signalEntities)
                if (se.Name == signalName)
                {
                    // The FilterEveryNth setter only lowers a positive value. An entity at 10
                    // moves to 4 when called with 4 but stays at 10 for 0 or 20, and one created
                    // with 0 stays at 0.
                    se.FilterEveryNth = filterEveryNth;
                    if (signalEventHandler != null)
                        se.SignalEvent += signalEventHandler;
                    fOldEntity = true;
                    break;
                }

            if (!fOldEntity)
            {
                SignalEntity se = new SignalEntity(signalName, filterEveryNth);

                if (signalEventHandler != null)
                    se.SignalEvent += signalEventHandler;
                _signalEntities.Add(se);
                // Re-sorting after each add keeps the list ready for BinarySearch.
                _signalEntities.Sort();
            }
        }

        public SignalVal GetSignalValue(string signalName)
        {
            SignalEntity se = new SignalEntity(signalName, 0);
            int idx = _signalEntities.BinarySearch(se);

            if (idx < 0)
                return null;

            try
            {
                // A resolved signal is read live and flagged as current. An unresolved one falls
                // back to LastValidValue flagged as old, and the same fallback is used if the live
                // read throws. Null means the name is unknown or no value is available.
                if (_signalEntities[idx].Signal != null)
                {
                    SignalValue sv = _ss.GetSignal(_signalEntities[idx].Signal);
                    return new SignalVal(sv, false);
                }
                else if (_signalEntities[idx].LastValidValue != null)
                    return new SignalVal(_signalEntities[idx].LastValidValue, true);
            }
            catch
            {
                if (_signalEntities[idx].LastValidValue != null)
                    return new SignalVal(_signalEntities[idx].LastValidValue, true);
            }
            return null;
        }

        public SignalEntity GetSignalEntity(string signalName)
        {
            SignalEntity se = new SignalEntity(signalName, 0);
            int idx = _signalEntities.BinarySearch(se);

            if (idx < 0)
                return null;
            
            return _signalEntities[idx];
        }

        public bool SendSignal(string signalName, int val)
        {
            SignalEntity se = GetSignalEntity(signalName);
            if (se == null)
                return false;

            Signal signal = se.Signal;
            try
            {
                SignalValue signalValue = new SignalValue(signal, val);
                // Uses the service from CANRef directly rather than _ss. Any failure is written to
                // Debug output, not LogManager, and reported as false.
                SignalService ss = _canRef.ssh.service;
                ss.SetSignal(signalValue);
            }
            catch (Exception e)
            {
                Debug.WriteLine("[SignalAbstraction::SendSignal] Exception: " + e.Message);
                return false;
            }

            return true;
        }

        public void OnSignalAlive()
        {
            if (SignalAlive != null)
                SignalAlive();
        }

        public void OnSignalTimedout(object sender, EventArgs e)
        {
            LogManager.WriteLine("[SignalAbstraction::OnSignalTimedout] Signal " + sender.ToString() + " timedout!");
            if (SignalTimedout != null)
                SignalTimedout();
        }
    }

    /// <summary>
    /// Collects data about SignalService Signals.
    /// </summary>
    public class SignalEntity : IComparable, IDisposable
    {
        public delegate void SignalAbstractionEventHandler(SignalVal sv);
        public event SignalAbstractionEventHandler SignalEvent;

        protected string _name;
        protected Signal _signal;
        protected int _filterEveryNth;
        protected SignalValue _lastValidValue;
        protected SignalFilter _filter;
        protected double _minValidValue;
        protected double _maxValidValue;

        /// <summary>
        /// Private so every entity is created with a name, which CompareTo relies on.
        /// </summary>
        private SignalEntity()
        {
            //Can't exist without a name.
        }

        public SignalEntity(string name, int filterEveryNth)
        {
            Init(name, filterEveryNth);
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        public Signal Signal
        {
            set
            {
                _signal = value;
            }
            get
            {
                return _signal;
            }
        }
        public SignalFilter Filter
        {
            set
            {
                _filter = value; ;
            }
            get
            {
                return _filter;
            }
        }

        public int FilterEveryNth
        {
            set
            {
                // Accepts only a positive value smaller than the current one.
                if (_filterEveryNth > value && value > 0)
                    _filterEveryNth = value;
            }
            get
            {
                return _filterEveryNth;
            }
        }

        /// <summary>
        /// Sets the minimum values that are accepted.
        /// E.g.: Setting it to 100 means that only values >= 100 or < /MaxValidValue/ are accepted.
        /// </summary>
        public double MinValidValue
        {
            set
            {
                // Only a higher minimum is accepted, starting from Double.MinValue, so the lower
                // limit can be tightened but never relaxed.
                if (value > _minValidValue)
                    _minValidValue = value;
            }
            get
            {
                return _minValidValue;
            }
        }
        /// <summary>
        /// Sets the maximum values that are accepted.
        /// E.g.: Setting it to 100 means that only values <= 100 or > /MinValidValue/ are accepted.
        /// </summary>
        public double MaxValidValue
        {
            set
            {
                // Only a lower maximum is accepted, starting from Double.MaxValue.
                if (value < _maxValidValue)
                    _maxValidValue = value;
            }
            get
            {
                return _maxValidValue;
            }
        }

        /// <summary>
        /// Gets the last valid value.
        /// </summary>
        public SignalValue LastValidValue
        {
            set
            {
                _lastValidValue = value;
            }
            get
            {
                return _lastValidValue;
            }
        }

        private void Init(string name, int filterEveryNth)
        {
            _name = name;
            _filterEveryNth = filterEveryNth;

            _signal = null;
            _filter = null;
            _lastValidValue = null;

            // These extreme defaults accept every finite value until limits are set.
            _minValidValue = Double.MinValue;
            _maxValidValue = Double.MaxValue;
        }

        public void OnSignalServiceEvent(object sender, SignalChangedEventArgs ev)
        {
            try
            {
                //Skip invalid signals.
                if (ev.SignalValue is InvalidSignalValue)
                {
                    LogManager.WriteLine("[SignalEntity::OnSignalServiceEvent] Skipping invalid signal " + _name + "...");
                    return;
                }

                //Skip out of range signals.
                if ((double)(double)ev.SignalValue < _minValidValue || (double)(double)ev.SignalValue > _maxValidValue)
                {
                    LogManager.WriteLine("[SignalEntity::OnSignalServiceEvent] Skipping out of range signal " + _name + "...");
                    return;
                }

                if (SignalEvent != null)
                {
                    SignalVal sv = new SignalVal(ev.SignalValue, false);
                    SignalEvent(sv);
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[SignalEntity::OnSignalServiceEvent] Exception " + ex.ToString() + " while dispatching SignalService Event to SignalEntity.");
            }
        }

        #region IComparable Members

        public int CompareTo(object se)
        {
            // Throws InvalidCastException for anything that is not a SignalEntity.
            // string.CompareTo is culture-sensitive, and Sort and BinarySearch both use this same
            // ordering.
            SignalEntity s = (SignalEntity)se;
            return _name.CompareTo(s._name);
        }

        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            //Clean SignalEvent
            if (SignalEvent == null)
                return;
            // GetInvocationList returns a separate array, so removing handlers while iterating
            // over it is allowed.
            foreach (SignalAbstractionEventHandler d in SignalEvent.GetInvocationList())
                SignalEvent -= d;
        }
        #endregion
    }

    /// <summary>
    /// Handle SignalValue to avoid exceptions on invalid casts.
    /// </summary>
    public class SignalVal
    {
        private SignalValue _sv;
        private bool _isOldValue;
        /// <summary>
        /// True when the value came from LastValidValue instead of a live read.
        /// </summary>
        public bool IsOldValue
        {
            get
            {
                return _isOldValue;
            }
        }

        public SignalVal(SignalValue sv, bool isOldValue)
        {
            _isOldValue = isOldValue;
            _sv = sv;
        }
        private SignalVal()
        {
        }

        public static implicit operator double(SignalVal sv)
        {
            // A missing or invalid value converts to 0 here and in the long and int operators, and
            // to an empty string in the string operator.
            if (sv._sv == null || sv._sv is InvalidSignalValue)
                return 0.0;
            return (double)sv._sv;
        }

        public static implicit operator long(SignalVal sv)
        {
            if (sv._sv == null || sv._sv is InvalidSignalValue)
                return 0;
            return (long)sv._sv;
        }

        public static implicit operator int(SignalVal sv)
        {
            if (sv._sv == null || sv._sv is InvalidSignalValue)
                return 0;
            return (int)sv._sv;
        }
        public static implicit operator string(SignalVal sv)
        {
            if (sv._sv == null || sv._sv is InvalidSignalValue)
                return "";
            return sv._sv.ToString();
        }
    }
}
