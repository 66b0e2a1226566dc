/*
 * Holds two DateTime values: one read from the network, one marked valid.
 */
using System;

namespace POTRApp
{
	public struct DateTimeRecoveryStruct
	{
		public DateTime DateTimeReadFromNetwork;
		public DateTime DateTimeValid;
	}
}
