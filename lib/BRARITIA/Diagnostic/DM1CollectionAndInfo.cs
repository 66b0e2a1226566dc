/*
 * Keeps a table of diagnostic fault records, each identified by ECU address, SPN and FMI, and
 * reports it either as XML or as a compact base64 text. AddDM1 merges each incoming fault list
 * into DM1Table and passes every changed record to DM1StatusChanged. DM1StatusChanged decides
 * whether to save the table to disk at once, later from a one-shot timer, or not at all.
 * FinalizeXML fills the header fields that XmlToSend and SMSTosend then read. SetApplicationName
 * must run first, because the save, load and delete methods build their file path from it.
 * FilterLock guards the table, the filter list and the timer lists, which timer callbacks share
 * with callers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Globalization;
using Fenvilia.Convergence.Logging;
using BRARITIA.Utils;
using POTRApp;


namespace BRARITIA.Diagnostic
{
    public class DM1CollectionAndInfo
    {
 
        #region filename and XML FCCP tag

        /// <summary>
        /// Table file name; SaveDM1Table, LoadDM1Table and DeleteDM1Table place it inside the
        /// root-level folder named by ApplicationName.
        /// </summary>
        private const string FILE_NAME_DM1_TABLE = "DM1Table.dmt";
        /// <summary>
        /// Element and attribute names written by XmlToSend: the first group goes on FCCP and diag,
        /// the later group on each di element and its DTC and VehicleParams children.
        /// </summary>
        private const string XML_FCCP = "FCCP";
		private const string XML_VER = "ver";
		private const string XML_DEVICE_ID = "deviceId";
		private const string XML_DIAG_SET = "diag-set";
		private const string XML_DIAG = "diag";
		private const string XML_EVENT_TYPE = "eventType";
		private const string XML_GMT = "gmt";
		private const string XML_X = "x";
		private const string XML_Y = "y";
		private const string XML_A = "a";
		private const string XML_H = "h";
        private const string XML_GPS = "gps";
        private const string XML_TIME_AT_GPS_FIX = "timeAtGPSFix";
        private const string XML_ODOMETER_AT_GPS_FIX = "odometerAtGPSFix";
		private const string XML_LANGUAGE = "language";
		private const string XML_ODOMETER = "odometer";
		private const string XML_DRIVER_PHONE_NUMBER = "driverPhoneNumber";
        private const string XML_OWNER_PHONE_NUMBER = "fleetPhoneNumber";
        private const string XML_ODOMETER_AT_ACTIVATION = "odometerAtServiceActivation";
        private const string XML_DI = "di";
        private const string XML_ECU_ID = "ecuID";
		private const string XML_STILL_ACTIVE = "stillActive";
		private const string XML_LAST_OCCURRENCE = "timeAtLastOccurrence";
        private const string XML_OCCURRENCE_COUNTER = "occurrenceCount";
        private const string XML_ODOMETER_AT_LAST_OCC = "odometerAtLastOccurrence";
        private const string XML_DTC = "DTC";
		private const string XML_SPN = "SPN";
		private const string XML_FMI = "FMI";
		private const string XML_OC = "OC";
		private const string XML_CM = "CM";
		private const string XML_VEHICLE_PARAMS = "VehicleParams";
		private const string XML_VEHICLE_PARAM = "VehicleParam";
		private const string XML_PARAM = "Param";
		private const string XML_UNIT = "Unit";
        #endregion


        #region public field

		/// <summary>
		/// Report header values. FinalizeXML fills DeviceId, EventType, GMT, Language, Odometer and
		/// both phone numbers; the position, gps and GPS-fix values are assigned by callers
		/// directly.
		/// </summary>
		public string FCCPVersion;
		public string DeviceId;
		public string EventType;
        public DateTime GMT;
        public string x;
        public string y;
        public string a;
        public string h;
        public string gps;
        public DateTime TimeAtGPSFix;
        public double OdometerAtGPSFix;
		public string Language;
		public double Odometer;
		public string DriverPhoneNumber;
        public string OwnerPhoneNumber;
        /// <summary>
        /// All known faults. AddDM1 updates them, SaveDM1Table persists them, and GetDm1Sorted
        /// reorders this same list in place.
        /// </summary>
        public List<DM1Record> DM1Table = new List<DM1Record>();
        private string ApplicationName;
        /// <summary>
        /// Faults tracked after a change, each with the tick count of that change; DM1StatusChanged
        /// uses them to hold back saving a fault that reappears soon after going away.
        /// </summary>
        private List<DM1InfoForFiltering> DM1ArrayToFilter = new List<DM1InfoForFiltering>();  
        #endregion
 

        #region Private fields

        /// <summary>
        /// Appear timers started but not yet fired; new ones are refused once this reaches
        /// DiagnosticParameters.MAX_TIMER_COUNT.
        /// </summary>
        private int TimerCount = 0;
        /// <summary>
        /// AddDM1 holds this lock while calling DM1StatusChanged, which takes it again; that works
        /// because Monitor locks are reentrant on the same thread.
        /// </summary>
        private readonly object FilterLock = new object();
        /// <summary>
        /// Parallel lists: AppearTimers[k] was created with AppearTimerStates[k] as its state
        /// object, so ReleaseAppearTimer can find a timer from the object its callback receives.
        /// Holding the references also stops the timers from being garbage-collected before they
        /// fire.
        /// </summary>
        private List<System.Threading.Timer> AppearTimers = new List<System.Threading.Timer>();
        private List<object> AppearTimerStates = new List<object>();
        #endregion
        #region Constructor
        public DM1CollectionAndInfo()
        {
            // Dates keep DateTime's default year 1, which FormatDateToXML maps to the zero string,
            // so they stay out of the XML until set.
            FCCPVersion = "1.0";
            DeviceId = "";
            EventType = "";
            GMT = new DateTime();
            x = "";
            y = "";
            a = "";
            h = "";
            gps = "";
            TimeAtGPSFix = new DateTime();
            OdometerAtGPSFix = 0.0;
            Language = "";
            Odometer = 0.0;
            DriverPhoneNumber = "";
            TimerCount = 0;
           
        }
        #endregion
        #region Public method

        /// <summary>
        /// The folder is created under the root of the current drive if it is missing. A failure is
        /// only logged, so later file operations may still fail.
        /// </summary>
        public void SetApplicationName(string appName)
        {
            ApplicationName = appName;
            try
            {
                if (!Directory.Exists("\\" + ApplicationName))
                    Directory.CreateDirectory("\\" + ApplicationName);
            }
            catch (Exception exc)
            {
                LogManager.WriteLine("[DM1COllectionAndInfo::SetApplicationName]Error during directory creation: " + exc.Message);
            }
        }

        /// <summary>
        /// Builds the report as an XML string: an FCCP root with a diag-set, a single diag carrying
        /// the header attributes, and one di element per record. Returns an empty string if any
        /// writer call throws.
        /// </summary>
        public string XmlToSend()
        {

            StringBuilder sb = new StringBuilder();
            
            
            try
            {

              
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = "    ";
                settings.Encoding = Encoding.UTF8;
                XmlWriter writer = XmlWriter.Create(sb);

                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
                writer.WriteStartElement(XML_FCCP);
				writer.WriteAttributeString(XML_VER, "1.0");
				writer.WriteAttributeString(XML_DEVICE_ID,DeviceId);

				writer.WriteStartElement(XML_DIAG_SET);
					writer.WriteStartElement(XML_DIAG);
					writer.WriteAttributeString(XML_EVENT_TYPE,EventType);
					
					// Dates are written as 14-digit yyyyMMddHHmmss values. The all-zero string
					// means unset (year 1900 or earlier), and the attribute is then left out.
					if (FormatDateToXML(GMT) != "00000000000000")
						writer.WriteAttributeString(XML_GMT,FormatDateToXML(GMT));

					writer.WriteAttributeString(XML_X,x);
					writer.WriteAttributeString(XML_Y,y);
					writer.WriteAttributeString(XML_A,a);
					writer.WriteAttributeString(XML_H,h);
                    writer.WriteAttributeString(XML_GPS, gps);
										
					if(FormatDateToXML(TimeAtGPSFix)!="00000000000000")
						writer.WriteAttributeString(XML_TIME_AT_GPS_FIX,FormatDateToXML(TimeAtGPSFix));
					
					// Invariant culture with one decimal, so 12345.67 becomes "12345.7" and 0
					// becomes "0.0", whatever the device locale.
					writer.WriteAttributeString(XML_ODOMETER_AT_GPS_FIX,OdometerAtGPSFix.ToString("######0.0", CultureInfo.InvariantCulture));
					writer.WriteAttributeString(XML_LANGUAGE,Language);
				    writer.WriteAttributeString(XML_ODOMETER,Odometer.ToString("######0.0", CultureInfo.InvariantCulture));

                    // A null or empty number is left out; otherwise it is trimmed and prefixed
                    // with "+".
                    if (DriverPhoneNumber!="" && DriverPhoneNumber != null)
                        writer.WriteAttributeString(XML_DRIVER_PHONE_NUMBER, "+" + DriverPhoneNumber.Trim());

                    if (OwnerPhoneNumber != "" && OwnerPhoneNumber != null)
                        writer.WriteAttributeString(XML_OWNER_PHONE_NUMBER, "+" + OwnerPhoneNumber.Trim());

                    // Comes from DM1Collector's static FirstOdometer, not from a field of this
                    // object.
                    writer.WriteAttributeString(XML_ODOMETER_AT_ACTIVATION,DM1Collector.FirstOdometer.ToString("######0.0", CultureInfo.InvariantCulture));
                    

						// Records are written in DM1Table's current order, which an earlier
						// SMSTosend call may have sorted and reversed.
						foreach(DM1Record rec in DM1Table)
						{
							writer.WriteStartElement(XML_DI);
								writer.WriteAttributeString(XML_ECU_ID,rec.ECUAddress.ToString());
								writer.WriteAttributeString(XML_STILL_ACTIVE,rec.StillActive?"1":"0");
								if(FormatDateToXML(rec.DateTimeAtLastOccurence)!="00000000000000")
									writer.WriteAttributeString(XML_LAST_OCCURRENCE,FormatDateToXML(rec.DateTimeAtLastOccurence));
                                writer.WriteAttributeString(XML_OCCURRENCE_COUNTER, rec.OccurrenceCounter.ToString());
                                writer.WriteAttributeString(XML_ODOMETER_AT_LAST_OCC, rec.ODometerAtLastOccurence.ToString("######0.0", CultureInfo.InvariantCulture));
								writer.WriteStartElement(XML_DTC);
									writer.WriteElementString(XML_SPN,rec.SPN.ToString());
									writer.WriteElementString(XML_FMI,rec.FMI.ToString());
									writer.WriteElementString(XML_OC,rec.OCatLastoccurrence.ToString());
									writer.WriteElementString(XML_CM,rec.CM.ToString());
								writer.WriteEndElement();

								// VehicleParams is opened by the first parameter that has a value
								// and closed once after the last one. Speed and torque count when
								// non-negative, and temperatures when above -50, so a record with
								// none of them gets no VehicleParams element.
								bool bStillOpen = false;

                                    if (rec.EngineSpeed >=0)
                                    {
                                        writer.WriteStartElement(XML_VEHICLE_PARAMS);
                                        bStillOpen = true;
                                        writer.WriteStartElement(XML_VEHICLE_PARAM);
                                        writer.WriteAttributeString(XML_PARAM, "EngineSpeed");
                                        writer.WriteAttributeString(XML_UNIT, "rpm");
                                        writer.WriteString(rec.EngineSpeed.ToString());
                                        writer.WriteEndElement();
                                    }
                                    if (rec.EngineTorque >= 0)
                                    {
                                        if (!bStillOpen)
                                        {
                                            writer.WriteStartElement(XML_VEHICLE_PARAMS);
                                            bStillOpen = true;
                                        }
                                        writer.WriteStartElement(XML_VEHICLE_PARAM);
                                        writer.WriteAttributeString(XML_PARAM, "EngineTorque");
                                        writer.WriteAttributeString(XML_UNIT, "percent");
                                        writer.WriteString(rec.EngineTorque.ToString());
                                        writer.WriteEndElement();
                                    }
                                    if (rec.EngineCoolantTemperature >-50)
                                    {
                                        if (!bStillOpen)
                                        {
                                            writer.WriteStartElement(XML_VEHICLE_PARAMS);
                                            bStillOpen = true;
                                        }
                                        writer.WriteStartElement(XML_VEHICLE_PARAM);
                                        writer.WriteAttributeString(XML_PARAM, "EngineCoolantTemperature");
                                        writer.WriteAttributeString(XML_UNIT, "DegC");
                                        writer.WriteString(rec.EngineCoolantTemperature.ToString());
                                        writer.WriteEndElement();
                                    }
                                    if (rec.EngineOilTemperature >-50)
                                    {
                                        if (!bStillOpen)
                                        {
                                            writer.WriteStartElement(XML_VEHICLE_PARAMS);
                                            bStillOpen = true;
                                        }
                                        writer.WriteStartElement(XML_VEHICLE_PARAM);
                                        writer.WriteAttributeString(XML_PARAM, "EngineOilTemperature");
                                        writer.WriteAttributeString(XML_UNIT, "DegC");
                                        writer.WriteString(rec.EngineOilTemperature.ToString());
                                        writer.WriteEndElement();
                                    }
                                    if (bStillOpen)
									    writer.WriteEndElement();

							writer.WriteEndElement();
						}
					writer.WriteEndElement();
				writer.WriteEndElement();
				
				writer.Flush();
				writer.Close();
                return sb.ToString();
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[DM1Collector::XmlToSend]Error on SAVE DM1 xml: " + ex.Message);
                return String.Empty;
            }
        }
        

        /// <summary>
        /// Builds the text as SMS_CODE, an assistance flag, then base64 fields for position,
        /// GPS-fix time with language, GPS-fix odometer, two phone numbers, current odometer, and a
        /// bit-packed block of fault records. On any exception the text built so far is returned
        /// and the error is logged.
        /// </summary>
        public string SMSTosend()
        {
            
            string svalue;
            long lvalue; 
            byte[] arBytevalue,tempBytearray;
			string strRetVal="";
            int iDataBytesInserted = 0, DataBytesInserted = 0, j;
            bool bAddLastDateTime;
            try
            {
                strRetVal+=DiagnosticParameters.SMS_CODE;
                // '1' marks an AssistanceRequest event and '-' marks any other.
                if (EventType == "AssistanceRequest")
                    strRetVal += "1";
                else
                    strRetVal += "-";
                // Dots are removed and the digits are read as integers, x in the upper 32 bits and
                // y added below. For example, x "12.5" and y "3.25" give (125 << 32) + 325. A
                // non-numeric or empty value throws here.
                svalue = x.Replace(".", "");
                lvalue = long.Parse(svalue);
                lvalue <<= 32;

                svalue = y.Replace(".", "");
                lvalue += long.Parse(svalue);
                arBytevalue = BitConverter.GetBytes(lvalue);

                // BitConverter gives the least significant byte first on little-endian targets.
                // Reversing puts the most significant bits first in the base64, and the same step
                // comes before every field below.
                RevertArray(ref arBytevalue);

                // 8 bytes encode to 12 characters ending in one '=', which is trimmed, leaving 11.
                svalue = Convert.ToBase64String(arBytevalue);
                svalue = svalue.Trim(new char[] { '=' });

                strRetVal += svalue;
                

                // The value is (language + time << 4) << 4: bits 4-7 hold the 0-10 language code
                // and bits 8-39 the 32-bit Unix time.
                lvalue = LanguageCode();
                lvalue += ((long)ToUnixTime(TimeAtGPSFix)) << 4;
                lvalue <<= 4;

                arBytevalue = BitConverter.GetBytes(lvalue);
                RevertArray(ref arBytevalue);

                // The low 5 bytes (40 bits) encode to 8 characters. The first 6 carry the top 36
                // bits, which are the time followed by the language, so the zero low nibble is
                // dropped.
                svalue = Convert.ToBase64String(arBytevalue, 3, 5);
                strRetVal += svalue.Substring(0, 6);

                // Rounded to the nearest unit, e.g. 1234.6 becomes 1235. Only the low 3 bytes are
                // sent as 4 characters, so values above 16777215 wrap.
                lvalue = (long)(OdometerAtGPSFix + 0.5);
                arBytevalue = BitConverter.GetBytes(lvalue);
                RevertArray(ref arBytevalue);

                svalue = Convert.ToBase64String(arBytevalue, 5, 3);
                strRetVal += svalue;

                double dMaxInserted;
               

                // Each phone number that is sent reduces the fault block budget by 48 bits.
                int numBits = 0;

                if (DriverPhoneNumber != "" && DriverPhoneNumber != null)
                {
                    // The number must be all digits. A fixed offset is added and the value is
                    // shifted left 2; the low 7 bytes encode to 10 characters, and the first 9
                    // hold the top 54 of those 56 bits.
                    lvalue = long.Parse(DriverPhoneNumber);

                    lvalue += 9007199254740992;
                    lvalue <<= 2;

                    arBytevalue = BitConverter.GetBytes(lvalue);
                    RevertArray(ref arBytevalue);

                    svalue = Convert.ToBase64String(arBytevalue, 1, 7);
                    strRetVal += svalue.Substring(0, 9);
                    numBits += 48;
                }
                else
                {
                    // A single "A" stands for six zero bits and marks the number as absent.
                    strRetVal += "A";
                }
                if (OwnerPhoneNumber !="" && OwnerPhoneNumber != null)
                {
                    lvalue = long.Parse(OwnerPhoneNumber);

                    lvalue += 9007199254740992;
                    lvalue <<= 2;

                    arBytevalue = BitConverter.GetBytes(lvalue);
                    RevertArray(ref arBytevalue);

                    svalue = Convert.ToBase64String(arBytevalue, 1, 7);
                    strRetVal += svalue.Substring(0, 9);
                    numBits += 48;
                }
                else
                {
                    strRetVal += "A";
                }
               
					// Fault block budget in bits: 768, 720 or 672, depending on how many phone
					// numbers were sent.
					dMaxInserted = 768 - numBits;

				// Same 24-bit, 4-character encoding as the GPS-fix odometer, here for the current
				// odometer.
				lvalue = (long)(Odometer + 0.5);
				arBytevalue = BitConverter.GetBytes(lvalue);
				RevertArray(ref arBytevalue);

				svalue = Convert.ToBase64String(arBytevalue, 5, 3);
				strRetVal += svalue;

				
                // The next record starts 8 - iShift bits into byte DataBytesInserted. Each record
                // is a whole number of bytes plus 2 bits (114 = 14*8+2, 82 = 10*8+2), so iShift
                // drops by 2 per record. After four records the partial byte is full and the
                // position moves to the next byte.
                int iShift=8;

                // This is DM1Table itself, so the table is left in this descending order.
                List<DM1Record> DM1Sorted = GetDm1Sorted();
				// Buffer sizes are 98, 92 or 86 bytes for the three budgets, leaving room for the
				// spill of the shifted writes.
				arBytevalue = new byte[(int)(dMaxInserted/8+2)];
                // Becomes false once the following record has been chosen to go without its
                // timestamp; that record is then the last one.
                bool bInserted = true;
                int iCount=0;
                bool bCheckLast = true;
                foreach (DM1Record rec in DM1Sorted)
                {
                    iCount++;
                    // The final record in the list is never checked and never gets the
                    // continuation bit.
                    if (iCount == DM1Sorted.Count)
                    {
                        bCheckLast = false;
                    }
                    else
                    {
                        LogManager.WriteLine("[DM1CollectionAndinfo::SMSToSend] Check space for another DM1. TotalDM1:" + DM1Sorted.Count + " current index:" + iCount);
                        if (!bInserted)
                        {
                            bCheckLast = false;
                        }
                        else
                        {
                            // Estimated bits if both this record and the next are sent: bytes
                            // filled so far, rounded up, plus 114 for each record with a timestamp
                            // or 82 for each without.
                            iDataBytesInserted = (DataBytesInserted + 1) * 8;

                            if (FormatDateToXML(rec.DateTimeAtLastOccurence) != "00000000000000")
                                iDataBytesInserted += 114;
                            else
                                iDataBytesInserted += 82;

                            if (FormatDateToXML(DM1Sorted[DM1Sorted.IndexOf(rec) + 1].DateTimeAtLastOccurence) != "00000000000000")
                                iDataBytesInserted += 114;
                            else
                                iDataBytesInserted += 82;

                            if (iDataBytesInserted > dMaxInserted)
                                bCheckLast = false;
                            else
                                bCheckLast = true;

                            if (!bCheckLast)
                            {
                                // An overflow under 32 bits, the width of a timestamp, is absorbed
                                // by dropping the next record's date. For example, 560 bits used
                                // plus two timestamped records gives 788, which is 20 over 768,
                                // while 560+114+82 = 756 fits. The current record then keeps its
                                // continuation bit.
                                if (iDataBytesInserted - dMaxInserted < 32 
                                        && FormatDateToXML(DM1Sorted[DM1Sorted.IndexOf(rec) + 1].DateTimeAtLastOccurence) != "00000000000000")
                                {
                                    LogManager.WriteLine("[DM1CollectionAndinfo::SMSToSend] Remove LAst DateTime");
                                    bInserted = false;
                                    bCheckLast = true;
                                }
                            }
                        }
                    }
                   
                    // bAddLastDateTime asks getBytesOfDM1 for the timestamp and comes back true
                    // only if one was written. That result picks whether 15 or 11 bytes are
                    // merged.
                    if (!bCheckLast)
                        bAddLastDateTime = bInserted;
                    else
                        bAddLastDateTime = true;

                    tempBytearray = getBytesOfDM1(rec, ref bAddLastDateTime, bCheckLast);
					if(bAddLastDateTime)
					{
						// Each source byte is split across two buffer bytes: its high bits go into
						// the current byte and its low bits into the next. Only 14 whole bytes are
						// advanced, because the last 2 bits share their byte with the following
						// record.
						for (j = 0; j < 15; j++)
						{
							arBytevalue[DataBytesInserted + j] += (byte)(tempBytearray[j] >> (8 - iShift));
							arBytevalue[DataBytesInserted + j + 1] += (byte)(tempBytearray[j] << iShift);
						}
						DataBytesInserted += 14;
					}
					else
					{
						for (j = 0; j < 11; j++)
						{
							arBytevalue[DataBytesInserted + j] += (byte)(tempBytearray[j] >> (8 - iShift));
							arBytevalue[DataBytesInserted + j + 1] += (byte)(tempBytearray[j] << iShift);
						}
						DataBytesInserted += 10;
					}

                    iShift -= 2;
                   

                    // After the last record the loop stops before the alignment step; the
                    // increment below then counts the partly or fully used byte.
                    if (!bCheckLast)
                        break;
                    if (iShift == 0)
                    {
                        iShift = 8;
                        DataBytesInserted++;
                    }
                    LogManager.WriteLine("[DM1CollectionAndinfo::SMSToSend] Dm1Inserted END ");
                }
              
                // Counts the byte holding the final bits. An empty table sends one zero byte,
                // which becomes "AA" after trimming.
                DataBytesInserted++;
                svalue = Convert.ToBase64String(arBytevalue, 0, DataBytesInserted);
                svalue = svalue.Trim(new char[] { '=' });
                strRetVal += svalue;

                LogManager.WriteLine("[DM1CollectionAndinfo::SMSToSend] SMS text: " + strRetVal);
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[DM1CollectionAndinfo::SMSToSend] Exception name: " + ex.Message + " ByteCount: " + DataBytesInserted);
            }
            return strRetVal;
        }

        /// <summary>
        /// Reverses the array in place; the middle element of an odd-length array stays where it
        /// is.
        /// </summary>
        private void RevertArray(ref byte[] byArr)
        {
            int len = byArr.Length;
            byte val;
            for (int i = 0; i < len / 2; i++)
            {
                val = byArr[i];
                byArr[i] = byArr[len - i - 1];
                byArr[len - i - 1] = val;
            }
        }

        /// <summary>
        /// Returns DM1Table itself, not a new list, sorted by DM1Record's own ordering and then
        /// reversed.
        /// </summary>
        private List<DM1Record> GetDm1Sorted()
        {
            List<DM1Record> dm1Temp = DM1Table;
            dm1Temp.Sort();
            dm1Temp.Reverse();
            return dm1Temp;
        }

        /// <summary>
        /// Encodes one record into the leading bits of a 16-byte array, most significant first:
        /// 8-bit ECU address, 19-bit SPN, 5-bit FMI, active bit, 16-bit occurrence counter, 7-bit
        /// OC, a timestamp-present bit, an optional 32-bit Unix time, a 24-bit odometer and a
        /// continuation bit. That totals 114 bits with a timestamp and 82 without.
        /// </summary>
        private byte[] getBytesOfDM1(DM1Record rec, ref bool IsDateTimePresent, bool IsAnotherRecord)
        {
            LogManager.WriteLine("[DM1CollectionAndinfo::getBytesOfDM1] Get DM1 Encoded AnotherRecord:" + IsAnotherRecord);

            byte[] arByteDM1 = new byte[16];

            int iVal,i;

            arByteDM1[0] = rec.ECUAddress;
            // SPN bits 18-11 go in byte 1 and bits 10-3 in byte 2; bits 2-0 go in the top of byte
            // 3, above the 5-bit FMI. For example, SPN 100 gives bytes 0, 12 and 128 before FMI is
            // added.
            arByteDM1[1] = (byte)(rec.SPN >> 11);
            arByteDM1[2] = (byte)(rec.SPN >> 3);
            arByteDM1[3] = (byte)(rec.SPN << 5);
            arByteDM1[3] = (byte)(arByteDM1[3] + rec.FMI);

                if (rec.StillActive)
                    arByteDM1[4] = 128;
                else
                    arByteDM1[4] = 0;

            // Counter bits 15-9 go under the active bit in byte 4, bits 8-1 in byte 5, and bit 0
            // at the top of byte 6 above the 7-bit OC. For example, a count of 3 gives 0, 1 and
            // 128.
            arByteDM1[4] += (byte)(rec.OccurrenceCounter >> 9);
            arByteDM1[5] = (byte)(rec.OccurrenceCounter >> 1);
            arByteDM1[6] = (byte)(rec.OccurrenceCounter << 7);
            arByteDM1[6] += (byte)(rec.OCatLastoccurrence & 0x7F);

            int iDurationByte = 7;

            // The flag sets the top bit of byte 7, and the time follows shifted one bit right
            // across bytes 7-11. A zero-string date or a false request leaves the flag clear and
            // the time out.
            if ((FormatDateToXML(rec.DateTimeAtLastOccurence) != "00000000000000") && IsDateTimePresent)
            {
                arByteDM1[iDurationByte] = 128;
                iVal = ToUnixTime(rec.DateTimeAtLastOccurence);
                byte[] arByteTemp = BitConverter.GetBytes(iVal);

                RevertArray(ref arByteTemp);

                for (i = 0; i < 4; i++)
                {
                    arByteDM1[iDurationByte + i] += (byte)(arByteTemp[i] >> 1);
                    arByteDM1[iDurationByte + i + 1] += (byte)(arByteTemp[i] << 7);
                }
                iDurationByte = 11;
                IsDateTimePresent = true;
            }
            else
            {
                IsDateTimePresent = false;
            }

            // Rounded to whole units; only the low 24 bits are written, shifted one bit right,
            // starting at bit 6 of byte 11 or of byte 7.
            iVal = (int)(rec.ODometerAtLastOccurence + 0.5);

            byte[] arByteTemp1 = BitConverter.GetBytes(iVal);

            RevertArray(ref arByteTemp1);

            for (i = 0; i < 3; i++)
            {
                arByteDM1[iDurationByte + i] += (byte)(arByteTemp1[i + 1] >> 1);
                arByteDM1[iDurationByte + i + 1] += (byte)(arByteTemp1[i + 1] << 7);
            }

            
                
            // The continuation bit sits right after the odometer, at bit 6 of byte 14 or of byte
            // 10.
            if (IsAnotherRecord)
            {
                arByteDM1[iDurationByte + 3] += 64;
            }

            LogManager.WriteLine("[DM1CollectionAndinfo::getBytesOfDM1]End!!! DateTimePresent:" + IsDateTimePresent);

            return arByteDM1;
        }

        /// <summary>
        /// Overwrites the file with one DM1Record.ToString() line per record. Errors are logged,
        /// and the writer is closed if it was opened.
        /// </summary>
        public void SaveDM1Table()
        {
            LogManager.WriteLine("[DM1Collector::SaveDm1Table] Saving DM1 TAble ");
            TextWriter tw = null;
            try
            {
                tw =new StreamWriter("\\" + ApplicationName + "\\" + FILE_NAME_DM1_TABLE);
                foreach (DM1Record rec in DM1Table)
                {
                    tw.WriteLine(rec.ToString());
                }
                tw.Close();
            }
                catch (Exception ex)
            {
                if(tw!=null)
                    tw.Close();
                LogManager.WriteLine("[DM1Collector::SaveDm1Table]Error on Save Dm1 Table: " + ex.Message);

            }
            
        }

        /// <summary>
        /// Clears the in-memory table first, so it is empty even if deleting the file then fails.
        /// </summary>
        public void DeleteDM1Table()
        {
            try
            {
                DM1Table.Clear();
                System.IO.File.Delete("\\" + ApplicationName + "\\" + FILE_NAME_DM1_TABLE);
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[DM1Collector::DeleteDM1Table]Error on delete Dm1 Table: " + ex.Message);

            }
        }

     /// <summary>
     /// Appends one DM1Record.Parse result per line without clearing DM1Table first. A line that
     /// fails to parse stops reading, and the records added before it are kept.
     /// </summary>
     public   void LoadDM1Table()
        {
            System.IO.TextReader tr=null;
            DM1Record rec;
            string strRecord;
            try
            {
                tr = new System.IO.StreamReader("\\" + ApplicationName + "\\" + FILE_NAME_DM1_TABLE);
                 while ((strRecord = tr.ReadLine()) != null)
                {
                    rec = DM1Record.Parse(strRecord);
                    DM1Table.Add(rec);
                }
                tr.Close();
            }
            catch (Exception ex)
            {
                if(tr!=null)
                    tr.Close();
                LogManager.WriteLine("[DM1Collector::LoadDM1Table]Error on Load Dm1 Table: " + ex.Message);
            }
        }
     #endregion

        #region Static methods

        /// <summary>
        /// Formats as yyyyMMddHHmmss. Any year of 1900 or earlier, including default and
        /// FILETIME-zero values, returns the 14-zero sentinel.
        /// </summary>
        static public string FormatDateToXML(DateTime tempDT)
        {
            
            if (tempDT.Year > 1900)
            {
				string strFormatDateTime="{0}{1}{2}{3}{4}{5}";
				return string.Format(strFormatDateTime,
                        tempDT.Year.ToString("0000"),
                        tempDT.Month.ToString("00"),
                        tempDT.Day.ToString("00"),
                        tempDT.Hour.ToString("00"),
                        tempDT.Minute.ToString("00"),
                        tempDT.Second.ToString("00"));
						
            }
            else

              return "00000000000000";
        }
        /// <summary>
        /// Reverses FormatDateToXML. The sentinel becomes the FILETIME zero point, whose year is
        /// below 1900, so formatting it again gives the sentinel back.
        /// </summary>
        static public DateTime ReadDTFromXML(string strDT)
        {
            DateTime retVal;
            if (strDT != "00000000000000")
            {
                retVal = new DateTime(int.Parse(strDT.Substring(0, 4)),
                            int.Parse(strDT.Substring(4, 2)),
                            int.Parse(strDT.Substring(6, 2)),
                            int.Parse(strDT.Substring(8, 2)),
                            int.Parse(strDT.Substring(10, 2)),
                            int.Parse(strDT.Substring(12, 2)));
            }
            else
                retVal = DateTime.FromFileTimeUtc(0);

            return retVal;



        }
       /// <summary>
       /// Counts table records belonging to one ECU address.
       /// </summary>
       private int CountDM1(byte IDEcu)
        {
            int retVal = 0;
            foreach (DM1Record rec in DM1Table)
            {
                if (rec.ECUAddress == IDEcu)
                    retVal++;
            }
            return retVal;
        }
        /// <summary>
        /// Merges one ECU's current fault list into the table and returns true if any record was
        /// added or changed. Faults that are listed but inactive are reactivated, unknown ones are
        /// appended, and known ones for this ECU that are missing from the list are marked
        /// inactive.
        /// </summary>
        public bool AddDM1(DM1DataStruct DM1Data)
        {
          lock (FilterLock)
          {
            bool AddRetVal = false;
            DM1Record dm1NEW;
            bool bFound;
            int iNumAct = CountDM1(DM1Data.ECU_ID);
            int iNumNow=0;
            foreach (DM1ECUFaultStruct rec in DM1Data.ErrorList)
            {
                bFound = false;
                for (int i = 0; i < DM1Table.Count; i++)
                {
                    DM1Record dm1Temp = DM1Table[i];
                    // A fault matches on ECU address, SPN (sent as DTC) and FMI.
                    if ((DM1Table[i].ECUAddress == DM1Data.ECU_ID) && (rec.DTC == DM1Table[i].SPN) && (rec.FMI == DM1Table[i].FMI))
                    {
                        // Only an inactive match is updated and counted as a new occurrence; an
                        // already active one just counts as seen.
                        if (!(DM1Table[i].StillActive))
                        {
                            dm1Temp.StillActive = true;
                            dm1Temp.ODometerAtLastOccurence = DM1Collector.BestOdometer;
                            dm1Temp.OCatLastoccurrence = rec.OC;
                            dm1Temp.OccurrenceCounter++;
                            // Elapsed is one more than the largest in the table, so it orders
                            // records by their latest change.
                            dm1Temp.Elapsed = CurrentElapsed + 1;

                            // With no known time source, FromFileTime(0) gives a year below 1900,
                            // so the date is treated as unset everywhere.
                            if (BRARITIA.Utils.C3DateTime.Instance.DateTimeSource != hDateTimeSource.UNKNOWN)
                                dm1Temp.DateTimeAtLastOccurence = DateTime.FromFileTime(BRARITIA.Utils.C3DateTime.Instance.CurrentUTCTime);
                            else
                                dm1Temp.DateTimeAtLastOccurence = DateTime.FromFileTime(0);


                            dm1Temp.EngineSpeed = DM1Collector.EngineSpeed;
                            dm1Temp.EngineCoolantTemperature = DM1Collector.EngineCoolantTemperature;
                            dm1Temp.EngineOilTemperature = DM1Collector.EngineOilTemperature;
                            dm1Temp.EngineTorque = DM1Collector.EngineTorque;
                            // Records are value types, so the changed copy must be written back
                            // into the list.
                            DM1Table[i] = dm1Temp;

                            DM1StatusChanged(dm1Temp);
                            AddRetVal = true;
                        }


                        iNumNow++;
                        bFound = true;
                        break;
                    }
                }
                if (!bFound)
                {
                    dm1NEW.ECUAddress = DM1Data.ECU_ID;
                    dm1NEW.FMI = rec.FMI;
                    dm1NEW.SPN = rec.DTC;
                    dm1NEW.CM = rec.CM;
                    dm1NEW.OCatLastoccurrence = rec.OC;
                    dm1NEW.OccurrenceCounter = 1;
                    // The ID is the table size before the add, so IDs follow insertion order.
                    dm1NEW.ID = DM1Table.Count;
                    dm1NEW.ODometerAtLastOccurence = DM1Collector.BestOdometer;
                    dm1NEW.StillActive = true;
                    if (BRARITIA.Utils.C3DateTime.Instance.DateTimeSource != hDateTimeSource.UNKNOWN)
                        dm1NEW.DateTimeAtLastOccurence = DateTime.FromFileTime(BRARITIA.Utils.C3DateTime.Instance.CurrentUTCTime);
                    else
                        dm1NEW.DateTimeAtLastOccurence = DateTime.FromFileTime(0);
                    dm1NEW.Elapsed = CurrentElapsed + 1;
                    dm1NEW.EngineSpeed = DM1Collector.EngineSpeed;
                    dm1NEW.EngineCoolantTemperature = DM1Collector.EngineCoolantTemperature;
                    dm1NEW.EngineOilTemperature = DM1Collector.EngineOilTemperature;
                    dm1NEW.EngineTorque = DM1Collector.EngineTorque;

                    DM1Table.Add(dm1NEW);

                    DM1StatusChanged(dm1NEW);
                    AddRetVal = true;
                }
            }
            // If fewer known faults were seen than this ECU had before, some have gone away; each
            // of this ECU's records missing from the list is marked inactive.
            if (iNumNow < iNumAct)
            {
                for (int i = 0; i < DM1Table.Count; i++)
                {
                    
                        if (DM1Table[i].ECUAddress == DM1Data.ECU_ID)
                        {
                            bFound = false;
                            foreach (DM1ECUFaultStruct rec in DM1Data.ErrorList)
                            {
                                if ((rec.DTC == DM1Table[i].SPN) && (rec.FMI == DM1Table[i].FMI))
                                {
                                    bFound = true;
                                    break;

                                }
                            }
                            if (!bFound)
                            {

                                DM1Record dm1Temp = DM1Table[i];
                                dm1Temp.StillActive = false;
                                dm1Temp.Elapsed = CurrentElapsed + 1;
                                DM1Table[i] = dm1Temp;

                                DM1StatusChanged(dm1Temp);
                                AddRetVal = true;
                            }
                        }
                    }
                }
          
            return AddRetVal;
          }
        }

        /// <summary>
        /// Largest Elapsed in the table, or 0 when it is empty.
        /// </summary>
        private uint CurrentElapsed
        {
            get
            {
                uint val = 0;
                foreach (DM1Record rec in DM1Table)
                {
                    if (rec.Elapsed > val)
                        val = rec.Elapsed;
                }
                return val;
            }
        }

        /// <summary>
        /// Fills the header fields used by XmlToSend and SMSTosend. Language is the two-letter code
        /// of the current UI culture. Always returns true.
        /// </summary>
        public bool FinalizeXML(string eventType, string driverPhoneNumber,string ownerPhoneNumber, double LastOdometer)
        {
            DeviceId = BRARITIA.Utils.ModemManager.DeviceID;

            EventType = eventType; 

            GMT = DateTime.FromFileTime(BRARITIA.Utils.C3DateTime.Instance.CurrentUTCTime);

            Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; 
            
            Odometer = LastOdometer; 
            DriverPhoneNumber = driverPhoneNumber;
            OwnerPhoneNumber = ownerPhoneNumber;

            return true;
            

        }

        /// <summary>
        /// One-shot appear-timer callback. If the matching filter entry is still active with its
        /// timer flag set, it saves the table and drops the entry. In every case the timer is
        /// disposed and the count lowered.
        /// </summary>
        public void TimerAppearElapsed(object Dm1Info)
        {
          lock (FilterLock)
          {
            DM1InfoForFiltering fltinfo = (DM1InfoForFiltering)Dm1Info;
            foreach (DM1InfoForFiltering info in DM1ArrayToFilter)
            {
                if (info.ECUAddress == fltinfo.ECUAddress &&
                    info.FMI == fltinfo.FMI &&
                    info.SPN == fltinfo.SPN&&
                    info.StillActive&&info.TimerAppearActive)
                {
                    LogManager.WriteLine("[TimerAppearElapsed] Save table");

                    SaveDM1Table();
                    
                    DM1ArrayToFilter.Remove(info);
                    break;
                }
            }

            ReleaseAppearTimer(Dm1Info);
            TimerCount--;
          }
        }

        /// <summary>
        /// Matches by reference on the boxed state object, which is the same object the timer hands
        /// to its callback.
        /// </summary>
        private void ReleaseAppearTimer(object state)
        {
            for (int k = 0; k < AppearTimerStates.Count; k++)
            {
                if (Object.ReferenceEquals(AppearTimerStates[k], state))
                {
                    AppearTimers[k].Dispose();
                    AppearTimers.RemoveAt(k);
                    AppearTimerStates.RemoveAt(k);
                    break;
                }
            }
        }

       /// <summary>
       /// Decides when a changed record triggers a save. A fault with no filter entry saves at once
       /// and, if it went inactive, starts tracking. A tracked fault that reappears after
       /// TIME_OUT_DISAPPEAR saves and stops being tracked. One that reappears sooner waits for an
       /// appear timer, or for a later call if no timer can start.
       /// </summary>
       public void DM1StatusChanged (DM1Record rec)
           
        {
          lock (FilterLock)
          {
            bool DM1Found = false;
            for (int i = 0; i < DM1ArrayToFilter.Count; i++)
            {
                if (DM1ArrayToFilter[i].ECUAddress == rec.ECUAddress && DM1ArrayToFilter[i].SPN == rec.SPN &&
                    DM1ArrayToFilter[i].FMI == rec.FMI)
                {
                    if (rec.StillActive)
                    {
                        // The tick count is the time since the fault was last seen going away.
                        if (Math.Abs(Environment.TickCount - DM1ArrayToFilter[i].Timer) > DiagnosticParameters.TIME_OUT_DISAPPEAR)
                        {
                            LogManager.WriteLine("[DM1Collector::DM1StatusChanged] Save table");

                            SaveDM1Table();
                            DM1ArrayToFilter.Remove(DM1ArrayToFilter[i]);
                        }
                        else
                        {
                            

                            // If a timer is already pending or the cap has been reached, nothing
                            // is saved now.
                            if (TimerCount < DiagnosticParameters.MAX_TIMER_COUNT && !DM1ArrayToFilter[i].TimerAppearActive)
                            {

                                DM1InfoForFiltering info = DM1ArrayToFilter[i];
                                info.StillActive = rec.StillActive;
                                info.Timer = Environment.TickCount;
                                info.TimerAppearActive = true;
                                DM1ArrayToFilter[i] = info;

                                System.Threading.TimerCallback timCb = new System.Threading.TimerCallback(TimerAppearElapsed);
                                TimerCount++;
                                // The struct is boxed once, and the same box is given to the timer
                                // and stored for ReleaseAppearTimer.
                                object timState = DM1ArrayToFilter[i];
                                System.Threading.Timer timAppear = new System.Threading.Timer(timCb, timState, DiagnosticParameters.TIME_OUT_APPEAR, -1);
                                AppearTimers.Add(timAppear);
                                AppearTimerStates.Add(timState);
                            }
                        }
                    }
                    else
                    {
                        // Going inactive again restarts the clock and clears the timer flag. A
                        // pending timer then finds no active entry and saves nothing.
                        DM1InfoForFiltering info = DM1ArrayToFilter[i];
                        info.StillActive = rec.StillActive;
                        info.Timer = Environment.TickCount;
                        info.TimerAppearActive = false;
                        DM1ArrayToFilter[i] = info;
                    }
                    DM1Found = true;
                    break;
                }
            }
            if (!DM1Found)
            {
                LogManager.WriteLine("[DM1StatusChanged]New DM1 Save table");

                SaveDM1Table();
                if (!rec.StillActive)
                {
                    DM1InfoForFiltering info;
                    info.ECUAddress = rec.ECUAddress;
                    info.SPN = rec.SPN;
                    info.FMI = rec.FMI;
                    info.StillActive = rec.StillActive;
                    info.Timer = Environment.TickCount;
                    info.TimerAppearActive = false;
                    DM1ArrayToFilter.Add(info);
                }
            }
          }
        }
        /// <summary>
        /// Whole seconds since the Unix epoch, truncated toward zero and ignoring DateTime.Kind.
        /// Times before the epoch give negative values.
        /// </summary>
        static private int ToUnixTime(DateTime dt)
        {

            TimeSpan ts = dt - new DateTime(1970, 1, 1, 0, 0, 0);
            int unixTime = (int)ts.TotalSeconds;
            return unixTime;
        }

       /// <summary>
       /// Maps the UI language to 0-9, and any other language to 10; every result fits the 4-bit
       /// field in SMSTosend.
       /// </summary>
       static private byte LanguageCode()
        {
            string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

            language = language.ToLower();

            if (language == "it")
                return 0;
            if (language == "en")
                return 1;
            if (language == "de")
                return 2;
            if (language == "es")
                return 3;
            if (language == "fr")
                return 4;
            if (language == "nl")
                return 5;
            if (language == "pl")
                return 6;
            if (language == "pt")
                return 7;
            if (language == "cs")
                return 8;
            if (language == "sk")
                return 9;

            return 10;
        }
        #endregion

    }
}
