// POTR (015): the jobs run through POTRApplication, started once for the collection through the host's in-process API,
// with the CC stand-in (in-process, where controlcenter.example points) answering the configuration from config.xml.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Automotive;
using Microsoft.Automotive.Shell;
using Microsoft.Win32;
using POTRApp;
using Servers;
using Xunit;

namespace Tests
{
    public sealed class PotrFixture : IDisposable
    {
        public readonly POTRApplication App = new POTRApplication();

        public PotrFixture()
        {
            File.WriteAllText("config.xml", "<FCCP ver=\"2.0\"><CONFIG><Param name=\"WebRequestEvent\">1</Param><Param name=\"StartTripSpeed\">10</Param></CONFIG></FCCP>");
            ConvergenceCenter.EnsureRunning();
            App.Start();
            App.Command("wait 200");
        }

        public void Dispose()
        {
            App.Stop();
            File.Delete("config.xml");
            foreach (string f in new[] { "POTRCalibration.xml", "POTRSendQueue.xml", "NetworkTimeSync.xml", "VPR_DS.xml", "C3_PosHistory.xml", "C3_VPRHistory.xml", "EngOnOffStatus.xml", "POTRDriverData.xml", "PendingKPIList.xml", "POTRMissions.xml" })
                File.Delete(@"\POTR\" + f);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Fenvilia\POTR", false);
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            for (int waited = 0; waited < timeoutMs; waited += 50)
            {
                if (condition()) return true;
                Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>Runs a command and waits for an output line starting with the prefix.</summary>
        public string CommandAndWait(string command, string prefix, int timeoutMs = 5000)
        {
            int before = Host.Lines.Length;
            App.Command(command);
            string line = null;
            WaitFor(() => (line = Host.Lines.Skip(before).FirstOrDefault(l => l.StartsWith(prefix))) != null, timeoutMs);
            return line;
        }

        /// <summary>A ONEWAY command from the CC: fccr, mode 1, timestamp, version, check, body.</summary>
        public static string CcSms(string body) { return "fccr1" + "20250101120000" + "001" + new string('A', 22) + body; }
    }

    [CollectionDefinition("POTR")]
    public class PotrCollection : ICollectionFixture<PotrFixture> { }

    [Collection("POTR")]
    public class PotrTests
    {
        readonly PotrFixture _potr;
        public PotrTests(PotrFixture potr) { _potr = potr; }

        [Fact]
        public void P1_StartsManagersInOrderAndRefreshesWatchdog()
        {
            Assert.Contains("watchdog: WDTimerPOTR started", Host.Lines);
            Assert.NotNull(MenuManager.Instance.HMIPanel);
            Assert.NotNull(MainMenu.Current.FindItem(89));
            Assert.NotNull(MenuManager.Instance.SpeechPanel);
        }

        [Fact]
        public void P2_KeyOffKeepsAliveAndKeyOnComesBack()
        {
            _potr.App.Command("power KeyOff");
            Assert.True(PotrFixture.WaitFor(() => !PowerStatesManager.Instance.IsKeyOn));
            _potr.App.Command("power KeyOn");
            Assert.True(PotrFixture.WaitFor(() => PowerStatesManager.Instance.IsKeyOn));
        }

        [Fact]
        public void P3_ActiveYesFetchesConfigurationThenActivates_ActiveNoDeactivates()
        {
            _potr.App.Command("sms +390002 " + PotrFixture.CcSms("ACTIVE_YES"));
            Assert.True(PotrFixture.WaitFor(() => Activation.Instance.IsActivated, 30000));
            Assert.Equal("10", (string)CalibrationManager.Instance.Current.ParametersThresholds["StartTripSpeed"]);
            Assert.True(File.Exists(@"\POTR\POTRCalibration.xml"));
            _potr.App.Command("sms +390002 " + PotrFixture.CcSms("ACTIVE_NO"));
            Assert.True(PotrFixture.WaitFor(() => !Activation.Instance.IsActivated));
        }

        [Fact]
        public void P5_QueuedFramePostedToCcWithHeadersAndAnswerRaised()
        {
            string answer = null;
            ModemManager.DataReceivedEventHandler h = e => answer = e.Data;
            ModemManager.DataReceived += h;
            try
            {
                string frame = "<FCCP ver=\"2.0\"><P5/></FCCP>";
                Assert.True(ModemManager.PutStringIntoSendQueue(frame, "cdr", "fleet_client"));
                string request = null;
                Assert.True(PotrFixture.WaitFor(() => (request = ConvergenceCenter.Requests.LastOrDefault(r => r.EndsWith(frame))) != null, 30000));
                Assert.Contains("X-DstApp: cdr\n", request);
                Assert.Contains("X-SrcApp: fleet_client\n", request);
                Assert.Contains("Authorization: Basic ", request);
                Assert.True(PotrFixture.WaitFor(() => answer != null));
            }
            finally { ModemManager.DataReceived -= h; }
        }

        [Fact]
        public void P6_CcCommandsParsed()
        {
            SmsReceivedStruct sms = new SmsReceivedStruct();
            Assert.True(ModemManager.ParseMessage(PotrFixture.CcSms("TELEDIAG_ON"), ref sms, DateTime.UtcNow, "390002"));
            Assert.Equal(hDeviceCallMode.ONEWAY, sms.CenterCallMode);
            Assert.Equal(new DateTime(2025, 1, 1, 12, 0, 0), sms.TimeStamp);
            Assert.Equal("TELEDIAG_ON", sms.Body);
            sms = new SmsReceivedStruct();
            Assert.True(ModemManager.ParseMessage("fccr2" + "20250101120000" + "REQ001" + "001" + new string('A', 22) + "004", ref sms, DateTime.UtcNow, "390002"));
            Assert.Equal(hDeviceCallMode.CALLBACKREQUEST, sms.CenterCallMode);
            Assert.Equal("REQ001", sms.ReqId);
            Assert.Equal("004", sms.Body);
        }

        [Fact]
        public void P7_DebugSmsAnsweredBySms()
        {
            Assert.StartsWith("sms-out ++390001: POTR PING OK", _potr.CommandAndWait("sms +390001 POTR PING", "sms-out"));
            Assert.StartsWith("sms-out ++390001: POTR VER ", _potr.CommandAndWait("sms +390001 POTR VER", "sms-out"));
            string stat = _potr.CommandAndWait("sms +390001 POTR GET STAT", "sms-out");
            Assert.Matches("FreePhyMem:[1-9][0-9]*KB/[0-9]+KB;FreeDskMem:[1-9][0-9]*KB/", stat);
        }

        [Fact]
        public void P8_GpsFixGivesPositionAndNoFixHoldsLastOne()
        {
            _potr.App.Command("gps 45.5 9.25 6");
            GpsDataStruct fix = C3DateTime.Instance.ActualGPSPosition;
            Assert.True(fix.IsValid);
            Assert.Equal(45.5, fix.Latitude);
            _potr.App.Command("gps none");
            Assert.Equal(45.5, C3DateTime.Instance.ActualGPSPosition.Latitude);
        }
    }
}
