/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x10.
 */
using System;

namespace Fenvilia.UDS
{
	public class generalRejectException : Exception
	{
		public generalRejectException() : base()
		{
		}
	}
}
