/*
 * Loads provisioning data from XML files on the device's hard disk into application singletons:
 * driver ID digits go to DriverHandling, and message strings go to Messages unless an equal one
 * already exists, while the mission pass only logs names and compares them with Missions. All
 * parsers share one static XmlReader and one static loop counter. Each parser opens the reader
 * when the field is null, reads to the end, then closes it and sets the field back to null, also
 * on exceptions, so calls must not overlap.
 */
#region Using Directives
using System;
using System.IO;
using System.Xml;
using Fenvilia.Convergence.Logging;
#endregion

namespace POTRApp
{
    public static class ProvisioningManager
    {
        /// <summary>
        /// Shared by all parsers; null between calls so that the next parser opens its own file.
        /// </summary>
        private static XmlReader _reader = null;
        /// <summary>
        /// Section flags are set when the reader meets the named list element and cleared on any
        /// non-start node, such as an end tag. Only values read while a flag is true are used.
        /// </summary>
        private static bool _MissioniTrovate = false;
        private static bool _MessaggiTrovati = false;
        private static bool _IDAutistiTrovati = false;
        /// <summary>
        /// Static loop counter shared by the mission and message scans.
        /// </summary>
        static int i;

        /// <summary>
        /// Returns true after the whole ID file has been read and false after any exception, once
        /// the reader has been closed.
        /// </summary>
        public static bool ProvisioningIDAutistaByXML()
        {
            try
            {
                string strValue;
                DriverHandling driverHandler = DriverHandling.Instance;
                XmlReaderSettings xmlSettings = new XmlReaderSettings();
                // Fragment conformance accepts more than one top-level element. Skipping
                // whitespace and comments means that Read only lands on elements, text and end
                // tags.
                xmlSettings.ConformanceLevel = ConformanceLevel.Fragment;
                xmlSettings.IgnoreWhitespace = true;
                xmlSettings.IgnoreComments = true;

                if (_reader == null)
                {
                    _reader = XmlReader.Create("\\Hard Disk\\IdAutista.xml", xmlSettings);

                }

                while (_reader.Read())
                {
                    if (_reader.IsStartElement())
                    {
                        if (_reader.IsEmptyElement)
                            LogManager.WriteLine("[ProvisioningManager::ProvisioningIDAutistaByXML] <" + _reader.Name + "/>");
                        else
                        {
                            System.Diagnostics.Debug.Write(String.Format("<{0}> ", _reader.Name));
                            // Meeting the list element turns the flag on, so the value read right
                            // after it is already parsed as an ID.
                            if (_reader.Name == "ListaIdAutista")
                                _IDAutistiTrovati = true;
                            // Moves to the element's first child; if that child is itself an
                            // element, its name is only traced.
                            _reader.Read();
                            if (_reader.IsStartElement())
                                System.Diagnostics.Debug.Write(String.Format("\r\n<{0}>", _reader.Name));
                            strValue = _reader.ReadString();
                            // ReadString is called twice and only the second result is kept,
                            // logged and parsed.
                            strValue = _reader.ReadString();
                            LogManager.WriteLine("[ProvisioningManager::ProvisioningIDAutistaByXML] " + strValue);
                            if (_IDAutistiTrovati)
                            {
                                int[] intTemp = new int[4];
                                intTemp[0] = Int32.Parse(strValue[0].ToString());
                                intTemp[1] = Int32.Parse(strValue[2].ToString());
                                intTemp[2] = Int32.Parse(strValue[4].ToString());
                                intTemp[3] = Int32.Parse(strValue[6].ToString());
                                driverHandler.SetDriverID(intTemp[0], intTemp[1], intTemp[2], intTemp[3]);

                            }

                        }
                    }
                    else
                    {
                        // Any end tag or text node reached here ends the ID section.
                        _IDAutistiTrovati = false;
                    }
                }
                // Closing and nulling the reader lets the next parser open its own file instead of
                // continuing on this one.
                _reader.Close();
                _reader = null;
                return true;
                }
            catch (Exception ex)
            {
                // A missing file, malformed XML and bad ID text all end up here.
                LogManager.WriteLine("[ProvisioningManager::ProvisioningIDAutistaByXML] Exception: " + ex.Message);
                if (_reader != null) { _reader.Close(); _reader = null; }
                return false;
            }
        }
        public static void ProvisioningMissioniByXML()
        {
            string strValue;
            bool find = false;

            try
            {
                XmlReaderSettings xmlSettings = new XmlReaderSettings();
                xmlSettings.ConformanceLevel = ConformanceLevel.Fragment;
                Missions _missions = Missions.Instance;


                xmlSettings.IgnoreWhitespace = true;
                xmlSettings.IgnoreComments = true;


                if (_reader == null)
                {
                    // Without the console file the method returns with nothing done and the reader
                    // still null.
                    if (File.Exists("\\Hard Disk\\Console.xml"))
                    {
                        _reader = XmlReader.Create("\\Hard Disk\\Console.xml", xmlSettings);
                    }
                    else
                        return;
                }

                while (_reader.Read())
                {

                    if (_reader.IsStartElement())
                    {
                        if (_reader.IsEmptyElement)
                            LogManager.WriteLine("[ProvisioningManager::ProvisioningMissioniByXML] <" + _reader.Name + "/>");
                        else
                        {
                            System.Diagnostics.Debug.Write(String.Format("<{0}> ", _reader.Name));
                            // Entering ApplicationTextMission enables the name comparison for the
                            // values that follow.
                            if (_reader.Name == "ApplicationTextMission")
                                _MissioniTrovate = true;
                            _reader.Read();
                            if (_reader.IsStartElement())
                                System.Diagnostics.Debug.Write(String.Format("\r\n<{0}>", _reader.Name));
                            strValue = _reader.ReadString();
                            LogManager.WriteLine("[ProvisioningManager::ProvisioningMissioniByXML] " + strValue);
                            if (_MissioniTrovate)
                            {
                                // Compares the read value with every stored mission name; the
                                // result is reset after the scan and nothing is added.
                                for (i = 0; i < _missions.NumOfMissions; i++)
                                {
                                    if (_missions.ReadMissionName(i) == strValue)
                                    {

                                        find = true;
                                    }

                                }
                                find = false;
                            }
                        }
                    }
                    else
                    {
                        _MissioniTrovate = false;
                    }
                }
                _reader.Close();
                _reader = null;

            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[ProvisioningManager::ProvisioningMissioniByXML] Exception: " + ex.Message);
                if (_reader != null) { _reader.Close(); _reader = null; }
            }
        }


        public static void ProvisioningStateMissioniByXML()
        {
            try
            {


            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[ProvisioningManager::ProvisioningStateMissioniByXML] Exception: " + ex.Message);
            }



        }
        /// <summary>
        /// Reads the same console file as the mission pass and adds each messaging value that is
        /// not already stored.
        /// </summary>
        public static void ProvisioningMessaggiByXML()
        {

            string strValue;
            bool find = false;
            Messages _messages = Messages.Instance;


            try
            {
                XmlReaderSettings xmlSettings = new XmlReaderSettings();
                xmlSettings.ConformanceLevel = ConformanceLevel.Fragment;
                xmlSettings.IgnoreWhitespace = true;
                xmlSettings.IgnoreComments = true;


                if (_reader == null)
                {
                    // There is no existence check here, so a missing file raises an exception that
                    // is only logged by the catch below.
                    _reader = XmlReader.Create("\\Hard Disk\\Console.xml", xmlSettings);
                }

                while (_reader.Read())
                {
                    if (_reader.IsStartElement())
                    {
                        // Empty elements have no text, so they are only logged and skipped.
                        if (_reader.IsEmptyElement)
                            LogManager.WriteLine("<" + _reader.Name + "/>");
                        else
                        {
                            System.Diagnostics.Debug.Write(String.Format("<{0}> ", _reader.Name));
                            if (_reader.Name == "ApplicationTextMessaging")
                                _MessaggiTrovati = true;


                            _reader.Read();
                            if (_reader.IsStartElement())
                                System.Diagnostics.Debug.Write(String.Format("\r\n<{0}>", _reader.Name));
                            strValue = _reader.ReadString();
                            LogManager.WriteLine(strValue);
                            if (_MessaggiTrovati)
                            {
                                // Linear scan over all stored messages. With three messages, i
                                // runs 0 to 2, and any exact string match sets find.
                                for (i = 0; i < _messages.NumOfMessages; i++)
                                {
                                    if (_messages.ReadMessagestring(i) == strValue)
                                    {

                                        find = true;
                                    }


                                }
                                // Adds the value as a reply message only when no stored message is
                                // equal to it, then resets find for the next value.
                                if (!find)
                                    _messages.AddReplyMessages(strValue);
                                find = false;
                            }
                        }
                    }
                    else
                    {
                        // Leaving ApplicationTextMessaging stops further values from being added.
                        _MessaggiTrovati = false;
                    }
                }
                _reader.Close();
                _reader = null;
            }
            catch (Exception ex)
            {
                // Closes and clears the shared reader so that a later parser starts with a fresh
                // file.
                LogManager.WriteLine("[ProvisioningManager::ProvisioningMessaggiByXML] Exception: " + ex.Message);
                if (_reader != null) { _reader.Close(); _reader = null; }
            }

        }

    }
}
