// Assistance (002): jobs A1-A5 through Assistance.MainApplication, driven by the host's in-process API.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Assistance;
using Microsoft.Automotive;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public sealed class AssistanceFixture : IDisposable
    {
        public readonly MainApplication App = new MainApplication();

        public AssistanceFixture()
        {
            // the unit is provisioned with the application active (registry flag read by Activation)
            Fenvilia.Convergence.ActivationManager.ActivationManager.SetActiveState(MainApplication.APPLICATION_NAME);
            App.Start();
            ANSParameters.CC_NUMBER = "+390000000000";
            // one GPRS try (the modem's Connect takes about 4 s), then the SMS with time left to wait
            ANSParameters.CONNECTION_TIMEOUT = 300;
            ANSParameters.TIMEOUT_T1 = 300;
            ANSParameters.TIMEOUT_T2 = 9000;
            ANSParameters.TIME_BEFORE_DOSSIER_REQUEST = 2000;
            App.Command("signal VDHR.TotalDistance 123456");
            App.Command("gps 45.46 9.19 6");
            // the GPS fix is polled every 3.5 s; the request needs a fix taken at the current odometer
            SpinWait.SpinUntil(() => BRARITIA.Diagnostic.DM1Collector.IsGPSPresent && BRARITIA.Diagnostic.DM1Collector.OdometerAtLastGPSFix > 0, 8000);
        }

        public void Dispose()
        {
            App.Stop();
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Fenvilia\Assistance", false);
            using (RegistryKey dtco = Registry.LocalMachine.OpenSubKey(@"Software\Fenvilia\Fenvilia_Convergence", true))
                if (dtco != null)
                    foreach (string name in new[] { "CurrentDriver1ID", "Card1Inserted", "CurrentDriver1Status" }) dtco.DeleteValue(name, false);
            try { Directory.Delete("/Assistance", true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("Assistance")]
    public class AssistanceCollection : ICollectionFixture<AssistanceFixture> { }

    [Collection("Assistance")]
    public class AssistanceTests
    {
        readonly MainApplication app;

        public AssistanceTests(AssistanceFixture f) { app = f.App; }

        static string WaitFor(Func<string, bool> match, int ms = 8000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end)
            {
                string line = Host.Lines.LastOrDefault(match);
                if (line != null) return line;
                Thread.Sleep(50);
            }
            return null;
        }

        static void Sms(MainApplication app, string payload) { app.Command("sms +390000000000 acas01" + payload); }

        void Stopped()
        {
            app.Command("signal CCVS.wheel_vehicle_speed 0");
            app.Command("power KeyOn");
        }

        // A1: GPRS fails, the request goes by SMS to the CC; the CC's DOSSIER SMS ends it, a warning without the
        // no-number marker as a success (the GPRS try's timeout is no longer the last error)
        [Theory]
        [InlineData("A1!OK", "display: Assistance OK SUCCESS_NEW dossier A1")]
        [InlineData("A2!OK_WARN!", "display: Assistance OK SUCCESS_NEW dossier A2")]
        public void RequestBySmsWhenGprsFails(string dossier, string end)
        {
            Stopped();
            Host.ClearLines();
            app.Command("gprs ConnectionFailed");
            try
            {
                app.Command("menu " + MainApplication.MENU_ASSISTANCE);
                Assert.NotNull(WaitFor(l => l.StartsWith("sms-out +390000000000: acas0"), 10000));
                Sms(app, "DOSSIER!" + dossier);
                Assert.NotNull(WaitFor(l => l == end));
            }
            finally { app.Command("gprs Connected"); }
        }

        // A1, A2: the request goes by GPRS to the CC stand-in, which answers with a session; the CC's DOSSIER SMS ends it,
        // OK_WARN!NONUM (no phone number) as a success with NO_TEL
        [Theory]
        [InlineData("G1!OK", "display: Assistance OK SUCCESS_NEW dossier G1")]
        [InlineData("G2!OK_WARN!NONUM", "display: Assistance NO_TEL SUCCESS_NEW dossier G2")]
        public void RequestByGprs(string dossier, string end)
        {
            Stopped();
            string folder = Path.Combine(Path.GetTempPath(), "cc-assistance");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "ans.xml"), "<ANSResponse><AppCode/><SessionId>S1</SessionId></ANSResponse>");
            Servers.ConvergenceCenter cc = new Servers.ConvergenceCenter();
            cc.Start("8089," + folder);
            ANSParameters.TIMEOUT_T1 = 12000; // the modem connects in 4 s and sends after 4 s more
            Host.ClearLines();
            try
            {
                app.Command("menu " + MainApplication.MENU_ASSISTANCE);
                Assert.NotNull(WaitFor(l => l == "display: Assistance SendRequestGPRS", 15000));
                Assert.Contains(Servers.ConvergenceCenter.Requests, r => r.Contains("X-DstApp: ans\n") && r.Contains("<diag-set"));
                Sms(app, "DOSSIER!" + dossier);
                Assert.NotNull(WaitFor(l => l == end));
            }
            finally
            {
                ANSParameters.TIMEOUT_T1 = 300;
                cc.Stop();
                Directory.Delete(folder, true);
            }
        }

        // A2: ETA, CLOSED and NONUM from the CC
        [Fact]
        public void CcSmsCommands()
        {
            Host.ClearLines();
            Sms(app, "ETA!E7!20240105103000");
            Assert.NotNull(WaitFor(l => l == "display: ETA 2024-01-05 10:30 dossier E7"));
            Sms(app, "CLOSED!E7!20240105120000");
            Assert.NotNull(WaitFor(l => l == "display: Dossier E7 closed"));
            Sms(app, "NONUM!E7");
            Assert.NotNull(WaitFor(l => l == "display: Recall dossier E7"));
        }

        // A3: the last three dossiers, newest first, browsed with Up/Down
        [Fact]
        public void DossierList()
        {
            Stopped();
            foreach (string d in new[] { "L1", "L2", "L3", "L4" }) Sms(app, "ETA!" + d + "!20240105103000");
            Host.ClearLines();
            app.Command("menu " + MainApplication.MENU_DOSSIERS);
            app.Command("key Down");
            app.Command("key Down");
            app.Command("key Down");
            app.Command("key Up");
            Assert.Equal(new[] { "display: Dossier L4", "display: Dossier L3", "display: Dossier L2", "display: Dossier L4", "display: Dossier L2" },
                Host.Lines.Where(l => l.StartsWith("display: Dossier")).ToArray());
        }

        // A4: the tachograph reads the driver's card (it answers each PGN request with a BAM and two MPM packets);
        // the driver's phone comes from the phone book; the card taken out shows no driver
        [Fact]
        public void DriverPhoneFromCard()
        {
            const string expected = "display: Driver I100000 phone +393330000001", card = "I100000*000000";
            Directory.CreateDirectory("/Assistance");
            File.WriteAllText("/Assistance/drivers.dpn", "I100000|+393330000001\n");
            Stopped();
            Host.ClearLines();
            app.Command("signal TCO1.driver1_ws 0");
            try
            {
                for (int i = 0; i < 50; i++) app.Command("signal TCO1.driver_card_1 1"); // one status frame in 50 is read
                for (DateTime end = DateTime.UtcNow.AddSeconds(8); !Host.Lines.Contains(expected) && DateTime.UtcNow < end; Thread.Sleep(50))
                {
                    app.Command("signal DTCO_BAM.DTCO_total_mess_pack 2");
                    for (int n = 0; n < card.Length; n++)
                    {
                        if (n % 7 == 0) app.Command("signal DTCO_MPM.DTCO_conf_seq_num " + (n / 7 + 1));
                        app.Command("signal DTCO_MPM.DTCO_byte" + (n % 7 + 2) + " " + (int)card[n]);
                    }
                }
                Assert.Contains(expected, Host.Lines);
                Assert.True(DriverInfo.IsDriverIDValid);
                Host.ClearLines();
                for (int i = 0; i < 50; i++) app.Command("signal TCO1.driver_card_1 0");
                Assert.True(SpinWait.SpinUntil(() => !DriverInfo.IsDriverIDValid, 2000));
                Assert.Null(WaitFor(l => l.StartsWith("display: Driver"), 1000));
            }
            finally
            {
                for (int i = 0; i < 50; i++) app.Command("signal TCO1.driver_card_1 0");
                SpinWait.SpinUntil(() => !DriverInfo.IsDriverIDValid, 2000);
                File.Delete("/Assistance/drivers.dpn");
            }
        }

        // A5: no user action while the vehicle moves with the key on
        [Fact]
        public void DistractionGate()
        {
            Host.ClearLines();
            app.Command("power KeyOn");
            app.Command("signal CCVS.wheel_vehicle_speed 50");
            app.Command("menu " + MainApplication.MENU_DOSSIERS);
            Assert.Contains("display: Not available while driving", Host.Lines);
            app.Command("power KeyOff");
            Host.ClearLines();
            app.Command("menu " + MainApplication.MENU_DOSSIERS);
            Assert.DoesNotContain("display: Not available while driving", Host.Lines);
            Stopped();
        }
    }
}
