/*
 * Thrown for negative code 0x21 when the Busy flag is set.
 */
using System;

namespace Fenvilia.UDS
{
	public class busyRepeatRequestException : Exception
	{
		public busyRepeatRequestException() : base()
		{
		}
	}
}
