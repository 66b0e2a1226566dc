// Tests of the library base (003, 008, 009, 013, 014, 016) and getver (010), one group a part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Fenvilia.Convergence.CanReflection;
using Fenvilia.Convergence.ActivationManager;
using Fenvilia.Convergence.Dtco;
using Fenvilia.Convergence.HmiMachine;
using Fenvilia.Convergence.InfoManager;
using Fenvilia.Convergence.Logging;
using Fenvilia.Convergence.TimeDispatcher;
using Fenvilia.Convergence.VehiclePerformanceRecord;
using Microsoft.Automotive;
using Microsoft.Automotive.VehicleNetworking.SignalService;
using Microsoft.Automotive.Windows.Controls;
using Microsoft.Win32;
using Xunit;

namespace BaseTests
{
    /// <summary>The VPRs of these tests and DTCODriverID's signals, registered once before the shared CAN starts.</summary>
    static class Can
    {
        static readonly object _sync = new object();
        static Dictionary<string, VprEngine> _vprs;
        public static EngineStatusVpr Engine;
        public const string Set = "BaseTests";

        public static VPRCoordinator Start()
        {
            lock (_sync)
            {
                VPRCoordinator c = VPRCoordinator.Instance;
                if (_vprs == null)
                {
                    _vprs = new Dictionary<string, VprEngine>();
                    _vprs["BaseEngineOn"] = new DurationEngineOnVpr(null);
                    _vprs["BaseFuelUsed"] = new FuelUsedVpr(null);
                    _vprs["BaseDistance"] = new DistanceVpr(null);
                    _vprs["BaseBrakeCount"] = new TotalNumberOfBrakeUsageVpr(null);
                    _vprs["BaseMaxEngineSpeed"] = new MaxEngineSpeedVpr(null);
                    _vprs["BaseEngineStatus"] = Engine = new EngineStatusVpr(null);
                    _vprs["BaseIdling"] = new DurationIdlingVpr(null);
                    _vprs["BaseBrakeTime"] = new TotalTimeBrakeUsageVpr(null);
                    _vprs["BaseCruiseTime"] = new TotalTimeCruiseControlActiveVpr(null);
                    _vprs["BaseCruiseFuel"] = new TotalFuelCruiseControlActiveVpr(null);
                    _vprs["BaseHighSpeedTime"] = new TotalTimeOverHigherSpeedRangeVpr(null);
                    DTCODriverID d = DTCODriverID.Instance;
                    c.AddVPRs(_vprs);
                    c.Init();
                    c.Start();
                    d.Start();
                }
                // Other tests may clear the coordinator's list or start the CAN first: put this file's VPRs back
                // (duplicates are refused) and wire the signals again.
                TestCan.Rewire();
                c.AddVPRs(_vprs);
                c.PutVPRIntoVPRSet(Set, new List<string>(_vprs.Keys));
                c.ResetVPRValues(new List<string>(_vprs.Keys));
                return c;
            }
        }

        public static string Value(string name) { return VPRCoordinator.Instance.GetVPR(name).Value; }

        /// <summary>A CAN value from the bus, repeated until its filter lets it through once; returns once the VPRs had it.</summary>
        public static void Send(string name, double value)
        {
            SignalEntity se = SignalAbstraction.Instance.GetSignalEntity(name);
            Assert.NotNull(se);
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                SignalEntity.SignalAbstractionEventHandler h = v => done.Set();
                se.SignalEvent += h;
                for (int i = 0; i < Math.Max(1, se.FilterEveryNth); i++) SignalService.Set(name, value);
                bool ok = done.WaitOne(3000);
                se.SignalEvent -= h;
                Assert.True(ok, name + " not dispatched");
            }
        }

        public static bool WaitFor(Func<bool> condition, int ms)
        {
            for (int t = 0; t < ms && !condition(); t += 10) Thread.Sleep(10);
            return condition();
        }
    }

    static class Reg
    {
        /// <summary>Removes a value this test wrote, and its key once it is empty.</summary>
        public static void Remove(string key, string value)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key, true))
            {
                if (k == null) return;
                if (value != null) k.DeleteValue(value, false);
                if (k.ValueCount > 0 || k.SubKeyCount > 0) return;
            }
            Registry.LocalMachine.DeleteSubKey(key, false);
        }

        public static object Read(string key, string value)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                return k == null ? null : k.GetValue(value);
        }
    }

    /// <summary>The VPR and DTCO tests share the CAN and rewire it: they run one after the other.</summary>
    [Collection("CAN")]
    public class VprTests
    {
        [Fact]
        public void CanSignalsComputeEveryPatternOfVpr()
        {
            Can.Start();
            List<EngineStatusVpr.hEngineStatus> changes = new List<EngineStatusVpr.hEngineStatus>();
            EngineStatusVpr.EngineStatusChangedEventHandler h = e => changes.Add(e.EngineStatus);
            Can.Engine.EngineStatusChanged += h;
            try
            {
                Can.Send("EEC1.engine_speed", 0);
                Can.Send("EEC1.engine_speed", 1200);
                Can.Send("FUELE.t_fuel_rate", 3600);
                Can.Send("VDHR.TotalDistance", 1000);
                Can.Send("EBC1.brake_ped_pos", 0);
                Can.Start();
                Thread.Sleep(1100);
                Can.Send("EEC1.engine_speed", 2000);
                Can.Send("FUELE.t_fuel_rate", 3600);
                Can.Send("VDHR.TotalDistance", 1012.5);
                foreach (double b in new double[] { 20, 0, 20 }) Can.Send("EBC1.brake_ped_pos", b);

                Assert.Equal("1", Can.Value("BaseEngineOn"));
                double fuel = double.Parse(Can.Value("BaseFuelUsed"), System.Globalization.CultureInfo.InvariantCulture);
                Assert.InRange(fuel, 1.1, 1.9);
                Assert.Equal("12", Can.Value("BaseDistance"));
                Assert.Equal("2", Can.Value("BaseBrakeCount"));
                Assert.Equal("2000", Can.Value("BaseMaxEngineSpeed"));
                Assert.Equal("1", Can.Value("BaseEngineStatus"));
                Assert.Equal(EngineStatusVpr.hEngineStatus.ENGINE_ON, changes[changes.Count - 1]);
            }
            finally { Can.Engine.EngineStatusChanged -= h; }
        }

        [Fact]
        public void VprsNoProgramBuildsComputeThroughTheCoordinator()
        {
            VPRCoordinator c = Can.Start();
            c.GetVPR("BaseHighSpeedTime").Thresholds = new Dictionary<string, object> { { "HighThresholdSpeedRange", "80" } };
            Can.Send("CCVS.f_cc_active", 1);
            Can.Send("CCVS.wheel_vehicle_speed", 90);
            Can.Send("FUELE.t_fuel_rate", 36000);
            Can.Start();
            Thread.Sleep(1100);
            Can.Send("CCVS.f_cc_active", 1);
            Can.Send("CCVS.wheel_vehicle_speed", 90);
            Can.Send("FUELE.t_fuel_rate", 36000);
            Assert.Equal("1", Can.Value("BaseCruiseTime"));
            Assert.Equal("1", Can.Value("BaseHighSpeedTime"));
            Assert.InRange(double.Parse(Can.Value("BaseCruiseFuel"), System.Globalization.CultureInfo.InvariantCulture), 11, 19);
        }

        [Fact]
        public void ReportXmlListsTheSetsSupportedVprs()
        {
            VPRCoordinator c = Can.Start();
            c.SetVPR("BaseDistance", "12");
            c.SetVPR("BaseBrakeCount", "3");
            c.GetVPR("BaseBrakeCount").ID = "31";
            try
            {
                c.PutVPRIntoVPRSet("BaseReport", new List<string> { "BaseDistance", "BaseBrakeCount", "BaseCruiseTime" });
                c.GetVPR("BaseCruiseTime").Supported = false;
                string xml = c.XmlSerialize(new Dictionary<string, string> { { "vid", "7" } }, "BaseReport", false, false, VprEngine.IdPrintType.NAME_ONLY);
                Assert.Equal("<vpr vid=\"7\"><vi idd=\"BaseDistance\" value=\"12\" um=\"km\" /><vi idd=\"BaseBrakeCount\" value=\"3\" /></vpr>", xml);
                xml = c.XmlSerialize(null, "BaseReport", false, false, VprEngine.IdPrintType.ID_ONLY);
                Assert.Contains("<vi value=\"3\" id=\"31\" />", xml);
            }
            finally { c.GetVPR("BaseBrakeCount").Attributes.Remove("id"); }
        }

        [Fact]
        public void SavedValuesResumeInTheirUnits()
        {
            VPRCoordinator c = Can.Start();
            string file = Path.Combine(Path.GetTempPath(), "BaseTests_VPR_DS.xml");
            try
            {
                c.SetVPR("BaseIdling", "7");
                c.SetVPR("BaseBrakeTime", "95");
                c.SetVPR("BaseFuelUsed", "12.5");
                c.SetVPR("BaseEngineOn", "3600");
                c.SaveVPRs(file);
                c.ResetVPRValues(new List<string> { "BaseIdling", "BaseBrakeTime", "BaseFuelUsed", "BaseEngineOn" });
                Assert.Equal("0", Can.Value("BaseIdling"));
                Assert.True(c.ResumeVPRValues(file));
                Assert.Equal("7", Can.Value("BaseIdling"));
                Assert.Equal("95", Can.Value("BaseBrakeTime"));
                Assert.Equal("12.5", Can.Value("BaseFuelUsed"));
                Assert.Equal("3600", Can.Value("BaseEngineOn"));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ResumeOfAMissingFileKeepsTheValues()
        {
            VPRCoordinator c = Can.Start();
            c.SetVPR("BaseBrakeCount", "4");
            Assert.False(c.ResumeVPRValues(Path.Combine(Path.GetTempPath(), "BaseTests_none.xml")));
            Assert.Equal("4", Can.Value("BaseBrakeCount"));
        }

        [Fact]
        public void CanTimeoutReachesTheVprs()
        {
            Can.Start();
            SignalService ss = (SignalService)typeof(SignalAbstraction).GetField("_ss", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SignalAbstraction.Instance);
            ManualResetEvent off = new ManualResetEvent(false);
            EngineStatusVpr.EngineStatusChangedEventHandler h = e => { if (e.EngineStatus == EngineStatusVpr.hEngineStatus.ENGINE_OFF) off.Set(); };
            Can.Send("EEC1.engine_speed", 1200);
            Can.Engine.EngineStatusChanged += h;
            try
            {
                ss.ReceiveTimeout = 200;
                Can.Send("EBC1.brake_ped_pos", 0);
                Assert.True(off.WaitOne(3000));
                Assert.Equal("0", Can.Value("BaseEngineStatus"));
            }
            finally
            {
                ss.ReceiveTimeout = 5000;
                Can.Engine.EngineStatusChanged -= h;
            }
        }

        [Fact]
        public void A11BitBusStaysALightVehicle()
        {
            Can.Start();
            ArrayList requested = new ArrayList(POTRMessageMap.RequestedSignals);
            string device = POTRMessageMap.Device;
            Environment.SetEnvironmentVariable("CAN_BUS", "11");
            try
            {
                POTRMessageMap map = new POTRMessageMap();
                map.AddSegnale("EEC1.engine_speed");
                map.POTRMessageMapStart();
                Assert.Equal("LIGHT", POTRMessageMap.Device);
                Assert.IsType<Signal11BIT>(map.AssegnaSegnale("EEC1.engine_speed"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("CAN_BUS", null);
                POTRMessageMap.Device = device;
                POTRMessageMap.RequestedSignals.Clear();
                POTRMessageMap.RequestedSignals.AddRange(requested);
            }
        }

        [Fact]
        public void ASignalsHandlerHearsItsChanges()
        {
            Can.Start();
            ArrayList requested = new ArrayList(POTRMessageMap.RequestedSignals);
            POTRMessageMap map = new POTRMessageMap();
            try
            {
                map.AddSegnale("EEC1.engine_speed");
                map.POTRMessageMapStart();
                double heard = -1;
                map.signalHandler.NewSignalValue += (o, e) => heard = e.Value;
                map.STARTCAN();
                SignalService.Set("EEC1.engine_speed", 1400);
                Assert.True(Can.WaitFor(() => heard == 1400, 3000));
            }
            finally
            {
                map.STOPCAN();
                map.ssh.service.Dispose();
                POTRMessageMap.RequestedSignals.Clear();
                POTRMessageMap.RequestedSignals.AddRange(requested);
            }
        }
    }

    [Collection("CAN")]
    public class DtcoTests
    {
        const string Key = @"Software\Fenvilia\Fenvilia_Convergence";

        /// <summary>The tachograph: answers each driver-id request with a BAM and the MPM frames of the id.</summary>
        static void Tachograph(string request, string id, int answers)
        {
            for (int n = 0; n < answers; n++)
            {
                if (!Can.WaitFor(() => (double)SignalAbstraction.Instance.GetSignalValue(request) == 65131, 5000)) return;
                SignalService.Set(request, null);
                SignalService.Set("DTCO_BAM.DTCO_total_mess_pack", id.Length / 7);
                for (int p = 0; p < id.Length / 7; p++)
                {
                    SignalService.Set("DTCO_MPM.DTCO_conf_seq_num", p + 1);
                    for (int b = 0; b < 7; b++) SignalService.Set("DTCO_MPM.DTCO_byte" + (b + 2), id[p * 7 + b]);
                }
            }
        }

        [Fact]
        public void DriverIdAndStatusComeFromTheTachograph()
        {
            Can.Start();
            DTCODriverID d = DTCODriverID.Instance;
            Can.Send("TCO1.driver1_ws", 0);
            Can.Send("TCO1.driver_card_1", 0);
            string newId = null;
            List<int> statuses = new List<int>();
            DTCODriverID.DriverChangeHandler idChanged = (id, old) => newId = id;
            DTCODriverID.DriverStatusChangeHandler statusChanged = (st, old) => statuses.Add(st);
            d.Driver1ChangeEvent += idChanged;
            d.Driver1StatusChangeEvent += statusChanged;
            string request = SignalAbstraction.Instance.DeviceType == "HEAVY" ? "REQUEST_PGN_Tele2DTCO.DTCO_requested" : "REQUEST_PGN_Tele2DTCO.PGN_requested";
            Thread tacho = new Thread(() => Tachograph(request, "1234567890123*", 3)) { IsBackground = true };
            tacho.Start();
            try
            {
                Can.Send("TCO1.driver1_ws", 2);
                Can.Send("TCO1.driver_card_1", 1);
                Assert.True(Can.WaitFor(() => newId != null, 8000));
                Assert.Equal("1234567890123", newId);
                Assert.Equal("1234567890123", d.CurrentDriver1ID);
                Assert.Equal(2, d.CurrentDriver1Status);
                Assert.Equal(new List<int> { 2 }, statuses);
                Assert.Equal(1, d.Card1Inserted);
                Assert.Equal("1", Reg.Read(Key, "Card1Inserted"));
            }
            finally
            {
                d.Driver1ChangeEvent -= idChanged;
                d.Driver1StatusChangeEvent -= statusChanged;
                Can.Send("TCO1.driver1_ws", 0);
                Can.Send("TCO1.driver_card_1", 0);
                tacho.Join(6000);
                foreach (string v in new[] { "CurrentDriver1ID", "CurrentDriver1Status", "Card1Inserted" }) Reg.Remove(Key, v);
            }
        }
    }

    /// <summary>The HMI machine of a program: the actions are the Engine's own.</summary>
    public class MenuMachine : Engine
    {
        public MenuMachine(NonVisualPanel speech, NonVisualPanel hmi) : base(speech, hmi) { }
    }

    public class HmiTests
    {
        const string Panels = "<NonVisualPanel><DisplayMessage Key=\"HMI_WELCOME\"><DisplayConfig><DisplayLine>Welcome</DisplayLine></DisplayConfig></DisplayMessage>"
            + "<DisplayMessage Key=\"HMI_NEXT\"><DisplayConfig><DisplayLine>Next page</DisplayLine></DisplayConfig></DisplayMessage>"
            + "<String Key=\"TTS_WELCOME\">Hello driver</String></NonVisualPanel>";

        const string Machine = "<StateMachineDescription MachineAssemblyName=\"Tests\">"
            + "<State NameOfState=\"Idle\"><Transition EventOccurred=\"InitKeyboard\"><Action FunctionName=\"PrintDisplayAndStartTTS\" Parameter=\"HMI_WELCOME,TTS_WELCOME\"/>"
            + "<ResultingState ActionReturnValue=\"Ok\">Speaking</ResultingState></Transition></State>"
            + "<State NameOfState=\"Speaking\"><Transition EventOccurred=\"SpeakingEnded\"><Action FunctionName=\"DoNothing\" Parameter=\"x\"/>"
            + "<ResultingState ActionReturnValue=\"Ok\">Menu</ResultingState></Transition></State>"
            + "<State NameOfState=\"Menu\"><Transition EventOccurred=\"ShortKeyDown\"><Action FunctionName=\"PrintDisplay\" Parameter=\"HMI_NEXT\"/>"
            + "<ResultingState ActionReturnValue=\"Ok\">Next</ResultingState></Transition></State>"
            + "<State NameOfState=\"Next\"><Transition EventOccurred=\"ShortKeyCancel\"><Action FunctionName=\"ClearAndExitMenu\" Parameter=\"x\"/>"
            + "<ResultingState ActionReturnValue=\"Ok\">Gone</ResultingState></Transition></State></StateMachineDescription>";

        static NonVisualPanel Panel()
        {
            using (MemoryStream m = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Panels)))
                return (NonVisualPanel)Microsoft.Automotive.Windows.Serialization.Parser.LoadXml(m);
        }

        [Fact]
        public void KeysAndSpeechDriveTheXmlStateMachine()
        {
            string file = Path.Combine(Path.GetTempPath(), "BaseTests_machine.xml");
            File.WriteAllText(file, Machine);
            Microsoft.Automotive.Windows.Application app = new Microsoft.Automotive.Windows.Application();
            app.Start();
            List<string> lines = new List<string>();
            Action<string> output = l => { lock (lines) lines.Add(l); };
            Host.Output += output;
            try
            {
                NonVisualPanel panel = Panel();
                MenuMachine machine = new MenuMachine(panel, panel);
                machine.ParseXmlMachine(file);
                Host.Invoke(() => { machine.Run("Idle", HmiEventsEnum.InitKeyboard); return null; });
                Assert.True(Can.WaitFor(() => { lock (lines) return lines.Count >= 2; }, 2000));
                app.Command("wait 50");
                app.Command("key MenuDown");
                app.Command("key MenuDown");
                app.Command("key Back");
                lock (lines) Assert.Equal(new List<string> { "display: Welcome", "speech: Hello driver", "display: Next page", "menu: " }, lines.ConvertAll(l => l.StartsWith("menu:") ? "menu: " : l));
            }
            finally
            {
                Host.Output -= output;
                app.Stop();
                File.Delete(file);
            }
        }

        [Fact]
        public void AirConditionKeyIsTheTelEvent()
        {
            NonVisualPanel panel = Panel();
            EventTranslator et = new EventTranslator(panel, panel, new Microsoft.Automotive.Speech.SpeechDialog(), null);
            List<object> events = new List<object>();
            et.UIEvent += e => events.Add(e);
            et.RegisterNeededEvents(new[] { EventTranslator.EventFromName("ShortKeyTel") });
            Microsoft.Automotive.Windows.Window w = new Microsoft.Automotive.Windows.Window { Content = panel };
            w.RequestActivation();
            Host.Execute("key AirCondition");
            w.Hide();
            Assert.Equal(new List<object> { HmiEventsEnum.ShortPressureKeyTel }, events);
        }
    }

    public class TimeDispatcherTests
    {
        [Fact]
        public void FirstValidTimeIsAnnouncedOnce()
        {
            Host.Execute("gps none");
            TimeDispatcher td = new TimeDispatcher();
            ((Thread)typeof(TimeDispatcher).GetField("_theThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).IsBackground = true;
            Thread.Sleep(100);
            List<ValidUTCTimeAvailableEventArgs> events = new List<ValidUTCTimeAvailableEventArgs>();
            td.ValidUTCTimeAvailable += (s, e) => events.Add(e);
            DateTime t = new DateTime(2012, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            td.SetCurrentDateTimeAndSource(t, hTimeSource.ConvCenter);
            td.SetCurrentDateTimeAndSource(t.AddMinutes(1), hTimeSource.ConvCenter);
            Assert.Single(events);
            Assert.Equal(t, events[0].UTCTime);
            Assert.Equal(hTimeSource.ConvCenter, events[0].Source);
        }
    }

    public class RegistryTests
    {
        const string App = "BaseTestApp";

        [Fact]
        public void SetActivationRegistryWritesTheActiveFlag()
        {
            try
            {
                new SetActivationRegistry.SetActivationRegistry().SetStatus(App, true);
                Assert.Equal("1", Reg.Read(@"Software\Fenvilia\" + App, "Active"));
                new SetActivationRegistry.SetActivationRegistry().SetStatus(App, false);
                Assert.Equal("0", Reg.Read(@"Software\Fenvilia\" + App, "Active"));
            }
            finally { Reg.Remove(@"Software\Fenvilia\" + App, "Active"); }
        }

        [Fact]
        public void ActivationManagerKeepsTheActiveState()
        {
            try
            {
                Assert.False(ActivationManager.IsActive(App));
                ActivationManager.SetStatus(App, true);
                Assert.True(ActivationManager.IsActive(App));
                ActivationManager.SetStatus(App, false);
                Assert.False(ActivationManager.IsActive(App));
            }
            finally { Reg.Remove(@"Software\Fenvilia\" + App, "Active"); }
        }

        static void GetVer(string file)
        {
            Type.GetType("GetVer.GetAppVer, getver").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { file } });
        }

        [Fact]
        public void GetverWritesTheInstalledVersionThatInfoManagerReads()
        {
            bool made = !Directory.Exists("/UserData");
            string dir = "/UserData/BaseTests";
            Directory.CreateDirectory(dir);
            string ver = typeof(ICSharpCode.SharpZipLib.Zip.ZipFile).Assembly.GetName().Version.ToString();
            try
            {
                File.Copy(typeof(ICSharpCode.SharpZipLib.Zip.ZipFile).Assembly.Location, dir + "/Fenvilia_Convergence.dll");
                GetVer("Fenvilia_Convergence.dll");
                Assert.Equal(ver, Reg.Read(@"Software\Fenvilia\Fenvilia_Convergence", "Ver"));
                Assert.Equal(ver, InfoManager.GetVer);
            }
            finally
            {
                Directory.Delete(dir, true);
                if (made) Directory.Delete("/UserData");
                Reg.Remove(@"Software\Fenvilia\Fenvilia_Convergence", "Ver");
            }
        }

        [Fact]
        public void GetverOfAMissingFileWritesAnEmptyVersion()
        {
            try
            {
                GetVer("BaseTestNone.exe");
                Assert.Equal("", Reg.Read(@"Software\Fenvilia\BaseTestNone", "Ver"));
            }
            finally { Reg.Remove(@"Software\Fenvilia\BaseTestNone", "Ver"); }
        }
    }

    public class LogTests
    {
        const string App = "BaseLogTest";

        [Fact]
        public void FileLogRotatesPastItsLimit()
        {
            try
            {
                LogManager.Initialize("POTR", "sub", App);
                Assert.True(LogManager.HandleDebugMessage(App + " LOG ON 127.0.0.1 potrlog potrlog"));
                Assert.Equal("1\n127.0.0.1\npotrlog\npotrlog\n", File.ReadAllText("/" + App + "/LogManager.txt").Replace("\r", ""));
                string line = new string('x', 100);
                for (int i = 0; i < 2600; i++) LogManager.WriteLine("line " + i + " " + line);
                string rotated = "/" + App + "Log/" + App + "Log_000001.txt";
                Assert.True(File.Exists(rotated));
                Assert.Contains("line 0 ", File.ReadAllText(rotated));
                Assert.True(new FileInfo(rotated).Length > LogManager.MaxLogFileLength);
                Assert.Contains("line 2599 ", File.ReadAllText("/" + App + "/TempLog.txt"));
                Assert.True(LogManager.HandleDebugMessage("LOG OFF"));
                LogManager.WriteLine("after off");
                Assert.DoesNotContain("after off", File.ReadAllText("/" + App + "/TempLog.txt"));
            }
            finally
            {
                LogManager.HandleDebugMessage("LOG OFF");
                // the rotated file goes to the FTP server (P18) on a thread of its own: let it end before cleaning up
                for (int i = 0; i < 200 && LogManager.IsSending; i++) System.Threading.Thread.Sleep(100);
                if (Directory.Exists("/home/potrlog/" + App + "Log")) Directory.Delete("/home/potrlog/" + App + "Log", true);
                Directory.Delete("/" + App, true);
                Directory.Delete("/" + App + "Log", true);
            }
        }
    }

    public class ConfigurationTests
    {
        [Fact]
        public void AppSettingsComeFromTheProgramsAppConfig()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App.config");
            File.WriteAllText(file, "<configuration><appSettings><add key=\"ServerUrl\" value=\"http://127.0.0.1:8080/\"/><!-- note --></appSettings></configuration>");
            try
            {
                Fenvilia.Configuration.ConfigurationSettings cs = new Fenvilia.Configuration.ConfigurationSettings(null);
                Assert.Equal("http://127.0.0.1:8080/", cs.AppSettings.Get("ServerUrl"));
            }
            finally { File.Delete(file); }
        }
    }

    public class NativeTests
    {
        [Fact]
        public void BuildInfoComesFromTheImage()
        {
            Environment.SetEnvironmentVariable("IMAGE_VERSION", "8203");
            Environment.SetEnvironmentVariable("IMAGE_TYPE", "DEBUG");
            try
            {
                Assert.Equal(8203, ELLEDEX.Automotive.ManageBuildInfo.ManageBuildInfoService.GetImageVersion());
                Assert.Equal("DEBUG", ELLEDEX.Automotive.ManageBuildInfo.ManageBuildInfoService.GetImageType());
            }
            finally
            {
                Environment.SetEnvironmentVariable("IMAGE_VERSION", null);
                Environment.SetEnvironmentVariable("IMAGE_TYPE", null);
            }
        }

        [Fact]
        public void StatusLineEnvelopeReachesTheDevice()
        {
            ELLEDEX.Automotive.StatusLine.StatusLineService.RequestEnvelope();
            ELLEDEX.Automotive.StatusLine.StatusLineService.ClearEnvelope();
        }
    }
}
