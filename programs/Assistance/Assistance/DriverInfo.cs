/*
 * Keeps a table of driver IDs and phone numbers, stored in a file with one line per entry, and
 * follows the current driver 1 ID reported by the DTCODriverID singleton. Init loads the table,
 * subscribes to driver changes and starts that singleton, so it must run before IsCardInserted is
 * read or any driver change is seen. Every lookup reloads the whole table from the file, and Add
 * rewrites the whole file, so the file is the state shared between calls. Driver changes update
 * the valid flag and the stored ID and are passed on to OnDriverCardRead subscribers. Stop
 * unsubscribes, stops the singleton and deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fenvilia.Convergence.Dtco;
using Fenvilia.Convergence.Logging;



namespace Assistance
{
    public static class DriverInfo
    {
        private const string DRIVERS_FILE = @"\Assistance\drivers.dpn";

        /// <summary>
        /// In-memory copy of the file. Every LoadData clears and refills it, so it only keeps
        /// entries that were saved.
        /// </summary>
        private static List<StructDriverInfo> DriverTable = new List<StructDriverInfo>();
               
        static DTCODriverID dtco;

        /// <summary>
        /// True only while the last reported driver 1 ID was non-empty. Add refuses to store a
        /// number while it is false.
        /// </summary>
        private static bool _isDriverIDValid = false;
        private static string _driverId;


        //=================================================


        public static void Init()
        {
            LoadData();

            dtco = DTCODriverID.Instance;
            // Removing the handler before adding it keeps a repeated Init from subscribing twice,
            // which would raise OnDriverCardRead twice per change.
            dtco.Driver1ChangeEvent -= dtco_Driver1ChangeEvent;
            dtco.Driver1ChangeEvent += dtco_Driver1ChangeEvent;

            LogManager.WriteLine("[DriverInfo::Init]DriverInfo initialized.. start dtco");
            dtco.Start();
            // The ID already present at start is read here, so the state is set even before any
            // change event arrives.
            _driverId = dtco.CurrentDriver1ID;
            if (_driverId != "")
                _isDriverIDValid = true;
        }

       
        static void dtco_Driver1ChangeEvent(string NewDriverID, string OldDriverID)
        {
            LogManager.WriteLine("[DriverInfo::dtco_Driver1ChangeEvent] Change of driver ID new ID:" + NewDriverID);
            // An empty new ID only clears the flag and keeps the previous _driverId, so
            // subscribers then receive the earlier ID.
            if (NewDriverID == "")
            {
                _isDriverIDValid = false;
            }
            else
            {
                _isDriverIDValid = true;
                _driverId = NewDriverID;
            }
            if (h != null) h(_driverId);
        }

        //driver id get method
        public static string DriverId
        {
            get { return _driverId; }
        }

        //driver Number get method
        public static string DriverNumber
        {
            get
            {
                // The file is reread on every call. If the file is missing or unreadable, the
                // table is empty and the result is "".
                LoadData();
                foreach (StructDriverInfo sdi in DriverTable)
                    if (sdi.DriverId == _driverId)
                        return sdi.PhoneNumber;

                return "";
            }
        }

        //drivercard insert state get method
        public static bool IsCardInserted
        {
            get
            {
                int card1Inserted = dtco.Card1Inserted;
                // Any non-zero value counts as inserted. dtco is null until Init has run.
                return card1Inserted != 0;
            }
        }

        public static string GetPhoneNumber(string DriverId)
        {
            LoadData();
            foreach (StructDriverInfo sdi in DriverTable)
                if (sdi.DriverId == DriverId)
                    return sdi.PhoneNumber;

            return "";
        }

        public static bool Add(string Number)
        {
            if (_isDriverIDValid)
            {
                StructDriverInfo sdi;
                sdi.DriverId = _driverId;
                sdi.PhoneNumber = Number;
                
                // foreach gives no position, so Index counts it. The return right after the
                // element is replaced means the loop never goes on over a modified list.
                int Index = 0;
                foreach (StructDriverInfo s in DriverTable)
                {
                    // update existing driver
                    if (s.DriverId == sdi.DriverId)
                    {
                        DriverTable[Index] = sdi;

                        SaveData();
                        return true;
                    }

                    ++Index;
                }

                // add new driver
                DriverTable.Add(sdi);
                SaveData();
                return true;
            }
            else
            {               
                return false;
            }
        }

        public static void SaveData()
        {
            TextWriter twriter = null;

            try
            {
                lock (DriverTable)
                {
                    // StreamWriter overwrites the file, so it ends up holding exactly the current
                    // table. Each entry is written as one ToString line, which LoadData reads back
                    // with StructDriverInfo.Parse.
                    twriter = new StreamWriter(DRIVERS_FILE);

                    foreach (StructDriverInfo sdi in DriverTable)
                    {
                        twriter.WriteLine(sdi.ToString());
                    }

                    twriter.Close();
                }
            }
            catch(Exception e)
            {
                // The error is only logged and not rethrown, so Add still returns true after a
                // failed save.
                if (twriter != null)
                    twriter.Close();

                LogManager.WriteLine("[DriverInfo::SaveData]Error on Save Drivers phone number Table: " + e.Message);
            }
        }

        static void LoadData()
        {            
            // Clearing first means a failed read leaves an empty table. If Parse throws, loading
            // stops and keeps only the lines read before it.
            DriverTable.Clear();

            TextReader treader = null;

            try
            {
                lock (DriverTable)
                {
                    treader = new StreamReader(DRIVERS_FILE);

                    StructDriverInfo sdi;
                    string line;

                    while ((line = treader.ReadLine()) != null)
                    {
                        sdi = StructDriverInfo.Parse(line);

                        DriverTable.Add(sdi);
                    }

                    treader.Close();
                }
                LogManager.WriteLine("[DriverInfo::LoadData]OK ..DriverTable Load");
            }
            catch(Exception e)
            {
                if (treader != null)
                    treader.Close();

                LogManager.WriteLine("[DriverInfo::LoadData]Error on Load Drivers phone Number Table: " + e.Message);
            }
        }

        public static void Stop()
        {
            dtco = DTCODriverID.Instance;
            dtco.Driver1ChangeEvent -= dtco_Driver1ChangeEvent;
            dtco.Stop();
            try
            {
                // Deleting the file discards every stored phone number, so each driver must be
                // added again after the next Init.
                File.Delete(DRIVERS_FILE);
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[DriverInfo::Stop]Error on Stopping driverInfo: " + e.Message);
            } 
        }

        public delegate void DriverIDReadEventHandler(string driverID);

        static DriverIDReadEventHandler h;

        /// <summary>
        /// The custom accessors change h under a lock on the type. dtco_Driver1ChangeEvent calls h
        /// without taking that lock.
        /// </summary>
        public static event DriverIDReadEventHandler OnDriverCardRead
        {
            add
            {
                lock (typeof(DriverInfo))
                {
                    h += value;
                }
            }
            remove
            {
                lock (typeof(DriverInfo))
                {
                    h -= value;
                }
            }
        }

        public static bool IsDriverIDValid
        {
            get
            {
                return _isDriverIDValid;
            }
        }
    }
}
