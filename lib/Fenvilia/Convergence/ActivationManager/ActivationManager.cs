/*
 * Stores and reads a per-application on/off flag as the string value "Active" under HKLM
 * Software\Fenvilia\<appName>. It writes "1" or "0" through RegistryMgr and treats only "1" as
 * active.
 */
using System;
using Microsoft.Win32;
using Fenvilia.Convergence.Logging;
using Fenvilia.Convergence.RegistryManager;

namespace Fenvilia.Convergence.ActivationManager
{
    public class ActivationManager
    {
        public static void SetStatus(string appName, bool bActive)
        {
            if (bActive)
                SetActiveState(appName);
            else
                SetDisabledState(appName);
        }
        public static void SetActiveState(string appName)
        {
            RegistryMgr.WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\" + appName, "Active", "1");
        }
        public static bool IsActive(string appName)
        {
            object boolVal;
            // A missing key or value leaves boolVal null, which casts to a null string and yields
            // false. A non-string value such as a DWORD makes the cast throw, which is logged and
            // also yields false.
            RegistryMgr.ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\" + appName, "Active", out boolVal);
            try
            {
                if ((string)boolVal == "1")
                    return true;
            }
            catch(Exception e)
            {
                LogManager.WriteLine("ActivationManager::IsActive] Exception: " + e.Message);
            }
            return false;
        }

        public static void SetDisabledState(string appName)
        {
            RegistryMgr.WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\" + appName, "Active", "0");
        }
    }
}
