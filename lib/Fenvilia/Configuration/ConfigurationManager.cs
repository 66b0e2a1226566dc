/*
 * Both classes load an XML configuration document and read values from it. A null or empty string
 * means App.config in the application's base directory, any other string is a file path, an
 * XmlDocument is used as given, and any other type throws. ConfigurationManager keeps the document
 * and turns a named section into an object with XmlSerializer. ConfigurationSettings reads
 * key/value pairs from every appSettings element into AppSettings when it is constructed.
 */
using System;
using System.Xml;
using System.Reflection;
using System.IO;
using System.Xml.Serialization;


namespace Fenvilia.Configuration
{
    public class ConfigurationManager
    {
        /// <summary>
        /// Set once by the constructor and read by every GetConfigurationElement call.
        /// </summary>
        protected XmlDocument _xmld;

        public ConfigurationManager()
        {
            loadConfiguration(null);
        }

        public ConfigurationManager(Object configObject)
        {
            loadConfiguration(configObject);
        }

        private void loadConfiguration(Object configObject)
        {
            string filename;

            if (configObject == null || configObject.GetType() != typeof(XmlDocument))
            {
                if (configObject == null || (configObject.GetType() == typeof(string) && (string)configObject == ""))
                {
                    string dir = AppDomain.CurrentDomain.BaseDirectory;
                    filename = dir + "\\App.config";
                }
                else
                {
                    if (configObject.GetType() == typeof(string))
                    {
                        filename = (string)configObject;
                    }
                    else
                        throw new Exception("configObject with wrong type");
                }
                _xmld = new XmlDocument();
                // With no resolver, external DTDs and entities are not fetched while the file
                // loads.
                _xmld.XmlResolver = null;
                try
                {
                    // Malformed XML is ignored, leaving an empty document, so later lookups return
                    // null. Missing-file and other I/O errors still propagate.
                    _xmld.Load(filename);
                }
                catch (XmlException)
                {
                }
            }
            else
                _xmld = (XmlDocument)configObject;
        }

        public Object GetConfigurationElement(string sectionName, Type xmlt)
        {
            Object ns = null;
            try
            {
                XmlNodeList partnerNodes = _xmld.GetElementsByTagName(sectionName);
                // Only the first matching element is used. Its inner XML is wrapped in a new
                // element of the same name, so attributes on the section element itself are
                // dropped before deserializing.
                string str = "<" + sectionName + ">" + partnerNodes.Item(0).InnerXml.ToString() + "</" + sectionName + ">";
                var sr = new StringReader(str);
                var s = new XmlSerializer(xmlt);
                ns = s.Deserialize(sr);

            }
            catch (System.Exception)
            {
            }
            // Returns null when the section is absent, because Item(0) is null and the exception
            // is caught, or when it cannot be deserialized into xmlt.
            return ns;
        }


    }

    public class ConfigurationSettings
    {
        public System.Collections.Specialized.NameValueCollection AppSettings;
        public ConfigurationSettings()
        {
            loadAppSettings(null);
        }
        public ConfigurationSettings(Object configObject)
        {
            loadAppSettings(configObject);
        }

        public void loadAppSettings(Object configObject)
        {
            string filename;
            XmlDocument _xmld = new XmlDocument();
            _xmld.XmlResolver = null;
            // A passed XmlDocument replaces the freshly created one, so the null resolver applies
            // only to files loaded here. Unlike ConfigurationManager, load errors propagate.
            if (configObject == null || configObject.GetType() != typeof(XmlDocument))
            {
                if (configObject == null || (configObject.GetType() == typeof(string) && (string)configObject == ""))
                {
                    string dir = AppDomain.CurrentDomain.BaseDirectory;
                    filename = dir + "\\App.config";
                    _xmld.Load(filename);
                }
                else
                {
                    if (configObject.GetType() == typeof(string))
                    {
                        filename = (string)configObject;
                        _xmld.Load(filename);
                    }
                    else
                        throw new Exception("configObject with wrong type");
                }

            }
            else
                _xmld = (XmlDocument)configObject;

            try
            {
                XmlNodeList partnerNodes = _xmld.GetElementsByTagName("appSettings");
                // Each call starts a new collection. A repeated key is appended to the existing
                // entry, not replaced.
                AppSettings = new System.Collections.Specialized.NameValueCollection();
                foreach (XmlNode parentNode in partnerNodes)
                {
                    foreach (XmlNode childNode in parentNode.ChildNodes)
                    {
                        if (childNode != null)
                        {
                            // Child nodes without both key and value are skipped, including text
                            // and comment nodes, whose Attributes is null.
                            if (childNode.Attributes != null && childNode.Attributes["key"] != null && childNode.Attributes["value"] != null)
                                AppSettings.Add(childNode.Attributes["key"].Value, childNode.Attributes["value"].Value);

                        }
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }
    }

}
