/*
 * Thrown for negative code 0x22 on service 0x36 or when flagged.
 */
using System;

namespace Fenvilia.UDS
{
	public class conditionsNotCorrectException : Exception
	{
		public conditionsNotCorrectException() : base()
		{
		}
	}
}
