/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x35.
 */
using System;

namespace Fenvilia.UDS
{
	public class invalidKeyException : Exception
	{
		public invalidKeyException() : base()
		{
		}
	}
}
