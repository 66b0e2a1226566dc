// POTR (015): the jobs run through POTRApplication, started once for the collection through the host's in-process API.
using System;
using System.Linq;
using System.Threading;
using Microsoft.Automotive;
using Microsoft.Automotive.Shell;
using POTRApp;
using Xunit;

namespace Tests
{
    public sealed class PotrFixture : IDisposable
    {
        public readonly POTRApplication App = new POTRApplication();
        public PotrFixture() { App.Start(); App.Command("wait 200"); }
        public void Dispose() { App.Stop(); }

        /// <summary>Runs a command and waits for an output line starting with the prefix.</summary>
        public string CommandAndWait(string command, string prefix, int timeoutMs = 5000)
        {
            int before = Host.Lines.Length;
            App.Command(command);
            for (int waited = 0; waited < timeoutMs; waited += 50)
            {
                string line = Host.Lines.Skip(before).FirstOrDefault(l => l.StartsWith(prefix));
                if (line != null) return line;
                Thread.Sleep(50);
            }
            return null;
        }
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
        public void P7_DebugSmsAnsweredBySms()
        {
            Assert.StartsWith("sms-out ++390001: POTR PING OK", _potr.CommandAndWait("sms +390001 POTR PING", "sms-out"));
            Assert.StartsWith("sms-out ++390001: POTR VER ", _potr.CommandAndWait("sms +390001 POTR VER", "sms-out"));
        }
    }
}
