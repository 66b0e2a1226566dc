/*
 * One text with its culture name, arrival time and notified flag.
 */
using System;

namespace POTRApp
{
	public struct TextSmsReceivedSimplified
	{
		public string Text;
		public string Culture;
		public DateTime TimeOfArrival;
		public bool IsNotified;
	}
}
