/*
 * Declares the exceptions raised for APDU, authentication, remote session, request sequence and
 * transaction failures. Every type except AuthenticationTimeout adds no members of its own: it
 * offers an empty constructor and one that passes a message and an inner exception to Exception.
 * AuthenticationTimeout offers only an empty constructor, so its base Message and InnerException
 * keep their defaults. Its text and cause are instead held in settable properties that are filled
 * after construction.
 */
using System;

namespace Fenvilia.DTCO
{
	public class APDUError: Exception
	{
		public APDUError() {}	
		public APDUError(string message, Exception innerException) : base(message, innerException) {}
	}
	public class MutualAuthenticationAborted: Exception
	{
		public MutualAuthenticationAborted() {}	
		public MutualAuthenticationAborted(string message, Exception innerException) : base(message, innerException) {}
	}
	public class AuthenticationError: Exception
	{
		public AuthenticationError() {}	
		public AuthenticationError(string message, Exception innerException) : base(message, innerException) {}
	}
	public class TooManyAuthenticationErrors: Exception
	{
		public TooManyAuthenticationErrors() {}	
		public TooManyAuthenticationErrors(string message, Exception innerException) : base(message, innerException) {}
	}
		public class AuthenticationInterruptedByUser: Exception
	{
		public AuthenticationInterruptedByUser() {}	
		public AuthenticationInterruptedByUser(string message, Exception innerException) : base(message, innerException) {}
	}
	public class RemoteSessionInactive: Exception
	{
		public RemoteSessionInactive() {}	
		public RemoteSessionInactive(string message, Exception innerException) : base(message, innerException) {}
	}
	public class RequestSequenceError: Exception
	{
		public RequestSequenceError() {}	
		public RequestSequenceError(string message, Exception innerException) : base(message, innerException) {}
	}
	public class TransactionAlreadyActive: Exception
	{
		public TransactionAlreadyActive() {}	
		public TransactionAlreadyActive(string message, Exception innerException) : base(message, innerException) {}
	}

	/// <summary>
	/// A handler must read AuthenticationMessage and InternalException, because the base Message
	/// and InnerException are never set here.
	/// </summary>
	public class AuthenticationTimeout: Exception
	{
		#region Private Fields
		private string authenticationMessage;
		private Exception internalException;
		#endregion
		#region Public Properties
		public string AuthenticationMessage
		{
			get{return authenticationMessage;}
			set{authenticationMessage = value;}
		}
		/// <summary>
		/// This property stays null unless a caller assigns it after the exception is created.
		/// </summary>
		public Exception InternalException
		{
			get{return internalException;}
			set{internalException = value;}
		}
		#endregion
		#region Constructors
		public AuthenticationTimeout() {}
		#endregion
	}
}
