/*
 * Keeps only the last good latitude and longitude as doubles.
 */
namespace POTRApp
{
	public struct GpsDataSaved
	{
		public double LastGoodLatitude;
		public double LastGoodLongitude;
	}
}
