// DeviceManagement (005 over 006): jobs D1-D5 through OTA.MainApplication, against the OTA service stand-in.
// Needs the machine set up as the README says for the server list (cmconvergence.example on 127.0.0.1, its HTTPS certificate).
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    public readonly DateTime Started;
    /// <summary>The program's log lines (PrintLog writes them through Debug).</summary>
    public readonly LogListener Log = new LogListener();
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
        // The watcher's last list knows "Watched" at another version than the one installed
        Directory.CreateDirectory("/DM");
        foreach (string f in new[] { "ActionsQueue.xml", "LogsBackup.xml", "Config.xml" }) File.Delete("/DM/" + f);
        File.WriteAllText("/DM/ListApplication.dat", "Watched|0.9.0.0|1\n");
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"Software\Fenvilia\Watched")) { k.SetValue("Watched", "installed"); k.SetValue("Active", "1"); }
        _added.Add(Directory.CreateDirectory("/UserData/Watched").FullName);
        AssemblyBuilder watched = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Watched") { Version = new Version(1, 0, 0, 0) }, AssemblyBuilderAccess.Save, "/UserData/Watched");
        watched.DefineDynamicModule("Watched", "Watched.exe").DefineType("Watched").CreateType();
        watched.Save("Watched.exe");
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
        Trace.Listeners.Add(Log);
        App = new MainApplication();
        Started = DateTime.UtcNow;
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
        Trace.Listeners.Remove(Log);
        Ota.Stop();
        CleanRegistry();
        foreach (string f in _added) { if (Directory.Exists(f)) Directory.Delete(f, true); else File.Delete(f); }
        if (Directory.Exists("/UserData/Sample")) Directory.Delete("/UserData/Sample", true);
        foreach (string f in new[] { "/Temp/Sample.ARM920.CAB", "/Temp/DeviceManagementWSLocation.txt" }) File.Delete(f);
        if (!_dmExisted) Directory.Delete("/DM", true);
        Directory.Delete(_cabs, true);
    }
}

public sealed class LogListener : TraceListener
{
    readonly List<string> _lines = new List<string>();
    public override void Write(string message) { }
    public override void WriteLine(string message) { lock (_lines) _lines.Add(message); }
    public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }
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
        // its first scan at start: the version getver (another process) wrote into the registry
        Assert.True(DeviceManagementFixture.WaitFor(() => _f.Log.Lines.Contains("[DM][MainApplication.OnNewApplicationInstalledEvent] Version change detected: Watched ---> 1.0.0.0"), 60));
        Assert.Contains("Watched|1.0.0.0|1", File.ReadAllText("/DM/ListApplication.dat"));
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
        // past the start's 3 minutes of keep-alive: idle at key off (a 6-s window in which no action ran, the keep-alive
        // thread looks every 5 s) the unit may sleep; an action (waiting 20 s for its connection) keeps it on
        Thread.Sleep(Math.Max(0, (int)(_f.Started.AddSeconds(185) - DateTime.UtcNow).TotalMilliseconds));
        PropertyInfo current = typeof(MainApplication).GetProperty("CurrentAction", BindingFlags.NonPublic | BindingFlags.Instance);
        _f.App.Command("power KeyOff");
        try
        {
            bool idle = false;
            for (DateTime end = DateTime.UtcNow.AddSeconds(90); !idle && DateTime.UtcNow < end; )
            {
                int mark = Host.Lines.Length;
                idle = !DeviceManagementFixture.WaitFor(() => current.GetValue(_f.App) != null, 6);
                if (idle) Assert.DoesNotContain(Host.Lines.Skip(mark), l => l.StartsWith("keep-alive:"));
            }
            Assert.True(idle, "an idle window");
            _f.App.Command("gprs ConnectionFailed");
            int acting = Host.Lines.Length;
            Sms("OTA PAI");
            Assert.True(DeviceManagementFixture.WaitFor(() => Host.Lines.Skip(acting).Any(l => l.StartsWith("keep-alive:")), 20));
        }
        finally
        {
            _f.App.Command("gprs Connected");
            _f.App.Command("power KeyOn");
        }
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
