/*
 * Groups current and temporary hDriverState with driver ids as array and strings.
 */
namespace POTRApp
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
