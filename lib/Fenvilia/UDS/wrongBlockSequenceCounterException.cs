/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x73.
 */
using System;

namespace Fenvilia.UDS
{
	public class wrongBlockSequenceCounterException : Exception
	{
		public wrongBlockSequenceCounterException() : base()
		{
		}
	}
}
