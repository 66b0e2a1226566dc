/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x12.
 */
using System;

namespace Fenvilia.UDS
{
	public class subFunctionNotSupportedException : Exception
	{
		public subFunctionNotSupportedException() : base()
		{
		}
	}
}
