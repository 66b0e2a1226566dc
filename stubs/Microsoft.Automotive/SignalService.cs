// Stand-in for Microsoft.Automotive.VehicleNetworking.SignalService: the vehicle's CAN signals, fed by the console's
// "signal <Message.signal> <value>|none"; the bus type comes from the device setting CAN_BUS (29, 11 or none; default 29).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.Automotive.VehicleNetworking.SignalService
{
    public enum CanBusType { None = 0, CanBus11Bit = 11, CAN11bit = 11, BUS11bit = 11, CanBus29Bit = 29, CAN29bit = 29, BUS29bit = 29 }

    public enum SignalAccess { Readable = 0, Read = 0, Create = 1 }

    public enum SignalComparisonOperator { IsNotEqualOrChange }

    /// <summary>A signal of a message map, known by its "Message.signal" name.</summary>
    public class Signal
    {
        public Signal(string name) { Name = name; SignalId = name.GetHashCode(); }
        public string Name { get; private set; }
        public int SignalId { get; private set; }
        public override string ToString() { return Name; }
    }

    public class Signal29BIT : Signal { public Signal29BIT(string name) : base(name) { } }

    public class Signal11BIT : Signal { public Signal11BIT(string name) : base(name) { } }

    public class SignalValue
    {
        readonly double _value;

        public SignalValue(Signal signal, int value) : this(signal, (double)value) { }

        public SignalValue(Signal signal, double value) { Signal = signal; _value = value; }

        public Signal Signal { get; private set; }
        public double ToDouble() { return _value; }
        public int ToInt32() { return (int)_value; }
        public override string ToString() { return _value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        public static explicit operator double(SignalValue v) { return v._value; }
        public static explicit operator long(SignalValue v) { return (long)v._value; }
        public static explicit operator int(SignalValue v) { return (int)v._value; }
    }

    public class InvalidSignalValue : SignalValue
    {
        public InvalidSignalValue(Signal signal) : base(signal, 0) { }
        public string Cause { get { return "NotAvailable"; } }
    }

    public abstract class SignalFilter
    {
        protected SignalFilter(Signal signal) { Signal = signal; }
        public Signal Signal { get; private set; }
        internal abstract bool Pass(SignalValue value);
    }

    public class SignalFilterEveryNth : SignalFilter
    {
        readonly int _n;
        int _count;
        public SignalFilterEveryNth(Signal signal) : this(signal, 1) { }
        public SignalFilterEveryNth(Signal signal, int n) : base(signal) { _n = Math.Max(1, n); }
        internal override bool Pass(SignalValue value) { return ++_count % _n == 0; }
    }

    public class SignalFilterComparison : SignalFilter
    {
        SignalValue _last;
        public SignalFilterComparison(Signal signal, SignalComparisonOperator op) : base(signal) { }
        internal override bool Pass(SignalValue value)
        {
            bool changed = _last == null || _last.GetType() != value.GetType() || _last.ToDouble() != value.ToDouble();
            _last = value;
            return changed;
        }
    }

    public class SignalChangedEventArgs : EventArgs
    {
        public SignalChangedEventArgs(SignalValue value) { SignalValue = value; }
        public SignalValue SignalValue { get; private set; }
    }

    public delegate void SignalChangedEventHandler(object sender, SignalChangedEventArgs e);

    public class InactiveNetworkException : Exception { }

    public class InvalidSignalValueException : Exception { }

    public class SignalService
    {
        static readonly Dictionary<string, double> _values = new Dictionary<string, double>();
        static readonly List<SignalService> _open = new List<SignalService>();
        readonly List<KeyValuePair<SignalFilter, SignalChangedEventHandler>> _handlers = new List<KeyValuePair<SignalFilter, SignalChangedEventHandler>>();
        readonly Queue<KeyValuePair<SignalChangedEventHandler, SignalChangedEventArgs>> _queue = new Queue<KeyValuePair<SignalChangedEventHandler, SignalChangedEventArgs>>();
        bool _processing, _closed;

        internal static void RegisterCommands()
        {
            Host.Register("signal", args => Set(args[0], args[1].Equals("none", StringComparison.OrdinalIgnoreCase) ? (double?)null : double.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture)));
        }

        public static CanBusType CANBusType
        {
            get
            {
                string bus = Environment.GetEnvironmentVariable("CAN_BUS");
                if (bus == "11") return CanBusType.CanBus11Bit;
                if (bus == "none") return CanBusType.None;
                return CanBusType.CanBus29Bit;
            }
        }

        public static SignalService Open(SignalAccess access, Guid map)
        {
            SignalService s = new SignalService();
            lock (_open) _open.Add(s);
            return s;
        }

        public int QueueCapacity { get; set; }
        public int ReceiveTimeout { get; set; }
        public bool ActiveLoad { get; set; }
        public event EventHandler SignalTimeout;

        public void RegisterSignalChangeHandler(SignalFilter filter, SignalChangedEventHandler handler)
        {
            lock (_handlers) _handlers.Add(new KeyValuePair<SignalFilter, SignalChangedEventHandler>(filter, handler));
        }

        public SignalValue GetSignal(Signal signal)
        {
            lock (_values)
            {
                double v;
                if (_values.TryGetValue(signal.Name, out v)) return new SignalValue(signal, v);
            }
            return new InvalidSignalValue(signal);
        }

        /// <summary>The unit writes a signal onto the bus: the value is what the bus now holds.</summary>
        public void SetSignal(SignalValue value)
        {
            lock (_values) _values[value.Signal.Name] = value.ToDouble();
        }

        /// <summary>Dispatches signal changes on the calling thread until EndSignalChangeProcessing.</summary>
        public void ProcessSignalChanges()
        {
            lock (_queue) { if (_closed) return; _processing = true; }
            bool timedOut = false;
            while (true)
            {
                KeyValuePair<SignalChangedEventHandler, SignalChangedEventArgs> item;
                lock (_queue)
                {
                    if (_queue.Count == 0 && _processing)
                        Monitor.Wait(_queue, ReceiveTimeout > 0 ? ReceiveTimeout : Timeout.Infinite);
                    if (!_processing) return;
                    if (_queue.Count == 0)
                    {
                        if (!timedOut) { timedOut = true; ThreadPool.QueueUserWorkItem(delegate { EventHandler h = SignalTimeout; if (h != null) h(this, EventArgs.Empty); }); }
                        continue;
                    }
                    item = _queue.Dequeue();
                }
                timedOut = false;
                item.Key(this, item.Value);
            }
        }

        public void Dispose()
        {
            lock (_open) _open.Remove(this);
            lock (_queue) _closed = true;
            EndSignalChangeProcessing();
        }

        public void EndSignalChangeProcessing()
        {
            lock (_queue) { _processing = false; Monitor.PulseAll(_queue); }
        }

        /// <summary>A value (or null: invalid) arrives from the bus and is raised through the matching filters.</summary>
        public static void Set(string name, double? value)
        {
            lock (_values) { if (value.HasValue) _values[name] = value.Value; else _values.Remove(name); }
            SignalService[] open;
            lock (_open) open = _open.ToArray();
            foreach (SignalService s in open)
            {
                lock (s._handlers)
                    foreach (KeyValuePair<SignalFilter, SignalChangedEventHandler> h in s._handlers)
                    {
                        if (h.Key.Signal == null || h.Key.Signal.Name != name) continue;
                        SignalValue v = value.HasValue ? new SignalValue(h.Key.Signal, value.Value) : new InvalidSignalValue(h.Key.Signal);
                        if (!h.Key.Pass(v)) continue;
                        lock (s._queue) { s._queue.Enqueue(new KeyValuePair<SignalChangedEventHandler, SignalChangedEventArgs>(h.Value, new SignalChangedEventArgs(v))); Monitor.PulseAll(s._queue); }
                    }
            }
        }
    }
}

namespace Microsoft.Automotive.Proxi
{
    public enum CCanConnectionStatus { Compatible, NotCompatible }

    public static class ProxiService
    {
        public static CCanConnectionStatus CCanConnection { get { return CCanConnectionStatus.Compatible; } }
    }
}
