/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x78.
 */
using System;

namespace Fenvilia.UDS
{
	public class responsePendingException : Exception
	{
		public responsePendingException() : base()
		{
		}
	}
}
