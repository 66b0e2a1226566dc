// TachographApplication (018): the jobs run through the program, started once for the collection through the host's
// in-process API, with the VU stand-in on the CAN and the data-center stand-in (in-process) whose composed SMS are fed back.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Fenvilia.DataCenter;
using Fenvilia.DTCO;
using Fenvilia.TachographApplication;
using Microsoft.Automotive;
using Microsoft.Win32;
using Servers;
using Xunit;

namespace Tests
{
    public sealed class TachographAppFixture : IDisposable
    {
        public readonly Microsoft.Automotive.Windows.Application App; // the program's TachographApplication
        public readonly string Vu = Path.Combine(Path.GetTempPath(), "vu-app-" + Guid.NewGuid().ToString("N"));
        static readonly string[] Files = { "TachoStatus.xml", "TachoDownloadedData.xml", "TachoDownloadStatus.xml" };

        public TachographAppFixture()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(dir, "Tachograph", "TachographApplication.config"), Path.Combine(dir, "App.config"), true);
            Directory.CreateDirectory(Vu);
            File.WriteAllBytes(Path.Combine(Vu, "Overview.dat"), Enumerable.Range(0, 600).Select(i => (byte)(i * 7 + 1)).ToArray());
            File.WriteAllBytes(Path.Combine(Vu, "TechnicalData.dat"), Enumerable.Range(0, 502).Select(i => (byte)(i * 5 + 2)).ToArray());
            DataCenter.EnsureRunning();
            // the program's Tachograph keeps a pool thread in ProcessSignalChanges for good: the later parts' CAN work gets its own
            int workers, ports;
            ThreadPool.GetMinThreads(out workers, out ports);
            ThreadPool.SetMinThreads(workers + 8, ports);
            Host.Execute("power KeyOn");
            App = new Fenvilia.TachographApplication.TachographApplication();
            App.Start();
            Assert.True(WaitFor(() => File.Exists("TachoStatus.xml")), "state machine running");
            Thread.Sleep(200); // its SMS listeners are registered right after
        }

        public void Dispose()
        {
            // the unit ends deactivated, as it began: under Mono an abort that finds the state machine's thread in the idle
            // state's 1-s wait is lost in that state's catch, and the test domain's unload then waits for the thread for good
            FromDataCenter("ACTIVE_NO");
            WaitFor(() => State().EndsWith("AppNotActive "));
            Thread.Sleep(1600);
            App.Stop();
            Host.Execute("power KeyOn");
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App.config"));
            foreach (string f in Files) File.Delete(f);
            foreach (string f in Directory.GetFiles(".", "data_*.dat")) File.Delete(f);
            Directory.Delete(Vu, true);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Fenvilia\TachoApplication", false);
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 8000)
        {
            for (int waited = 0; waited < timeoutMs; waited += 50)
            {
                if (condition()) return true;
                Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>Feeds the unit the SMS the data center composed last under that name.</summary>
        public void FromDataCenter(string name) { App.Command("sms " + DataCenter.SmsFrom + " " + DataCenter.Next(name)); }

        /// <summary>The first Patch message of that command the data center gets after the mark.</summary>
        public PatchMessage Await(int mark, RDTCOCmdEnum command)
        {
            PatchMessage m = null;
            WaitFor(() => (m = DataCenter.Received.Skip(mark).FirstOrDefault(r => r.Command == command)) != null, 15000);
            Assert.True(m != null, "data center got " + command);
            return m;
        }

        /// <summary>The unit's state, as its debug SMS GET STAT answers it.</summary>
        public string State()
        {
            int before = Host.Lines.Length;
            App.Command("sms 390007 DBGRDTCO GET STAT");
            string line = null;
            WaitFor(() => (line = Host.Lines.Skip(before).FirstOrDefault(l => l.StartsWith("sms-out +390007: RDTCO STAT"))) != null);
            return line;
        }

        public void Activate()
        {
            FromDataCenter("ACTIVE_YES");
            Assert.True(WaitFor(() => State().EndsWith("AppActiveIdle ")));
        }
    }

    [CollectionDefinition("TachographApplication")]
    public class TachographAppCollection : ICollectionFixture<TachographAppFixture> { }

    [Collection("TachographApplication")]
    public class TachographAppTests
    {
        readonly TachographAppFixture _t;

        public TachographAppTests(TachographAppFixture t)
        {
            _t = t;
            Host.Execute("vu data " + t.Vu);
            Host.Execute("power KeyOn");
        }

        [Fact]
        public void T2_ActivationAndDeactivationByDataCenterSms()
        {
            _t.Activate();
            _t.FromDataCenter("ACTIVE_NO");
            Assert.True(TachographAppFixture.WaitFor(() => _t.State().EndsWith("AppNotActive ")));
            _t.Activate();
            Assert.Equal("1", Convert.ToString(Registry.LocalMachine.OpenSubKey(@"Software\Fenvilia\TachoApplication").GetValue("Active")));
        }

        [Fact]
        public void T3_T4_RemoteAuthenticationAndDownloadOfTwoSectionsUploadedToTheDataCenter()
        {
            _t.Activate();
            int mark = DataCenter.Received.Length;
            _t.FromDataCenter("Call.R");
            for (int step = 0; step < 2; step++) // the VU's two challenges for the company card, relayed as Key.C, answered by Key.R
            {
                Assert.Equal(new byte[] { 0x00, 0x84, 0x00, 0x00, 0x08 }, _t.Await(mark, RDTCOCmdEnum.CallC_KeyC).Data);
                mark = DataCenter.Received.Length;
                _t.FromDataCenter("Key.R");
            }
            _t.Await(mark, RDTCOCmdEnum.AuthenticatedI);
            _t.FromDataCenter("Authenticated.C");
            byte[] d = _t.Await(mark, RDTCOCmdEnum.DownloadI).Data;
            _t.FromDataCenter("Download.C");

            byte[] overview = File.ReadAllBytes(Path.Combine(_t.Vu, "Overview.dat")), technical = File.ReadAllBytes(Path.Combine(_t.Vu, "TechnicalData.dat"));
            byte[] expected = new byte[] { 0xFE, 2, 1 }.Concat(BitConverter.GetBytes(600)).Concat(overview)
                .Concat(new byte[] { 5 }).Concat(BitConverter.GetBytes(502)).Concat(technical).ToArray();
            Assert.Equal(expected, d);
            Assert.True(TachographAppFixture.WaitFor(() => _t.State().EndsWith("AppActiveIdle ")));
        }

        [Fact]
        public void T5_CallAtKeyOffIsClearedWithKeyRequired()
        {
            _t.Activate();
            int mark = DataCenter.Received.Length, lines = Host.Lines.Length;
            _t.App.Command("power KeyOff");
            try
            {
                Assert.True(TachographAppFixture.WaitFor(() => Host.Lines.Skip(lines).Any(l => l.StartsWith("power-set:") && l.EndsWith(" KeyOff LastFullReactivationReasonChargerActive"))));
                _t.FromDataCenter("Call.R");
                Assert.Equal(new byte[] { (byte)ClearReasonCodeEnum.KeyRequired }, _t.Await(mark, RDTCOCmdEnum.ClearC).Data);
                Assert.True(TachographAppFixture.WaitFor(() => _t.State() == "sms-out +390007: RDTCO STAT: Key OFF; AppActiveIdle "));
            }
            finally { _t.App.Command("power KeyOn"); }
        }

        [Fact]
        public void T5_ExecuteClearDuringAuthenticationEndsTheSession()
        {
            _t.Activate();
            int mark = DataCenter.Received.Length;
            _t.FromDataCenter("Call.R");
            _t.Await(mark, RDTCOCmdEnum.CallC_KeyC);
            _t.FromDataCenter("Clear.R");
            PatchMessage clear = _t.Await(mark, RDTCOCmdEnum.ClearI);
            _t.FromDataCenter("Clear.C");
            Assert.True(TachographAppFixture.WaitFor(() => _t.State().EndsWith("AppActiveIdle ")));
            Assert.Equal(0, clear.SequenceNumber);
        }

        /// <summary>T7: at key off the unit is kept awake while a session is pending, not when idle after an ACTIVE_YES
        /// (the 30-s power poll's own callback is called).</summary>
        [Fact]
        public void T7_KeyOffKeepsTheUnitAwakeOnlyWithWorkPending()
        {
            MethodInfo poll = _t.App.GetType().GetMethod("timer_Tick", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<bool> keptAwake = () =>
            {
                int lines = Host.Lines.Length;
                poll.Invoke(_t.App, new object[] { null, EventArgs.Empty });
                return Host.Lines.Skip(lines).Any(l => l.StartsWith("keep-alive:"));
            };
            int mark = DataCenter.Received.Length;
            _t.App.Command("power KeyOff");
            try
            {
                _t.FromDataCenter("ACTIVE_NO");
                Assert.True(TachographAppFixture.WaitFor(() => !keptAwake()), "not active after ACTIVE_NO");
                _t.Activate();
                Assert.True(TachographAppFixture.WaitFor(() => !keptAwake()), "idle after ACTIVE_YES");
            }
            finally { _t.App.Command("power KeyOn"); }
            _t.FromDataCenter("Call.R");
            _t.Await(mark, RDTCOCmdEnum.CallC_KeyC);
            try
            {
                _t.App.Command("power KeyOff");
                Assert.True(keptAwake(), "authentication pending");
            }
            finally
            {
                _t.App.Command("power KeyOn");
                _t.FromDataCenter("Clear.R");
                _t.Await(mark, RDTCOCmdEnum.ClearI);
                _t.FromDataCenter("Clear.C");
                Assert.True(TachographAppFixture.WaitFor(() => _t.State().EndsWith("AppActiveIdle ")));
            }
        }

        /// <summary>T1/T4: the program restarted (its own process) from a status file in a download state resumes the
        /// transfer in the session it kept: the Download.I carries its session id and sequence number.</summary>
        [Fact]
        public void T4_RestartedInADownloadStateResumesInItsSession()
        {
            byte[] session = Enumerable.Range(0xA1, 16).Select(i => (byte)i).ToArray();
            string dir = Path.Combine(Path.GetTempPath(), "tacho-restart-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            DownloadRequestList sections = new DownloadRequestList { Overview = true, TechnicalData = true };
            new StatusWithDelayAndAtrAndDrl(session, Status.StatusEnum.PerformDownload, Path.Combine(dir, "TachoStatus.xml"), 0, new CardAnswerToReset(), sections).Write();
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"Software\Fenvilia\TachoApplication"))
            {
                k.SetValue("Session", BitConverter.ToString(session).Replace("-", ""));
                k.SetValue("RxSeq", "2");
                k.SetValue("TxSeq", "1");
                k.Flush();
            }
            int mark = DataCenter.Received.Length;
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TachographApplication.exe"))
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true };
            using (Process unit = Process.Start(start))
            {
                try
                {
                    unit.StandardInput.WriteLine("vu data " + _t.Vu);
                    PatchMessage download = _t.Await(mark, RDTCOCmdEnum.DownloadI);
                    Assert.Equal(session, download.Session);
                    Assert.Equal(1, download.SequenceNumber);
                }
                // switched off at once, as by a power loss: a unit left to quit could hang in Mono's HTTP scheduler, and
                // waiting on it left this process's own unit unabortable when the test domain unloads (the run hung)
                finally { if (!unit.HasExited) unit.Kill(); unit.WaitForExit(); Directory.Delete(dir, true); }
            }
        }

        [Fact]
        public void T6_DebugSmsGetStatIdleAndClearFiles()
        {
            _t.Activate();
            Assert.Equal("sms-out +390007: RDTCO STAT: Key ON; AppActiveIdle ", _t.State());
            int lines = Host.Lines.Length;
            _t.App.Command("sms 390007 DBGRDTCO IDLE");
            _t.App.Command("sms 390007 DBGRDTCO CLEAR FILES");
            Assert.True(TachographAppFixture.WaitFor(() => Host.Lines.Skip(lines).Count(l => l.StartsWith("sms-out +390007:")) == 2));
            string[] answers = Host.Lines.Skip(lines).Where(l => l.StartsWith("sms-out +390007:")).ToArray();
            Assert.Equal("sms-out +390007: State set to idle", answers[0]);
            Assert.StartsWith("sms-out +390007: CLEAR: TachoStatus.xml deleted; ", answers[1]);
            Assert.False(File.Exists("TachoStatus.xml"));
        }
    }
}
