/*
 * Sets a named application's "Active" value under HKEY_LOCAL_MACHINE to the string "1" or "0".
 * SetStatus chooses a setter, and both setters pass the key path to WriteRegistry, which opens or
 * creates the key and reports errors on the console instead of throwing.
 */
using System;
using Microsoft.Win32;

namespace SetActivationRegistry
{
    public class SetActivationRegistry
    {



        public void SetStatus(string NameApplication,bool  bActive)
		{
			if (bActive)
			{ 
				SetACTIVATE(NameApplication);
			}
			else
			{ 
				SetDISABLE(NameApplication);
			}
		}
        public void SetACTIVATE(string NomeApplicazione)
        {
			WriteRegistry(Microsoft.Win32.Registry.LocalMachine , @"Software\Fenvilia\" + NomeApplicazione, "Active", "1");
        }
      
        public void SetDISABLE( string NomeApplicazione)
        { 
			WriteRegistry(Microsoft.Win32.Registry.LocalMachine , @"Software\Fenvilia\" + NomeApplicazione, "Active", "0");
        }
        
        static private void WriteRegistry(RegistryKey parentKey, string subKey, string valueName, object value)
        {
			try
			{
				// CreateSubKey runs only when the key is absent, and it also creates any missing
				// parent keys on the path.
				RegistryKey rk = parentKey.OpenSubKey(subKey, true);
				if (rk == null)
					rk = parentKey.CreateSubKey(subKey);
				// A string value is stored as REG_SZ, not as a number.
				rk.SetValue(valueName, value);
				Console.WriteLine("Value:{0} for {1} is successfully written.", value, valueName);
			}
			catch (Exception ex)
			{
				// Callers cannot tell a failed write, such as one without permission on
				// HKEY_LOCAL_MACHINE, from a successful one.
				Console.WriteLine("Error occurs in WriteRegistry" + ex.Message);
			}
        }

        static private void ReadRegistry(RegistryKey parentKey, string subKey, string valueName, object value)
        {
			try
			{
				RegistryKey rk = parentKey.OpenSubKey(subKey, true);
				// A missing key becomes an exception, so it gets the same console report as other
				// read errors.
				if (rk == null)
					throw new Exception("The registry key doesn't exist");
				value = rk.GetValue(valueName);
				Console.WriteLine("Value:{0} for {1} is successfully retrieved.", value, valueName);
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error occurs in ReadRegistry" + ex.Message);
			}

        }

    }


}
