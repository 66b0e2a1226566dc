using System;

namespace BRARITIA.Diagnostic
{
	/// <summary>
	/// Argument of event DM1.
	/// </summary>
	public class DM1EventArgs : EventArgs
	{
		private DM1DataStruct dm1Data;
		/// <summary>
		/// Read-only; assigned once, by the constructor.
		/// </summary>
		public DM1DataStruct DM1Data { get{return(dm1Data);} }
		
		public DM1EventArgs( DM1DataStruct dm1Data )
		{
			this.dm1Data = dm1Data;
		}
	}
}
