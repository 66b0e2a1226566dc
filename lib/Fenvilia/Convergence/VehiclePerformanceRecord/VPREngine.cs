using System;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;

// Convergence specific components
using Fenvilia.Convergence.Logging;


namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    /// <summary>
    /// Base class for <c>VPRs</c>.
    /// </summary>
    /// <remarks>
    /// <para><c>VprEngine</c> is a class that can wrap a VPR and serialize and deserialize
    /// its value.</para>
    /// </remarks>
    public abstract class VprEngine
    {
        // System for Login Counter SynchroTime.
        protected int _lastTickCount;

        public enum IdPrintType { NONE = 0, NAME_ONLY = 0x01, ID_ONLY = 0x02, BOTH = 0x04, PRINT_ALWAYS = BOTH, PRINT_IF_NOT_EMPTY = ID_ONLY, usingIdToPrint = ID_ONLY }

        protected Dictionary<string, string> _attributes;
        protected string _vprName;
        protected VprValue _vprValue;
        protected Type _vprType;
        private bool _bSerializationEnabled;
        protected Dictionary<string, Object> _thresholds;

        protected SignalAbstraction _signalAbstraction; // *Convergence* signal monitoring/timeout class

        protected abstract void ReInitThresholds();

        protected ulong _logCount = 0;

        // True if this VPR has been able to retrieve information from the C&C CAN.
        protected bool _bVPRSupported = false;

        // True if this VPR's early processing has been paused because another VPR has reached the end of its life.
        protected bool _bVPRPaused = false;

        public VprEngine(Dictionary<string, Object> thresholds)
        {
            if (_signalAbstraction == null)
                _signalAbstraction = SignalAbstraction.Instance;

            _vprName = this.GetType().ToString();
            _vprName = _vprName.Substring(_vprName.LastIndexOf(".") + 1);
            _vprName = _vprName.Substring(0, _vprName.Length - 3);

            _attributes = new Dictionary<string, string>();
            _attributes["idd"] = _vprName;
            _attributes["value"] = string.Empty;

            _lastTickCount = 0; // Init

            _vprType = null;
            _bSerializationEnabled = true;

            _thresholds = thresholds;

            if (thresholds != null)
                ReInitThresholds();

            Reset();
        }

        public String Name
        {
            get
            {
                String name;
                if (!_attributes.TryGetValue("idd", out name)) return null;
                return name;
            }
            set
            {
                _vprName = value;
                _attributes["idd"] = _vprName;
            }
        }

        public virtual String Value
        {
            get
            {
                if (!_bVPRSupported) return "";

                String value;

                lock (this)
                {
                    if (_vprType == typeof(long))
                    {
                        value = _vprValue.lValue.ToString();
                        _attributes["value"] = value;
                    }
                    else if (_vprType == typeof(double))
                    {
                        value = _vprValue.dValue.ToString(CultureInfo.InvariantCulture);
                        _attributes["value"] = value;
                    }
                    else if (!_attributes.TryGetValue("value", out value))
                        value = "";
                }
                return value;
            }
            set // Used here *only* by serialization
            {
                lock (this)
                {
                    if (_vprType == typeof(long))
                    {
                        try
                        {
                            _vprValue.lValue = 0;
                            _vprValue.lValue = long.Parse(value);
                            // Get here means value was deserialized
                            _bVPRSupported = true;
                        }
                        catch (Exception ex)
                        {
                            LogManager.WriteLine("[VprEngine::Value] Exception while getting value from XML for " + _vprName + ": " + ex.Message);
                        }
                    }
                    else if (_vprType == typeof(double))
                    {
                        try
                        {
                            _vprValue.dValue = 0d;
                            string replacedValue = value.Replace(',', '.');    // Ensure we use '.' as the decimal separator...
                            _vprValue.dValue = double.Parse(replacedValue, CultureInfo.InvariantCulture);
                            // Get here means value was deserialized
                            _bVPRSupported = true;
                        }
                        catch (Exception ex)
                        {
                            LogManager.WriteLine("[VprEngine::Value] Exception while getting value from XML for " + _vprName + ": " + ex.Message);
                        }
                    }
                    else
                    {
                        _attributes["value"] = value;
                        _bVPRSupported = true;
                    }
                }
            }
        }

        public String ID
        {
            get
            {
                String idVal;
                if (!_attributes.TryGetValue("id", out idVal))
                    idVal = string.Empty;
                return idVal;
            }
            set
            {
                _attributes["id"] = value;
            }
        }

        public static implicit operator string(VprEngine vpr)
        {
            return vpr.Value;
        }

        public virtual void SignalTimeout()
        {
            lock (this)
            {
                _lastTickCount = 0; // Reset so counting will start at first signal....
            }
        }
        /// <summary>
        /// Resets the value of the VPR to its starting state. 
        /// </summary>
        public virtual void Reset()
        {
            lock (this)
            {
                if (_vprType == typeof(long)) _vprValue.lValue = 0L;
                else if (_vprType == typeof(double)) _vprValue.dValue = 0d;
                else if (_vprType == typeof(string)) _attributes["value"] = string.Empty;
            }
        }

        /// <summary>
        /// Retrieves the VPR thresholds dictionary. 
        /// </summary>
        public Dictionary<string, Object> Thresholds
        {
            get { return _thresholds; }
            set
            {
                _thresholds = value;
                ReInitThresholds();
            }
        }

        /// <summary>
        /// Retrieves the threshold from the VPR XML; returns a default threshold
        /// if the indexer key does not exist in the thresholds dictionary.
        /// </summary>
        /// <param name="ThresholdName">The key into the thresholds dictionary.</param>
        /// <param name="defaultValue">The value to use if the key is not found.</param>
        /// <returns>The <c>long</c> threshold from the XML, or the default value.</returns>
        protected long GetThreshold(string ThresholdName, long defaultValue)
        {
            object ret = null;

            if (_thresholds != null)
                if (!_thresholds.TryGetValue(ThresholdName, out ret))
                    ret = null;

            long retval = defaultValue;
            try
            {
                if (ret != null)
                    retval = long.Parse((string)ret);
            }
            catch
            {
                LogManager.WriteLine("[" + _vprName + "Vpr::GetThreshold] Unable to parse " + ThresholdName + ". Default is " + defaultValue + ".");
            }

            return retval;
        }

        /// <summary>
        /// This method can print a warning or take some other action 
        /// when a VPR is approaching the end of its possible number
        /// space.  Right now, it dispatches an event, which kills
        /// all VPR processing.
        /// </summary>
        public virtual void CheckForOverflow()
        {
            lock (this)
            {
                if (_vprType == typeof(long))
                {
                    if (_vprValue.lValue > (Int64.MaxValue - 1000))
                        VPRCoordinator.Instance.OnOverflowEvent(this);
                }
                else if (_vprType == typeof(double))
                {
                    if (_vprValue.dValue > Double.MaxValue)
                        VPRCoordinator.Instance.OnOverflowEvent(this);
                }
            }
        }

        public virtual Dictionary<string, string> Attributes { get { return _attributes; } }

        /// <summary>
        /// Sets an attribute of this VPR.
        /// </summary>
        /// <param name="name">The key of the attribute to set.</param>
        /// <param name="value">The value to which to set the attribute.</param>
        public virtual void SetAttribute(string name, string value)
        {
            _attributes[name] = value;
            return;
        }

        /// <summary>
        /// as a VPR receives information, it should signal to ConvergenceAbstracion that
        /// it is signal alive, of it has not received a signal for a long period.
        /// </summary>
        private static ulong _signalCount = 0;
        private static void CANActive()
        {
            if ((_signalCount % 50) == 0)
                SignalAbstraction.Instance.OnSignalAlive();
            _signalCount++;
        }

        /// <summary>
        /// Allows one VPR to tell another VPR that it should consider itself 'supported'.
        /// </summary>
        public virtual bool Supported
        {
            get { return _bVPRSupported; }
            set { _bVPRSupported = value; }
        }

        /// <summary>
        /// Allows one VPR to 'pause' another VPR's early signal-processing.
        /// </summary>
        public virtual bool Paused
        {
            get { return _bVPRPaused; }
            set { _bVPRPaused = value; }
        }

        /// <summary>
        /// Notifies the VPR that a value for one of its signals has been received.
        /// </summary>
        /// <param name="e">The signal with its associated value.</param>
        /// <exception cref="System.Exception">Based on the value of the Paused attribute, the VPR may decide to ignore the signal.</exception>
        public virtual void OnSignalReceived(SignalVal e)
        {
            _bVPRSupported = true;

            if ((_logCount % 10000) == 0) // Log once every 10000 signals.
                LogManager.WriteLine("[" + _vprName + "Vpr::OnSignalReceived] Signal #" + _logCount + " received; value is now " + this.Value + ".");

            _logCount++;    // Count one more signal received.

            CANActive();

            if (Paused) // Test outside the lock for speed
                throw new System.Exception("Skipping signal because VPR is paused!");
        }

        /// <summary>
        /// Does custom reading from Serialized XML of wrapped VPR
        /// </summary>
        /// <param name="reader">The XmlReader to use for serialization.</param>
        /// <remarks>If you create a new <code>VPR</code>, and you
        /// want it to be persisted, you can override <code>ReadXml</code> and
        /// <code>WriteXml</code> to do so.</remarks>
        public virtual void ReadXml(XmlReader reader)
        {
            try
            {
                string strVal = null;

                // Simple case: data structured as a couple of attributes
                if ((strVal = reader.GetAttribute("value")) == null)
                {
                    reader.Read();
                    strVal = reader.Value;
                }

                if (!string.IsNullOrEmpty(strVal))
                    strVal = strVal.Trim("\r\n ".ToCharArray());

                if (!string.IsNullOrEmpty(strVal))
                    Value = strVal;

                _bVPRSupported = true;
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[VPREngine::LoadVPRs] Exception " + ex.Message + " while loading saved value for " + _vprName + ".");
            }
        }

        /// <summary>
        /// Does custom writing of Serialized XML of wrapped VPR
        /// </summary>
        /// <param name="writer">The XmlWriter to use for serialization.</param>
        /// <remarks>If you create a new <code>VPR</code>, and you
        /// want it to be persisted, you can override <code>ReadXML</code> and
        /// <code>WriteXML</code> to do so.</remarks>
        public virtual void WriteXml(XmlWriter writer, bool force, IdPrintType idPrintType)
        {
            if (!force && !_bSerializationEnabled) return;
            if (!_bVPRSupported) return;

            writer.WriteStartElement("vi");
            _attributes["value"] = this.Value;

            foreach (KeyValuePair<string, string> ats in _attributes)
            {
                if (ats.Key == "id" && idPrintType == IdPrintType.NAME_ONLY)
                    continue;

                if (ats.Key == "idd" && idPrintType == IdPrintType.ID_ONLY)
                    continue;

                writer.WriteAttributeString(ats.Key, ats.Value);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        ///  Enables or disables serialization of this VPR.
        /// </summary>
        public bool SerializationEnabled
        {
            get
            {
                return _bSerializationEnabled;
            }
            set
            {
                _bSerializationEnabled = value;
            }
        }    
    }
}
