/*
 * Keeps a first-in, first-out list of pending KPI StateSet values and mirrors it to an XML file so
 * the list survives restarts. The singleton is built on first use of Instance, and its constructor
 * loads the file, falling back to an empty list on any failure. Add, RemoveNextPendingKPI and
 * Reset each change the list under _pendingKPIListSync and then rewrite the whole file. Callers
 * read the oldest entry through NextPendingKPI and then remove it with RemoveNextPendingKPI.
 */
using System.Xml.Serialization;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Fenvilia.Convergence.Logging;
using static POTRApp.KPIManager;

namespace POTRApp
{
    class PendingKPIs
    {
        private static PendingKPIs _instance;

        /// <summary>
        /// Null only until the constructor's ReadListFromFile call, which always leaves a list,
        /// even an empty one.
        /// </summary>
        private List<StateSet> _pendingKPIList = null;
        /// <summary>
        /// C# lock is re-entrant for the same thread, so Count and WriteListToFile can be called
        /// from code that already holds this lock.
        /// </summary>
        private object _pendingKPIListSync = new object();

        private string _fileName = @"\POTR\PendingKPIList.xml";

        private PendingKPIs()
        {
            ReadListFromFile();
        }

        public static PendingKPIs Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new PendingKPIs();
                return _instance;
            }
        }

        public void Add(StateSet stateSet)
        {
            LogManager.WriteLine("[PendingKPIs::Add] Adding " + stateSet.ToString() + " to list.");
            lock (_pendingKPIListSync)
            {
                // New entries go at the end, so index 0 is always the oldest.
                _pendingKPIList.Add(stateSet);
                WriteListToFile();
            }
        }

        public void RemoveNextPendingKPI()
        {
            lock (_pendingKPIListSync)
            {
                if (Count > 0)
                {
                    LogManager.WriteLine("[PendingKPIs::RemoveNextPendingKPI] Removing " + _pendingKPIList[0].ToString() + " from list.");
                    // Drops the oldest entry; on an empty list nothing changes and the file is not
                    // rewritten.
                    _pendingKPIList.RemoveAt(0);
                    WriteListToFile();
                }
            }
        }

        public int Count
        {
            get
            {
                lock (_pendingKPIListSync)
                {
                    int count = 0;
                    if (_pendingKPIList != null)
                        count = _pendingKPIList.Count;
                    return count;
                }
            }
        }

        public void PrintPendingKPIs()
        {
            StringBuilder pendingKPIString = new StringBuilder(" ");

            // For the list [A, B] the log reads "2 elements in queue: A-B-".
            foreach (StateSet stateSet in _pendingKPIList)
                pendingKPIString.Append(stateSet.ToString() + "-");
            LogManager.WriteLine("[PendingKPIs::PrintPendingKPIs] " + _pendingKPIList.Count + " elements in queue:" + pendingKPIString.ToString());

        }

        public void Reset()
        {
            lock (_pendingKPIListSync)
            {
                _pendingKPIList.Clear();
                WriteListToFile();
            }
        }

        public StateSet NextPendingKPI
        {
            get
            {
                lock (_pendingKPIListSync)
                {
                    // Returns the oldest entry without removing it, or UNKNOWN when the list is
                    // empty; check Count to tell an empty list from a stored UNKNOWN.
                    if (Count > 0)
                        return _pendingKPIList[0];
                }
                return StateSet.UNKNOWN;
            }

        }

        public StateSet LastPendingKPI
        {
            get
            {
                lock (_pendingKPIListSync)
                {
                    // Returns the newest entry, or UNKNOWN when the list is empty.
                    if (Count > 0)
                        return _pendingKPIList[Count - 1];
                }
                return StateSet.UNKNOWN;
            }

        }

        /// <summary>
        /// Initializes the pending KPI list reading the archived file
        /// </summary>
        private void ReadListFromFile()
        {
            lock (_pendingKPIListSync)
            {
                try
                {
                    // A missing, unreadable or malformed file lands in the catch below and starts
                    // an empty list.
                    XmlSerializer s = new XmlSerializer(typeof(List<StateSet>));
                    TextReader r = new StreamReader(_fileName);
                    _pendingKPIList = (List<StateSet>)s.Deserialize(r);
                    r.Close();
                    LogManager.WriteLine("[PendingKPIs::ReadListFromFile] Pending KPI list resumed from " + _fileName + ".");
                }
                catch
                {
                    LogManager.WriteLine("[PendingKPIs::ReadListFromFile] Unable to deserialize from " + _fileName + ".");
                    _pendingKPIList = new List<StateSet>();
                }
            }
        }

        /// <summary>
        /// Creates an archive for the Pending KPI List
        /// </summary>
        private void WriteListToFile()
        {
            lock (_pendingKPIListSync)
            {
                try
                {
                    // The whole list is rewritten on every change; if writing fails, the in-memory
                    // list keeps the change and the file stays behind until the next successful
                    // write.
                    XmlSerializer s = new XmlSerializer(typeof(List<StateSet>));
                    TextWriter w = new StreamWriter(_fileName);
                    s.Serialize(w, _pendingKPIList);
                    w.Flush();
                    w.Close();
                }
                catch
                {
                    LogManager.WriteLine("[PendingKPIs::WriteListToFile] Unable to serialize to " + _fileName + ".");
                }
            }
        }



    }

}
