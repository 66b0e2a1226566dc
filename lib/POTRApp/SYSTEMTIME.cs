/*
 * Eight 16-bit fields in the order of the Win32 SYSTEMTIME structure.
 */
namespace POTRApp
{
	public struct SYSTEMTIME 
	{
		public short year;
		public short month;
		public short dayOfWeek;
		public short day;
		public short hour;
		public short minute;
		public short second;
		public short milliseconds;
	}
}
