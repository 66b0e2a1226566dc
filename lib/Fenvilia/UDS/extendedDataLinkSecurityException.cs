/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x38.
 */
using System;

namespace Fenvilia.UDS
{
	public class extendedDataLinkSecurityException : Exception
	{
		public extendedDataLinkSecurityException() : base()
		{
		}
	}
}
