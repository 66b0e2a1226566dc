/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x36.
 */
using System;

namespace Fenvilia.UDS
{
	public class exceedNumberOfAttemptsException : Exception
	{
		public exceedNumberOfAttemptsException() : base()
		{
		}
	}
}
