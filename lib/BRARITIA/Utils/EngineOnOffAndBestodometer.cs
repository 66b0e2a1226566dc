/*
 * Pairs an engine on/off trigger id with a best odometer value.
 */
using Fenvilia.Convergence.VehiclePerformanceRecord;

namespace BRARITIA.Utils
{
    public struct EngineOnOffAndBestodometer
    {
        public hTriggerId EngOnOffTriggerId;
        public double BestOdometer;
    }
}
