/*
 * One CAN frame: 32-bit identifier, length byte, 64-bit packed payload.
 */
namespace POTRApp
{
	public struct CANMessage
	{
		public uint ID;
		public byte DLC;
		public ulong data;
	}
}
