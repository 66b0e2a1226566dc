/*
 * Turns a UDS negative response code, together with the service byte it answers, into either an
 * exception or a retry decision for ServiceExecute. Codes 0x01 to 0x03 never come from an ECU:
 * UdsWorker writes them into a synthesized 0x7F reply when the socket fails or times out, and here
 * they become socket exceptions. The ManageableExceptions flags decide, for busy and
 * conditions-not-correct replies only, whether to throw or to wait and retry; every other code
 * throws.
 */
using Fenvilia.Logging;

namespace Fenvilia.UDS
{
	public class Ecu157653ExceptionHandler
	{
		private UDSErrors _manageableExceptions;
		public UDSErrors ManageableExceptions
		{
			get { return _manageableExceptions; }
			set { _manageableExceptions = value; }
		}
			
		/// <summary>
		/// Synthetic codes: 1 is a non-timeout socket error, 2 a timeout with one expected
		/// response, 3 a timeout with several.
		/// </summary>
		public const uint SocketFailure = 0x01;
		public const uint SocketTimeout = 0x02;
		public const uint BroadcastSocketTimeout = 0x03;
	
		public Ecu157653ExceptionHandler()
		{
			_manageableExceptions = new UDSErrors();
		}
		
		public Ecu157653ExceptionHandler(UDSErrors ManageableExceptions)
		{
			_manageableExceptions = ManageableExceptions;
		}
	
		/// <summary>
		/// ServiceExecute passes byte 2 of a 7F reply as the code and byte 1 as the service; when
		/// this returns at all, it returns WaitAndRetry.
		/// </summary>
		public UdsBehaviour ExceptionHandling(uint NegativeResponseCode, byte OriginalCommand)
		{
			UdsBehaviour behaviour = UdsBehaviour.None;
			Logger.Write("ExceptionHandling: 7F " + NegativeResponseCode.ToString("X2") + 
			             " " + OriginalCommand.ToString("X2"), TraceEventType.Information);						

			switch (NegativeResponseCode)
			{
				case SocketFailure:
					throw new SocketFailureException();
					
				case SocketTimeout:
					throw new SocketTimeoutException(false);
					
				case BroadcastSocketTimeout:
					throw new SocketTimeoutException(true);
				
				case 0x10:
					throw new generalRejectException();
					
				case 0x11:
					throw new serviceNotSupportedException();
				
				case 0x12:
					throw new subFunctionNotSupportedException();
				
				case 0x13:
					throw new incorrectMessageLengthOrInvalidFormatException();
					
				case 0x21: // Busy Repeat Request
					if (!_manageableExceptions.Busy) behaviour = UdsBehaviour.WaitAndRetry;
					else throw new busyRepeatRequestException();
					break;
					
				case 0x22: // Conditions not correct
					Logger.Write("Conditions not correct ...beccata", TraceEventType.Information);
					// Service 0x36 always throws here whatever the flag says; for example 7F 36 22
					// throws, while 7F 22 22 with the flag off is retried.
					if (OriginalCommand == 0x36) throw new conditionsNotCorrectException();
					else if (!_manageableExceptions.ConditionsNotCorrect) behaviour = UdsBehaviour.WaitAndRetry;
					else throw new conditionsNotCorrectException();
					break;
					
				case 0x24:
					throw new requestSequenceErrorException();
					
				case 0x31:
					throw new requestOutOfRangeException();
				
				case 0x33:
					throw new securityAccessDeniedException();
				
				case 0x35:
					throw new invalidKeyException();
				
				case 0x36:
					throw new exceedNumberOfAttemptsException();
					
				case 0x37:
					throw new requiredTimeDelayNotExpiredException();
				
				case 0x38:
					throw new extendedDataLinkSecurityException();
				
				case 0x70:
					throw new uploadDownloadNotAcceptedException();
					
				case 0x71:
					throw new transferDataSuspendedException();
					
				case 0x72:
					throw new generalProgrammingFailureException();
				
				case 0x73:
					throw new wrongBlockSequenceCounterException();
				
				case 0x78:
					throw new responsePendingException();
					
				case 0x7e:
					throw new subFunctionNotSupportedInActiveSessionException();
					
				case 0x7f:
					throw new serviceNotSupportedInActiveSessionException();
				
				default:
					throw new GenericUdsResponseException();
					
			}

			return behaviour;	
		}
	}
}
