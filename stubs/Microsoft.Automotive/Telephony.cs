// Stand-in for Microsoft.Automotive.Telephony: the embedded phone's SIM and network status (console "gsm <SimState> <carrier> <SignalStrength>")
// and the SIM's IMSI from the device setting DEVICE_IMSI (default 222010000000001).
using System;

namespace Microsoft.Automotive.Telephony
{
    public enum SimState { NotPresent, NotReady, PinRequired, PukRequired, SimPresentAndReady, Ready = SimPresentAndReady }

    public enum SignalStrength { Unknown, WaitingForPhone, NoSignal, VeryWeak, Weak, Poor, Fair, Good, VeryGood, Strong, Excellent, Excellent2 }

    public enum Device { Embedded, EmbeddedPhone, PairedPhone, Phone, Cellphone, RadioSupport }

    public enum Status { Idle, InCall }

    public enum RoamingStatus { Home, Roaming }

    public class NetworkStatus
    {
        public string CarrierName { get; internal set; }
        public SignalStrength SignalStrength { get; internal set; }
        public RoamingStatus RoamingStatus { get; internal set; }
        public Status Status { get; internal set; }
    }

    public static class SimStatus
    {
        internal static SimState State = SimState.SimPresentAndReady;
        internal static string Carrier = "";
        internal static SignalStrength Signal = SignalStrength.Unknown;

        internal static void RegisterCommands()
        {
            Host.Register("gsm", delegate(string[] a)
            {
                State = (SimState)Enum.Parse(typeof(SimState), a[0], true);
                Carrier = a.Length > 1 && a[1] != "-" ? a[1] : "";
                if (a.Length > 2) Signal = (SignalStrength)Enum.Parse(typeof(SignalStrength), a[2], true);
            });
        }

        public static SimState Value { get { return State; } }
    }

    public class PhoneAppDialer
    {
        static readonly PhoneAppDialer _value = new PhoneAppDialer();

        public static PhoneAppDialer Value { get { return _value; } }

        /// <summary>The phone is idle (no call); carrier and signal as the last "gsm" command set them.</summary>
        public NetworkStatus GetPhoneNetworkStatus(Device device)
        {
            SimState state = SimStatus.Value;
            bool ready = state == SimState.SimPresentAndReady;
            return new NetworkStatus
            {
                CarrierName = ready ? SimStatus.Carrier : "",
                SignalStrength = ready ? SimStatus.Signal : SignalStrength.NoSignal,
                RoamingStatus = RoamingStatus.Home,
                Status = Status.Idle
            };
        }
    }

    public static class ImsiNumber
    {
        public static string Value { get { return DeviceSettings.Setting("DEVICE_IMSI", "222010000000001"); } }
    }
}
