/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x7E.
 */
using System;

namespace Fenvilia.UDS
{
	public class subFunctionNotSupportedInActiveSessionException : Exception
	{
		public subFunctionNotSupportedInActiveSessionException() : base()
		{
		}
	}
}
