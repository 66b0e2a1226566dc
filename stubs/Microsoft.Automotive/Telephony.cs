// Stand-in for Microsoft.Automotive.Telephony: the SIM's IMSI from the device setting DEVICE_IMSI (default 222010000000001).
using System;

namespace Microsoft.Automotive.Telephony
{
    public static class ImsiNumber
    {
        public static string Value { get { return DeviceSettings.Setting("DEVICE_IMSI", "222010000000001"); } }
    }
}
