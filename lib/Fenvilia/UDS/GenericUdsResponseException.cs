/*
 * Thrown for unmapped negative response codes and for responses that fail parsing.
 */
using System;

namespace Fenvilia.UDS
{
	public class GenericUdsResponseException : Exception
	{
		public GenericUdsResponseException() : base()
		{
		}
	}
}
