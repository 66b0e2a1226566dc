/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x13.
 */
using System;

namespace Fenvilia.UDS
{
	public class incorrectMessageLengthOrInvalidFormatException : Exception
	{
		public incorrectMessageLengthOrInvalidFormatException() : base()
		{
		}
	}
}
