using System;
using System.IO;
using System.Xml.Serialization;

namespace OTA
{
    /// <summary>
    /// DeviceManagement settings (written by the CFG SMS and by the device registration),
    /// kept in \DM\Config.xml
    /// </summary>
    public class Config
    {
        private const string _configFile = @"\DM\Config.xml";

        public class ConfigData
        {
            public string netUser = string.Empty;
            public string netPass = string.Empty;
            // Proxy address, null when the connection goes direct
            public string strProxy = null;
            // Base URL of the OTA service and of the CABs, ending with '/'
            public string strConvUrlCabs = string.Empty;
            // First start: the device has still to be registered
            public bool PrimoAvvio = true;
        }

        public ConfigData _configData = new ConfigData();

        public void LoadConfiguration()
        {
            try
            {
                if (!File.Exists(_configFile))
                    return;
                XmlSerializer serializer = new XmlSerializer(typeof(ConfigData));
                using (FileStream fs = new FileStream(_configFile, FileMode.Open, FileAccess.Read))
                {
                    _configData = (ConfigData)serializer.Deserialize(fs);
                }
            }
            catch (Exception exc)
            {
                MainApplication.Instance.PrintLog("[DM][Config.LoadConfiguration] Exception: " + exc.Message);
            }
        }

        public void SaveConfiguration()
        {
            try
            {
                Directory.CreateDirectory(@"\DM");
                XmlSerializer serializer = new XmlSerializer(typeof(ConfigData));
                using (FileStream fs = new FileStream(_configFile, FileMode.Create, FileAccess.Write))
                {
                    serializer.Serialize(fs, _configData);
                }
            }
            catch (Exception exc)
            {
                MainApplication.Instance.PrintLog("[DM][Config.SaveConfiguration] Exception: " + exc.Message);
            }
        }
    }
}
