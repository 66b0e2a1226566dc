/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x33.
 */
using System;

namespace Fenvilia.UDS
{
	public class securityAccessDeniedException : Exception
	{
		public securityAccessDeniedException() : base()
		{
		}
	}
}
