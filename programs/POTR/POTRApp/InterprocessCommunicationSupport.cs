/*
 * Defines the event-argument types that carry received SMS messages, missions, mission-related
 * texts and raw data to event handlers, plus a certificate policy that accepts a certificate only
 * when no problem is reported. Most argument classes store the constructor value and expose it
 * read-only. The text-message arguments parse the SMS body in the constructor: a leading version
 * digit selects the layout, which yields a mission flag, a language code mapped to a culture, and
 * the message text. Any parse failure is logged and leaves Valid false.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using Fenvilia.Convergence;
using Fenvilia.Convergence.Logging;

namespace POTRApp
{
	public class MyPolicy: ICertificatePolicy
	{
		/// <summary>
		/// Returns true only when the reported problem code is zero, so any nonzero code rejects
		/// the certificate.
		/// </summary>
		public bool CheckValidationResult(ServicePoint srvPoint , X509Certificate certificate , WebRequest request , int certificateProblem ) 
		{
			return certificateProblem == 0;
		}
	}

	public class SmsTriggerHappenedEventArgs : EventArgs
	{
		private SmsReceivedStruct _theSMS;
		private hCommandReceived _Cmd;
		public SmsReceivedStruct SMS { get { return (_theSMS); } }
		public hCommandReceived Cmd { get { return (_Cmd); } }

		public SmsTriggerHappenedEventArgs(SmsReceivedStruct mySMS, hCommandReceived myCmd)
		{
			_theSMS = mySMS;
			_Cmd = myCmd;
		}
	}
	public class TextSmsReceivedEventArgs : EventArgs
	{
		protected SmsReceivedStruct _theSMS;
		protected bool _bIsMission;
		public bool Valid { get { return (_valid); } }
		public SmsReceivedStruct SMS { get { return (_theSMS); } }
		public CultureInfo Culture { get { return (_SMSCulture); } }
		public string Text { get { return (_Body); } }
		public bool IsMission { get { return(_bIsMission); } }
		protected bool _valid=false;
		protected string _Body;
		protected CultureInfo _SMSCulture;
		/// <summary>
		/// Valid becomes true only after both the layout and the language are read. An unknown
		/// version, a version 2 body without 'T' at index 1, or an exception from a short body or a
		/// non-digit leaves Valid false and Text and Culture null.
		/// </summary>
		public TextSmsReceivedEventArgs(SmsReceivedStruct mySMS)
		{
			try
			{
				_valid = false;
				int version = int.Parse(mySMS.Body.Substring(0, 1));
				int tmpSenderSize = Int32.MinValue;
				switch(version)
				{
					// In layout 1, index 0 is the version, indexes 1-2 the language and index 3
					// the mission flag, with the text from index 4; for example "1en1Go" gives
					// language "en", mission true and text "Go".
					case (1):
						if(mySMS.Body.Substring(3, 1) == "1")
							_bIsMission = true;
						else
							_bIsMission = false;
						_Body = mySMS.Body.Substring(4);
						break;
					// In layout 2, index 2 holds a one-digit sender length n, the language starts
					// at 3+n and the text at 5+n; for example "2T3ABCenHi" gives n=3, language
					// "en" and text "Hi".
					case (2):
						_bIsMission = false;
						
						if(mySMS.Body.Substring(1, 1) != "T")
							return;
						tmpSenderSize = int.Parse(mySMS.Body.Substring(2, 1));
						_Body = mySMS.Body.Substring(5 + tmpSenderSize);
						break;
					default:
						//invalid, we skip it;
						return;
				}
				// The message is kept only for recognized layouts; the early returns above leave
				// SMS at its default.
				_theSMS = mySMS;
				string tmpLanguage = "";
				if(version == 1)
					tmpLanguage = mySMS.Body.Substring(1, 2);
				else
					tmpLanguage = mySMS.Body.Substring(3 + tmpSenderSize, 2);
				switch(tmpLanguage)
				{
					case "it":
						_SMSCulture = new CultureInfo("it-IT");
						break;
					case "en":
						_SMSCulture = new CultureInfo("en-GB");
						break;
					case "de":
						_SMSCulture = new CultureInfo("de-DE");
						break;
					case "es":
						_SMSCulture = new CultureInfo("es-ES");
						break;
					case "fr":
						_SMSCulture = new CultureInfo("fr-FR");
						break;
					case "nl":
						_SMSCulture = new CultureInfo("nl-NL");
						break;
					case "pl":
						_SMSCulture = new CultureInfo("pl-PL");
						break;
					case "pt":
						_SMSCulture = new CultureInfo("pt-PT");
						break;
					default:
						//in case we do not recognized we use italian;
						_SMSCulture = new CultureInfo("it-IT");
						break;
				}
				_valid = true;
			}
			catch (Exception ex)
			{
				LogManager.WriteLine("[ModemManager::TextSmsReceivedEventArgs] Exception " + ex.Message);
			}

		}
	}

	//This class represent a xml mission;
	public class MissionSmsReceivedEventArgs : EventArgs
	{
		protected MissionReceivedData _MissData;
		public MissionSmsReceivedEventArgs(MissionReceivedData myMission)
		{
			_MissData = myMission;
		}
		public MissionReceivedData MissionData {get { return(_MissData);}}

	}

	//This class represent a ticket Number assigned to a Mission received in xml
	public class TextSMSToMissionReceivedEventArgs : EventArgs
	{
		protected TextSmsRelatedToMissionReceived _SMSToMission;
		public TextSMSToMissionReceivedEventArgs(TextSmsRelatedToMissionReceived mySMSToMission)
		{
			_SMSToMission = mySMSToMission;
			// Marks the related message as unread before handlers receive it.
			_SMSToMission.bIsRead = false;
		}
		public TextSmsRelatedToMissionReceived SMSRelatedToMission {get { return(_SMSToMission);}}

	}
	public class DataReceivedEventArgs : EventArgs
	{
		protected string _DataReceived;
		public DataReceivedEventArgs(string ReceivedData)
		{
			_DataReceived = ReceivedData;
		}
		public string Data {get { return(_DataReceived);}}

	}
}
