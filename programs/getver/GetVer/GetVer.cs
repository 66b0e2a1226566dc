/*
 * Looks up a file named by the first command-line argument anywhere under \UserData\, loads it as
 * an assembly, and takes the version text from its full name. It then compares that text with the
 * "Ver" value stored under a LocalMachine registry key named after the file, and writes the new
 * text when they differ. The helpers log any exception to the debug output instead of throwing, so
 * a failed step just yields an empty or null result.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Win32;
using Microsoft.Automotive.Windows;

namespace GetVer
{
    class GetAppVer : Microsoft.Automotive.Windows.Application
    {
        private Window _mainWindow;

        /// <summary>
        /// Creates the window and registers it as the application's main window.
        /// </summary>
        public GetAppVer()
        {
            this._mainWindow = new Window();
            this.MainWindow = this._mainWindow;
        }

        /// <summary>
        /// Called when application has entered the Starting Up state.
        /// </summary>
        protected override void OnStartingUp(StartingUpCancelEventArgs e)
        {
        }
        private static void Main(string[] args)
        {
            // args[0] must be present, or this line throws. It also acts as the search pattern, so
            // wildcards in it match more than one name.
            string sPath = SearchFile(@"\UserData\", args[0]);
            // v stays empty if the file is not found or cannot be loaded. That empty text is still
            // compared with the registry and written there if it differs.
            string v = string.Empty;
            // get version from dll
            if (!string.IsNullOrEmpty(sPath))
            {
                try
                {
                    Assembly info = Assembly.LoadFrom(sPath);
                    string full = info.FullName;
                    // example: TEST, Version = 1.0.0.0, Culture = neutral, PublicKeyToken = null
                    // parsing the version info
                    string[] arrStr = full.Split(',');
                    string name = arrStr[0];
                    v = arrStr[1];
                    string v1 = v;
                    arrStr = v1.Split('=');
                    v = arrStr[1];
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("[DM][GetAppVer.Main] Exception: " + ex.Message);
                }
            }
            else v = string.Empty;
            string fname = "";
            fname = args[0];
            string fname2 = args[0];
            // Drops the last four characters, so "App.dll" becomes "App". Names shorter than four
            // characters throw here.
            fname = fname.Substring(0, fname.Length - 4);
            string fileName = args[0]+".ver";
            // compare versions
            {
                // get the version from the registry
                string regVersion = GetVersionReg(fname2);
                // writing version information into the registry
                if (regVersion != v)
                    WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\" + fname, "Ver", v);
            }
        }
        /// <summary>
        /// Get Version from the registry
        /// </summary>
        /// <param name="fileName"></param>
        private static string GetVersionReg(string fileName)
        {
            string v = string.Empty;
            try
            {
                Object val = null;
                // Trims four characters the same way as Main, so reads and writes use the same
                // key.
                string fname = fileName.Substring(0, fileName.Length - 4);
                // Read version of registry
                ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\" + fname, "Ver", ref val);
                // Returns null, not empty, when the key or value is missing, because val then
                // stays null. A null result never equals v, so Main writes.
                v = (string)val;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[DM][GetAppVer.GetVersionReg] Exception: " + ex.Message);
            }
            return v;
        }
        /// <summary>
        /// SearchFile
        /// </summary>
        /// <param name="sDir"></param>
        /// <param name="fileName"></param>
        private static string SearchFile(string sDir, string fileName)
        {
            try
            {
                // Files in a folder are checked before its subfolders, and the search is
                // depth-first. The first match wins.
                foreach (string f in Directory.GetFiles(sDir, fileName)) return f;

                foreach (string d in Directory.GetDirectories(sDir))
                {
                    foreach (string f in Directory.GetFiles(d, fileName)) return f;
                    string found = SearchFile(d, fileName);
                    if (!string.IsNullOrEmpty(found)) return found;
                }
            }
            catch (Exception ex)
            {
                // An exception ends only this call's level. A parent call gets empty back and
                // moves on to its next folder.
                Debug.WriteLine("[DM][GetAppVer.SearchFile] Exception: " + ex.Message);
            }
            return string.Empty;
        }
        /// <summary>
        /// Writing information in the registry
        /// </summary>
        /// <param name="parentKey"></param>
        /// <param name="subKey"></param>
        /// <param name="valueName"></param>
        /// <param name="value"></param>
        private static void WriteRegistry(RegistryKey parentKey, string subKey, string valueName, Object value)
        {
            try
            {
                // Opens the key for writing, or creates it when it does not exist yet.
                RegistryKey rkApp = parentKey.OpenSubKey(subKey, true);
                if (rkApp == null)
                    rkApp = parentKey.CreateSubKey(subKey);
                rkApp.SetValue(valueName, value);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[DM][GetAppVer.WriteRegistry] Exception: " + ex.Message);
            }
        }

        private static void ReadRegistry(RegistryKey parentKey, string subKey, string valueName, ref Object value)
        {
            try
            {
                // A missing key throws, and the catch below handles it, so value keeps whatever
                // the caller passed in.
                RegistryKey rkApp = parentKey.OpenSubKey(subKey, true);
                if (rkApp == null)
                    throw new Exception("The registry key doesn't exist");
                value = rkApp.GetValue(valueName);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[DM][GetAppVer.ReadRegistry] Exception: " + ex.Message);
            }
        }
    }

}
