/*
 * Thin wrappers over Microsoft.Win32 registry calls that log their outcome through LogManager and
 * never let an exception escape. WriteRegistry creates the subkey when it is missing and flushes
 * the value. ReadRegistry reports any failure by returning null through its out parameter.
 */
using System;
using Microsoft.Win32;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.RegistryManager
{
    public class RegistryMgr
    {
        public static void WriteRegistry(RegistryKey parentKey, string subKey, string valueName, object value)
        {
            try
            {
                // Opened writable because SetValue needs write access; CreateSubKey is the
                // fallback when the key does not exist.
                RegistryKey rsk = parentKey.OpenSubKey(subKey, true);

                if (rsk == null)
                    rsk = parentKey.CreateSubKey(subKey);

                rsk.SetValue(valueName, value);
                rsk.Flush();
                rsk.Close();
                LogManager.WriteLine("[RegistryMgr::WriteRegistry] Value:" + value + " for " + valueName + " is successfully written.");
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[RegistryMgr::WriteRegistry] Error occurs in WriteRegistry" + ex.Message);
            }
        }

        public static void ReadRegistry(RegistryKey parentKey, string subKey, string valueName, out object value)
        {
            // Assigned first so the out parameter is null when an exception skips the read; a
            // missing value name also yields null from GetValue.
            value = null;
            try
            {
                RegistryKey myRegistry = parentKey.OpenSubKey(subKey, true);

                if (myRegistry == null)
                {
                    LogManager.WriteLine("[RegistryMgr::ReadRegistry] The registry key doesn't exist");
                    value = null;
                    return;
                }

                value = myRegistry.GetValue(valueName);
                LogManager.WriteLine("[RegistryMgr::ReadRegistry] Value: \"" + value + "\" for " + valueName + " is successfully retrieved.");
            }
            catch
            {
                LogManager.WriteLine("[RegistryMgr::ReadRegistry] Error occurs in ReadRegistry");
            }
        } 
    }
}
