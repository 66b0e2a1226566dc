/*
 * Keeps the latest DM1 record per ECU address in a static dictionary, stamping each new or changed
 * record with the current UTC time and GPS position before storing it. The same dictionary is
 * serialised into an FCCP XML document holding a dm1-set element, saved to and loaded from a fixed
 * backup file, and the file can be deleted. The static constructor sets the path and creates the
 * dictionary; Init and LoadDataFromFile replace it with an empty one, so records held before a
 * load are dropped. Reads and writes of the dictionary lock on the dictionary object itself.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Globalization;

using System.Xml;
using System.IO;


using Fenvilia.Convergence.Logging;

namespace POTRApp
{
	public static class DM1Data
	{
		/// <summary>
		/// Keyed by ECU_ID, so a later record for the same ECU replaces the earlier one.
		/// </summary>
		private static Dictionary<byte, DM1DataStruct> dm1DataDictionary;

		private static string DefaultDM1BackupFile = null;

		/// <summary>
		/// Runs before the first use of any member, so the path and the dictionary exist before
		/// AddDM1 or a load.
		/// </summary>
		static DM1Data()
		{
			DefaultDM1BackupFile = @"\POTR\DM1Data.xml";
			Init();
		}

		public static void Init()
		{
			dm1DataDictionary = new Dictionary<byte, DM1DataStruct>();
		}

		/// <summary>
		/// Returns true when dm1 is stored, either because its ECU is new or because it differs
		/// from the stored record under DM1DataStruct's own != operator. Returns false for an
		/// unchanged record, or when CurrentUTCTime is 0, in which case nothing is stored.
		/// </summary>
		public static bool AddDM1(DM1DataStruct dm1)
		{
			bool isNewData = false;

			lock (dm1DataDictionary)
			{
				DM1DataStruct pValue;

				if (dm1DataDictionary.TryGetValue(dm1.ECU_ID, out pValue))
				{
					// T self Comparison Operator has been redefined!
					if (pValue != dm1)
					{
						// Set before the time check, but the zero-time return below bypasses it
						// and yields false.
						isNewData = true;
                        C3DateTime tmpC3DateTime2 = C3DateTime.Instance;
                        GpsDataStruct actualGPSPosition3 = tmpC3DateTime2.ActualGPSPosition;

                        if (tmpC3DateTime2.CurrentUTCTime == 0)
                        {
                            // Returning here leaves the lock statement, which releases the lock;
                            // the old record for this ECU stays as it was.
                            LogManager.WriteLine("[DM1Data.AddDM1] Wrong CurrentUTCTime: cannot add DM1!");

                            return false;
                        }
                        string strInfoTime3 = XMLApplicationProtocol.Instance.FormatDateToSend(tmpC3DateTime2.CurrentUTCTime);

                        // Invariant culture keeps a dot as the decimal separator whatever the
                        // device locale, so 45.5 is never written as 45,5.
                        string strLatitude = actualGPSPosition3.Latitude.ToString(CultureInfo.InvariantCulture);

                        string strLongitude = actualGPSPosition3.Longitude.ToString(CultureInfo.InvariantCulture);

                        string strQuality = actualGPSPosition3.Quality.ToString();

						dm1.GMT = strInfoTime3;
						dm1.X = strLatitude;
						dm1.Y = strLongitude;
						dm1.GPS = strQuality;

						// Overwrites the previous record for this ECU with the stamped one.
						dm1DataDictionary[dm1.ECU_ID] = dm1;

						#region Debug
						// Logs the ECU's fault count, then each fault's fields in hex.
						LogManager.WriteLine("[DM1Data::AddDM1] ECU " + dm1.ECU_ID + " has now " + dm1.ErrorList.Count + " fault(s).");
						foreach (DM1ECUFaultStruct eFault in dm1.ErrorList)
						{
							LogManager.WriteLine("[DM1Data::AddDM1]     SPN: 0x" + eFault.DTC.ToString("X") + " - FMI: 0x" + eFault.FMI.ToString("X")
								 + " - OC: 0x" + eFault.OC.ToString("X") + " - CM: 0x" + eFault.CM.ToString("X") + ".");
						}
						#endregion
					}
				}
				else
				{
					// First record for this ECU: stamped and stored like a change, but without the
					// fault log.
					isNewData = true;
                    C3DateTime tmpC3DateTime2 = C3DateTime.Instance;
                    GpsDataStruct actualGPSPosition3 = tmpC3DateTime2.ActualGPSPosition;

                    if (tmpC3DateTime2.CurrentUTCTime == 0)
                    {
                        LogManager.WriteLine("[DM1Data.AddDM1] Wrong CurrentUTCTime: cannot add DM1!");

                        return false;
                    }
                    string strInfoTime3 = XMLApplicationProtocol.Instance.FormatDateToSend(tmpC3DateTime2.CurrentUTCTime);

					string strLatitude = actualGPSPosition3.Latitude.ToString(CultureInfo.InvariantCulture);

					string strLongitude = actualGPSPosition3.Longitude.ToString(CultureInfo.InvariantCulture);

					string strQuality = actualGPSPosition3.Quality.ToString();

					dm1.GMT = strInfoTime3;
					dm1.X = strLatitude;
					dm1.Y = strLongitude;
					dm1.GPS = strQuality;

					dm1DataDictionary[dm1.ECU_ID] = dm1;
				}
			}

			return isNewData;
		}

		/// <summary>
		/// Builds the whole FCCP document in memory and returns it as a string, or null if any step
		/// throws, after logging the message. Records are written under the dictionary lock, one
		/// WriteXml call per ECU.
		/// </summary>
		public static string GetSerializedXMLData(bool oneLineFormat)
		{
			string stringSerializedData = null;

			try
			{
				Activation tmpActivation = Activation.Instance;

				StringBuilder stringBuilder = new StringBuilder();
				XmlWriterSettings xmlSettings = new XmlWriterSettings();
				if (oneLineFormat)
					xmlSettings.NewLineHandling = NewLineHandling.None;
				else
				{
					xmlSettings.Indent = false;
					xmlSettings.IndentChars = "    ";
				}
				xmlSettings.Encoding = Encoding.UTF8;

				using (XmlWriter xmlWriter = XmlWriter.Create(stringBuilder, xmlSettings))
				{
					// Document
					xmlWriter.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");

					// The root element carries the protocol version, the modem device id and the
					// software version from Activation.
					xmlWriter.WriteStartElement("FCCP");
					xmlWriter.WriteAttributeString("ver", "1.0");
					xmlWriter.WriteAttributeString("deviceId", ModemManager.DeviceID);
					xmlWriter.WriteAttributeString("swVer", tmpActivation.SWVerInfo);

					// DM1 data
					xmlWriter.WriteStartElement("dm1-set");

					lock (dm1DataDictionary)
					{
						foreach (KeyValuePair<byte, DM1DataStruct> valuePair in dm1DataDictionary)
							valuePair.Value.WriteXml(xmlWriter);
					}

					xmlWriter.WriteEndElement();

					xmlWriter.WriteEndElement();
					// Flush and Close run before reading stringBuilder so that the closing tags
					// are already in the text.
					xmlWriter.Flush();
					xmlWriter.Close();

					stringSerializedData = stringBuilder.ToString();
				}
			}
			catch (Exception excDM1Manager)
			{
				LogManager.WriteLine(string.Format("[DM1Manager::GetSerializedXMLData] Unable to serialize data: {0}", excDM1Manager.Message));
			}

			return stringSerializedData;
		}

		/// <summary>
		/// Empties the dictionary, then reads each dm1 element after the first dm1-set tag and
		/// stores it by ECU_ID, so a repeated address keeps the last one read. Any exception, such
		/// as a missing file or an address of 300 failing byte.Parse, is logged and returns false.
		/// </summary>
		public static bool LoadDataFromFile()
		{
			bool bResult = true;

			Init();
			try
			{
				using (XmlTextReader xmlReader = new XmlTextReader(DefaultDM1BackupFile))
				{
					// A null XmlResolver stops the reader from fetching external resources such as
					// DTDs.
					xmlReader.XmlResolver = null;

					XmlReaderSettings xmlSettings = new XmlReaderSettings();
					xmlSettings.ValidationType = ValidationType.None;

					XmlReader xmlSourceXML = XmlReader.Create(xmlReader, xmlSettings);
					// If there is no dm1-set, the reader ends at end of file, the loop never runs,
					// and the load returns true with an empty dictionary.
					xmlSourceXML.ReadToFollowing("dm1-set");

					while (xmlSourceXML.Read())
					{
						switch (xmlSourceXML.NodeType)
						{
							case XmlNodeType.Element:
								if (xmlSourceXML.Name == "dm1")
								{
									// The address attribute becomes the ECU key; a missing or
									// non-byte value throws and fails the whole load.
									byte tmpId = byte.Parse(xmlSourceXML.GetAttribute("address"));
									string strValue;
                                    strValue = xmlSourceXML.GetAttribute("gmt");
                                    string strEventalCurrentTime = strValue;

									strValue = xmlSourceXML.GetAttribute("x");
									string strEventPositionLatitude = strValue;

									strValue = xmlSourceXML.GetAttribute("y");
									string strEventPositionLongitude = strValue;

									strValue = xmlSourceXML.GetAttribute("gps");
									string strEventPositionQuality = strValue;

									DM1DataStruct dm1Struct = new DM1DataStruct(tmpId);
                                    dm1Struct.GMT = strEventalCurrentTime;
                                    dm1Struct.X = strEventPositionLatitude;
                                    dm1Struct.Y = strEventPositionLongitude;
                                    dm1Struct.GPS = strEventPositionQuality;
									// Attributes are copied before ReadXml, which gets the reader
									// still on the dm1 element; an empty element has no children
									// to read.
									if (xmlSourceXML.IsEmptyElement == false)
										dm1Struct.ReadXml(xmlSourceXML);

									// To add struct to list
									lock (dm1DataDictionary) { dm1DataDictionary[dm1Struct.ECU_ID] = dm1Struct; }
								}
								break;
							default: break;
						}
					}

					xmlSourceXML.Close();
				}
			}
			catch (Exception exc)
			{
				LogManager.WriteLine(string.Format("Error loading and parsing source XML file: {0}", exc.Message));
				bResult = false;
				// Init runs again so that records parsed before the failure are discarded rather
				// than kept as a partial load.
				Init();
			}

			return bResult;
		}

		/// <summary>
		/// Overwrites the backup file with the one-line serialisation. If serialisation returns
		/// null, Write emits nothing, so the file is left empty and true is still returned.
		/// </summary>
		public static bool SaveDataIntoFile()
		{
			bool bResult = true;

			try
			{
				using (TextWriter tw = new StreamWriter(DefaultDM1BackupFile, false, Encoding.UTF8))
				{
					tw.Write(GetSerializedXMLData(true));
					tw.Flush();
					tw.Close();
				}
			}
			catch (Exception exc)
			{
				LogManager.WriteLine(string.Format("Unable to save to file: {0}", exc.Message));
				bResult = false;
			}

			return bResult;
		}

		public static bool ClearDataFile()
		{
			bool bResult = true;

			try
			{
				// File.Delete does not throw for a missing file, so that case returns true; errors
				// such as denied access return false.
				System.IO.File.Delete(DefaultDM1BackupFile);
			}
			catch (Exception exc)
			{
                LogManager.WriteLine(string.Format("Unable to delete file: {0}", exc.Message));
				bResult = false;
			}

			return bResult;
		}
	}
}
