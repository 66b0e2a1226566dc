/*
 * Reads, writes and deletes Windows registry values under one configurable hive and subkey, and
 * shares them through a lazily created Instance. Callers choose the hive with setROOT and then
 * call setPathString, which builds the full key name that the value methods use. deleteKey instead
 * resolves the subkey against the chosen hive.
 */
using System;
using Fenvilia.Convergence.Logging;
using Microsoft.Win32;

namespace POTRApp
{
    public sealed class RegistryManager
    {
        private static RegistryManager _instance = null;
	
        public static RegistryManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new RegistryManager();
                return _instance;
            }
        }

        public enum PossibleRoots
        {
            HKEY_CURRENT_USER,
            HKEY_LOCAL_MACHINE
        }

        /// <summary>
        /// Hive name as text. The value methods see it only through _keyName, so a change takes
        /// effect at the next setPathString.
        /// </summary>
        public string _userRoot = "HKEY_CURRENT_USER"; //HKEY_LOCAL_MACHINE OR HKEY_CURRENT_USER
	
        public string _subkey;

        public string _keyName;

	
        /// <summary>
        /// Public, so callers can create managers besides Instance, each with its own root and
        /// path.
        /// </summary>
        public RegistryManager()
        {

        }

        public void setROOT(PossibleRoots RootValue)
        {
            switch(RootValue)
            {
                case PossibleRoots.HKEY_CURRENT_USER:
                    _userRoot = "HKEY_CURRENT_USER";
                    break;
                case PossibleRoots.HKEY_LOCAL_MACHINE:
                    _userRoot = "HKEY_LOCAL_MACHINE";
                    break;
            }			
        }

	
        /// <summary>
        /// Must follow setROOT, because the hive is copied into _keyName here. For example
        /// HKEY_LOCAL_MACHINE with path Software\X gives HKEY_LOCAL_MACHINE\Software\X.
        /// </summary>
        public void setPathString(string pathValue)
        {
            _subkey = pathValue;
            _keyName = _userRoot + "\\" + _subkey;
        }

        public void setKeyStringValue(string KeyName, string KeyValue)
        {
            // Registry.SetValue creates the key if it does not exist and stores the text as a
            // string value.
            Registry.SetValue(_keyName, KeyName, KeyValue);
        }

        public void setKeyDWORDValue(string KeyName, int KeyValue)
        {
            Registry.SetValue(_keyName, KeyName, KeyValue, RegistryValueKind.DWord);
        }

        public string getKeyStringValue(string KeyName)
        {
            // Returns null when the key or value is missing; a stored value of another type makes
            // the cast throw.
            string returnValue = (string)Registry.GetValue(_keyName, KeyName, null);
            return returnValue;
        }

        public int getKeyDWORDValue(string KeyName)
        {
            try
            {
                // Yields -1 when the value is missing, since -1 is the default. It also yields -1
                // when the key is missing, because GetValue returns null and unboxing null throws
                // NullReferenceException. A stored 0 also becomes -1, while a stored 5 returns 5.
                int returnValue = (int)Registry.GetValue(_keyName, KeyName, -1);
                if (returnValue == 0)
                    returnValue = -1;
                return returnValue;
            }
            catch (NullReferenceException)
            {
                return -1;
            }
        }

        public bool deleteKey(string KeyName)
        {
            // Built from _subkey rather than _keyName: with path Software\X and name Y it deletes
            // Software\X\Y under the chosen hive. DeleteSubKey is told to throw when the key is
            // missing, and that exception, like one for a key that has child keys, is logged and
            // reported as false.
            string fullName = _subkey + "\\" + KeyName;
            try
            {
                switch (_userRoot)
                {
                    case "HKEY_CURRENT_USER":
                        Registry.CurrentUser.DeleteSubKey(fullName, true);
                        break;
                    case "HKEY_LOCAL_MACHINE":
                        Registry.LocalMachine.DeleteSubKey(fullName, true);
                        break;
                    default:
                        return false;
                }
                return true;
            }
            catch (Exception excp)
            {
                LogManager.WriteLine("[RegistryManager::DeleteKey] Exception: " + excp.Message);
                return false;
            }
        }
    }
}
