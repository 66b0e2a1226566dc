// Stand-in for the vehicle's J1939 bus as the CAN grabber sees it: the console commands `dm1` and `can` (DESIGN.md §4a-4b).
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Microsoft.Automotive
{
    public static class CanGrabberConsole
    {
        [DllImport("cangrabber.dll")]
        static extern bool cangrabber_push(uint id, byte[] data, int len);

        internal static void RegisterCommands()
        {
            // dm1 <ecu> [<spn> <fmi> <oc> <cm>]... : the DM1 (PGN 0xFECA) that ECU broadcasts; no DTC = no active fault.
            Host.Register("dm1", delegate (string[] a)
            {
                byte sa = (byte)Number(a[0]);
                int n = Math.Max(1, (a.Length - 1) / 4);
                byte[] dm1 = new byte[Math.Max(8, 2 + 4 * n)];
                for (int i = 0; i < dm1.Length; i++) dm1[i] = 0xFF;
                dm1[0] = 0x00;
                for (int i = 0; i < n; i++)
                {
                    uint spn = 0, fmi = 0, oc = 0, cm = 0;
                    if (a.Length >= 5 + 4 * i) { spn = Number(a[1 + 4 * i]); fmi = Number(a[2 + 4 * i]); oc = Number(a[3 + 4 * i]); cm = Number(a[4 + 4 * i]); }
                    dm1[2 + 4 * i] = (byte)spn;
                    dm1[3 + 4 * i] = (byte)(spn >> 8);
                    dm1[4 + 4 * i] = (byte)(((spn >> 16) & 7) << 5 | (fmi & 0x1F));
                    dm1[5 + 4 * i] = (byte)((cm & 1) << 7 | (oc & 0x7F));
                }
                if (n == 1) { cangrabber_push(0x18FECA00u | sa, dm1, 8); return; }
                // Several DTCs: a BAM (TP.CM, PGN 0xEC00) then the TP.DT packets (PGN 0xEB00), 7 bytes each.
                int packets = (dm1.Length + 6) / 7;
                cangrabber_push(0x1CECFF00u | sa, new byte[] { 0x20, (byte)dm1.Length, (byte)(dm1.Length >> 8), (byte)packets, 0xFF, 0xCA, 0xFE, 0x00 }, 8);
                for (int p = 0; p < packets; p++)
                {
                    byte[] dt = new byte[8];
                    dt[0] = (byte)(p + 1);
                    for (int i = 1; i < 8; i++) dt[i] = 7 * p + i - 1 < dm1.Length ? dm1[7 * p + i - 1] : (byte)0xFF;
                    cangrabber_push(0x1CEBFF00u | sa, dt, 8);
                }
            });
            // can <id> <hex bytes> : one raw frame (29-bit id in hex; bytes as "11 22 33" or "112233").
            Host.Register("can", delegate (string[] a)
            {
                string hex = string.Join("", a, 1, a.Length - 1);
                byte[] data = new byte[Math.Min(8, hex.Length / 2)];
                for (int i = 0; i < data.Length; i++) data[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber);
                cangrabber_push(uint.Parse(a[0].Replace("0x", ""), NumberStyles.HexNumber), data, data.Length);
            });
        }

        static uint Number(string s)
        {
            return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? uint.Parse(s.Substring(2), NumberStyles.HexNumber) : uint.Parse(s);
        }
    }
}
