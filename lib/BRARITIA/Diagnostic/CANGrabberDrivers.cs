namespace BRARITIA.Diagnostic
{
	public partial class CANGrabber
	{
		/// <summary>
		/// Bus drivers the native CAN grabber is started with (busType of Init).
		/// </summary>
		public static class ACTIVE_DRIVERS
		{
			public const int NONE = 0;
			public const int FMS = 1;
		}
	}
}
