/*
 * Defines the numeric codes this namespace uses for authentication progress, calendar day download
 * state, card selection, data input kinds, diagnostic session types, download outcomes and
 * transfer data types. Several enums give one value two names, so converting a value back to text
 * or matching it in a switch cannot tell the aliases apart.
 */
namespace Fenvilia.DTCO
{
	public enum AuthenticationStatus
	{
		AuthenticationNotInProgress = 250,
		AuthenticationInterrupted = 251,
		AuthenticationProceed = 252,
		AuthenticationStepsTerminated = 253,
		AuthenticationCompleted = 254
	}

	/// <summary>
	/// The authentication step results under the names of the data center protocol
	/// </summary>
	public static class AuthenticationStepResult
	{
		/// <summary>
		/// Each alias is a compile-time constant of the enum type, so Y0 compares equal to
		/// AuthenticationCompleted (254), Y1 to AuthenticationProceed (252) and Y2 to
		/// AuthenticationStepsTerminated (253).
		/// </summary>
		public const AuthenticationStatus Y0 = AuthenticationStatus.AuthenticationCompleted;
		public const AuthenticationStatus Y1 = AuthenticationStatus.AuthenticationProceed;
		public const AuthenticationStatus Y2 = AuthenticationStatus.AuthenticationStepsTerminated;
	}

	public enum CalendarDayStatus
	{
		DownloadNotStarted = 1,
		DownloadStartedButNotCompleted = 2,
		DownloadCompleted = 3,
		/// <summary>
		/// This shares the value 2 with DownloadStartedButNotCompleted, so a switch cannot have a
		/// separate case for each name.
		/// </summary>
		DownloadInterruptedDuringProcessing = DownloadStartedButNotCompleted
	}

	/// <summary>
	/// With no access modifier this enum is internal. bothCard (3) equals card1 | card2, so the
	/// values can be combined bitwise.
	/// </summary>
	enum Card
	{
        noCard = 0,
        card1 = 1,
		card2 = 2,
        bothCard = 3
	}

	public enum DataInputType
	{
		Specific = 1,
		PeriodStart = 2,
		PeriodEnd	= 3,
		/// <summary>
		/// These aliases share their values with PeriodStart (2) and PeriodEnd (3).
		/// </summary>
		DriverActivityRequest = PeriodStart,
		WorkshopActivityRequest = PeriodEnd
	}

	public enum DiagnosticSessionType
	{
		noActiveSession	= 0x00,
		defaultSession	= 0x01,
		ECUProgrammingSession	= 0x02,
		ECUExtendedDiagnosticSession = 0x03,
		remoteSession	= 0x7E
	}
	public enum DownloadResponse
	{
        DownloadFailed = 1,
		DownloadInterrupted = 2,
        DownloadFailedForSocketException = 3,
        DownloadFailedForSocketTimeoutException = 4,
        DownloadFailedForRequestSequenceError = 5,
        /// <summary>
        /// The completion outcomes occupy 0xFB to 0xFE (251 to 254) and the failures 1 to 6, so the
        /// two groups never overlap. Ok is an alias for DownloadCompleted (0xFE).
        /// </summary>
        DownloadCompletedWithoutDriverCard1 = 0xFB,
        DownloadCompletedWithoutDriverCard2 = 0xFC,
        DownloadCompletedPartially = 0xFD,
		DownloadCompleted = 0xFE,
		Ok = DownloadCompleted,
		KeyOff = 6
	}

	public enum TransferDataType
	{
		TerminateDataTransfer = 0,
		Overview = 1,
		Activities = 2,
		EventsAndFaults = 3,
        DetailedSpeed = 4,
        TechnicalData = 5,
        CardDownload1 = 6,
        CardDownload2 = 7,
        /// <summary>
        /// jobCompleted shares the value 0 with TerminateDataTransfer, and the next free value, 8,
        /// goes to vehicleUnitDownloadData.
        /// </summary>
        jobCompleted = TerminateDataTransfer,
        vehicleUnitDownloadData = 8
	}
}
