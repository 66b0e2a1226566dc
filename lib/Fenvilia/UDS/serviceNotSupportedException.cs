/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x11.
 */
using System;

namespace Fenvilia.UDS
{
	public class serviceNotSupportedException : Exception
	{
		public serviceNotSupportedException() : base()
		{
		}
	}
}
