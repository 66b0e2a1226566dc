/*
 * Holds a named registry of VprEngine objects, groups them into named sets, and saves or restores
 * their values as XML. Callers fill the registry with AddVPRs and can group entries with
 * PutVPRIntoVPRSet. XmlSerialize and WriteXml then write all entries or chosen sets, while
 * ResumeVPRValues, XmlDeserialize and ReadXml reload values by handing each matching element to
 * the engine's own ReadXml. Both dictionaries are guarded by locking _vprList, and because the
 * lock is re-entrant, methods that hold it can still call GetVPR. Init, Start, Stop and Started
 * pass through to the SignalAbstraction singleton, whose timeout event is forwarded to every
 * engine.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using Fenvilia.Convergence.Logging;
using System.IO;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class VPRCoordinator
    {
        /// <summary>
        /// Lazily created by Instance; the constructor is private, so Instance is the only way to
        /// obtain the coordinator.
        /// </summary>
        private static VPRCoordinator _vprCoord;
        /// <summary>
        /// Maps each name to its engine; keys are unique, and AddVPRs copies each key into the
        /// engine's Name.
        /// </summary>
        private Dictionary<string, VprEngine> _vprList = new Dictionary<string, VprEngine>();
        private Dictionary<string, string> _oldToNewVPRNameTranslationTable = new Dictionary<string, string>();
        /// <summary>
        /// Maps each set name to its engines. An engine can appear in several sets, or twice in
        /// one, and the entries are the same objects held in _vprList.
        /// </summary>
        private Dictionary<string,List<VprEngine>> _vprSets = new Dictionary<string, List<VprEngine>>();
        public event OverflowEventHandler OverflowEvent;
        public delegate void OverflowEventHandler(VprEngine vpr);
        public static VPRCoordinator Instance
        {
            get
            {
                if (_vprCoord == null)
                    _vprCoord = new VPRCoordinator();
                return _vprCoord;
            }
        }

        public bool Started 
        {
            get 
            {
                return SignalAbstraction.Instance.Started;
            }
        }

        private VPRCoordinator()
        {
            // Subscribed once, since the constructor runs only through Instance; every signal
            // timeout then reaches OnSignalTimedout.
            SignalAbstraction.Instance.SignalTimedout += new SignalAbstraction.SignalTimeoutEventHandler(OnSignalTimedout);
        }

        /// <summary>
        /// Public entry point for raising OverflowEvent; with no subscribers nothing happens.
        /// </summary>
        public void OnOverflowEvent(VprEngine vpr)
        {
            if (OverflowEvent != null)
                OverflowEvent(vpr);
        }

        /// <summary>
        /// Appends to an existing set rather than replacing it, so calling twice with the same
        /// names lists those engines twice. Names not in the registry are logged and skipped. The
        /// set is stored even when nothing was added, so an empty list creates an empty set.
        /// </summary>
        public void PutVPRIntoVPRSet(string setName, List<string> elements)
        {
            lock (this._vprList)
            {
                List<VprEngine> v = null;
                if (!_vprSets.TryGetValue(setName, out v))
                    v = new List<VprEngine>();
                foreach(string s in elements)
                {
                    VprEngine vpr = GetVPR(s);
                    if (vpr != null)
                        v.Add(vpr);
                    else
                        LogManager.WriteLine("[VprCoordinator::CreateVprSet] Warning: " + s + " VPR missing and won't be added to " + setName + " set!");
                }

                _vprSets[setName] = v;
            }
        }

        public void AddVPRs(Dictionary<string, VprEngine> vprList)
        {
            lock (this._vprList)
            {
                foreach (KeyValuePair<string, VprEngine> p in vprList)
                {
                    try
                    {
                        // Name is assigned before Add, so an engine under a duplicate key is still
                        // renamed even though Add then throws. The exception is logged, and the
                        // remaining pairs are still processed.
                        p.Value.Name = p.Key;
                        _vprList.Add(p.Key, p.Value);
                    }
                    catch (Exception e)
                    {
                        LogManager.WriteLine("[VprCoordinator::AddVPRs] Exception \"" + e.Message + "\" while adding " + p.Key + ".");
                    }
                }
            }
        }

        /// <summary>
        /// Write current aggregated VPR list to file for backup resume.
        /// </summary>
        /// <param name="fileName">File name to serialize into.</param>
        public void SaveVPRs(string fileName)
        {
            LogManager.WriteLine("[VprCoordinator::SaveVPRs] Saving current VPR values into FS...");

            // Null attributes and an empty set name select every registered engine; force and
            // NAME_ONLY are passed on to each engine's WriteXml.
            string vprXml = XmlSerialize(null, "", true, true, VprEngine.IdPrintType.NAME_ONLY);
            if (vprXml == null)
            {
                LogManager.WriteLine("[VprCoordinator::SaveVPRs] Unable to serialize VPR values, keeping previous file.");
                return;
            }
            // The file is opened only after serialization succeeds, so a failure leaves any
            // previous file untouched.
            using (StreamWriter vprFile = new StreamWriter(fileName))
            {
                vprFile.Write(vprXml);
                vprFile.Close();
            }
        }

        /// <summary>
        /// Returns false when the file cannot be read or parsing fails. A read failure leaves the
        /// values as they were, while a parse failure resets every engine inside XmlDeserialize.
        /// Errors within one engine's ReadXml are caught per element and do not count as failure.
        /// </summary>
        public bool ResumeVPRValues(string fileName)
        {
            LogManager.WriteLine("[VprCoordinator::ResumeVPRValues] Loading VPR values from FS.");

            bool ret = true;
            try
            {
                string xml = null;
                using (StreamReader vprFile = new StreamReader(fileName))
                {
                    xml = vprFile.ReadToEnd();
                    vprFile.Close();
                }
                ret = XmlDeserialize(xml);
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[VPRCoordinator::ResumeVPRValues] Exception " + e.Message + " while resuming VPR values from file.");
                ret = false;
            }

            return ret;
        }

        public bool Init()
        {
            LogManager.WriteLine("[VprCoordinator::Init] Initializing SignalAbstraction...");
            return SignalAbstraction.Instance.Init();
        }

        public bool Start()
        {
            LogManager.WriteLine("[VprCoordinator::Start] Starting SignalAbstraction....");
            // Returns true whatever StartCAN does.
            SignalAbstraction.Instance.StartCAN();
            return true;
        }

        public bool Stop()
        {
            LogManager.WriteLine("[VprCoordinator::Stop] Stopping SignalAbstraction...");
            return SignalAbstraction.Instance.StopCAN();
        }

        /// <summary>
        /// A null or empty list resets every engine. Otherwise each name is tried both as an engine
        /// name and as a set name, so "A" resets engine A and every member of set A. An engine
        /// reached both ways is reset more than once, and unknown names are ignored.
        /// </summary>
        public void ResetVPRValues(List<string> setNames)
        {
            lock (this._vprList)
            {
                if (setNames == null || setNames.Count == 0)
                {
                    foreach (KeyValuePair<string, VprEngine> p in _vprList)
                        p.Value.Reset();
                }
                else
                {
                    foreach (string s in setNames)
                    {
                        VprEngine vpr = GetVPR(s);
                        if (vpr != null)
                            vpr.Reset();
                        List<VprEngine> set;
                        if (_vprSets.TryGetValue(s, out set))
                            foreach (VprEngine v in set)
                                v.Reset();
                    }
                }
            }
        }

        /// <summary>
        /// Every engine is given the same dictionary reference through its Thresholds setter.
        /// </summary>
        public void ReSetThresholds(Dictionary<string, object> thresholds)
        {
            lock (this._vprList)
            {
                foreach (KeyValuePair<string, VprEngine> p in _vprList)
                    p.Value.Thresholds = thresholds;
            }
        }

        /// <summary>
        /// Called from SignalAbstraction's timeout event; it notifies each registered engine, not
        /// only those in sets, while holding the registry lock.
        /// </summary>
        public void OnSignalTimedout()
        {
            LogManager.WriteLine("[VprCoordinator::OnSignalTimedout] Signal timedout!");
            lock (this._vprList)
            {
                foreach (KeyValuePair<string, VprEngine> p in _vprList)
                    p.Value.SignalTimeout();
            }
        }

        public void ClearVPRList()
        {
            LogManager.WriteLine("[VprCoordinator::ResetVPRList] Resetting VPRs...");

            // Both maps are emptied under one lock, so set membership does not outlive the engines
            // it refers to.
            lock (this._vprList)
            {
                _vprList.Clear();
                _vprSets.Clear();
            }
        }

        /// <summary>
        /// Returns null for an unknown name; a null name makes TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public VprEngine GetVPR(string name)
        {
            VprEngine vpr=null;
            lock (this._vprList)
            {
                if (!_vprList.TryGetValue(name, out vpr))
                    vpr = null;
            }
            return vpr;
        }

        /// <summary>
        /// The assignment happens inside the lock, so it cannot interleave with serialization,
        /// which reads Value under the same lock. Returns false only when the name is unknown.
        /// </summary>
        public bool SetVPR(string name, string value)
        {
            VprEngine vpr = null;
            lock (this._vprList)
            {
                if (!_vprList.TryGetValue(name, out vpr))
                    vpr = null;
                else
                    vpr.Value = value;
            }

            if (vpr == null)
                return false;

            return true;
        }

        /// <summary>
        /// A null or empty set name becomes a null list, which the other overload treats as all
        /// engines.
        /// </summary>
        public string XmlSerialize(Dictionary<string, string> vprAttributes, string setName, bool indent, bool force, VprEngine.IdPrintType idPrintType)
        {
            List<string> l = null;
            if (!string.IsNullOrEmpty(setName))
            {
                l = new List<string>();
                l.Add(setName);
            }
            string ret = XmlSerialize(vprAttributes, l, indent, force, idPrintType);
            return ret;
        }

        public string XmlSerialize(Dictionary<string, string> vprAttributes, List<string> setNames, bool indent, bool force, VprEngine.IdPrintType idPrintType)
        {
            // Builds a log label: no sets give "all|", and sets "a" and "b" give "|a|b|".
            string s = "|";
            if (setNames == null)
                setNames = new List<string>();
            if (setNames.Count == 0)
                s = "all|";
            else
            {
                foreach (string x in setNames)
                    s += x + "|";
            }

            LogManager.WriteLine("[VprCoordinator::XmlSerialize] Serializing VPRs for " + s + " set...");
            string retVal = null;
            try
            {
                StringBuilder sb = new StringBuilder();
                // Indented output uses four spaces, and the XML declaration is omitted, so the
                // result is just the vpr element.
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = indent;
                settings.IndentChars = ("    ");
                settings.Encoding = Encoding.UTF8;
                settings.OmitXmlDeclaration = true;

                using (XmlWriter xmlWriter = XmlWriter.Create(sb, settings))
                {
                    WriteXml(xmlWriter, setNames, vprAttributes, force, idPrintType);
                    xmlWriter.Flush();
                    xmlWriter.Close();
                    // The StringBuilder is read after Flush, so all buffered output is included;
                    // any exception in writing yields null instead.
                    retVal=sb.ToString();
                }
            }
            catch (Exception e)
            {
                LogManager.WriteLine(string.Format("Unable to serialize data: {0}", e.Message));
                retVal = null;
            }
            return retVal;
        }

        private bool XmlDeserialize(string xmlString)
        {
            LogManager.WriteLine("[VprCoordinator::XmlDeserialize]");
            bool retVal = false;
            try
            {
                using (XmlTextReader tr = new XmlTextReader(new StringReader(xmlString)))
                {
                    // DTD processing is prohibited on the text reader before it is wrapped, and
                    // the wrapping reader applies no validation.
                    tr.DtdProcessing = DtdProcessing.Prohibit;
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.ValidationType = ValidationType.None;

                    XmlReader xmlReader = XmlReader.Create(tr, settings);

                    ReadXml(xmlReader);
                    xmlReader.Close();
                }
                retVal = true;
            }
            catch (Exception e)
            {
                LogManager.WriteLine(string.Format("Unable to deserialize data: {0}", e.Message));

                // On any failure that escapes ReadXml every engine is reset, so values applied
                // from elements read before the error are discarded as well.
                lock (this._vprList)
                {
                    foreach (KeyValuePair<string, VprEngine> p in _vprList)
                        p.Value.Reset();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Always null; no schema is supplied.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return (null);
        }

        /// <summary>
        /// Scans every element in document order and passes on only elements named vi with a
        /// non-empty idd attribute, whatever their depth. The same reader is handed to the engine,
        /// so whatever the engine consumes is not seen by this loop.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            while (reader.Read())
            {
                XmlNodeType nType = reader.NodeType;

                if (nType != XmlNodeType.Element)
                {
                    continue;
                }

                string idd = "";
                if (reader.Name == "vi")
                {
                    idd = reader.GetAttribute("idd");
                    if (!string.IsNullOrEmpty(idd))
                        ResumeVPRValue(reader, idd);
                }
            }
        }

        /// <summary>
        /// Errors from an unknown idd or from the engine's own ReadXml are logged and swallowed
        /// here, so one bad element neither stops the scan nor triggers the reset in
        /// XmlDeserialize.
        /// </summary>
        private void ResumeVPRValue(XmlReader reader, string idd)
        {
            try
            {
                VprEngine vpr = GetVPR(idd);
                if (vpr != null)
                {
                    vpr.ReadXml(reader);
                    LogManager.WriteLine("[VprCoordinator::ResumeVPRValue] Resuming value " + vpr.Value + " for " + idd + "... OK.");
                }
                else
                    LogManager.WriteLine("[VprCoordinator::ResumeVPRValue] Resuming value for " + idd + "... ERROR.");
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[VPRCoordinator::ResumeVPRValue] Exception " + e.Message + " while resuming " + idd + ".");
            }
        }

        /// <summary>
        /// Writes the vpr root element, copies each pair of vprAttributes onto it as an attribute,
        /// then writes the engines inside it.
        /// </summary>
        public void WriteXml(XmlWriter writer, List<string> setNames, Dictionary<string, string> vprAttributes, bool force, VprEngine.IdPrintType idPrintType)
        {
            writer.WriteStartElement("vpr");
            if (vprAttributes != null)
            {
                foreach (KeyValuePair<string, string> p in vprAttributes)
                    writer.WriteAttributeString(p.Key, p.Value);
            }
            WriteXml(writer, setNames, force, idPrintType);
            writer.WriteEndElement();
        }

        /// <summary>
        /// setNames must not be null; both XmlSerialize overloads always pass a list. An empty list
        /// writes every engine, otherwise each named set is written in turn, so an engine in two
        /// requested sets is written twice. The log line is written out whenever it grows past 120
        /// characters.
        /// </summary>
        public void WriteXml(XmlWriter writer, List<string> setNames, bool force, VprEngine.IdPrintType idPrintType)
        {
            lock (this._vprList)
            {
                StringBuilder sb = new StringBuilder("[VPRCoordinator::WriteXml] +++ ");
                if (setNames.Count == 0)
                {
                    foreach (KeyValuePair<string, VprEngine> p in _vprList)
                    {
                        p.Value.WriteXml(writer, force, idPrintType);
                        sb.Append(p.Value.Name + "=" + p.Value.Value + ";");
                        if (sb.Length > 120)
                        {
                            LogManager.WriteLine(sb.ToString());
                            sb = new StringBuilder("[VPRCoordinator::WriteXml] +++ ");
                        }
                    }
                    if (sb.Length > 0)
                        LogManager.WriteLine(sb.ToString());
                }
                else
                {
                    foreach (string s in setNames)
                    {
                        List<VprEngine> l = null;
                        if (_vprSets.TryGetValue(s, out l))
                        {
                            foreach (VprEngine vpr in l)
                            {
                                vpr.WriteXml(writer, force, idPrintType);
                                sb.Append(vpr.Name + "=" + vpr.Value + ";");
                                if (sb.Length > 120)
                                {
                                    LogManager.WriteLine(sb.ToString());
                                    sb = new StringBuilder("[VPRCoordinator::WriteXml] +++ ");
                                }
                            }
                            if (sb.Length > 0)
                                LogManager.WriteLine(sb.ToString());
                        }
                        else
                            LogManager.WriteLine("[VPRCoordinator::WriteXml] Cannot serialize " + s + " set!");
                    }
                }
            }
        }
    }
}
