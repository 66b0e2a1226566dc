// Stand-in for Microsoft.Automotive.Safety: the driver-distraction state of a parked unit (never distracted).
using System;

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
        public static bool IsDistracted { get { return false; } }
        public event DriverDistractionStateEventHandler Notify;
    }
}
