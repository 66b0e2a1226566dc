// Stand-in for Microsoft.Automotive.Reliability: the hardware watchdog; prints "watchdog:" when it starts, stops or expires.
using System;
using System.Threading;

namespace Microsoft.Automotive.Reliability
{
    public class WatchdogTimer : IDisposable
    {
        public enum Action { Reset, Shutdown, SuspendResume, StayDown }

        [Flags]
        public enum OperatingZone { CarPC = 1, OperatingSystem = 2, ResumeFromSleep = 4 }

        [Flags]
        public enum WatchdogPowerStates { AppControlled = 1, Critical = 2 }

        readonly string _name;
        readonly int _period;
        readonly Action _action;
        Timer _timer;

        WatchdogTimer(string name, int period, Action action) { _name = name; _period = period; _action = action; }

        public static WatchdogTimer Create(string name, int period, int wait, Action action, OperatingZone zone) { return new WatchdogTimer(name, period, action); }
        public static WatchdogTimer Create(string name, int period, int wait, Action action, WatchdogPowerStates states) { return new WatchdogTimer(name, period, action); }
        public static WatchdogTimer Create(string name, int period, int wait, Action action, int zone) { return new WatchdogTimer(name, period, action); }

        public void Start()
        {
            Host.Print("watchdog:", _name + " started");
            _timer = new Timer(delegate { Host.Print("watchdog:", _name + " expired: " + _action); }, null, _period, Timeout.Infinite);
        }

        public void Refresh() { if (_timer != null) _timer.Change(_period, Timeout.Infinite); }

        public void Stop()
        {
            if (_timer != null) _timer.Dispose();
            _timer = null;
            Host.Print("watchdog:", _name + " stopped");
        }

        public void Dispose() { if (_timer != null) Stop(); }
    }
}
