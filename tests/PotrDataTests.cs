// POTR (015) data jobs P9-P12, P17, P18 through POTRApplication (PotrFixture), driven by console commands
// against the Convergence Center stand-in (in-process, on controlcenter.example = 127.0.0.1:80).
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Automotive;
using POTRApp;
using Servers;
using Xunit;

namespace Tests
{
    [Collection("POTR")]
    public class PotrDataTests : IDisposable
    {
        // The fixture's configuration (config.xml, answered by the CC) and the thresholds and triggers these jobs use.
        const string Config = "<FCCP ver=\"2.0\"><CONFIG><Param name=\"WebRequestEvent\">1</Param><Param name=\"StartTripSpeed\">10</Param>"
            + "<Param name=\"VPRTriggerEngineOn\">1</Param><Param name=\"OverSpeedingThreshold\">85</Param></CONFIG></FCCP>";
        readonly PotrFixture _potr;

        public PotrDataTests(PotrFixture potr)
        {
            _potr = potr;
            File.WriteAllText("config.xml", Config);
        }

        /// <summary>The CAN signals these tests set go back to absent, as other parts' tests expect them.</summary>
        public void Dispose()
        {
            foreach (string signal in new[] { "CCVS.wheel_vehicle_speed", "EEC1.engine_speed", "VDHR.TotalDistance" }) _potr.App.Command("signal " + signal + " none");
        }

        /// <summary>A CC SMS: ONEWAY mode, time stamp, version, check, body.</summary>
        void CcSms(string body)
        {
            _potr.App.Command("sms +390001 fccr1" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "001" + new string('0', 22) + body);
        }

        /// <summary>Waits for a request to the CC whose body contains the text, received after the given count.</summary>
        static string WaitForCc(int after, string text, int ms = 15000)
        {
            for (int waited = 0; waited < ms; waited += 100)
            {
                string found = ConvergenceCenter.Requests.Skip(after).FirstOrDefault(r => r.Contains(text));
                if (found != null) return found;
                Thread.Sleep(100);
            }
            return null;
        }

        /// <summary>Activates POTR as the CC does and gives it a GPS fix (the time the frames need).</summary>
        void Activated()
        {
            if (!Activation.Instance.IsActivated) CcSms("ACTIVE_YES");
            Assert.True(PotrFixture.WaitFor(() => Activation.Instance.IsActivated, 30000));
            _potr.App.Command("gps 45.4642 9.19 7");
            Assert.True(PotrFixture.WaitFor(() => C3DateTime.Instance.DateTimeSource >= hDateTimeSource.FROM_CC));
        }

        [Fact]
        public void P12_ConfigUpdateRequestsTheConfigurationAndThresholdsFollow()
        {
            Activated();
            int n = ConvergenceCenter.Requests.Length;
            File.WriteAllText("config.xml", Config.Replace(">85<", ">86<"));
            CcSms("CONFIG_UPD");
            // high priority, but behind the send in progress (5 s apart, 15 s on a retry) of what other jobs queued
            Assert.NotNull(WaitForCc(n, "<CONFIG cmd=\"GET\"", 30000));
            Assert.True(PotrFixture.WaitFor(() => "86".Equals(CalibrationManager.Instance.Current.ParametersThresholds["OverSpeedingThreshold"])));
            Assert.Equal(1, CalibrationManager.Instance.Current.ParametersTrigger.WebRequestEvent);
            Assert.True(File.Exists(@"/POTR/POTRCalibration.xml"));
        }

        /// <summary>Waits until the text is in POTR's send queue (its persisted file) or already sent to the CC.</summary>
        static bool Queued(string text, int ms = 5000)
        {
            return PotrFixture.WaitFor(() =>
            {
                try { return ConvergenceCenter.Requests.Any(r => r.Contains(text)) || File.ReadAllText(@"\POTR\POTRSendQueue.xml").Contains(text); }
                catch (IOException) { return false; }
            }, ms);
        }

        [Fact]
        public void P9_VprRequestQueuesTheVprsOfTheCanSignals()
        {
            Activated();
            TestCan.Rewire();
            _potr.App.Command("power KeyOn");
            _potr.App.Command("signal CCVS.wheel_vehicle_speed 87.5");
            _potr.App.Command("wait 300");
            CcSms("003");
            Assert.True(Queued("vi value=\"87\" um=\"Km/h\""));
            Assert.Contains("87", File.ReadAllText(@"\POTR\VPR_DS.xml"));
        }

        /// <summary>A property of VprManager.Instance (VprManager is internal to POTR); sets it when a value is given.</summary>
        static object Vpr(string property, object value = null)
        {
            Type vpr = typeof(POTRApplication).Assembly.GetType("POTRApp.VprManager");
            object instance = vpr.GetProperty("Instance").GetValue(null);
            if (value != null) vpr.GetProperty(property).SetValue(instance, value);
            return vpr.GetProperty(property).GetValue(instance);
        }

        static bool CanError() { return (bool)Vpr("CANErrorPresent"); }

        [Fact]
        public void P9_CanSilenceIsACanErrorAndEngineOnGivesAFrameTheHistoryRequestSends()
        {
            Activated();
            TestCan.Rewire();
            _potr.App.Command("power KeyOn");
            Assert.True(PotrFixture.WaitFor(() => CanError(), 8000));
            for (int i = 0; i < 50; i++) _potr.App.Command("signal EEC1.engine_speed 800");
            for (int i = 0; i < 50; i++) _potr.App.Command("signal CCVS.wheel_vehicle_speed 0");
            Assert.True(PotrFixture.WaitFor(() => !CanError()));
            _potr.App.Command("wait 1500");
            CcSms("002");
            Assert.True(Queued("eventTrigger=\"3\""));
        }

        static string KpiState() { return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Fenvilia\POTR")?.GetValue("KPIState") as string; }

        [Fact]
        public void P10_SpeedOverTheStartTripSpeedStartsATrip()
        {
            Activated();
            TestCan.Rewire();
            Assert.True(PotrFixture.WaitFor(() => KpiState() != null));
            _potr.App.Command("signal CCVS.wheel_vehicle_speed 40");
            for (int km = 1000; km < 1004; km++) _potr.App.Command("signal VDHR.TotalDistance " + km);
            Assert.True(Queued("kpi-set&gt;&lt;vpr eventTrigger=\"1001\"", 8000));
            Assert.True(PotrFixture.WaitFor(() => KpiState() == "STARTTRIP"));
        }

        [Fact]
        public void P11_TelediagOnSendsDm1FaultsAndKeepsThemInItsFile()
        {
            Activated();
            try
            {
                CcSms("TELEDIAG_ON");
                Assert.True(PotrFixture.WaitFor(() => DM1Manager.Enabled));
                _potr.App.Command("dm1 0x03 5123 4 2 0");
                Assert.True(Queued("dm1-set"));
                Assert.True(Queued("0x1403"));
                CcSms("TELEDIAG_OFF");
                Assert.True(PotrFixture.WaitFor(() => !DM1Manager.Enabled));
                Assert.Contains("0x1403", File.ReadAllText(@"\POTR\DM1Data.xml"));
                CcSms("TELEDIAG_ON");
                Assert.True(PotrFixture.WaitFor(() => DM1Manager.Enabled));
                Assert.Contains("0x1403", DM1Data.GetSerializedXMLData(true));
            }
            finally
            {
                DM1Manager.Enabled = false;
                File.Delete(@"\POTR\DM1Data.xml");
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"Software\Fenvilia\TELEDIAG", false);
            }
        }

        [Fact]
        public void P17_UsbKeyGivesDriverIdAndRepliesAndGetsCopiesOfSentVprs()
        {
            bool made = !Directory.Exists("/Hard Disk");
            Directory.CreateDirectory("/Hard Disk");
            try
            {
                File.WriteAllText("/Hard Disk/IdAutista.xml", "<ListaIdAutista><Autista><Id>4 7 1 2</Id></Autista></ListaIdAutista>");
                File.WriteAllText("/Hard Disk/Console.xml", "<ApplicationTextMessaging><Msg>Arrivo tra 10 minuti</Msg></ApplicationTextMessaging>");
                Assert.True(MenuManager.Instance.CheckAndDisplayAuthenticationResult());
                Assert.Equal("4712", DriverHandling.Instance.CurrentDriverID);
                ProvisioningManager.ProvisioningMessaggiByXML();
                Assert.Contains("Arrivo tra 10 minuti", Enumerable.Range(0, Messages.Instance.NumOfMessages).Select(Messages.Instance.ReadMessagestring));

                Activated();
                Vpr("LogOnUSBEnabled", true);
                CcSms("003");
                Assert.True(PotrFixture.WaitFor(() => Directory.Exists("/Hard Disk/_VPRFiles") && Directory.GetFiles("/Hard Disk/_VPRFiles").Any(f => File.ReadAllText(f).Contains("vpr-set"))));
            }
            finally
            {
                Vpr("LogOnUSBEnabled", false);
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Fenvilia\POTR", true)?.DeleteValue("LogOnUSB", false);
                if (made) Directory.Delete("/Hard Disk", true);
                else foreach (string f in new[] { "IdAutista.xml", "Console.xml" }) File.Delete("/Hard Disk/" + f);
            }
        }

        /// <summary>LOG ON to the FTP server on 127.0.0.1 (user potrlog, home /home/potrlog; .ci/run starts it), GET LOG uploads the log,
        /// and a log file still waiting from before.</summary>
        [Fact]
        public void P18_LogOnThenGetLogUploadsTheLogByFtp()
        {
            string[] before = Directory.GetFiles("/POTRLog");
            File.WriteAllText("/POTRLog/POTRLog_000000.txt", "an earlier log\n");
            try
            {
                Assert.StartsWith("sms-out ++390001: POTR LOG ON OK", _potr.CommandAndWait("sms +390001 POTR LOG ON 127.0.0.1 potrlog potrlog", "sms-out"));
                Assert.StartsWith("sms-out ++390001: POTR GET LOG OK", _potr.CommandAndWait("sms +390001 POTR GET LOG", "sms-out"));
                Assert.True(PotrFixture.WaitFor(() => Directory.Exists("/home/potrlog/POTRLog")
                    && Directory.GetFiles("/home/potrlog/POTRLog", "*.zip", SearchOption.AllDirectories).Length >= 2, 40000));
            }
            finally
            {
                _potr.App.Command("sms +390001 POTR LOG OFF");
                PotrFixture.WaitFor(() => !Fenvilia.Convergence.Logging.LogManager.IsSending, 20000);
                File.Delete(@"\POTR\LogManager.txt");
                foreach (string f in Directory.GetFiles("/POTRLog").Except(before)) File.Delete(f);
                if (Directory.Exists("/home/potrlog/POTRLog")) Directory.Delete("/home/potrlog/POTRLog", true);
            }
        }

        [Fact]
        public void P9_PositionRequestQueuesThePosition()
        {
            Activated();
            CcSms("001");
            Assert.True(Queued("pos-set"));
        }
    }
}
