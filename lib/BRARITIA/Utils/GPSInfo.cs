/*
 * Keeps one last good latitude and longitude pair as doubles.
 */
namespace BRARITIA.Utils
{
    public struct GpsDataSaved
    {
        public double LastGoodLatitude;
        public double LastGoodLongitude;
    }
}
