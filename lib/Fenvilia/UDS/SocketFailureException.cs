/*
 * Thrown by the handler when the worker reports a non-timeout socket error.
 */
using System;

namespace Fenvilia.UDS
{
	public class SocketFailureException : Exception
	{
		public SocketFailureException() : base()
		{
		}
	}
}
