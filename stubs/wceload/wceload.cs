// Stand-in for the unit's CAB installer \windows\wceload.exe: "/i <path>\<App>.<...>.CAB" unpacks the CAB (here a zip) into
// \UserData\<App>\ and marks the application installed (HKLM\Software\Fenvilia\<App>, value <App> = "installed");
// "/u <App>.<...>.CAB" removes both. Prints "wceload: ..."; exit code 0 when done, -1 on error (its caller reads a negative code as a failure).
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;

static class WceLoad
{
    static int Main(string[] args)
    {
        try
        {
            string cab = args[1];
            string app = Path.GetFileName(cab.Replace('\\', '/')).Split('.')[0];
            string dir = Path.GetFullPath(@"\UserData\" + app);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Fenvilia\" + app))
            {
                if (args[0] == "/i")
                {
                    Directory.CreateDirectory(dir);
                    using (ZipArchive zip = ZipFile.OpenRead(Path.GetFullPath(cab)))
                        foreach (ZipArchiveEntry entry in zip.Entries) entry.ExtractToFile(Path.Combine(dir, entry.FullName), true);
                    key.SetValue(app, "installed");
                }
                else
                {
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    key.DeleteValue(app, false);
                }
            }
            Console.WriteLine("wceload: " + (args[0] == "/i" ? "installed " : "uninstalled ") + app);
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("wceload: " + e.Message);
            return -1;
        }
    }
}
