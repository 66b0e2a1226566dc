/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x24.
 */
using System;

namespace Fenvilia.UDS
{
	public class requestSequenceErrorException : Exception
	{
		public requestSequenceErrorException() : base()
		{
		}
	}
}
