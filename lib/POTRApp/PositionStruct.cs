/*
 * One position record: fix coordinates, heading, height, quality and speed, plus temperature,
 * odometer, rpm and engine status from the VehiclePerformanceRecord namespace, with the UTC fix
 * time as a long, a trigger id and a counter.
 */
using Fenvilia.Convergence.VehiclePerformanceRecord;

namespace POTRApp
{
    public struct PositionStruct
    {
        public double PosLatitude;
        public double PosLongitude;
        public float PosHeading;
        public float PosGeoidalHeight;
        public int PosQuality;
        public float PosSpeed;
        public string StatusDescr;
        public double Temperature;
        public double Odometer;
        public long Rpm;
        public long UtcTimeOfFix;
        public hTriggerId TriggerId;
        public long PosCounter;
        public EngineStatusVpr.hEngineStatus EngineStatus;
        public bool IsValid;
    }
}
