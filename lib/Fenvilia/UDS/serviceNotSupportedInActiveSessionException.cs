/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x7F.
 */
using System;

namespace Fenvilia.UDS
{
	public class serviceNotSupportedInActiveSessionException : Exception
	{
		public serviceNotSupportedInActiveSessionException() : base()
		{
		}
	}
}
