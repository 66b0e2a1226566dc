/*
 * Stores a result as either a double or a long in the same eight bytes, so callers must read the
 * field that was written.
 */
using System.Runtime.InteropServices;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    [StructLayout(LayoutKind.Explicit)]
    public struct VprValue
    {
        [FieldOffset(0)]
        public double dValue;

        [FieldOffset(0)] //overlaps with double
        public long lValue;
    }
}
