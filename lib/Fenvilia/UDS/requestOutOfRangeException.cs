/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x31.
 */
using System;

namespace Fenvilia.UDS
{
	public class requestOutOfRangeException : Exception
	{
		public requestOutOfRangeException() : base()
		{
		}
	}
}
