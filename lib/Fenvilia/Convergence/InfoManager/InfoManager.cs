using Microsoft.Win32;

// Fenvilia specific libs
using Fenvilia.Convergence.RegistryManager;
using Fenvilia.Convergence.Logging;




namespace Fenvilia.Convergence.InfoManager
{
    /// <summary>
    /// Convergence specific class.
    /// Get Fenvilia framework version
    /// </summary>
    public class InfoManager
    {     
        /// <summary>
        /// Fenvilia Current release, read from the registry
        /// </summary>
        public static string GetVer
        {
            get
            {                
                object holder = null;
                // Stays empty when the registry read or the cast throws, because the catch below
                // swallows every exception.
                string version = "";
                try
                {
                    RegistryMgr.ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\Fenvilia_Convergence",
                                               "Ver", out holder);
                    // A null holder casts to null without throwing, so callers can get null as
                    // well as an empty string.
                    version = (string)holder;
                }
                catch { }
               
                // Logged on every access, whether or not the read succeeded.
                LogManager.WriteLine("[InfoManager] Framework version: " + version);
               
                return version;
            }
        }

    } 
    
}
