/*
 * Eight unsigned 32-bit fields named and ordered as in the Win32 MEMORYSTATUS structure.
 */
namespace POTRApp
{
	public struct MEMORYSTATUS
	{
		public uint dwLength;
		public uint dwMemoryLoad;
		public uint dwTotalPhys;
		public uint dwAvailPhys;
		public uint dwTotalPageFile;
		public uint dwAvailPageFile;
		public uint dwTotalVirtual;
		public uint dwAvailVirtual;
	}
}
