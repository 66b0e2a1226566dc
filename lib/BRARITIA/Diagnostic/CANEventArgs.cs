using System;

namespace BRARITIA.Diagnostic
{
	/// <summary>
	/// Argument of event CAN.
	/// </summary>
	public class CANEventArgs : EventArgs
	{
		/// <summary>
		/// CAN messsage struct.
		/// </summary>
		public CANMessage canMessage;
	}
}
