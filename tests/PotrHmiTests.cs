// POTR (015) HMI jobs: services menu, driver id and state, messages, missions, alerts, driven through POTRApplication with the console.
using System.IO;
using System.Linq;
using Fenvilia.Convergence.VehiclePerformanceRecord;
using Microsoft.Automotive;
using Microsoft.Automotive.Shell;
using Microsoft.Automotive.Speech;
using POTRApp;
using Servers;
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

        /// <summary>Activates, or when active updates the configuration (CONFIG_UPD), as the CC does, with its configuration plus the given parameters.</summary>
        void Activate(string parameters)
        {
            string config = File.ReadAllText("config.xml");
            File.WriteAllText("config.xml", config.Replace("</CONFIG>", parameters + "</CONFIG>"));
            try
            {
                if (!Activation.Instance.IsActivated) SetActive(true);
                else
                {
                    int sent = ConvergenceCenter.Requests.Length;
                    _potr.App.Command("sms +390002 " + PotrFixture.CcSms("CONFIG_UPD"));
                    Assert.True(PotrFixture.WaitFor(() => ConvergenceCenter.Requests.Skip(sent).Any(r => r.Contains("<CONFIG cmd=\"GET\"")), 30000));
                }
            }
            finally { File.WriteAllText("config.xml", config); }
        }

        /// <summary>Activates with the driver, missions and messages menus; stops the periodic pop-ups (P16) that would take the display.</summary>
        void ActivateWithMenus()
        {
            Activate("<Param name=\"ApplicationDriverIdentity\">1</Param><Param name=\"ApplicationDriverActivity\">1</Param>"
                + "<Param name=\"ApplicationDriverIdCode\">9999</Param><Param name=\"ApplicationMissionMenu\">1</Param><Param name=\"ApplicationMessagesMenu\">1</Param>"
                + "<Param name=\"ApplicationTextMessaging\">OK</Param><Param name=\"ApplicationTextMessaging\">Late</Param>");
            // the driver menu's voice command is committed last, on the UI loop
            Assert.True(PotrFixture.WaitFor(() => ((Grammar)MenuManager.Instance.SpeechPanel.Resources["GRM_002_DriverHandlingServicesGrammar"]).Active && MainMenu.Current.FindItem(80) != null, 10000));
            MenuManager.Instance.StopDriverIdentitySecurityCheck();
        }

        [Fact]
        public void P13_DriverIdAndStateByKeysAndVoice_StatusToVprAndKpi_Persisted()
        {
            ActivateWithMenus();
            // a deactivation earlier in the process (ACTIVE_NO) cleared the VPR list; the program builds it once, at its start (VprManager.Init)
            if (VPRCoordinator.Instance.GetVPR("NextActivity") == null)
            {
                System.Type vpr = typeof(POTRApplication).Assembly.GetType("POTRApp.VprManager");
                System.Reflection.BindingFlags inner = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                vpr.GetMethod("InitializeVPRs", inner).Invoke(vpr.GetProperty("Instance").GetValue(null), null);
                typeof(KPIManager).GetMethod("Init", inner).Invoke(KPIManager.Instance, null);
            }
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
        public void P14_TextSmsListedReadAnsweredDeleted_NoticeOption_ReadReceiptAndEnvelope()
        {
            ActivateWithMenus();
            _potr.App.Command("gps 45.5 9.25 6"); // the answer carries the position and time
            Assert.True(PotrFixture.WaitFor(() => C3DateTime.Instance.DateTimeSource >= hDateTimeSource.FROM_CC));
            int sent = ConvergenceCenter.Requests.Length;
            _potr.App.Command("sms +390003 fccr02T3R01enPlease call");
            Assert.True(PotrFixture.WaitFor(() => Messages.Instance.IsUnreadSMS())); // the envelope icon's condition
            // the first Menu release is the one that chose the item; the second scrolls the text
            string[] shown = Run("menu 80", "key Menu", "key Menu", "wait 3500");
            Assert.Equal("display: Message 1/1 #", shown[1]);
            Assert.Contains(shown, l => l.StartsWith("display: 1/1 Please call "));
            Assert.False(Messages.Instance.IsUnreadSMS());
            Assert.True(PotrFixture.WaitFor(() => ConvergenceCenter.Requests.Skip(sent).Any(r => r.Contains("<READ ") && r.Contains("cid=\"R01\"")), 20000));

            // long press: options; Down: answer; Menu: the first canned answer scrolls; Menu: sent, back to the list
            shown = Run("key Menu 1500", "wait 1700", "key Down", "key Menu", "wait 2500", "key Menu", "wait 3000");
            Assert.Equal(new[] { "display: Remove", "display: Answer", "display: Answer 1/2", "display: Answer sent" }, shown.Where(l => l == "display: Remove" || l.StartsWith("display: Answer")).Distinct());
            Assert.Equal(new[] { "display: Answer sent", "display: Message 1/1  " }, shown.SkipWhile(l => l != "display: Answer sent").Where(l => l.StartsWith("display: ")));
            // the answer is queued for the CC (its persisted send queue) behind what other jobs queued, or already sent
            Assert.True(PotrFixture.WaitFor(() => ConvergenceCenter.Requests.Skip(sent).Any(r => r.Contains("<MSG-SET>")) || File.ReadAllText(@"\POTR\POTRSendQueue.xml").Contains("MSG-SET")));

            shown = Run("menu 80", "key Menu", "key Menu 1500", "wait 1700", "key Menu", "key Menu", "wait 1500");
            Assert.Equal(new[] { "display: Remove message 1?", "display: Message 1 removed", "display: No messages" }, shown.SkipWhile(l => l != "display: Remove message 1?").Where(l => l.StartsWith("display: ")));

            // the notice option: the other kind, kept; its confirmation ends the messages' keys
            hTypeOfNotice notice = Messages.Instance._TypeOfNotice;
            shown = Run("menu 81", "key Menu", "key Down", "key Menu");
            Assert.Contains(shown, l => l.EndsWith(" notice set"));
            Assert.NotEqual(notice, Messages.Instance._TypeOfNotice);
        }

        [Fact]
        public void P4_ServicesMenuByKeysAndVoice_HiddenModemDiagnosis()
        {
            if (!Activation.Instance.IsActivated) SetActive(true);
            MenuManager.Instance.StopDriverIdentitySecurityCheck();
            // the first active service (which ones, the CC's configuration says)
            string first = Run("menu 89").First(l => l.StartsWith("display: "));
            string[] shown = Run("key Back", "menu-voice 89", "wait 300");
            Assert.StartsWith("menu: ", shown[0]);
            Assert.Equal(new[] { "display: Services", "speech: Services" }, shown.Where(l => l == "display: Services" || l == "speech: Services"));
            Assert.Contains(first, shown.SkipWhile(l => l != "speech: Services"));

            SetActive(false);
            shown = Run("gsm Ready Vodafone Good", "menu 89", "key ChannelUp", "key ChannelUp", "key Touch", "key ChannelUp", "key ChannelUp", "key Back");
            Assert.Equal("display: No services", shown[0]);
            Assert.Contains("beep: 3", shown);
            Assert.Contains("display: SIM: OK", shown);
            Assert.Contains("display: Vodafone", shown);
            Assert.Contains(shown, l => l.StartsWith("display: SIG:"));
            Assert.StartsWith("menu: ", shown.Last());
        }

        [Fact]
        public void P15_MissionsListed_CallStartPostponeCompleteRemove_StatusToCc_Persisted()
        {
            ActivateWithMenus();
            _potr.App.Command("gps 45.5 9.25 6"); // the statuses carry the position and time
            Assert.True(PotrFixture.WaitFor(() => C3DateTime.Instance.DateTimeSource >= hDateTimeSource.FROM_CC));
            int sent = ConvergenceCenter.Requests.Length;
            _potr.App.Command("sms +390003 fccr01en1M2_#MC#!202612101100!202612101800!Pick up in Turin");
            _potr.App.Command("sms +390003 fccr01en1M1_#MC#!202612101000!202612101200!Deliver to Milan");
            Assert.True(PotrFixture.WaitFor(() => Missions.Instance.NumOfMissions == 2));
            DriverHandling.Instance.ResetDriverID();
            // no driver, no missions; the driver by voice; listed by start; the first MenuSelect release chose the item, the second scrolls
            string[] shown = Run("menu 7", "wait 2000", "say 20", "say 60 4", "say 60 7", "say 60 1", "say 60 2", "wait 200", "say 100", "wait 300",
                "menu 7", "key MenuSelect", "key MenuSelect", "wait 1500", "key Menu");
            Assert.Contains("display: No driver ID", shown);
            Assert.Contains(shown, l => l.EndsWith("|Id: M1| Deliver to M"));
            Assert.Equal("display: Id:M1 1/2", shown.Last());

            const string longPress = "key MenuSelect 1300|wait 1500|";
            shown = Run((longPress + "key Down|key MenuSelect|key MenuSelect|wait 1500|" + longPress + "key MenuSelect|key MenuSelect|wait 1500").Split('|'));
            Assert.Equal(new[] { "display: Request call?", "display: Call requested", "display: Start mission?", "display: Mission 1 started" },
                shown.Where(l => l.EndsWith("?") || l.EndsWith(" requested") || l.EndsWith(" started")));
            Assert.Contains("<iMissionInProgress>0</iMissionInProgress>", File.ReadAllText(@"\POTR\POTRMissions.xml"));

            // a long press on the running mission offers its states: Postponed (2 down), Completed (1 up); then Remove on the other
            shown = Run(("menu 7|key MenuSelect|" + longPress + "key Down|key Down|key MenuSelect|key MenuSelect|wait 1500|" + longPress + "key MenuSelect|key MenuSelect|wait 1500|"
                + "menu 7|key MenuSelect|" + longPress + "key Up|key MenuSelect|key MenuSelect|wait 1500|" + longPress + "key Up|key MenuSelect|key MenuSelect|wait 4000").Split('|'));
            Assert.Equal(new[] { "display: Mission postponed", "display: Mission 1 started", "display: Mission completed", "display: Id:M2 1/1", "display: Mission removed", "display: No missions" },
                shown.Where(l => l.StartsWith("display: Mission ") && !l.EndsWith("?") || l == "display: Id:M2 1/1" || l == "display: No missions"));
            Assert.Equal(0, Missions.Instance.NumOfMissions);
            Assert.DoesNotContain("M2", File.ReadAllText(@"\POTR\POTRMissions.xml"));
            // each status to the CC (its send queue, persisted, or already sent)
            string[] statuses = { "Call requested", "Start mission", "Postponed", "Completed", "Mission removed" };
            Assert.True(PotrFixture.WaitFor(() => statuses.All(t => ConvergenceCenter.Requests.Skip(sent).Any(r => r.Contains(t)) || File.ReadAllText(@"\POTR\POTRSendQueue.xml").Contains(t)), 10000));
        }

        [Fact]
        public void P16_PopUpsWhileConditionsHold_ScrollReplaced_DistractionUnloadsAndReloadsMenus()
        {
            ActivateWithMenus();
            MenuManager mm = MenuManager.Instance;
            // n turns of the 8-s check's own callback, one kind a turn (GPRS, SIM, CAN, driver id, unread SMS, GSM, GPS, web): the alerts shown
            System.Reflection.MethodInfo check = typeof(MenuManager).GetMethod("ErrorCheckCallback", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            string[] alerts = { "display: SIM error", "display: No driver ID", "display: New message" };
            System.Func<int, string[]> checks = n =>
            {
                int before = Host.Lines.Length;
                for (int i = 0; i < n; i++) check.Invoke(mm, new object[] { null });
                _potr.App.Command("wait 200");
                return Host.Lines.Skip(before).Where(l => alerts.Contains(l) || l.StartsWith("beep: ")).ToArray(); // (a CAN error too, when no frame came for 5 s)
            };
            DriverHandling.Instance.ResetDriverID();
            mm.RestartErrorCheck();
            try
            {
                // no SIM (shown from its third check in a row), no driver id, an SMS unread once announced
                Run("gsm NotPresent - NoSignal", "sms +390003 fccr02T3R01enPlease call");
                Assert.True(PotrFixture.WaitFor(() => Messages.Instance.IsUnreadSMS() && !Messages.Instance.SmsNotificationThreadRunning, 20000));
                string[] shown = checks(16);
                Assert.Equal(new[] { "display: No driver ID", "display: New message" }, shown.Where(alerts.Contains).Distinct()); // two turns of each
                Assert.Equal("beep: 1", shown.Last());
                Assert.Equal(alerts, checks(8).Where(alerts.Contains));
                // the SIM back, the message removed: only the driver id is still missing
                Run("gsm Ready Vodafone Good", "menu 80", "key Menu", "key Menu 1500", "wait 1700", "key Menu", "key Menu", "wait 1500");
                Assert.Equal(new[] { "display: No driver ID" }, checks(8).Where(alerts.Contains));
            }
            finally { mm.StopDriverIdentitySecurityCheck(); Run("gsm Ready Vodafone Good"); }

            // a new scroll replaces the running one: one end
            int ended = 0;
            Display.ScrollEndedEventHandler end = e => ended++;
            Display.Instance.ScrollEnded += end;
            Display.Instance.WriteString("AB", Display.DisplayMode.SCROLLED);
            Display.Instance.WriteString("CD", Display.DisplayMode.SCROLLED);
            Run("wait 4000");
            Display.Instance.ScrollEnded -= end;
            Assert.Equal(1, ended);

            // distraction takes the driver, missions and messages menus away, its end brings them back
            Run("distract on");
            Assert.Equal(new MenuItem[3], new[] { 6, 7, 80 }.Select(MainMenu.Current.FindItem));
            Run("distract off");
            Assert.DoesNotContain(null, new[] { 6, 7, 80 }.Select(MainMenu.Current.FindItem));
        }
    }
}
