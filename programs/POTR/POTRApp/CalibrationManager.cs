using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using Fenvilia.Convergence.Logging;

namespace POTRApp
{
    /// <summary>
    /// The calibration of the application, sent by the control center: requested by XML
    /// (CONFIG GET), received as a CONFIG reply of Param elements, persisted on disk.
    /// A Param named as a field of the on-board application or trigger parameters sets that
    /// field; any other Param is a threshold, kept as a string.
    /// </summary>
    public sealed class CalibrationManager
    {
        private const string _CalibrationFile = @"\POTR\POTRCalibration.xml";

        public delegate void ConfigurationUpdatedEventHandler(CalibrationParametersStruct oldCalibration);
        public event ConfigurationUpdatedEventHandler ConfigurationUpdated;

        private CalibrationParametersStruct _current;
        private bool _bConfigurationRequestPending = false;

        public static CalibrationManager Instance
        {
            get { return Nested.instance_CalibrationManager; }
        }

        public CalibrationManager()
        {
            _current.ParametersThresholds = new Dictionary<string, object>();
            LoadCalibration();
            ModemManager.DataReceived += new ModemManager.DataReceivedEventHandler(OnDataReceivedFromCC);
        }

        public CalibrationParametersStruct Current
        {
            get { return _current; }
        }

        /// <summary>
        /// Asks the control center for the configuration; the reply arrives as DataReceived.
        /// </summary>
        public bool RequestConfigurationDownload()
        {
            string request = XMLApplicationProtocol.Instance.ComposeConfigRequestMessage();
            if (!ModemManager.PutStringIntoSendQueue(request, "cdr", "fleet_client", true))
            {
                LogManager.WriteLine("[CalibrationManager::RequestConfigurationDownload] Cannot queue the configuration request");
                return false;
            }
            _bConfigurationRequestPending = true;
            LogManager.WriteLine("[CalibrationManager::RequestConfigurationDownload] Configuration requested");
            return true;
        }

        private void OnDataReceivedFromCC(DataReceivedEventArgs e)
        {
            if (!_bConfigurationRequestPending || string.IsNullOrEmpty(e.Data) || e.Data.IndexOf("<CONFIG") < 0)
                return;
            try
            {
                CalibrationParametersStruct newCalibration = ParseConfiguration(e.Data);
                using (StreamWriter writer = File.CreateText(_CalibrationFile))
                    writer.Write(e.Data);
                _bConfigurationRequestPending = false;

                CalibrationParametersStruct oldCalibration = _current;
                _current = newCalibration;
                LogManager.WriteLine("[CalibrationManager::OnDataReceivedFromCC] New configuration received and saved");
                if (ConfigurationUpdated != null)
                    ConfigurationUpdated(oldCalibration);
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[CalibrationManager::OnDataReceivedFromCC] Exception: " + ex.Message);
            }
        }

        private void LoadCalibration()
        {
            try
            {
                if (File.Exists(_CalibrationFile))
                {
                    _current = ParseConfiguration(File.ReadAllText(_CalibrationFile));
                    LogManager.WriteLine("[CalibrationManager::LoadCalibration] Configuration loaded");
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[CalibrationManager::LoadCalibration] Cannot load the configuration: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the Param elements of a CONFIG reply.
        /// </summary>
        private static CalibrationParametersStruct ParseConfiguration(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNode config = doc.SelectSingleNode("//CONFIG");
            if (config == null)
                throw new FormatException("No CONFIG element");

            CalibrationParametersStruct calib = new CalibrationParametersStruct();
            calib.ParametersThresholds = new Dictionary<string, object>();
            object onBoard = calib.ParametersOnBoardApplication;
            object triggers = calib.ParametersTrigger;

            foreach (XmlNode param in config.SelectNodes("Param"))
            {
                string name = param.Attributes["name"].Value;
                string value = param.InnerText.Trim();
                FieldInfo field;
                if ((field = typeof(AppParametersStruct).GetField(name)) != null)
                    SetField(field, onBoard, value);
                else if ((field = typeof(CalibTriggerSamplingParameters).GetField(name)) != null)
                    SetField(field, triggers, value);
                else
                    calib.ParametersThresholds[name] = value;
            }

            calib.ParametersOnBoardApplication = (AppParametersStruct)onBoard;
            calib.ParametersTrigger = (CalibTriggerSamplingParameters)triggers;
            calib.valid = true;
            return calib;
        }

        private static void SetField(FieldInfo field, object target, string value)
        {
            if (field.FieldType == typeof(string[]))
            {
                // A list is sent as one Param per item.
                List<string> items = new List<string>((string[])field.GetValue(target) ?? new string[0]);
                items.Add(value);
                field.SetValue(target, items.ToArray());
            }
            else
                field.SetValue(target, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
        }
    }
}
