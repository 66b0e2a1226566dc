// Stand-in for Microsoft.Automotive.Crypto: the unit's service credentials from the device settings
// (DEVICE_ID, default 0000000001; DEVICE_PASSWORD, default 000102030405060708090A0B0C0D0E0F, as dps.dll).
using System;
using System.Net;

namespace Microsoft.Automotive.Crypto
{
    public static class ServiceCredentials
    {
        public static NetworkCredential UserNamePassword(string service)
        {
            return new NetworkCredential(DeviceSettings.Setting("DEVICE_ID", "0000000001"), DeviceSettings.Setting("DEVICE_PASSWORD", "000102030405060708090A0B0C0D0E0F"));
        }
    }
}

namespace Microsoft.Automotive
{
    /// <summary>The device settings of DESIGN.md §4d: environment variables with defaults.</summary>
    public static class DeviceSettings
    {
        public static string Setting(string name, string fallback)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? fallback : v;
        }
    }
}
