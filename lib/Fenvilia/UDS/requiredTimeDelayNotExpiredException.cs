/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x37.
 */
using System;

namespace Fenvilia.UDS
{
	public class requiredTimeDelayNotExpiredException : Exception
	{
		public requiredTimeDelayNotExpiredException() : base()
		{
		}
	}
}
