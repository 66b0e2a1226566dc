/*
 * Keeps the latest DM1 fault report for each ECU in a shared dictionary keyed by ECU address, and
 * persists the reports as XML in a backup file. AddDM1 stores reports from live callers and from
 * LoadDataFromFile, and stamps each new or changed report with the current UTC time and GPS
 * position. GetSerializedXMLData builds the XML document under the dictionary lock, and
 * SaveDataIntoFile writes it to the path built by the static constructor or ReloadFilePath. Call
 * ReloadFilePath after the backup folder or file settings change, before the next save or load.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Fenvilia.Convergence.Logging;
using System.Text;
using System.Globalization;
using System.IO;
using BRARITIA.Utils;
using POTRApp;

namespace BRARITIA.Diagnostic
{
    public static class DM1Data
    {
        #region DM1 Fields

        /// <summary>
        /// Holds one entry per ECU address, and a newer report for the same address replaces the
        /// previous one. It is also the lock object for every access here, and Init replaces it
        /// with an empty dictionary.
        /// </summary>
        private static Dictionary<byte, DM1DataStruct> dm1DataDictionary;

        // Default file name and path
        private static string DefaultDM1BackupFile = null;

        #endregion

        #region DM1 Constructors

        /// <summary>
        /// Creates the backup folder if it is absent before building the path, so later saves do
        /// not fail on a missing directory, then starts with an empty store.
        /// </summary>
        static DM1Data()
        {
            if (!Directory.Exists("\\"+DiagnosticParameters.DM1BackupFolder)) Directory.CreateDirectory("\\" + DiagnosticParameters.DM1BackupFolder);
            DefaultDM1BackupFile = "\\" + DiagnosticParameters.DM1BackupFolder + "\\" + DiagnosticParameters.DM1BackupFile;

            Init();
        }

        /// <summary>
        /// Drops all stored reports; LoadDataFromFile calls it before reading and again after a
        /// failed read.
        /// </summary>
        public static void Init()
        {
            dm1DataDictionary = new Dictionary<byte, DM1DataStruct>();
        }

        #endregion

        #region Add DM1 to list

        /// <summary>
        /// Returns true when the report is new or differs from the stored one, and false only when
        /// an equal report is already stored. Both zero-UTC-time exits also return true, although
        /// nothing is stored.
        /// </summary>
        public static bool AddDM1(DM1DataStruct dm1)
        {
            bool differentFaultFound = false;

            #region Lock Area
            // The lookup, comparison and store happen under one lock, so two concurrent reports
            // for the same ECU cannot both see the old entry.
            lock (dm1DataDictionary)
            {
                DM1DataStruct dm1Stored;
                if (dm1DataDictionary.TryGetValue(dm1.ECU_ID, out dm1Stored))
                {
                    // An equal report leaves the stored entry, with its original time and
                    // position, untouched.
                    if ((dm1Stored != dm1))
                    {
                        differentFaultFound = true;

                        //Get GPS and UTCTime data
                        C3DateTime date = C3DateTime.Instance;
                        GpsDataStruct actualGPSPosition = new GpsDataStruct();
                        actualGPSPosition = date.ActualGPSPosition;

                        //Format date in 'gmt' format
                        if (date.CurrentUTCTime == 0)
                        {
                            LogManager.WriteLine("[DM1Data.AddDM1] Wrong CurrentUTCTime: cannot add DM1!");
                            return true;
                        }
                        string gmt = FormatDateToSend(date.CurrentUTCTime);

                        // Invariant culture keeps '.' as the decimal separator whatever the device
                        // locale is, so the values read the same in the XML.
                        string x = actualGPSPosition.Latitude.ToString(CultureInfo.InvariantCulture);
                        string y = actualGPSPosition.Longitude.ToString(CultureInfo.InvariantCulture);
                        string gpsQuality = actualGPSPosition.Quality.ToString();

                        dm1.GMT = gmt;
                        dm1.X = x;
                        dm1.Y = y;
                        dm1.GPS = gpsQuality;

                        // The entry is replaced, not merged, so the new report's ErrorList becomes
                        // the ECU's whole fault list.
                        dm1DataDictionary[dm1.ECU_ID] = dm1;
                        LogManager.WriteLine("[DM1Data::AddDM1] ECU " + dm1.ECU_ID + " has now " + dm1.ErrorList.Count + " fault(s).");
                        foreach (DM1ECUFaultStruct fault in dm1.ErrorList)
                        {
                            LogManager.WriteLine("[DM1Data::AddDM1]     SPN: 0x" + fault.DTC.ToString("X") + " - FMI: 0x" + fault.FMI.ToString("X") + " - OC: 0x" + fault.OC.ToString("X") + " - CM: 0x" + fault.CM.ToString("X") + ".");
                        }
                    }
                }

                #region NEW ECU FAULT FOR DM1 STORE
                else
                {
                    //New ECU found
                    differentFaultFound = true;

                    //Get GPS and UTCTime data
                    C3DateTime date = C3DateTime.Instance;
                    GpsDataStruct actualGPSPosition = new GpsDataStruct();
                    actualGPSPosition = date.ActualGPSPosition;

                    //Format date in 'gmt' format
                    string gmt = dm1.GMT;
                    // A report restored from file already carries its gmt, so it is accepted even
                    // while the clock reads zero; only a fresh report with no clock time is
                    // rejected.
                    if ((date.CurrentUTCTime == 0) && (string.IsNullOrEmpty(gmt)))
                    {
                        LogManager.WriteLine("[DM1Data.AddDM1] Wrong CurrentUTCTime: cannot add DM1!");
                        return true;
                    }
                    // For restored reports the saved time and position are kept, so a reload does
                    // not restamp old faults. For example, an entry loaded with gmt, x, y and gps
                    // attributes keeps all four values.
                    bool isRestored = !string.IsNullOrEmpty(gmt);
                    if (!isRestored)
                        gmt = FormatDateToSend(date.CurrentUTCTime);

                    string x = actualGPSPosition.Latitude.ToString(CultureInfo.InvariantCulture);
                    string y = actualGPSPosition.Longitude.ToString(CultureInfo.InvariantCulture);
                    string gpsQuality = actualGPSPosition.Quality.ToString();

                    dm1.GMT = gmt;
                    if (!isRestored)
                    {
                        dm1.X = x;
                        dm1.Y = y;
                        dm1.GPS = gpsQuality;
                    }

                    dm1DataDictionary[dm1.ECU_ID] = dm1;
                }
                #endregion
            }
            #endregion

            return differentFaultFound;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Write the XML string containing all DM1 data
        /// </summary>
        public static string GetSerializedXMLData(bool oneLineFormat)
        {
            // Stays null when any exception occurs, which SaveDataIntoFile treats as failure.
            string result = null;

            try
            {
                //Load activation from singleton
                Activation act = Activation.Instance;

                StringBuilder data = new StringBuilder();

                // --- XML Writer Settings ---
                XmlWriterSettings settings = new XmlWriterSettings();
                // The indented form suits display; the one-line form, used by SaveDataIntoFile,
                // leaves line breaks inside values unchanged.
                if (!oneLineFormat)
                {
                    settings.Indent = true;
                    settings.IndentChars = ("    ");
                }
                else
                {
                    settings.NewLineHandling = NewLineHandling.None;
                }
                settings.Encoding = Encoding.UTF8;

                // Writing into a StringBuilder produces a string, and the utf-8 declaration below
                // is written explicitly as a processing instruction.
                using (XmlWriter xml = XmlWriter.Create(data, settings))
                {
                    // --- Write DM1s to XML ---
                    xml.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
                    xml.WriteStartElement("FCCP");
                    xml.WriteAttributeString("ver", "1.0");
                    xml.WriteAttributeString("deviceId", ModemManager.DeviceID);
                    xml.WriteAttributeString("swVer", act.SWVerInfo);

                    xml.WriteStartElement("dm1-set");

                    #region Lock Area
                    // The lock is held while the entries are written, so AddDM1 cannot change the
                    // dictionary during enumeration, which would throw.
                    lock (dm1DataDictionary)
                    {
                        foreach (KeyValuePair<byte, DM1DataStruct> pair in dm1DataDictionary)
                        {
                            pair.Value.WriteXml(xml);
                        }
                    }
                    #endregion

                    xml.WriteEndElement();

                    xml.WriteEndElement();

                    xml.Flush();
                    xml.Close();
                    // Read after Close so that all buffered output is in the builder.
                    result = data.ToString();
                }
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[DM1Manager::GetSerializedXMLData] Unable to serialize data: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Load data from backup file
        /// </summary>
        public static bool LoadDataFromFile()
        {
            bool isFileRestored = true;
            // Starts empty, so the file contents replace, rather than merge with, any reports
            // already in memory.
            DM1Data.Init();
            try
            {
                // A missing or unreadable file throws and ends in the catch below, which returns
                // false with an empty store.
                using (XmlTextReader textReader = new XmlTextReader(DefaultDM1BackupFile))
                {
                    // DTDs are refused and no external resources are resolved while the backup
                    // file is parsed.
                    textReader.DtdProcessing = DtdProcessing.Prohibit;
                    textReader.XmlResolver = null;

                    // Create settings for XMLReader
                    XmlReaderSettings xrSettings = new XmlReaderSettings();
                    xrSettings.ValidationType = ValidationType.None;

                    XmlReader xmlReader = XmlReader.Create(textReader, xrSettings);
                    // Move in the dm1 element
                    xmlReader.ReadToFollowing("dm1-set");

                    while (xmlReader.Read())
                    {
                        // Text, whitespace and end tags are skipped; only start elements are
                        // checked.
                        if (xmlReader.NodeType != XmlNodeType.Element)
                            continue;
                        // Each dm1 element's address attribute must exist and fit a byte (0 to
                        // 255); otherwise byte.Parse throws and the catch discards every entry
                        // read so far.
                        if (xmlReader.Name == "dm1")
                        {
                            // --- Read XML DM1 data ---
                            byte add = byte.Parse(xmlReader.GetAttribute("address"));
                            // A second dm1 with the same address reaches AddDM1's existing-ECU
                            // branch. If it differs from the first, it gets the current time and
                            // position instead of its saved ones.
                            string gmt = xmlReader.GetAttribute("gmt");
                            string x = xmlReader.GetAttribute("x");
                            string y = xmlReader.GetAttribute("y");
                            string gps = xmlReader.GetAttribute("gps");

                            // --- Create new DM1 ---
                            DM1DataStruct dm1 = new DM1DataStruct(add);
                            // These attributes let AddDM1 recognize the entry as restored; a
                            // missing attribute gives null.
                            dm1.GMT = gmt;
                            dm1.X = x;
                            dm1.Y = y;
                            dm1.GPS = gps;

                            // --- Read internal DM1 info ---
                            if (!xmlReader.IsEmptyElement)
                                dm1.ReadXml(xmlReader);

                            // --- Save DM1 into the dictionary ---
                            AddDM1(dm1);
                        }
                    }

                    xmlReader.Close();
                }
            }
            catch (Exception e)
            {
                LogManager.WriteLine(String.Format("Error loading and parsing source XML file: {0}", e.Message));
                isFileRestored = false;

                // Resetting again drops entries added before the error, so the store is not left
                // half loaded.
                Init();
            }

            return isFileRestored;
        }

        /// <summary>
        /// Save current DM1 data into a file
        /// </summary>
        public static bool SaveDataIntoFile()
        {
            bool isFileSaved = true;
            try
            {
                // --- Save XML data into the file ---
                string xmlData = GetSerializedXMLData(true);
                // A failed serialization returns false before the file is opened, so the existing
                // backup stays as it was.
                if (xmlData == null)
                    return false;
                // Overwrites the whole file (append is false) with the one-line XML; Encoding.UTF8
                // writes a byte-order mark first.
                using (TextWriter writer = new StreamWriter(DefaultDM1BackupFile, false, Encoding.UTF8))
                {
                    writer.Write(xmlData);
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception e)
            {
                LogManager.WriteLine(String.Format("Unable to save to file: {0}", e.Message));
                isFileSaved = false;
            }

            return isFileSaved;
        }


        /// <summary>
        /// Clear DM1 File
        /// </summary>
        public static bool ClearDataFile()
        {
            bool isFileDeleted = true;
            try
            {
                // File.Delete does not throw when the file is absent, so a missing file still
                // counts as cleared.
                File.Delete(DefaultDM1BackupFile);
            }
            catch (Exception e)
            {
                LogManager.WriteLine(String.Format("Unable to delete file: {0}", e.Message));
                isFileDeleted = false;
            }

            return isFileDeleted;
        }

        /// <summary>
        /// Format UTCFilemTime to send string format (gmt)
        /// </summary>
        public static string FormatDateToSend(long UTCFileTime)
        {
            string date;
            // The input is a Windows file time in 100-nanosecond ticks. Each part is zero-padded
            // into a 14-digit string, so a time of 9:05:07 ends in 090507.
            DateTime timeToSend = DateTime.FromFileTimeUtc(UTCFileTime);

            // yyyyMMddHHmmss
            date = String.Format("{0}{1}{2}{3}{4}{5}", timeToSend.Year.ToString("0000"), timeToSend.Month.ToString("00"), timeToSend.Day.ToString("00"), timeToSend.Hour.ToString("00"), timeToSend.Minute.ToString("00"), timeToSend.Second.ToString("00"));

            return date;
        }



        /// <summary>
        /// Reload the path for the file, to be called when the file configuration is changed
        /// </summary>
        public static void ReloadFilePath()
        {
            // Repeats the static constructor's steps; stored reports are kept, and the next save
            // or load uses the new path.
            if (!Directory.Exists("\\" + DiagnosticParameters.DM1BackupFolder)) Directory.CreateDirectory("\\" + DiagnosticParameters.DM1BackupFolder);
            DefaultDM1BackupFile = "\\" + DiagnosticParameters.DM1BackupFolder + "\\" + DiagnosticParameters.DM1BackupFile;
        }

        #endregion
    }
}
