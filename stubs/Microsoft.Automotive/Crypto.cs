// Stand-in for Microsoft.Automotive.Crypto: the unit's service credentials (user name = device id from DEVICE_ID, password from DEVICE_PASSWORD).
using System;
using System.Net;

namespace Microsoft.Automotive.Crypto
{
    public static class ServiceCredentials
    {
        public static NetworkCredential UserNamePassword(string service)
        {
            return new NetworkCredential(Environment.GetEnvironmentVariable("DEVICE_ID") ?? "357000000000001",
                Environment.GetEnvironmentVariable("DEVICE_PASSWORD") ?? "");
        }
    }
}
