// POTR (015) HMI jobs: services menu, driver id and state, messages, missions, alerts, driven through POTRApplication with the console.
using System.Linq;
using Microsoft.Automotive;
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
