/*
 * Thrown by Ecu157653ExceptionHandler when a negative response carries code 0x70.
 */
using System;

namespace Fenvilia.UDS
{
	public class uploadDownloadNotAcceptedException : Exception
	{
		public uploadDownloadNotAcceptedException() : base()
		{
		}
	}
}
