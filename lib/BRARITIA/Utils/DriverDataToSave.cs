/*
 * Groups two driver-state values, an integer array of driver id values and two driver id strings
 * into one value type.
 */
using Fenvilia.Convergence.VehiclePerformanceRecord;
using Fenvilia.Convergence.VehiclePerformanceRecord.DriverData;

namespace BRARITIA.Utils
{
    public struct DriverDataToSave
    {
        public hDriverState DriverState;
        public hDriverState TempDriverState;
        public int[] DriverId;
        public string IdAutistaDaCc;
        public string IdAutistaCorrente;
    }
}
