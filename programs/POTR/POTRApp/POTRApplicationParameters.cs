using System;

using Fenvilia.Convergence;
using Fenvilia.Convergence.Logging;
using BRARITIA.Utils;

namespace POTRApp
{
	public static class POTRApplicationParameters
	{
		#region Paramtetri applicazione

		public static int NumOfSystemRepliesToSMS
		{
			get { return _iNumOfSystemRepliesToSMS; }
		}

		private const bool _bEnableWatchdog = true;
		public static bool EnableWatchdog { get { return _bEnableWatchdog; } }
		
		/// <summary>
		/// Set this flag to tell whether pop ups for CAN errors are enabled
		/// </summary>
		public static bool PopupOnCANErrorEnabled { get { return _bEnableCANErrorPopup; } set { _bEnableCANErrorPopup = value; } }
		private static bool _bEnableCANErrorPopup = true;

		/// <summary>
		/// Set this flag to TRUE to fake the old coordinates and give back always the same coordinates
		/// instead of reading from the GPS
		/// </summary>
		private const bool _bForceFakeOldGPSCoordinates = false;

		/// <summary>
		/// Set this flag to TRUE to save sent files also on USB
		/// </summary>         
		private const bool _LogSentFilesOnUSB = false;

		private const int _iSendingQueueDimension = 100;
		private const bool _bUseTickCountCalculation = false;

		//Setta il generatore di fake messages simulando messaggi provenienti dalla CC
		private const bool _bAddFakeMissions = false;
		private const bool _bAddFakeMessages = false;


		/// Ultimi settaggi 
		private const bool _bEnableExtendedVPR = false;
		public static bool EnableExtendedVPR { get { return _bEnableExtendedVPR; } }

		public static bool UseTickCountCalculation { get { return _bUseTickCountCalculation; } }
		/// Ultimi settaggi

		private const string _USBPathPos = "\\Hard Disk\\_PosFiles";
		public static string USBPathPos { get { return _USBPathPos; } }

		private const string _USBPathVPR = "\\Hard Disk\\_VPRFiles";
		public static string USBPathVPR { get { return _USBPathVPR; } }

		private const string _USBPathDM1 = "\\Hard Disk\\_DM1Files";
		public static string USBPathDM1 { get { return _USBPathDM1; } }

		// Set this flag to TRUE to keep the application always active (e.g. in non-embedded usage)
		private const bool _bApplicationAlwaysActive = false;
		public static bool ApplicationAlwaysActive { get { return _bApplicationAlwaysActive; } }

		/// <summary>
		/// Set this to true to allow the application to show pop ups for the user
		/// </summary>
		private const bool _bAllowPopUp = true;
		public static bool AllowPopUp { get { return _bAllowPopUp; } }

		// Abilita la sync dell'ora con la CC
		private const bool _bAllowTimeSyncWithCC = true;
		public static bool AllowTimeSyncWithCC { get { return _bAllowTimeSyncWithCC; } }

		private const int _cstTimeBeforeFirstSync = 10000;
		public static int TimeBeforeFirstSync { get { return _cstTimeBeforeFirstSync; } }
		private const int _cstTimeBeforeLaterSync = 20000;
		public static int TimeBeforeLaterSync { get { return _cstTimeBeforeLaterSync; } }

		// Distanza da cui aspettarsi un errore nella posizione
		private const int _RaiseGPSErrorDistance = 20; //20 = 200 metri   (05/06/2008: Messo a venti per avere almeno 200 metri di errore)
		public static int RaiseGPSErrorDistance { get { return _RaiseGPSErrorDistance; } }

		// Interval between periodic PopUp... 
		private const long _PopUpTimeInterval = 8000;
		public static long PopUpTimeInterval { get { return POTRApplicationParameters._PopUpTimeInterval; } }

		/// <summary>
		/// Tempo dopo il quale si segnala un timeout di InTransit.
		/// </summary>
		private const int _csTotalTimeout = 10*60*1000;
		public static int TotalTimeout { get { return POTRApplicationParameters._csTotalTimeout; } }

		/// <summary>
		/// Tempo dopo il quale si segnala un errore GSM
		/// </summary>
		private const int _iGSMErrorTimeout = 10 * 60 * 1000;
		public static int GSMErrorTimeout { get { return POTRApplicationParameters._iGSMErrorTimeout; } }

		/// <summary>
		/// Tempo dopo il quale viene fatto il salvataggio automatico dei dati
		/// </summary>
		private const int _AutoSaveIntervalTime = 30 * 60 * 1000;
		public static int AutoSaveIntervalTime { get { return _AutoSaveIntervalTime; } }

		/// <summary>
		/// Default del parametro di invio via GPRS
		/// </summary>
		private const bool _SendDataViaGPRS = true;
		public static bool SendDataViaGPRS { get { return _SendDataViaGPRS; } }

		/// <summary>
		/// Default settings per l'invio via GPRS degli SMS e Mission Reply
		/// </summary>
		private const bool _AllowSMSAndMissionReplyGPRS = true;
		public static bool AllowSMSAndMissionReplyGPRS { get { return _AllowSMSAndMissionReplyGPRS; } }

		/// <summary>
		/// Se true, viene eseguito il logging di tutti i file Zip inviati sulla SD card
		/// </summary>
		public static bool LogSentFilesOnUSB { get { return _LogSentFilesOnUSB; } }

		/// <summary>
		/// Se è true, le missioni che vengono indicate con "TEST" non funzionano e fanno il timeout
		/// </summary>
		private const bool _bLongPeriodTest = true;
		public static bool LongPeriodTest { get { return _bLongPeriodTest; } }

		private const string _FENVILIA_TEST_SERVICE_CENTER = "http://203.0.113.75:8088/";

		/// <summary>
		/// If setted to true the application will always return the same coordinates,
		/// regardless of the real position
		/// </summary>
		public static bool ForceFakeOldGPSCoordinates { get { return POTRApplicationParameters._bForceFakeOldGPSCoordinates; } }

		/// <summary>
		/// Timeout per rilevamento disattivazione quadro
		/// </summary>
		private const double _DriverIdKeyOffTimeout = 60;
		public static double DriverIdKeyOffTimeout { get { return POTRApplicationParameters._DriverIdKeyOffTimeout; } }

		public static int SendingQueueDimension { get { return POTRApplicationParameters._iSendingQueueDimension; } }
		public static bool AddFakeMissions { get { return POTRApplicationParameters._bAddFakeMissions; } }
		public static bool AddFakeMessages { get { return POTRApplicationParameters._bAddFakeMessages; } }

		private const bool _bAllowMissionRemoving = true;
		public static bool AllowMissionRemoving { get { return _bAllowMissionRemoving; } }

		/// <summary>
		/// Value in milliseconds. If setted to 0, no logging is enabled for CAN VPR recorder.
		/// </summary>
		private const int _lVPRPrintLogPeriodMillis = 0;

		/// <summary>
		/// Number of automated system replies to the sent SMS. The app replies to an sms with 'sent' and 'to_sent'.
		/// Setting this value to 1, only the first reply is given (the 'sent'). Setting this value to 0 no replies are sent.
		/// </summary>
		private const int _iNumOfSystemRepliesToSMS = 2;

		private const string _uriCC = "http://controlcenter.example/FrontEndBasicAuth/conv.ccp1";

		public static Uri URICC { get { return new Uri(_uriCC); } }

		private const string _CONVERGENCE_CENTER = "http://controlcenter.example/FrontEndBasicAuth/conv.ccp1";

		public static Uri CONVERGENCE_CENTER { get { return new Uri(_CONVERGENCE_CENTER); } }

		public static Uri FENVILIA_TEST_SERVICE_CENTER { get { return new Uri(POTRApplicationParameters._FENVILIA_TEST_SERVICE_CENTER); } }
		#endregion
	}
}
