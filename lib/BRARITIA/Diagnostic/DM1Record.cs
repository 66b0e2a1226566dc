/*
 * Holds one row of the DM1 fault table: the sending ECU, the fault codes, occurrence counts, the
 * time and odometer of the last occurrence, and engine readings. ToString and Parse convert a
 * record to and from a 15-field line separated by '|', with the date going through
 * DM1CollectionAndInfo helpers. CompareTo orders records by active state, then by Elapsed.
 */
using System;
using System.Globalization;


namespace BRARITIA.Diagnostic
{
	public struct DM1Record:IComparable
	{
		public int		ID;						// ID of the row in the table
		public byte		ECUAddress;				// Address of the sending ECU
		public uint		SPN;
		public byte		FMI;
		public byte		CM;
		public bool		StillActive;
		public ushort	OccurrenceCounter;		// OC
		public byte		OCatLastoccurrence;
		public DateTime DateTimeAtLastOccurence;
		public double	ODometerAtLastOccurence;
		public uint		Elapsed;
		public int		EngineSpeed;
		public int		EngineTorque;
		public int		EngineCoolantTemperature;
		public int		EngineOilTemperature;

		/// <summary>
		/// The field order must match the indices 0 to 14 used by Parse. The odometer uses the
		/// invariant culture and one decimal, e.g. 12345.67 becomes "12345.7" regardless of locale.
		/// </summary>
		public override string ToString()
		{
			return
				ID.ToString() + "|" +
				ECUAddress.ToString() + "|" +
				SPN.ToString() + "|" +
				FMI.ToString() + "|" +
				CM.ToString() + "|" +
				StillActive.ToString() + "|" +
				OccurrenceCounter.ToString() + "|" +
				OCatLastoccurrence.ToString() + "|" +
				DM1CollectionAndInfo.FormatDateToXML(DateTimeAtLastOccurence) + "|" +
				ODometerAtLastOccurence.ToString("#############0.0", CultureInfo.InvariantCulture) + "|" +
				Elapsed.ToString() + "|" +
				EngineSpeed.ToString() + "|" +
				EngineTorque.ToString() + "|" +
				EngineCoolantTemperature.ToString() + "|" +
				EngineOilTemperature.ToString();
		}
		
		/// <summary>
		/// Any failure, such as a null line, fewer than 15 fields or a bad number, is caught and
		/// returns a record with ID -1 and zeroed fields, which callers can test for. Fields beyond
		/// the fifteenth are ignored.
		/// </summary>
		public static DM1Record Parse(string DM1TableLine)
		{
			DM1Record ret = new DM1Record();

			try
			{
				string[] subString = DM1TableLine.Split('|');

				ret.ID = int.Parse(subString[0]);
				ret.ECUAddress = byte.Parse(subString[1]);
				ret.SPN = uint.Parse(subString[2]);
				ret.FMI = byte.Parse(subString[3]);
				ret.CM = byte.Parse(subString[4]);
				// Accepts "True" or "False", as written by ToString, in any letter case.
				ret.StillActive = bool.Parse(subString[5]);
				ret.OccurrenceCounter = ushort.Parse(subString[6]);
				ret.OCatLastoccurrence = byte.Parse(subString[7]);
                ret.DateTimeAtLastOccurence = DM1CollectionAndInfo.ReadDTFromXML(subString[8]);
				ret.ODometerAtLastOccurence = double.Parse(subString[9], CultureInfo.InvariantCulture);
				ret.Elapsed = uint.Parse(subString[10]);
				ret.EngineSpeed = int.Parse(subString[11]);
				ret.EngineTorque = int.Parse(subString[12]);
				ret.EngineCoolantTemperature = int.Parse(subString[13]);
				ret.EngineOilTemperature = int.Parse(subString[14]);
                
				return ret;
			}
			catch
			{
				ret.ID = -1;
				ret.ECUAddress = 0;
				ret.SPN = 0;
				ret.FMI = 0x0;
				ret.CM = 0x0;
				ret.StillActive = false;
				ret.OccurrenceCounter = 0x0;
				ret.OCatLastoccurrence = 0x0;
				ret.DateTimeAtLastOccurence = new DateTime(0);
				ret.ODometerAtLastOccurence = 0.0;
				ret.Elapsed = 0;
				ret.EngineSpeed = 0;
				ret.EngineTorque = 0;
				ret.EngineOilTemperature = 0;
				ret.EngineCoolantTemperature = 0;
                
				return ret;
			}
		}
		
		
		/// <summary>
		/// Records in the same active state compare by Elapsed, and an active record sorts after an
		/// inactive one. Example: both inactive with Elapsed 50 and 20 gives 30, so the first sorts
		/// after. Passing anything other than a DM1Record throws InvalidCastException.
		/// </summary>
		public int CompareTo(object obj)
		{
			DM1Record otherDM1 = (DM1Record) obj;
			
			if(otherDM1.StillActive == this.StillActive)
			{
				return (int) (this.Elapsed - otherDM1.Elapsed);
			}
			else
			{
				if ((this.StillActive))
					return 1;
				
				return -1;
			}
		}
		
	}
}
