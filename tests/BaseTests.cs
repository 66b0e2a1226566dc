// Tests of the library base (003, 008, 009, 013, 014, 016) and getver (010), one group a part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Fenvilia.Convergence.CanReflection;
using Fenvilia.Convergence.Dtco;
using Fenvilia.Convergence.VehiclePerformanceRecord;
using Microsoft.Automotive;
using Microsoft.Automotive.VehicleNetworking.SignalService;
using Microsoft.Win32;
using Xunit;

namespace BaseTests
{
    /// <summary>The VPRs of these tests and DTCODriverID's signals, registered once before the shared CAN starts.</summary>
    static class Can
    {
        static readonly object _sync = new object();
        static Dictionary<string, VprEngine> _vprs;
        public static EngineStatusVpr Engine;
        public const string Set = "BaseTests";

        public static VPRCoordinator Start()
        {
            lock (_sync)
            {
                VPRCoordinator c = VPRCoordinator.Instance;
                if (_vprs == null)
                {
                    _vprs = new Dictionary<string, VprEngine>();
                    _vprs["BaseEngineOn"] = new DurationEngineOnVpr(null);
                    _vprs["BaseFuelUsed"] = new FuelUsedVpr(null);
                    _vprs["BaseDistance"] = new DistanceVpr(null);
                    _vprs["BaseBrakeCount"] = new TotalNumberOfBrakeUsageVpr(null);
                    _vprs["BaseMaxEngineSpeed"] = new MaxEngineSpeedVpr(null);
                    _vprs["BaseEngineStatus"] = Engine = new EngineStatusVpr(null);
                    _vprs["BaseIdling"] = new DurationIdlingVpr(null);
                    _vprs["BaseBrakeTime"] = new TotalTimeBrakeUsageVpr(null);
                    _vprs["BaseCruiseTime"] = new TotalTimeCruiseControlActiveVpr(null);
                    _vprs["BaseCruiseFuel"] = new TotalFuelCruiseControlActiveVpr(null);
                    _vprs["BaseHighSpeedTime"] = new TotalTimeOverHigherSpeedRangeVpr(null);
                    DTCODriverID d = DTCODriverID.Instance;
                    c.AddVPRs(_vprs);
                    c.Init();
                    c.Start();
                    d.Start();
                }
                // Other tests may clear the coordinator's list: put this file's VPRs back (duplicates are refused).
                c.AddVPRs(_vprs);
                c.PutVPRIntoVPRSet(Set, new List<string>(_vprs.Keys));
                c.ResetVPRValues(new List<string>(_vprs.Keys));
                return c;
            }
        }

        public static string Value(string name) { return VPRCoordinator.Instance.GetVPR(name).Value; }

        /// <summary>A CAN value from the bus, repeated until its filter lets it through once; returns once the VPRs had it.</summary>
        public static void Send(string name, double value)
        {
            SignalEntity se = SignalAbstraction.Instance.GetSignalEntity(name);
            Assert.NotNull(se);
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                SignalEntity.SignalAbstractionEventHandler h = v => done.Set();
                se.SignalEvent += h;
                for (int i = 0; i < Math.Max(1, se.FilterEveryNth); i++) SignalService.Set(name, value);
                bool ok = done.WaitOne(3000);
                se.SignalEvent -= h;
                Assert.True(ok, name + " not dispatched");
            }
        }

        public static bool WaitFor(Func<bool> condition, int ms)
        {
            for (int t = 0; t < ms && !condition(); t += 10) Thread.Sleep(10);
            return condition();
        }
    }

    static class Reg
    {
        /// <summary>Removes a value this test wrote, and its key once it is empty.</summary>
        public static void Remove(string key, string value)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key, true))
            {
                if (k == null) return;
                if (value != null) k.DeleteValue(value, false);
                if (k.ValueCount > 0 || k.SubKeyCount > 0) return;
            }
            Registry.LocalMachine.DeleteSubKey(key, false);
        }

        public static object Read(string key, string value)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                return k == null ? null : k.GetValue(value);
        }
    }

    public class VprTests
    {
        [Fact]
        public void CanSignalsComputeEveryPatternOfVpr()
        {
            Can.Start();
            List<EngineStatusVpr.hEngineStatus> changes = new List<EngineStatusVpr.hEngineStatus>();
            EngineStatusVpr.EngineStatusChangedEventHandler h = e => changes.Add(e.EngineStatus);
            Can.Engine.EngineStatusChanged += h;
            try
            {
                Can.Send("EEC1.engine_speed", 0);
                Can.Send("EEC1.engine_speed", 1200);
                Can.Send("FUELE.t_fuel_rate", 3600);
                Can.Send("VDHR.TotalDistance", 1000);
                Can.Send("EBC1.brake_ped_pos", 0);
                Can.Start();
                Thread.Sleep(1100);
                Can.Send("EEC1.engine_speed", 2000);
                Can.Send("FUELE.t_fuel_rate", 3600);
                Can.Send("VDHR.TotalDistance", 1012.5);
                foreach (double b in new double[] { 20, 0, 20 }) Can.Send("EBC1.brake_ped_pos", b);

                Assert.Equal("1", Can.Value("BaseEngineOn"));
                double fuel = double.Parse(Can.Value("BaseFuelUsed"), System.Globalization.CultureInfo.InvariantCulture);
                Assert.InRange(fuel, 1.05, 1.4);
                Assert.Equal("12", Can.Value("BaseDistance"));
                Assert.Equal("2", Can.Value("BaseBrakeCount"));
                Assert.Equal("2000", Can.Value("BaseMaxEngineSpeed"));
                Assert.Equal("1", Can.Value("BaseEngineStatus"));
                Assert.Equal(EngineStatusVpr.hEngineStatus.ENGINE_ON, changes[changes.Count - 1]);
            }
            finally { Can.Engine.EngineStatusChanged -= h; }
        }

        [Fact]
        public void VprsNoProgramBuildsComputeThroughTheCoordinator()
        {
            VPRCoordinator c = Can.Start();
            c.GetVPR("BaseHighSpeedTime").Thresholds = new Dictionary<string, object> { { "HighThresholdSpeedRange", "80" } };
            Can.Send("CCVS.f_cc_active", 1);
            Can.Send("CCVS.wheel_vehicle_speed", 90);
            Can.Send("FUELE.t_fuel_rate", 36000);
            Can.Start();
            Thread.Sleep(1100);
            Can.Send("CCVS.f_cc_active", 1);
            Can.Send("CCVS.wheel_vehicle_speed", 90);
            Can.Send("FUELE.t_fuel_rate", 36000);
            Assert.Equal("1", Can.Value("BaseCruiseTime"));
            Assert.Equal("1", Can.Value("BaseHighSpeedTime"));
            Assert.InRange(double.Parse(Can.Value("BaseCruiseFuel"), System.Globalization.CultureInfo.InvariantCulture), 10.5, 14);
        }

        [Fact]
        public void ReportXmlListsTheSetsSupportedVprs()
        {
            VPRCoordinator c = Can.Start();
            c.SetVPR("BaseDistance", "12");
            c.SetVPR("BaseBrakeCount", "3");
            c.GetVPR("BaseBrakeCount").ID = "31";
            try
            {
                c.PutVPRIntoVPRSet("BaseReport", new List<string> { "BaseDistance", "BaseBrakeCount", "BaseCruiseTime" });
                c.GetVPR("BaseCruiseTime").Supported = false;
                string xml = c.XmlSerialize(new Dictionary<string, string> { { "vid", "7" } }, "BaseReport", false, false, VprEngine.IdPrintType.NAME_ONLY);
                Assert.Equal("<vpr vid=\"7\"><vi idd=\"BaseDistance\" value=\"12\" um=\"km\" /><vi idd=\"BaseBrakeCount\" value=\"3\" /></vpr>", xml);
                xml = c.XmlSerialize(null, "BaseReport", false, false, VprEngine.IdPrintType.ID_ONLY);
                Assert.Contains("<vi value=\"3\" id=\"31\" />", xml);
            }
            finally { c.GetVPR("BaseBrakeCount").Attributes.Remove("id"); }
        }

        [Fact]
        public void SavedValuesResumeInTheirUnits()
        {
            VPRCoordinator c = Can.Start();
            string file = Path.Combine(Path.GetTempPath(), "BaseTests_VPR_DS.xml");
            try
            {
                c.SetVPR("BaseIdling", "7");
                c.SetVPR("BaseBrakeTime", "95");
                c.SetVPR("BaseFuelUsed", "12.5");
                c.SetVPR("BaseEngineOn", "3600");
                c.SaveVPRs(file);
                c.ResetVPRValues(new List<string> { "BaseIdling", "BaseBrakeTime", "BaseFuelUsed", "BaseEngineOn" });
                Assert.Equal("0", Can.Value("BaseIdling"));
                Assert.True(c.ResumeVPRValues(file));
                Assert.Equal("7", Can.Value("BaseIdling"));
                Assert.Equal("95", Can.Value("BaseBrakeTime"));
                Assert.Equal("12.5", Can.Value("BaseFuelUsed"));
                Assert.Equal("3600", Can.Value("BaseEngineOn"));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ResumeOfAMissingFileKeepsTheValues()
        {
            VPRCoordinator c = Can.Start();
            c.SetVPR("BaseBrakeCount", "4");
            Assert.False(c.ResumeVPRValues(Path.Combine(Path.GetTempPath(), "BaseTests_none.xml")));
            Assert.Equal("4", Can.Value("BaseBrakeCount"));
        }

        [Fact]
        public void CanTimeoutReachesTheVprs()
        {
            Can.Start();
            SignalService ss = (SignalService)typeof(SignalAbstraction).GetField("_ss", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SignalAbstraction.Instance);
            ManualResetEvent off = new ManualResetEvent(false);
            EngineStatusVpr.EngineStatusChangedEventHandler h = e => { if (e.EngineStatus == EngineStatusVpr.hEngineStatus.ENGINE_OFF) off.Set(); };
            Can.Send("EEC1.engine_speed", 1200);
            Can.Engine.EngineStatusChanged += h;
            try
            {
                ss.ReceiveTimeout = 200;
                Can.Send("EBC1.brake_ped_pos", 0);
                Assert.True(off.WaitOne(3000));
                Assert.Equal("0", Can.Value("BaseEngineStatus"));
            }
            finally
            {
                ss.ReceiveTimeout = 5000;
                Can.Engine.EngineStatusChanged -= h;
            }
        }

        [Fact]
        public void A11BitBusStaysALightVehicle()
        {
            Can.Start();
            ArrayList requested = new ArrayList(POTRMessageMap.RequestedSignals);
            string device = POTRMessageMap.Device;
            Environment.SetEnvironmentVariable("CAN_BUS", "11");
            try
            {
                POTRMessageMap map = new POTRMessageMap();
                map.AddSegnale("EEC1.engine_speed");
                map.POTRMessageMapStart();
                Assert.Equal("LIGHT", POTRMessageMap.Device);
                Assert.IsType<Signal11BIT>(map.AssegnaSegnale("EEC1.engine_speed"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("CAN_BUS", null);
                POTRMessageMap.Device = device;
                POTRMessageMap.RequestedSignals.Clear();
                POTRMessageMap.RequestedSignals.AddRange(requested);
            }
        }
    }
}
