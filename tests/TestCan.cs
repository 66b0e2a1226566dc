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
            typeof(SignalAbstraction).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(sa, false);
        }
        sa.StartCAN();
    }
}
