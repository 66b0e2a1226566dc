/*
 * Keeps a short list of recently used dossier numbers in memory and in a text file, one
 * "Number|Id" line per entry, where a higher Id means a more recent entry. The list is loaded from
 * the file on first use. AddDossier appends an entry, drops the lowest Id once there are more than
 * three, and rewrites the whole file. The read properties return the numbers newest first.
 * NextDossier and PreviousDossier step a shared static cursor over that order, and LastDossier
 * resets the cursor to 0. Stop clears the memory state and deletes the file, so the next access
 * reloads from nothing.
 */
using System;
using System.Collections.Generic;


using Fenvilia.Convergence.Logging;

using BRARITIA.Utils;

using System.IO;

namespace Assistance
{
    public struct DossierInfo: IComparable
    {
        public string Number;
        public int Id;

        public override string ToString()
        {
            return Number  + "|" + Id.ToString();
        }
        /// <summary>
        /// Splits on '|' and takes the first two parts, so "ABC|2" gives Number "ABC" and Id 2. A
        /// line with no '|', a non-numeric Id or a null input lands in the catch and yields Number
        /// "" and Id -1.
        /// </summary>
        public static DossierInfo Parse(string strIn)
        {
            DossierInfo value = new DossierInfo();
            try
            {
                string[] DossierPair = strIn.Split('|');                
                value.Number = DossierPair[0];
                value.Id = int.Parse(DossierPair[1]);
            }
            catch (Exception)
            {
                value.Number = "";
                value.Id = -1;
            }
            return value;
        }

        /// <summary>
        /// Orders by Id ascending, which is what DossierStrings sorts by before reversing.
        /// </summary>
        public int CompareTo(object obj)
        {
                DossierInfo CompareTo = (DossierInfo)obj;
                return this.Id - CompareTo.Id;
        }
    }

    class DossierManager
    {
        /// <summary>
        /// This local limit is separate from ANSParameters.MAX_DOSSIER.
        /// </summary>
        public const int MAX_DOSSIER = 3;
        public const string DOSSIERS_FILE_NAME = @"\Assistance\Dossiers.dtb";

        private static List<DossierInfo> Dossiers = new List<DossierInfo>();

        private static int _Count = 0;
        private static bool IsLoaded = false;
        private static int Index = 0;

        public static int Count
        {
            get
            {
                if(!IsLoaded) LoadDossiers();
                return _Count;
            }
        }

        private static void LoadDossiers()
        {
            LogManager.WriteLine("[DossierManager::LoadDossier]Loading Dossier.....");
            int count = 0;

            TextReader tr = null;

            try
            {
                // The file is opened before the list is cleared, so a failed open (for example, a
                // missing file) leaves any earlier entries in the list.
                tr = new StreamReader(DOSSIERS_FILE_NAME);
                Dossiers.Clear();
                   
                DossierInfo value;
                string val;
                while ((val = tr.ReadLine()) != null)
                {
                    // Lines that fail to parse are still added, with Id -1.
                    value = DossierInfo.Parse(val);
                    Dossiers.Add(value);
                            count++;
                }
                tr.Close();
                _Count = count;
                IsLoaded = true;
            }
            catch (Exception ex)
            {
                // IsLoaded stays false here, so the next access tries to load again, and _Count
                // holds the number of lines read before the error.
                if(tr != null) tr.Close();
                _Count = count;
                LogManager.WriteLine("[DossierManager::LoadDossier]Error on Load Dossier Table: " + ex.Message);
           }
        }
        private static void SaveDossiers()
        {
            LogManager.WriteLine("[DossierManager::SaveDossiers]Saving Dossier");
            int count = 0;
            
            TextWriter tw = null;

            try
            {
                // Overwrites the file with the whole list; _Count changes only if every line is
                // written.
                tw = new StreamWriter(DOSSIERS_FILE_NAME);
                foreach (DossierInfo value in Dossiers)
                {
                    tw.WriteLine(value.ToString());
                    count++;
                }
                tw.Close();
                _Count = count;
            }
            catch (Exception ex)
            {
                if (tw != null) tw.Close();
                LogManager.WriteLine("[DossierManager::SaveDossiers]Error on Save Dossier Table: " + ex.Message);
            }
        }

        public static void AddDossier(string DossierNumber)
        {
            LogManager.WriteLine("[DossierManager::AddDossier]Request of adding dossier: " + DossierNumber);
            if (DossierNumber == "" || DossierNumber == null) return;
            int maxId = 0;

            if(!IsLoaded) LoadDossiers();
            
            // find max id
            foreach (DossierInfo value in Dossiers)
            {
                // check if is present
                if (value.Number == DossierNumber) return; // not save the same dossier

                // maxId starts at 0, so the first entry gets Id 1; with Ids 1, 2 and 3 the new
                // entry gets 4.
                if(value.Id > maxId) maxId = value.Id;
            }

            DossierInfo d = new DossierInfo();
            d.Number = DossierNumber;
            d.Id = maxId + 1 ;

            Dossiers.Add(d);

            // Continuing the example, four entries exceed the limit of 3, so Id 1 is dropped
            // before the file is rewritten.
            if (Dossiers.Count > MAX_DOSSIER) RemoveOldDossier();

            SaveDossiers();
            LogManager.WriteLine("[DossierManager::AddDossier]End of add dossier");
        }

        private static void RemoveOldDossier()
        {
            DossierInfo remove;
            remove.Id = -1;
            remove.Number = "";

            foreach (DossierInfo value in Dossiers)
            {
                // Id -1 here means "no candidate yet"; the loop keeps the entry with the smallest
                // Id.
                if(remove.Id == -1) 
                {
                    remove = value;
                }
                else
                {
                    if (remove.Id > value.Id) remove = value;
                }
            }
            if (remove.Id != -1)
            {
                // remove oldest dossier
                LogManager.WriteLine("[DossierManager::RemoveOldDossier]Remove dossier: " + remove.Number);
                // Removal uses struct value equality on Number and Id, so the first matching entry
                // is removed.
                Dossiers.Remove(remove);
            }
        }

        public static string LastDossier
        {
            get {
                // LastDossier and NextDossier/PreviousDossier share this static cursor, so this
                // getter also restarts browsing at the newest entry.
                Index = 0;
                if(DossierStrings != null) return DossierStrings[0];
                return null;

            }
        }

        public static string[] DossierStrings
        {
            get
            {
                if (!IsLoaded) LoadDossiers();
                if (_Count == 0) return null;
                else
                {
                    string[] value = new string[Dossiers.Count];
                    // Sorts the shared list in place, so it stays newest-first after this call;
                    // Ids 1, 3, 2 come out as 3, 2, 1.
                    Dossiers.Sort();
                    Dossiers.Reverse();

                    int count = 0;

                    foreach (DossierInfo val in Dossiers)
                    {
                        value[count] = val.Number;
                        count++;
                    }
                    return value;
                }
            }
        }

        public static void Stop()
        {
            try
            {
                IsLoaded = false;
                Dossiers.Clear();
                File.Delete(DOSSIERS_FILE_NAME);
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[DossierManager::Stop]Error on Stopping DossierManager: " + ex.Message);
            }
        }

        public static string NextDossier
        {
            get
            {
                Index++;
                // With three entries the cursor goes 1, 2 and then back to 0; the wrap uses Count,
                // which can trigger a load.
                if (Index >= Count) Index = 0; // wrap
                if(DossierStrings != null) return DossierStrings[Index];
                return null;
            }
        }

        public static string PreviousDossier
        {
            get
            {
                Index--;
                // With three entries, stepping back from 0 gives 2.
                if (Index < 0) Index = Count - 1; // wrap
                if (DossierStrings != null) return DossierStrings[Index];
                return null;
            }
        }

        public static bool IsDossierPresent(string DossierToCheck)
        {
            // Reading DossierStrings also re-sorts the stored list.
            string[] DossierList = DossierStrings;

            if(DossierList != null)
            {
                foreach (string Dos in DossierList)
                {
                    if (Dos == DossierToCheck) return true;
                }
            }
            return false;
        }
    }

}
