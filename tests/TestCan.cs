using Microsoft.Automotive.VehicleNetworking.SignalService;
using System.Reflection;
using Fenvilia.Convergence.VehiclePerformanceRecord;

/// <summary>
/// The tests share one process, and SignalAbstraction wires the signals of its users once, at its first Init.
/// A part whose users registered after that (another part's test started the CAN first) wires them again here,
/// as a fresh start of its program would.
/// </summary>
static class TestCan
{
    public static void Rewire()
    {
        SignalAbstraction sa = SignalAbstraction.Instance;
        lock (sa)
        {
            sa.StopCAN();
            // A fresh start has no old service: close it, so that a thread it started just before cannot dispatch too.
            (typeof(SignalAbstraction).GetField("_ss", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sa) as SignalService)?.Dispose();
            typeof(SignalAbstraction).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(sa, false);
        }
        sa.StartCAN();
    }
}
