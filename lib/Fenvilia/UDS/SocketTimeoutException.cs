/*
 * Timeout exception recording whether the timed-out request expected more than one response.
 */
using System;

namespace Fenvilia.UDS
{
	public class SocketTimeoutException : Exception
	{
		private bool isBroadcast;
		public bool IsBroadcast
		{
			get { return isBroadcast; }
		}
		
		public SocketTimeoutException(bool isBroadcast) : base()
		{
			this.isBroadcast = isBroadcast;
		}
	}
}
