/*
 * Sequential-layout fault record that the native GetData call fills through a pointer, giving an
 * ECU byte, a fault count and per-fault arrays.
 */
using System.Runtime.InteropServices;

namespace BRARITIA.Diagnostic
{
	[StructLayout( LayoutKind.Sequential )]
	public unsafe partial struct DM1Message
	{
		private byte _ID_ECU;
		private byte _NumOfFault;
		/// <summary>
		/// Ten slots per array; CANGrabber caps NumOfFault at DM1_MAX_FAULTS before reading
		/// entries.
		/// </summary>
		private fixed uint _SPN[10];
		private fixed byte _FMI[10];
		private fixed byte _OC[10];
		private fixed byte _CM[10];

		public byte ID_ECU   { get{ return( _ID_ECU ); } }
		public byte NumOfFault { get{ return( _NumOfFault ); } }

		public enum ValType
		{
			FMI,
			OC,
			CM
		}

	}
}
