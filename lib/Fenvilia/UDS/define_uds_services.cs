namespace Fenvilia.UDS
{
	/// <summary>
	/// Request service identifiers
	/// </summary>
	public enum Service : byte
	{
		ClearDiagnosticInformation = 0x14,
		ReadDTCInformation = 0x19,
		RequestDownload = 0x34,
		RequestUpload = 0x35,
		TransferData = 0x36,
		RequestTransferExit = 0x37
	}

	/// <summary>
	/// Positive response service identifiers (request service identifier + 0x40)
	/// </summary>
	public static class PosResponseServiceID
	{
		public const uint ClearDiagnosticInformation = 0x54;
		public const uint ReadDTCInformation = 0x59;
		public const uint RequestDownload = 0x74;
		public const uint RequestUpload = 0x75;
		public const uint TransferData = 0x76;
		public const uint RequestTransferExit = 0x77;
	}
}
