/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x72.
 */
using System;

namespace Fenvilia.UDS
{
	public class generalProgrammingFailureException : Exception
	{
		public generalProgrammingFailureException() : base()
		{
		}
	}
}
