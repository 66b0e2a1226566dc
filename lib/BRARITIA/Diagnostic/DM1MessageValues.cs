namespace BRARITIA.Diagnostic
{
	public unsafe partial struct DM1Message
	{
		/// <summary>
		/// SPN (DTC) of the fault at the given index.
		/// </summary>
		public uint GetSPN( uint index )
		{
			return( _SPN[index] );
		}

		/// <summary>
		/// FMI, OC or CM of the fault at the given index.
		/// </summary>
		public byte GetVal( uint index, ValType type )
		{
			switch( type )
			{
				case ValType.FMI:
					return( _FMI[index] );
				case ValType.OC:
					return( _OC[index] );
				default:
					return( _CM[index] );
			}
		}
	}
}
