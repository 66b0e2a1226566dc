using System;

namespace POTRApp
{
	/// <summary>
	/// Three trigger groups: positioning, VPR and sending. Fields marked Boolean still use long,
	/// not bool.
	/// </summary>
	public struct CalibTriggerSamplingParameters
	{
		// Positioning
		public long PositionTriggerTimeBased; // of cVPRTime
		public long PositionTriggerTachoChange; // of cTachDistance
		public long PositionTriggerEngineOn; // Boolean
		public long PositionTriggerEngineOff; // Boolean
		public long PositionTriggerDistanceBased; // of cTripDistance
		public long PositionTriggerDriverActivityChange; // Boolean
		/// <summary>
		/// The event flags are single bytes, unlike the long trigger fields above.
		/// </summary>
		public byte WebRequestEvent; // Event Enable/Disable
		public byte DriverSendEvent; // Event Enable/Disable
		public byte HelpRequestEvent; // Event Enable/Disable
		public byte GpsFaultEvent; // Event Enable/Disable
		public byte VPRTimeRecordingOverflow; // Event Enable/Disable
		public byte DriverAuthenticationEvent; // Event Enable/Disable
		public byte VehicleEnteredTargetArea; // ITS trigger! Event Enable/Disable
		public byte VehicleLeavingTargetArea; // ITS trigger! Event Enable/Disable
		public byte Input1On; // ITS trigger! Event Enable/Disable

		// Vpr
		public long VPRTriggerEngineOn; // Boolean
		public long VPRTriggerEngineOff; // Boolean
		public long VPRTriggerDistanceBased; // of cTripDistance
		public long VPRTriggerTachoChange; // of cTachDistance
		public long VPRTriggerTimeBased; // of cVPRTime
		public long VPRTriggerDriverActivityChange; // Boolean

		// Sending
		public long SendTriggerTimeBased;
		public long SendTriggerTachoChange;
		public long SendTriggerEngineOn;
		public long SendTriggerEngineOff;
		public long SendTriggerDistanceBased;
		public long SendTriggerKeyOn;
		public long SendTriggerDriverStatusChange;
	}
}
