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
    public class PotrDataTests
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

        /// <summary>Activates POTR as the CC does, gives it a GPS fix and its configuration from the CC.</summary>
        void Activated()
        {
            if (!Activation.Instance.IsActivated) CcSms("ACTIVE_YES");
            _potr.App.Command("gps 45.4642 9.19 7");
            if (!CalibrationManager.Instance.Current.ParametersThresholds.ContainsKey("OverSpeedingThreshold"))
            {
                int n = ConvergenceCenter.Requests.Length;
                CcSms("CONFIG_UPD");
                Assert.NotNull(WaitForCc(n, "<CONFIG cmd=\"GET\""));
                for (int i = 0; i < 50 && !CalibrationManager.Instance.Current.ParametersThresholds.ContainsKey("OverSpeedingThreshold"); i++) Thread.Sleep(100);
            }
            for (int i = 0; i < 100 && C3DateTime.Instance.DateTimeSource < hDateTimeSource.FROM_CC; i++) Thread.Sleep(100);
        }

        [Fact]
        public void P12_ConfigUpdateRequestsTheConfigurationAndThresholdsFollow()
        {
            Activated();
            Assert.Equal(1, CalibrationManager.Instance.Current.ParametersTrigger.WebRequestEvent);
            Assert.Equal("85", CalibrationManager.Instance.Current.ParametersThresholds["OverSpeedingThreshold"]);
            Assert.True(File.Exists(@"/POTR/POTRCalibration.xml"));
        }

        [Fact]
        public void P9_PositionRequestSendsThePositionToTheCc()
        {
            Activated();
            int n = ConvergenceCenter.Requests.Length;
            CcSms("001");
            string sent = WaitForCc(n, "pos-set");
            Assert.NotNull(sent);
            Assert.Contains("X-DstApp: cdr", sent);
        }
    }
}
