// ShellPowerButton (017): jobs S1-S5 through MainApplication, driven by the host's in-process API.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using BRARITIA.Utils;
using BRARITIA.Utils.ICP;
using Microsoft.Automotive;
using Microsoft.Automotive.InterprocessCommunication;
using Microsoft.Automotive.Shell;
using Microsoft.Automotive.Windows;
using Fenvilia.Convergence.VehiclePerformanceRecord;
using Microsoft.Win32;
using ShellPowerButton;
using Xunit;

namespace Tests
{
    /// <summary>One SPB for the class: an active application "SpbTestApp" in the registry with its panels in /UserData,
    /// its parameters file set to a 4-s keep-alive at key off (KEYOFFTIMEOUT, shipped as 60).</summary>
    public sealed class SpbFixture : IDisposable
    {
        public const string AppKey = @"Software\Fenvilia\SpbTestApp";
        static readonly string[] Panels = { "en-US.PotrMainMenuPB.xml", "en-US.PotrServicesMenuPB.xml" };
        public readonly Application App;
        public DateTime LastPress = DateTime.MinValue;
        readonly string _config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShellPowerButton.config");
        readonly string _shipped;

        public SpbFixture()
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(AppKey))
            {
                k.SetValue("Active", "1");
                k.SetValue("MainMenuPB", "PotrMainMenuPB.xml");
                k.SetValue("ServicesMenuPB", "PotrServicesMenuPB.xml");
                k.SetValue("ServicesMenuPBActive", "HMI_083_VehicleData;");
            }
            _shipped = File.ReadAllText(_config);
            XmlDocument parameters = new XmlDocument();
            parameters.LoadXml(_shipped);
            parameters.SelectSingleNode("//param[@name='KEYOFFTIMEOUT']").InnerText = "4";
            parameters.Save(_config);
            Directory.CreateDirectory("/UserData");
            foreach (string p in Panels) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserData", p), "/UserData/" + p, true);
            App = new MainApplication();
            App.Start();
        }

        public void Dispose()
        {
            App.Stop();
            File.WriteAllText(_config, _shipped);
            Registry.LocalMachine.DeleteSubKeyTree(AppKey);
            foreach (string p in Panels) File.Delete("/UserData/" + p);
            File.Delete("/SPB/LogManager.txt");
        }
    }

    public class ShellPowerButtonTests : IClassFixture<SpbFixture>
    {
        readonly SpbFixture _spb;

        public ShellPowerButtonTests(SpbFixture spb) { _spb = spb; }

        void Cmd(string line) { _spb.App.Command(line); }

        static bool WaitFor(Func<bool> condition, int ms = 4000)
        {
            for (DateTime end = DateTime.UtcNow.AddMilliseconds(ms); !condition(); Thread.Sleep(20))
                if (DateTime.UtcNow > end) return false;
            return true;
        }

        static string[] LinesFrom(int mark) { return Host.Lines.Skip(mark).ToArray(); }

        /// <summary>Key off, after the 6-s thread of an earlier power-button press has run.</summary>
        void KeyOff()
        {
            Cmd("power KeyOn");
            TimeSpan left = _spb.LastPress.AddSeconds(6.5) - DateTime.UtcNow;
            if (left > TimeSpan.Zero) Thread.Sleep(left);
            Cmd("power KeyOff");
        }

        /// <summary>Presses and releases the power button; true when it woke the unit (SetSystemPowerState, then the TEL key assigned).</summary>
        bool PressPowerButton()
        {
            int mark = Host.Lines.Length;
            Cmd("gpio 0 1");
            bool woke = WaitFor(() => LinesFrom(mark).Count(l => l.StartsWith("power-set:")) >= 2, 2500);
            Cmd("gpio 0 0");
            Thread.Sleep(400);
            _spb.LastPress = DateTime.UtcNow;
            return woke;
        }

        static byte[] Message(MessageType type, string source, string destination, string payload)
        {
            string header = (source + new string(' ', 20)).Substring(0, 20) + (destination + new string(' ', 20)).Substring(0, 20);
            byte[] m = new byte[MsgQAbstraction.MESSAGE_HEADER_LEN + payload.Length];
            m[0] = (byte)type;
            Encoding.ASCII.GetBytes(header, 0, 40, m, 1);
            m[44] = (byte)payload.Length;
            Encoding.ASCII.GetBytes(payload, 0, payload.Length, m, MsgQAbstraction.MESSAGE_HEADER_LEN);
            return m;
        }

        static void SendToSpb(MessageType type, string payload)
        {
            using (MsgQueue q = new MsgQueue("SPB", true, true, 2, 128, false))
            {
                byte[] m = Message(type, "SPBTESTAPP", "SPB", payload);
                q.Write(m, m.Length);
            }
        }

        /// <summary>S1: parameters from ShellPowerButton.config, watchdog, the main-menu entry from the panels, queue "SPB".</summary>
        [Fact]
        public void S1_StartUp()
        {
            Assert.Equal("http://127.0.0.1/frontend/conv.ccp", UtilsParameters.URICC);
            Assert.Contains("watchdog: SPBWatchDog started", Host.Lines);
            Assert.Equal("Active services", MainMenu.Current.FindItem(89).Text);
            Assert.Equal("SPB", MsgQAbstraction.AppId.Trim());
        }

        /// <summary>S2: at key off the button wakes the unit; TEL shows the active applications, the arrows move, TEL launches.</summary>
        [Fact]
        public void S2_PowerButtonMenuLaunchesTheChosenApplication()
        {
            KeyOff();
            try
            {
                using (MsgQueue app = new MsgQueue("SpbTestApp", true, true, 2, 128, true))
                {
                    Assert.True(PressPowerButton());
                    int mark = Host.Lines.Length;
                    Cmd("key TEL");
                    Cmd("key TEL");
                    Cmd("key PageUp");
                    Cmd("key Back");
                    Assert.Equal(new[] { "display: Messages", "display: Services", "display: Messages" }, LinesFrom(mark).Where(l => l.StartsWith("display:")).ToArray());

                    string launched = null;
                    Thread other = new Thread(() =>
                    {
                        byte[] buf = new byte[128];
                        int flags;
                        app.Read(buf, 128, TimeSpan.FromSeconds(5), out flags);
                        launched = Encoding.ASCII.GetString(buf, 45, buf[44]);
                        SendToSpb(MessageType.ACK, launched);
                    });
                    other.Start();
                    Cmd("key TEL");
                    other.Join();
                    Assert.Equal("HMI_001_Messages", launched);
                    Assert.Null(Window.Active);
                }
            }
            finally { Cmd("power KeyOn"); }
        }

        /// <summary>S3: at key on, with no services, three Up presses and TEL open the diagnostics; Back pages through them.</summary>
        [Fact]
        public void S3_HiddenDiagnosticsMenu()
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(SpbFixture.AppKey)) k.SetValue("ServicesMenuPBActive", ";");
            try
            {
                Cmd("power KeyOn");
                Cmd("gsm Ready Vodafone Good");
                int mark = Host.Lines.Length;
                Cmd("menu 89");
                for (int i = 0; i < 3; i++) Cmd("key PageUp");
                Cmd("key TEL");
                Cmd("key Back");
                Cmd("key Back");
                Cmd("key Back");
                Assert.True(WaitFor(() => LinesFrom(mark).Contains("speech: Speech recognition asleep")));
                Assert.Equal(new[] { "display: No services", "display: No services", "display: No services", "display: No services",
                    "display: Vodafone", "display: SIM: OK", "display: SIG:XXXX", "display: SIG:XXXX", "speech: Speech recognition asleep" }, LinesFrom(mark));
                Assert.True(WaitFor(() => Window.Active == null), "hidden when the announcement ends");
            }
            finally
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(SpbFixture.AppKey)) k.SetValue("ServicesMenuPBActive", "HMI_083_VehicleData;");
            }
        }

        /// <summary>S4: "Deactivate" from the queue gives the TEL key back to SPB (acknowledged); "Activate" takes it away.</summary>
        [Fact]
        public void S4_ActivateDeactivateFromTheQueue()
        {
            KeyOff();
            try
            {
                using (MsgQueue app = new MsgQueue("SpbTestApp", true, true, 2, 128, true))
                {
                    byte[] buf = new byte[128];
                    int flags;
                    int mark = Host.Lines.Length;
                    SendToSpb(MessageType.CommandACK, "Deactivate");
                    app.Read(buf, 128, TimeSpan.FromSeconds(5), out flags);
                    Assert.Equal(MessageType.ACK, (MessageType)buf[0]);
                    Assert.True(WaitFor(() => LinesFrom(mark).Contains("power-set: On Off Force")), "TEL assigned to SPB");
                    Cmd("key TEL");
                    Assert.True(WaitFor(() => LinesFrom(mark).Any(l => l.StartsWith("display:"))), "TEL shows the menu");

                    SendToSpb(MessageType.CommandACK, "Activate");
                    app.Read(buf, 128, TimeSpan.FromSeconds(5), out flags);
                    Thread.Sleep(100);
                    mark = Host.Lines.Length;
                    Cmd("key TEL");
                    Assert.DoesNotContain(LinesFrom(mark), l => l.StartsWith("display:"));
                }
            }
            finally { Cmd("power KeyOn"); }
        }

        /// <summary>S4: a second press while awake is ignored; the keep-alive end drops the active load and the next press wakes the unit again.</summary>
        [Fact]
        public void S4_KeepAliveEndPutsTheUnitBackToSleep()
        {
            KeyOff();
            try
            {
                Assert.True(PressPowerButton());
                Assert.True(SignalAbstraction.Instance.ActiveLoad);
                int mark = Host.Lines.Length;
                Cmd("gpio 0 1");
                Thread.Sleep(600);
                Cmd("gpio 0 0");
                Assert.DoesNotContain(LinesFrom(mark), l => l.StartsWith("power-set:"));
                Assert.True(WaitFor(() => !SignalAbstraction.Instance.ActiveLoad, 5000), "keep-alive end");
                Assert.True(PressPowerButton());
            }
            finally { Cmd("power KeyOn"); }
        }

        /// <summary>S5: "SPB LOG ON ..." switches file logging on (saved in \SPB\LogManager.txt), "SPB LOG OFF" off.</summary>
        [Fact]
        public void S5_LogSms()
        {
            Cmd("sms +390000000001 SPB LOG ON 127.0.0.1 spb secret");
            Assert.Equal(new[] { "1", "127.0.0.1", "spb", "secret" }, File.ReadAllLines("/SPB/LogManager.txt").Take(4).ToArray());
            Cmd("sms +390000000001 SPB LOG OFF");
            Assert.Equal("0", File.ReadAllLines("/SPB/LogManager.txt")[0]);
        }
    }
}
