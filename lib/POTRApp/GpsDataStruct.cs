/*
 * One GPS reading; IsValid defaults to false, so a zeroed instance is invalid.
 */
namespace POTRApp
{
	public struct GpsDataStruct
	{
		public double Latitude;
		public double Longitude;
		public int Quality;
		public float Heading;
		public float GeoidalHeight;
		public bool IsValid;
		public int SatelliteCount;
	}
}
