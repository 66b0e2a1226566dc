/*
 * Builds the XML text messages the device sends: each Compose or Compile method writes an FCCP
 * root carrying a protocol version and the modem's device id, then one command element whose
 * attributes hold time, coordinates, GPS quality and related fields. No message state is kept
 * between calls: every method reads device id, software version, time and position from other
 * singletons (ModemManager, Activation, VprManager, C3DateTime) at the moment it runs. The batch
 * method alone uses the writer field and file counter, guarded by a mutex. Timestamps pass through
 * FormatDateToSend, and several methods return null when time or position is not usable, so
 * callers must check the result before sending.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Globalization;
using Fenvilia.Convergence.Logging;
using System.Threading;
using POTRApp;
using BRARITIA.Utils;

namespace POTRApp
{
    /// <summary>
    /// Single shared instance reached through Instance; the compose methods build each message in a
    /// local StringBuilder.
    /// </summary>
    public sealed class XMLApplicationProtocol
    {
        /// <summary>
        /// Created lazily by the Instance getter and dropped by its setter.
        /// </summary>
        private static XMLApplicationProtocol _Instance = null;
        /// <summary>
        /// Writer for the position batch, touched only inside WritePositionDataToXmlString while
        /// _mutXMLWriter is held; it is replaced on every non-empty call.
        /// </summary>
        private XmlWriter _Positionwriter;
        /// <summary>
        /// Created unowned, so the first WaitOne succeeds at once; it serializes access to
        /// _Positionwriter and _lFileName.
        /// </summary>
        private Mutex _mutXMLWriter = new Mutex(false);
        /// <summary>
        /// Only grows: each batch call advances it past every existing \POTR\PositionData{n}.xml
        /// file, e.g. with files 0 and 1 present it stops at 2.
        /// </summary>
        private long _lFileName = 0;

        /// <summary>
        /// The getter builds the instance on first read; the setter ignores the assigned value and
        /// clears the field, so the next read builds a fresh instance.
        /// </summary>
        public static XMLApplicationProtocol Instance
        {
            get
            {
                if (_Instance == null) _Instance = new XMLApplicationProtocol();
                return _Instance;
            }
            set
            {

                _Instance = null;
            }
        }

        #region Compose Message
        /// <summary>
        /// Requests configuration from the backend with a CONFIG cmd="GET" element under an FCCP
        /// root of version 2.0 that carries no swVer attribute.
        /// </summary>
        public string ComposeConfigRequestMessage()
        {
            StringBuilder stringMessage = new StringBuilder();
            XmlWriter writer = null;

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.IndentChars = ("    ");
            settings.Encoding = System.Text.Encoding.UTF8;

            // The XML declaration is written by hand as the first node, before the root element,
            // so the text starts with a utf-8 declaration.
            writer = XmlWriter.Create(stringMessage);
            writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");

            writer.WriteStartElement("FCCP");
            writer.WriteAttributeString("ver", "2.0");
            writer.WriteAttributeString("deviceId", POTRApp.ModemManager.DeviceID);

            writer.WriteStartElement("CONFIG");
            writer.WriteAttributeString("cmd", "GET");

            writer.WriteEndElement();

            writer.WriteEndElement();

            // Flush and Close must come before ToString; otherwise buffered output may still be
            // missing from the builder.
            writer.Flush();
            writer.Close();

            // The result has the shape <?xml version="1.0" encoding="utf-8"?><FCCP ver="2.0"
            // deviceId="..."><CONFIG cmd="GET" /></FCCP>.
            return stringMessage.ToString();

        }

        /// <summary>
        /// This method composes the message to be sent to report a last SMS has been readen
        /// </summary>
        /// <param name="idToBeNotified"></param>
        /// <returns></returns>
        public string ComposeSMSReadNotificationMessage(string idToBeNotified)
        {
            StringBuilder stringMessage = new StringBuilder();

            Activation activation = Activation.Instance;

            // Position comes from VprManager, not from C3DateTime as in the text messages; without
            // a valid fix no notification is built and null is returned.
            PositionStruct position = VprManager.Instance.GetPosition();

            if (!position.IsValid)
                return null;

            XmlWriter writer = null;

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.IndentChars = ("    ");
            settings.Encoding = System.Text.Encoding.UTF8;

            writer = XmlWriter.Create(stringMessage);
            writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");

            writer.WriteStartElement("FCCP");
            writer.WriteAttributeString("ver", "1.0");
            writer.WriteAttributeString("deviceId", POTRApp.ModemManager.DeviceID);
            writer.WriteAttributeString("swVer", activation.SWVerInfo);

            writer.WriteStartElement("READ");
            if (position.IsValid)
            {
                // gmt is the fix time of the position, not the current clock, formatted by
                // FormatDateToSend.
                writer.WriteAttributeString("gmt", FormatDateToSend(position.UtcTimeOfFix));
                writer.WriteAttributeString("x", position.PosLatitude.ToString(CultureInfo.InvariantCulture.NumberFormat));
                writer.WriteAttributeString("y", position.PosLongitude.ToString(CultureInfo.InvariantCulture.NumberFormat));
                // Quality is written with the current culture's integer formatting, unlike the
                // coordinates, which use the invariant culture so the decimal separator is always
                // a dot.
                writer.WriteAttributeString("gps", position.PosQuality.ToString());
                // Altitude and heading are sent only for quality 1; the altitude is cast to int,
                // dropping its fraction, e.g. 412.8 becomes 412.
                if (position.PosQuality == 1)
                {
                    writer.WriteAttributeString("a", ((int)position.PosGeoidalHeight).ToString(CultureInfo.InvariantCulture.NumberFormat));
                    writer.WriteAttributeString("h", position.PosHeading.ToString(CultureInfo.InvariantCulture.NumberFormat));
                }
                writer.WriteAttributeString("language", CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
            }
            // The cid attribute is left out entirely when the id is null or empty, so the READ
            // element then carries only position data.
            if (!string.IsNullOrEmpty(idToBeNotified))
                writer.WriteAttributeString("cid", idToBeNotified);

            writer.WriteEndElement();

            writer.WriteEndElement();

            writer.Flush();
            writer.Close();

            return stringMessage.ToString();

        }

        /// <summary>
        /// Returns null for a null or empty language; otherwise sends CONFIG cmd="PUT" with one
        /// Param named ObuLanguage whose text is the new language.
        /// </summary>
        public string ComposeLanguageUpdateMessage(string newLanguage)
        {
            if (string.IsNullOrEmpty(newLanguage))
            {
                return null;
            }
            
            Activation activation = Activation.Instance;
            StringBuilder stringMessage = new StringBuilder();

            XmlWriter writer = null;

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.IndentChars = ("    ");
            settings.Encoding = System.Text.Encoding.UTF8;

            writer = XmlWriter.Create(stringMessage);
            writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");

            writer.WriteStartElement("FCCP");
            writer.WriteAttributeString("ver", "2.0");
            writer.WriteAttributeString("deviceId", POTRApp.ModemManager.DeviceID);
            writer.WriteAttributeString("swVer", activation.SWVerInfo);

            writer.WriteStartElement("CONFIG");
            writer.WriteAttributeString("cmd", "PUT");

            writer.WriteStartElement("Param");

            writer.WriteAttributeString("name", @"ObuLanguage");
            
            // WriteString escapes markup characters, so a value such as a&b is sent as a&amp;b.
            writer.WriteString(newLanguage);

            writer.WriteEndElement();

            writer.WriteEndElement();

            writer.WriteEndElement();

            writer.Flush();
            writer.Close();

            return stringMessage.ToString();
        }

        /// <summary>
        /// Sends a free text inside MSG-SET/TXT, tagged with the mission id as the category
        /// attribute and stamped with the current clock and the last GPS position.
        /// </summary>
        public string ComposeMissionTextMessage(string strMissionID, string textBody)
        {
            StringBuilder stringMessage = new StringBuilder();
            GpsDataStruct positionData = new GpsDataStruct();
            Activation activation = Activation.Instance;
            C3DateTime c3time = C3DateTime.Instance;

            XmlWriter writer = null;

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.IndentChars = ("    ");
            settings.Encoding = System.Text.Encoding.UTF8;

            writer = XmlWriter.Create(stringMessage);

            writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");

            writer.WriteStartElement("FCCP");
            writer.WriteAttributeString("ver", "1.0");
            writer.WriteAttributeString("deviceId", POTRApp.ModemManager.DeviceID);
            writer.WriteAttributeString("swVer", activation.SWVerInfo);
            writer.WriteStartElement("MSG-SET");
            writer.WriteStartElement("TXT");

            // A current time of 0 means the clock is not set; the method then returns null and the
            // half-written builder is simply discarded.
            if (c3time.CurrentUTCTime == 0)
            {
                LogManager.WriteLine("[XMLApplicationProtocol::ComposeMissionTextMessage] CurrentUTCTime is invalid!");
                return null;
            }

            writer.WriteAttributeString("gmt", FormatDateToSend(c3time.CurrentUTCTime));

            // The position is taken from C3DateTime as it stands; no validity check is made here
            // before its coordinates are written.
            positionData = c3time.ActualGPSPosition;
            
            writer.WriteAttributeString("x", positionData.Latitude.ToString(CultureInfo.InvariantCulture.NumberFormat));
            writer.WriteAttributeString("y", positionData.Longitude.ToString(CultureInfo.InvariantCulture.NumberFormat));

            writer.WriteAttributeString("category", strMissionID);
            
            // Altitude and heading only for quality 1, as in the other messages; gps is written
            // after them here, and attribute order carries no meaning in XML.
            if (positionData.Quality == 1)
            {
                writer.WriteAttributeString("a", ((int)positionData.GeoidalHeight).ToString(CultureInfo.InvariantCulture.NumberFormat));
                writer.WriteAttributeString("h", positionData.Heading.ToString(CultureInfo.InvariantCulture.NumberFormat));
            }
            
            writer.WriteAttributeString("gps", positionData.Quality.ToString());
            writer.WriteAttributeString("language", CultureInfo.CurrentCulture.TwoLetterISOLanguageName);

            // The text body becomes the TXT element's content, escaped by the writer.
            writer.WriteString(textBody);

            writer.WriteEndElement();

            writer.WriteEndElement();

            writer.WriteEndElement();

            writer.Flush();
            writer.Close();

            return stringMessage.ToString();
        }

        /// <summary>
        /// Like ComposeMissionTextMessage but without a category, and it refuses to build a message
        /// (returns null) when the current GPS position is not valid.
        /// </summary>
        public string ComposeTextMessage(string textBody)
        {
            StringBuilder stringMessage = new StringBuilder();
            C3DateTime c3time = C3DateTime.Instance;
            GpsDataStruct positionData = c3time.ActualGPSPosition;
                
            if (!positionData.IsValid)
            {
                LogManager.WriteLine("[XMLApplicationProtocol::ComposeTextMessage] No GPS coordinates. Skipping message...");
                return null;
            }

            Activation activation = Activation.Instance;

            XmlWriter writer = null;

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.IndentChars = ("    ");
            settings.Encoding = System.Text.Encoding.UTF8;

            writer = XmlWriter.Create(stringMessage);

            writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");

            writer.WriteStartElement("FCCP");
            writer.WriteAttributeString("ver", "1.0");
            writer.WriteAttributeString("deviceId", POTRApp.ModemManager.DeviceID);
            writer.WriteAttributeString("swVer", activation.SWVerInfo);
            
            writer.WriteStartElement("MSG-SET");
            
            writer.WriteStartElement("TXT");

            // A zero clock also yields null, after the root and TXT elements have already been
            // started in the discarded builder.
            if (c3time.CurrentUTCTime == 0)
            {
                LogManager.WriteLine("[XMLApplicationProtocol::ComposeMissionTextMessage] CurrentUTCTime is invalid!");
                return null;
            }

            writer.WriteAttributeString("gmt", FormatDateToSend(c3time.CurrentUTCTime));

            // Position is read again here, so the written coordinates come from this second read
            // rather than from the one that passed the validity check.
            positionData = c3time.ActualGPSPosition;
            
            writer.WriteAttributeString("x", positionData.Latitude.ToString(CultureInfo.InvariantCulture.NumberFormat));
            writer.WriteAttributeString("y", positionData.Longitude.ToString(CultureInfo.InvariantCulture.NumberFormat));

            if (positionData.Quality == 1)
            {
                writer.WriteAttributeString("a", ((int)positionData.GeoidalHeight).ToString(CultureInfo.InvariantCulture.NumberFormat));
                writer.WriteAttributeString("h", positionData.Heading.ToString(CultureInfo.InvariantCulture.NumberFormat));
            }
            
            // Unlike the other quality attributes, this one uses invariant formatting.
            writer.WriteAttributeString("gps", positionData.Quality.ToString(CultureInfo.InvariantCulture.NumberFormat));
            writer.WriteAttributeString("language", CultureInfo.CurrentCulture.TwoLetterISOLanguageName);

            writer.WriteString(textBody);

            writer.WriteEndElement(); // TXT

            writer.WriteEndElement(); // MSG-SET

            writer.WriteEndElement(); // FCCP

            writer.Flush();
            writer.Close();

            return stringMessage.ToString();
        }

        #region Position related stuff
        /// <summary>
        /// Builds a single-position report; the caller supplies the position, the progressive id
        /// and the trigger, while the engine status is read live from VprManager.
        /// </summary>
        public string CompileInstantaneousPosMessage(PositionStruct myPos, long progid, hTriggerId trg)
        {
            StringBuilder stringMessage = new StringBuilder();
            Activation activation = Activation.Instance;

            XmlWriter writer = null;

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.IndentChars = ("    ");
            settings.Encoding = System.Text.Encoding.UTF8;

            writer = XmlWriter.Create(stringMessage);

            writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");

            writer.WriteStartElement("FCCP");
            writer.WriteAttributeString("ver", "1.0");
            writer.WriteAttributeString("deviceId", POTRApp.ModemManager.DeviceID);
            writer.WriteAttributeString("swVer", activation.SWVerInfo);

            writer.WriteStartElement("pos-set");
            writer.WriteStartElement("pos");
            // Trigger values above 100 are folded down by 100 before sending, e.g. 105 becomes 5
            // and 101 becomes 1, while 100 itself stays 100.
            decimal triggerId = (decimal)trg;
            if (triggerId > 100) triggerId -= 100;
            writer.WriteAttributeString("eventTrigger", triggerId.ToString());
            writer.WriteAttributeString("gmt", FormatDateToSend(myPos.UtcTimeOfFix));
            writer.WriteAttributeString("x", myPos.PosLatitude.ToString(CultureInfo.InvariantCulture.NumberFormat));
            writer.WriteAttributeString("y", myPos.PosLongitude.ToString(CultureInfo.InvariantCulture.NumberFormat));
            writer.WriteAttributeString("gps", myPos.PosQuality.ToString());
            writer.WriteAttributeString("language", CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
            if (myPos.PosQuality == 1)
            {
                writer.WriteAttributeString("a", ((int)myPos.PosGeoidalHeight).ToString(CultureInfo.InvariantCulture.NumberFormat));
                writer.WriteAttributeString("h", myPos.PosHeading.ToString(CultureInfo.InvariantCulture.NumberFormat));
            }
            // progId is the caller's counter, written as a plain integer.
            writer.WriteAttributeString("progId", progid.ToString());
            writer.WriteAttributeString("speed", myPos.PosSpeed.ToString(CultureInfo.InvariantCulture.NumberFormat));
            writer.WriteAttributeString("rpm", myPos.Rpm.ToString());
            // Engine status is the current VprManager value at the time of the call, not a value
            // stored with myPos.
            decimal engineStatus = (decimal)VprManager.Instance.EngineStatus;
            writer.WriteAttributeString("engineStatus", engineStatus.ToString());
            // The odometer is cast to long, dropping any fraction, so a reading of 1234.9 is sent
            // as 1234.
            writer.WriteAttributeString("odometer", ((long)myPos.Odometer).ToString(CultureInfo.InvariantCulture.NumberFormat));

            writer.WriteEndElement(); // pos

            writer.WriteEndElement(); // pos-set

            writer.WriteEndElement(); // FCCP

            writer.Flush();
            writer.Close();

            return stringMessage.ToString();
        }


        #region PNG share file functionality
        /// <summary>
        /// Turns a list of stored positions into one pos-set message with one pos element per
        /// entry, in list order; an empty list gives an empty string rather than null.
        /// </summary>
        public string WritePositionDataToXmlString(PositionStruct[] PosList)
        {
            int iIndex;
            decimal eventTrigger, gpsQuality, shareId;
            StringBuilder stringMessage = new StringBuilder();
            Activation activation = Activation.Instance;

            // The mutex is taken before the file-name scan so that the counter and the shared
            // writer field are never used by two threads at once.
            _mutXMLWriter.WaitOne();
            while (System.IO.File.Exists(@"\POTR\PositionData" + _lFileName.ToString() + ".xml"))
            {
                _lFileName++;
            }

            // The empty-list branch still has to release the mutex before returning, which it does
            // below.
            if (PosList.Length > 0)
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = false;
                settings.IndentChars = ("    ");
                settings.Encoding = System.Text.Encoding.UTF8;

                // Here the prepared settings are passed to XmlWriter.Create, so output is
                // unindented.
                _Positionwriter = XmlWriter.Create(stringMessage, settings);
                _Positionwriter.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");

                _Positionwriter.WriteStartElement("FCCP");
                _Positionwriter.WriteAttributeString("ver", "1.0");
                _Positionwriter.WriteAttributeString("deviceId", POTRApp.ModemManager.DeviceID);
                _Positionwriter.WriteAttributeString("swVer", activation.SWVerInfo);

                _Positionwriter.WriteStartElement("pos-set");


                for (iIndex = 0; iIndex < PosList.Length; iIndex++)
                {
                    _Positionwriter.WriteStartElement("pos");
                    eventTrigger = (decimal)PosList[iIndex].TriggerId;
                    // Same fold as for single positions: triggers above 100 lose 100.
                    if (eventTrigger > 100) eventTrigger -= 100;
                    _Positionwriter.WriteAttributeString("eventTrigger", eventTrigger.ToString());
                    _Positionwriter.WriteAttributeString("gmt", FormatDateToSend(PosList[iIndex].UtcTimeOfFix));
                    _Positionwriter.WriteAttributeString("x", PosList[iIndex].PosLatitude.ToString(CultureInfo.InvariantCulture.NumberFormat));
                    _Positionwriter.WriteAttributeString("y", PosList[iIndex].PosLongitude.ToString(CultureInfo.InvariantCulture.NumberFormat));
                    gpsQuality = (decimal)PosList[iIndex].PosQuality;
                    // Quality is converted to decimal so it can be compared with 1; only then are
                    // altitude (truncated to int) and heading added.
                    if (gpsQuality == 1)
                    {
                        _Positionwriter.WriteAttributeString("a", ((int)PosList[iIndex].PosGeoidalHeight).ToString(CultureInfo.InvariantCulture.NumberFormat));
                        _Positionwriter.WriteAttributeString("h", PosList[iIndex].PosHeading.ToString(CultureInfo.InvariantCulture.NumberFormat));
                    }
                    _Positionwriter.WriteAttributeString("gps", gpsQuality.ToString());
                    _Positionwriter.WriteAttributeString("language", CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
                    // progId here is each position's own PosCounter, not a caller-supplied value.
                    _Positionwriter.WriteAttributeString("progId", PosList[iIndex].PosCounter.ToString());
                    _Positionwriter.WriteAttributeString("speed", PosList[iIndex].PosSpeed.ToString(CultureInfo.InvariantCulture.NumberFormat));
                    _Positionwriter.WriteAttributeString("rpm", PosList[iIndex].Rpm.ToString());
                    // Engine status stored with each position; the value 2 is sent as 0, and any
                    // other value is sent unchanged, e.g. 1 stays 1.
                    shareId = (decimal)PosList[iIndex].EngineStatus;
                    if (!string.IsNullOrEmpty(shareId.ToString()))
                    {
                        if (shareId == 2)
                            shareId = 0;
                        _Positionwriter.WriteAttributeString("engineStatus", shareId.ToString());
                    }
                    _Positionwriter.WriteAttributeString("odometer", ((long)PosList[iIndex].Odometer).ToString(CultureInfo.InvariantCulture.NumberFormat));
                    // Closes the pos element for this entry.
                    _Positionwriter.WriteEndElement(); 
                }

                _Positionwriter.WriteEndElement(); // pos-set

                _Positionwriter.WriteEndElement(); // FCCP

                _Positionwriter.Flush();
                _Positionwriter.Close();
            }
            else
            {
                _mutXMLWriter.ReleaseMutex();
                return "";
            }

            // Released on the success path as well, after the writer has been closed.
            _mutXMLWriter.ReleaseMutex();

            return stringMessage.ToString();
        }
        #endregion
        #endregion
        #endregion

        #region Private methods
        /// <summary>
        /// This method formats properly a UTC datetime value to be sent to the backend
        /// </summary>
        /// <param name="UTCFileTime">UTC instant</param>
        /// <returns>String representing the date</returns>
        public string FormatDateToSend(long UTCFileTime)
        {
            // The local is named DateTime, which is why the type is written out in full as
            // System.DateTime below.
            string DateTime;

            // The input is a Windows file time (100-nanosecond ticks since the file-time epoch,
            // read as UTC); a negative or too large value makes FromFileTimeUtc throw
            // ArgumentOutOfRangeException.
            System.DateTime dt = System.DateTime.FromFileTimeUtc(UTCFileTime);

            // Concatenates year with four digits and month, day, hour, minute and second with two
            // digits each, giving 14 digits with no separators; a month of 3 becomes 03 and a
            // minute of 7 becomes 07.
            DateTime = string.Format("{0}{1}{2}{3}{4}{5}",
                                dt.Year.ToString("0000"),
                                dt.Month.ToString("00"),
                                dt.Day.ToString("00"),
                                dt.Hour.ToString("00"),
                                dt.Minute.ToString("00"),
                                dt.Second.ToString("00"));
            return DateTime;
        }
        #endregion

    }
}
