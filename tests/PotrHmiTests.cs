// POTR (015) HMI jobs: services menu, driver id and state, messages, missions, alerts, driven through POTRApplication with the console.
using System.IO;
using System.Linq;
using Fenvilia.Convergence.VehiclePerformanceRecord;
using Microsoft.Automotive;
using Microsoft.Automotive.Speech;
using POTRApp;
using Xunit;

namespace Tests
{
    [Collection("POTR")]
    public class PotrHmiTests
    {
        readonly PotrFixture _potr;
        public PotrHmiTests(PotrFixture potr) { _potr = potr; }

        string[] Run(params string[] commands)
        {
            int before = Host.Lines.Length;
            foreach (string c in commands) _potr.App.Command(c);
            _potr.App.Command("wait 300");
            return Host.Lines.Skip(before).ToArray();
        }

        /// <summary>The CC's ACTIVE_YES / ACTIVE_NO SMS, through the program's own SMS handling.</summary>
        void SetActive(bool active)
        {
            _potr.App.Command("sms +390002 " + PotrFixture.CcSms(active ? "ACTIVE_YES" : "ACTIVE_NO"));
            Assert.True(PotrFixture.WaitFor(() => Activation.Instance.IsActivated == active, 30000));
        }

        /// <summary>Activates with the CC's configuration enabling the driver, missions and messages menus.</summary>
        void ActivateWithMenus()
        {
            string config = File.ReadAllText("config.xml");
            File.WriteAllText("config.xml", config.Replace("</CONFIG>", "<Param name=\"ApplicationDriverIdentity\">1</Param><Param name=\"ApplicationDriverActivity\">1</Param>"
                + "<Param name=\"ApplicationDriverIdCode\">9999</Param><Param name=\"ApplicationMissionMenu\">1</Param><Param name=\"ApplicationMessagesMenu\">1</Param>"
                + "<Param name=\"ApplicationTextMessaging\">OK</Param><Param name=\"ApplicationTextMessaging\">Late</Param></CONFIG>"));
            try { SetActive(true); }
            finally { File.WriteAllText("config.xml", config); }
            // the driver menu's voice command is committed last, on the UI loop
            Assert.True(PotrFixture.WaitFor(() => ((Grammar)MenuManager.Instance.SpeechPanel.Resources["GRM_002_DriverHandlingServicesGrammar"]).Active, 10000));
        }

        [Fact]
        public void P13_DriverIdAndStateByKeysAndVoice_StatusToVprAndKpi_Persisted()
        {
            ActivateWithMenus();
            try
            {
                // keys: 1 2 0 1, then Down to "Working" and confirm
                string[] shown = Run("menu 6", "key Up", "key Return", "key Up", "key Up", "key Return", "key Return", "key Up", "key Return",
                    "key Down", "key Return", "key Return");
                Assert.Equal(new[] { "display: Driver ID 1201", "display: Driver ID OK" }, shown.Where(l => l.StartsWith("display: Driver ID 1201") || l == "display: Driver ID OK"));
                Assert.Equal(new[] { "display: Working", "display: Working?", "display: Working" }, shown.SkipWhile(l => l != "display: Driver ID OK").Where(l => l.StartsWith("display: W")));
                Assert.StartsWith("menu: ", shown.Last());
                Assert.Equal(hDriverState.LOAD_UNLOAD, DriverHandling.Instance.CurrentTachoDriverState);

                // voice: 2 3 4 5, yes, driving, yes
                shown = Run("say 20", "say 60 2", "say 60 3", "say 60 4", "say 60 5", "wait 200", "say 100", "wait 200", "say 70 1", "wait 200", "say 100");
                Assert.Contains("speech: 2  3  4  5", shown);
                Assert.Contains("speech: Driver ID accepted", shown);
                Assert.Contains("speech: Change driver state to driving", shown);
                Assert.Equal("speech: Driving period started", shown.Last(l => l.StartsWith("speech:")));
                Assert.Equal("2345", DriverHandling.Instance.CurrentDriverID);

                // the minute's tick: the state driven most goes to the VPRs and KPIs
                DriverHandling.Instance._drivingTime = 60000;
                DriverHandling.Instance.CTRLDriverState(null);
                Assert.Equal("DRIVING", VPRCoordinator.Instance.GetVPR("NextActivity").Value);
                Assert.Equal("2345", VPRCoordinator.Instance.GetVPR("NextDriverCode").Value);
                Assert.Equal("DRIVING", VPRCoordinator.Instance.GetVPR("DriverActivity").Value);

                DriverHandling.Instance.ResetDriverID();
                DriverHandling.Instance.LoadDriverData();
                Assert.Equal("2345", DriverHandling.Instance.CurrentDriverID);
            }
            finally { SetActive(false); }
        }

        [Fact]
        public void P4_ServicesMenuByKeysAndVoice_HiddenModemDiagnosis()
        {
            SetActive(true);
            string[] shown = Run("menu 89", "key Back", "menu-voice 89", "wait 300");
            Assert.Equal("display: Tracking", shown[0]);
            Assert.StartsWith("menu: ", shown[1]);
            Assert.Equal(new[] { "display: Services", "speech: Services" }, shown.Skip(2).Take(2));
            Assert.Contains("display: Tracking", shown.Skip(4));

            SetActive(false);
            shown = Run("gsm Ready Vodafone Good", "menu 89", "key ChannelUp", "key ChannelUp", "key Touch", "key ChannelUp", "key ChannelUp", "key Back");
            Assert.Equal("display: No services", shown[0]);
            Assert.Contains("beep: 3", shown);
            Assert.Contains("display: SIM: OK", shown);
            Assert.Contains("display: Vodafone", shown);
            Assert.Contains(shown, l => l.StartsWith("display: SIG:"));
            Assert.StartsWith("menu: ", shown.Last());
        }
    }
}
