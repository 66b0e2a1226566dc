/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x71.
 */
using System;

namespace Fenvilia.UDS
{
	public class transferDataSuspendedException : Exception
	{
		public transferDataSuspendedException() : base()
		{
		}
	}
}
