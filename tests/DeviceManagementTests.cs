// DeviceManagement (005 over 006): jobs D1-D5 through OTA.MainApplication, against the OTA service stand-in.
// Needs the machine set up as the README says for the server list (cmconvergence.example on 127.0.0.1, its HTTPS certificate).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Microsoft.Automotive;
using Microsoft.Win32;
using OTA;
using Servers;
using Xunit;

public class DeviceManagementFixture : IDisposable
{
    public const string From = "393331234567";
    public readonly MainApplication App;
    public readonly OtaService Ota;
    readonly List<string> _requests = new List<string>();
    readonly string _cabs = Path.Combine(Path.GetTempPath(), "dm-cabs-" + Guid.NewGuid().ToString("N"));
    readonly List<string> _added = new List<string>();
    readonly bool _dmExisted = Directory.Exists("/DM");

    public DeviceManagementFixture()
    {
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        Install(Path.Combine(bin, "getver.exe"), "/UserData/getver.exe");
        Install(Path.Combine(bin, "Microsoft.Automotive.dll"), "/UserData/Microsoft.Automotive.dll");
        Install(Path.Combine(bin, "wceload.exe"), "/windows/wceload.exe");
        if (!Directory.Exists("/Temp")) { Directory.CreateDirectory("/Temp"); _added.Add("/Temp"); }
        CleanRegistry();
        // The watcher's last list knows "Watched" at another version than the registry's
        Directory.CreateDirectory("/DM");
        foreach (string f in new[] { "ActionsQueue.xml", "LogsBackup.xml", "Config.xml" }) File.Delete("/DM/" + f);
        File.WriteAllText("/DM/ListApplication.dat", "Watched|0.9.0.0|1\n");
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"Software\Fenvilia\Watched")) { k.SetValue("Watched", "installed"); k.SetValue("Active", "1"); }
        // DeviceManagement itself is installed, not yet activated
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"Software\Fenvilia\DeviceManagement")) { k.SetValue("DeviceManagement", "installed"); k.SetValue("Active", "0"); }

        // The service's folder: the server list and one application at 1.2.0.0
        Directory.CreateDirectory(_cabs);
        File.WriteAllText(Path.Combine(_cabs, "DeviceManagementWSLocation.txt"), "http://127.0.0.1:8091/OTA_Services/\r\n");
        AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Sample") { Version = new Version(1, 2, 0, 0) }, AssemblyBuilderAccess.Save, _cabs);
        ab.DefineDynamicModule("Sample", "Sample.exe").DefineType("Sample").CreateType();
        ab.Save("Sample.exe");
        using (ZipArchive zip = ZipFile.Open(Path.Combine(_cabs, "Sample.ARM920.CAB"), ZipArchiveMode.Create))
            zip.CreateEntryFromFile(Path.Combine(_cabs, "Sample.exe"), "Sample.exe");
        Ota = new OtaService(_cabs, 8091);
        Ota.Request += r => { lock (_requests) _requests.Add(r); };
        Ota.Start();

        // Key on (another part's tests may have left the unit off), else the start waits 30 s
        Microsoft.Automotive.Power.AutomotivePowerNotifications.Set(Microsoft.Automotive.Power.ExtendedAutomotivePowerState.KeyOn, Microsoft.Automotive.Power.PowerStates.On);
        App = new MainApplication();
        App.Start();
    }

    void Install(string from, string to)
    {
        if (File.Exists(to)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(to));
        File.Copy(from, to);
        _added.Add(to);
    }

    static void CleanRegistry()
    {
        foreach (string app in new[] { "DeviceManagement", "Sample", "Watched" })
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Fenvilia\" + app, false);
    }

    public string[] Requests { get { lock (_requests) return _requests.ToArray(); } }

    /// <summary>Waits up to the given seconds for the condition.</summary>
    public static bool WaitFor(Func<bool> condition, int seconds)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition()) { if (DateTime.UtcNow > end) return false; Thread.Sleep(200); }
        return true;
    }

    public bool WaitForRequest(string start, int seconds)
    {
        return WaitFor(() => Requests.Any(r => r.StartsWith(start)), seconds);
    }

    public void Dispose()
    {
        App.Stop();
        Ota.Stop();
        CleanRegistry();
        foreach (string f in _added) { if (Directory.Exists(f)) Directory.Delete(f, true); else File.Delete(f); }
        if (Directory.Exists("/UserData/Sample")) Directory.Delete("/UserData/Sample", true);
        foreach (string f in new[] { "/Temp/Sample.ARM920.CAB", "/Temp/DeviceManagementWSLocation.txt" }) File.Delete(f);
        if (!_dmExisted) Directory.Delete("/DM", true);
        Directory.Delete(_cabs, true);
    }
}

public class DeviceManagementTests : IClassFixture<DeviceManagementFixture>
{
    readonly DeviceManagementFixture _f;

    public DeviceManagementTests(DeviceManagementFixture f) { _f = f; }

    static readonly string Device = Microsoft.Automotive.Crypto.ServiceCredentials.UserNamePassword(null).UserName;

    void Sms(string text) { _f.App.Command("sms " + DeviceManagementFixture.From + " " + text); }

    static string RegistryValue(string app, string name)
    {
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\Fenvilia\" + app)) return k == null ? null : (string)k.GetValue(name);
    }

    [Fact]
    public void UpdSms_DownloadsInstallsAndReportsTheServersVersion()
    {
        Sms("OTA UPD Sample QUALCOMM");
                Assert.True(DeviceManagementFixture.WaitFor(() => RegistryValue("Sample", "Sample") == "installed", 120));
        Assert.Contains(_f.Requests, r => r == "GET /OTA_Services/cabs/PROD/Sample.ARM920.CAB");
        Assert.Equal("1.2.0.0", InstalledApplicationsChecker.Instance.GetVersion("Sample.exe"));
        Assert.Equal("1", RegistryValue("DeviceManagement", "Active"));
    }

    [Fact]
    public void UniSms_UninstallsTheApplication()
    {
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"Software\Fenvilia\Sample")) k.SetValue("Sample", "installed");
        Sms("OTA UNI Sample");
        Assert.True(DeviceManagementFixture.WaitFor(() => RegistryValue("Sample", "Sample") == null, 60));
    }

    [Fact]
    public void CfgSms_SavesTheSettings()
    {
        Sms("OTA CFG USR=unit7 PWD=secret FST=0 URL=http://127.0.0.1:8091/OTA_Services/");
        Config saved = new Config();
        saved.LoadConfiguration();
        Assert.Equal("unit7", saved._configData.netUser);
        Assert.Equal("secret", saved._configData.netPass);
        Assert.False(saved._configData.PrimoAvvio);
        Assert.Equal("http://127.0.0.1:8091/OTA_Services/", saved._configData.strConvUrlCabs);
    }

    [Fact]
    public void StsSms_RepliesWithTheStatus()
    {
        Sms("OTA STS");
        Assert.Contains(Host.Lines, l => l.StartsWith("sms-out +" + DeviceManagementFixture.From + ": OTA STS {CurAct:") && l.Contains("{AppAct:"));
    }

    [Fact]
    public void PaiSms_SendsTheInstalledApplications()
    {
        int before = _f.Requests.Count(r => r.StartsWith("ValidateApplication"));
        Sms("OTA PAI");
        Assert.True(DeviceManagementFixture.WaitFor(() => _f.Requests.Count(r => r.StartsWith("ValidateApplication")) > before, 60));
    }

    [Fact]
    public void ClrSms_EmptiesTheSavedQueue()
    {
        Sms("OTA UPD Missing QUALCOMM");
        Sms("OTA CLR");
        Assert.DoesNotContain("<Action>", File.ReadAllText("/DM/ActionsQueue.xml"));
    }

    [Fact]
    public void ResSms_ClosesPowerThenResets()
    {
        Sms("OTA RES");
        Assert.Contains("power-set: ClosePower Unknown None", Host.Lines);
        Assert.Contains("power-set: ClosePower Unknown Reset", Host.Lines);
    }

    [Fact]
    public void Watcher_ReportsAVersionChange()
    {
        Assert.True(_f.WaitForRequest("ValidateApplication " + Device + " Watched", 90));
        Assert.Contains("Watched||1", File.ReadAllText("/DM/ListApplication.dat"));
    }

    [Fact]
    public void Logs_AreUploadedToTheService()
    {
        Sms("OTA GET");
        Assert.True(_f.WaitForRequest("SetStatusNocredential " + Device, 60));
    }

    [Fact]
    public void KeyOff_WhileActing_KeepsTheUnitOn()
    {
        Host.ClearLines();
        _f.App.Command("power KeyOff");
        Sms("OTA PAI");
        Assert.True(DeviceManagementFixture.WaitFor(() => Host.Lines.Contains("power-set: PowerStateCoreBit " + Microsoft.Automotive.Power.ExtendedAutomotivePowerState.KeyOn + " SkipMessages"), 20));
        _f.App.Command("power KeyOn");
    }

    [Fact]
    public void AccountString_RoundTrips()
    {
        CryptorAccount back = new CryptorAccount(new CryptorAccount("dev1", "unit7", "p;1").EncryptedAccount);
        Assert.Equal("dev1", back.DeviceID);
        Assert.Equal("unit7", back.Username);
        Assert.Equal("p;1", back.Password);
    }
}
