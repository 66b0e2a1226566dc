/*
 * Plain exception type that adds nothing beyond the base Exception.
 */
using System;

namespace Fenvilia.UDS
{
	public class ClearRequestedException : Exception
	{
		public ClearRequestedException() : base()
		{
		}
	}
}
