/*
 * Wraps a failed stream write, keeping the original exception as inner exception.
 */
using System;

namespace Fenvilia.UDS
{
	public class TransportWriteException : Exception
	{
		public TransportWriteException(string message, Exception innerException) : 
		base(message, innerException)
		{
		}
	}
}
