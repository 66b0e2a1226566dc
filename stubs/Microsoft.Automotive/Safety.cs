// Stand-in for Microsoft.Automotive.Safety: the driver-distraction state, set by the console's "distract on|off" (raises Notify on every instance).
using System;
using System.Collections.Generic;

namespace Microsoft.Automotive.Safety
{
    public class DriverDistractionStateEventArgs : EventArgs
    {
        public DriverDistractionStateEventArgs(bool distracted) { IsDistracted = distracted; }
        public bool IsDistracted { get; private set; }
    }

    public delegate void DriverDistractionStateEventHandler(object sender, DriverDistractionStateEventArgs e);

    public class DriverDistractionState
    {
        static readonly List<DriverDistractionState> _all = new List<DriverDistractionState>();

        public DriverDistractionState() { lock (_all) _all.Add(this); }

        public static bool IsDistracted { get; private set; }
        public event DriverDistractionStateEventHandler Notify;

        internal static void RegisterCommands()
        {
            Host.Register("distract", args =>
            {
                IsDistracted = args[0].Equals("on", StringComparison.OrdinalIgnoreCase);
                DriverDistractionState[] all;
                lock (_all) all = _all.ToArray();
                foreach (DriverDistractionState s in all)
                {
                    DriverDistractionStateEventHandler h = s.Notify;
                    if (h != null) h(s, new DriverDistractionStateEventArgs(IsDistracted));
                }
            });
        }
    }
}
