// BRARITIA libraries (011 Diagnostic, 012 Utils) on the platform stand-ins, the CC stand-in and the native CAN grabber.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using BRARITIA.Diagnostic;
using BRARITIA.Utils;
using BRARITIA.Utils.ICP;
using Fenvilia.Convergence.ActivationManager;
using Fenvilia.Convergence.CanReflection;
using Microsoft.Automotive;
using Microsoft.Automotive.InterprocessCommunication;
using Microsoft.Win32;
using DataToSendStruct = POTRApp.DataToSendStruct;
using DateTimeRecoveryStruct = POTRApp.DateTimeRecoveryStruct;
using GpsDataStruct = POTRApp.GpsDataStruct;
using hDateTimeSource = POTRApp.hDateTimeSource;
using SendQueueStructToSave = POTRApp.SendQueueStructToSave;
using Servers;
using Xunit;

public class BraritiaTests : IDisposable
{
    const string App = "Assistance";

    /// <summary>What a host (Assistance, ShellPowerButton) does at start: parameters, power events, CC link, SMS rule.</summary>
    static BraritiaTests()
    {
        ConvergenceCenter.EnsureRunning();
        ParameterManager.LoadParameters(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShellPowerButton.config"));
        ParameterManager.FillParameters(typeof(UtilsParameters));
        Host.Execute("power KeyOn");
        Host.Execute("gsm Ready TestNet Good");
        PowerEventDispatcher.Init();
        ModemManager.Init("SPB", "SPB");
        ModemManager.StartSendingThread();
    }

    public void Dispose()
    {
        Host.Execute("power KeyOn");
        Host.Execute("gps none");
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\Fenvilia\" + App, false);
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\Fenvilia\BRARITIA_Utils", false);
        if (Directory.Exists("/" + App)) Directory.Delete("/" + App, true);
        if (Directory.Exists("/TELEDIAG")) Directory.Delete("/TELEDIAG", true);
    }

    static bool WaitFor(Func<bool> condition, int ms)
    {
        for (DateTime end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(50))
            if (condition()) return true;
        return condition();
    }

    static string Received(string body, int ms)
    {
        string found = null;
        WaitFor(() => (found = ConvergenceCenter.Requests.LastOrDefault(r => r.EndsWith("\n" + body))) != null, ms);
        return found;
    }

    /// <summary>The activation the control center gives: the application's Active flag, read by Activation.</summary>
    static void Activate()
    {
        ActivationManager.SetActiveState(App);
        Activation.Instance.Init(App);
    }

    static bool _timeStarted;

    static C3DateTime Time()
    {
        Activate();
        Directory.CreateDirectory("/" + App);
        if (!_timeStarted) { C3DateTime.Instance.InitC3DateTime(App); _timeStarted = true; }
        return C3DateTime.Instance;
    }

    static string SendQueueFile
    {
        get { return "/" + typeof(ModemManager).GetField("ApplicationName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null) + "/SendQueue.xml"; }
    }

    // ---- ModemManager: the CC link ----

    [Fact]
    public void SendQueue_SavedQueueReloaded_NewDataPersisted_AllDeliveredToCCWithHeadersAndAuth()
    {
        string saved = "<FCCP>saved " + Guid.NewGuid() + "</FCCP>", queued = "<FCCP>queued " + Guid.NewGuid() + "</FCCP>";
        List<string> status = new List<string>();
        ModemManager.DataReceivedEventHandler onData = e => { lock (status) status.Add(e.Header.Get("X-Status")); };
        ModemManager.DataReceived += onData;
        try
        {
            Assert.True(WaitFor(() => ModemManager.SendingQueueDimension == 0, 30000));
            // The queue a previous run left on disk is taken back.
            SendQueueStructToSave left = new SendQueueStructToSave();
            left.SendQueue = new List<DataToSendStruct> { new DataToSendStruct { Data = saved, DestApplication = "cdr", SrcApplication = "fleet_client", NumberOfAttempt = -1 } };
            using (Stream f = File.Create(SendQueueFile)) new XmlSerializer(typeof(SendQueueStructToSave)).Serialize(f, left);
            ModemManager.LoadSendingQueue();
            Assert.True(ModemManager.PutStringIntoSendQueue(queued, "msg", "fleet_client"));
            string onDisk = File.ReadAllText(SendQueueFile);
            Assert.Contains(queued.Substring(6, 43), onDisk);

            string first = Received(saved, 30000), second = Received(queued, 30000);
            Assert.NotNull(first);
            Assert.NotNull(second);
            Assert.Contains("X-DstApp: cdr\n", first);
            Assert.Contains("X-DstApp: msg\n", second);
            foreach (string h in new[] { "X-SrcApp: fleet_client\n", "X-VersionID: 1.0\n", "X-DeviceCallMode: SYNC\n", "X-IMSI: " + Microsoft.Automotive.Telephony.ImsiNumber.Value + "\n" })
                Assert.Contains(h, second);
            string auth = second.Split('\n').First(l => l.StartsWith("Authorization: Basic "));
            string[] user = Encoding.ASCII.GetString(Convert.FromBase64String(auth.Substring(21))).Split(':');
            Assert.Equal(ModemManager.DeviceID, user[0]);
            Assert.Matches("^[0-9A-F]{32}$", user[1]);
            Assert.True(WaitFor(() => { lock (status) return status.Count >= 2; }, 5000));
            Assert.All(status, s => Assert.Equal("200 OK", s));
        }
        finally
        {
            ModemManager.DataReceived -= onData;
            ModemManager.ClearSendingQueue();
        }
    }

    [Fact]
    public void SendQueue_Full_DropsOldestAndRaisesSendingQueueFull()
    {
        int full = 0, before = UtilsParameters.ParSendingQueueDimension;
        EventHandler<EventArgs> onFull = (s, e) => Interlocked.Increment(ref full);
        ModemManager.SendingQueueFull += onFull;
        try
        {
            Assert.True(WaitFor(() => ModemManager.SendingQueueDimension == 0, 30000));
            UtilsParameters.ParSendingQueueDimension = 1;
            for (int i = 0; i < 3; i++) ModemManager.PutStringIntoSendQueue("<FCCP>full " + i + "</FCCP>", "cdr", "fleet_client");
            Assert.True(full >= 1);
            Assert.Equal(1, ModemManager.SendingQueueDimension);
        }
        finally
        {
            ModemManager.SendingQueueFull -= onFull;
            UtilsParameters.ParSendingQueueDimension = before;
            ModemManager.ClearSendingQueue();
        }
    }

    [Fact]
    public void Sms_MatchingRuleRaisesTextSMSReceivedWithRawBody_OthersIgnored()
    {
        List<TextSmsReceivedEventArgs> got = new List<TextSmsReceivedEventArgs>();
        ModemManager.TextSmsReceivedEventHandler onSms = e => got.Add(e);
        ModemManager.TextSMSReceived += onSms;
        try
        {
            Host.Execute("sms +393331234567 SPB MENU 2");
            Host.Execute("sms +393331234567 hello there");
        }
        finally { ModemManager.TextSMSReceived -= onSms; }
        TextSmsReceivedEventArgs sms = Assert.Single(got);
        Assert.Equal("SPB MENU 2", sms.Text);
        Assert.Equal("+393331234567", sms.SMS.SourceNumber);
    }

    // ---- Parameters, activation, power, keep-alive, IPC, odometer ----

    [Fact]
    public void ParameterManager_FillsUtilsParametersFromTheParametersFile()
    {
        ParameterManager.LoadParameters(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShellPowerButton.config"));
        ParameterManager.FillParameters(typeof(UtilsParameters));
        Assert.Equal(ParameterManager.GetValue("URICC"), UtilsParameters.URICC);
        Assert.StartsWith("http://127.0.0.1", UtilsParameters.URICC);
        Assert.Null(ParameterManager.GetValue("NoSuchParameter"));
    }

    [Fact]
    public void Activation_PollPicksUpTheActiveFlag()
    {
        Activation.Instance.Init(App);
        Activation.Instance.DeactivateApplication();
        Assert.False(Activation.Instance.IsActivated);
        ActivationManager.SetActiveState(App);
        Assert.True(WaitFor(() => Activation.Instance.IsActivated, 7000));
    }

    [Fact]
    public void PowerEventDispatcher_RaisesKeyOnKeyOffReadyToSuspendAndShutdown()
    {
        List<string> events = new List<string>();
        PowerEventDispatcher.KeyOnEventHandler on = e => events.Add("KeyOn");
        PowerEventDispatcher.KeyOffEventHandler off = e => events.Add("KeyOff");
        PowerEventDispatcher.ReadyToSuspendEventHandler rts = e => events.Add("ReadyToSuspend");
        PowerEventDispatcher.ShutdownEventHandler down = () => events.Add("Shutdown");
        PowerEventDispatcher.KeyOn += on; PowerEventDispatcher.KeyOff += off;
        PowerEventDispatcher.ReadyToSuspend += rts; PowerEventDispatcher.Shutdown += down;
        try
        {
            Host.Execute("power KeyOff");
            Assert.False(PowerEventDispatcher.IsKeyOn);
            Host.Execute("power None ReadyToSuspend");
            Host.Execute("power ShutDown");
            Host.Execute("power KeyOn");
            Assert.True(PowerEventDispatcher.IsKeyOn);
        }
        finally
        {
            PowerEventDispatcher.KeyOn -= on; PowerEventDispatcher.KeyOff -= off;
            PowerEventDispatcher.ReadyToSuspend -= rts; PowerEventDispatcher.Shutdown -= down;
            // The next power-up: what stopped at Shutdown starts again.
            ModemManager.StopSendingThread();
            ModemManager.StartSendingThread();
            if (_timeStarted) C3DateTime.Instance.InitC3DateTime(App);
        }
        Assert.Equal(new[] { "KeyOff", "ReadyToSuspend", "Shutdown", "KeyOn" }, events);
    }

    [Fact]
    public void KeepAlive_EndsAfterItsTime_AndNotWhenStopped()
    {
        int ended = 0;
        VoidEventHandler onEnd = () => Interlocked.Increment(ref ended);
        KeepAlive.OnKeepAliveEnd += onEnd;
        try
        {
            KeepAlive.Start(2);
            Assert.True(WaitFor(() => ended == 1, 5000));
            KeepAlive.Start(4);
            KeepAlive.Stop();
            Thread.Sleep(2500);
            Assert.Equal(1, ended);
        }
        finally { KeepAlive.OnKeepAliveEnd -= onEnd; }
    }

    [Fact]
    public void MsgQAbstraction_SendWithACK_ToAnotherQueue_GetsTheAck()
    {
        if (MsgQAbstraction.AppId == MsgQAbstraction.NULL_ID) Assert.True(MsgQAbstraction.Init("BRATEST"));
        ReceivingDelegate any = m => { };
        MsgQAbstraction.OnMessageReceived += any;
        using (MsgQueue peer = new MsgQueue("BRAPEER", true, true, UtilsParameters.MAX_NUBER_OF_MESSAGE, UtilsParameters.MESSAGE_MAX_LEN, true))
        {
            // The peer application: reads the command and answers ACK to the sender's queue.
            System.Threading.Tasks.Task<string> answer = System.Threading.Tasks.Task.Run(() =>
            {
                byte[] buf = new byte[UtilsParameters.MESSAGE_MAX_LEN];
                int flags;
                peer.Read(buf, buf.Length, TimeSpan.FromSeconds(3), out flags);
                string source = Encoding.ASCII.GetString(buf, 1, 20);
                byte[] ack = (byte[])buf.Clone();
                ack[0] = (byte)MessageType.ACK;
                Array.Copy(Encoding.ASCII.GetBytes("BRAPEER             "), 0, ack, 1, 20);
                Array.Copy(Encoding.ASCII.GetBytes(source), 0, ack, 21, 20);
                using (MsgQueue back = new MsgQueue(source.Trim(), true, true, UtilsParameters.MAX_NUBER_OF_MESSAGE, UtilsParameters.MESSAGE_MAX_LEN, false))
                    back.Write(ack, 45 + ack[44]);
                return ((MessageType)buf[0]) + " " + Encoding.ASCII.GetString(buf, 45, buf[44]);
            });
            try { Assert.True(MsgQAbstraction.SendWithACK("BRAPEER", "START APP", 3000)); }
            finally { MsgQAbstraction.OnMessageReceived -= any; }
            Assert.Equal("CommandACK START APP", answer.Result);
        }
    }

    [Fact]
    public void CANInfo_OdometerFromTheBusAtKeyOn_FromTheRegistryAtKeyOff()
    {
        CANInfo.Init();
        Fenvilia.Convergence.VehiclePerformanceRecord.SignalAbstraction.Instance.Init();
        Host.Execute("signal VDHR.TotalDistance 123456.5");
        Assert.Equal(123456.5, CANInfo.CurrentOdometer);
        CANInfo.SaveOdometer();
        Host.Execute("power KeyOff");
        Host.Execute("signal VDHR.TotalDistance 200000");
        Assert.Equal(123456.5, CANInfo.CurrentOdometer);
    }

    // ---- C3DateTime: time and position ----

    [Fact]
    public void C3DateTime_TimeFromGps_RaisesValidUTCTime()
    {
        C3DateTime time = Time();
        DateTime got = DateTime.MinValue;
        C3DateTime.ValidUTCTimeAvailableEventHandler onTime = (s, e) => got = e.UTCTime;
        time.ValidUTCTimeAvailable += onTime;
        try
        {
            Host.Execute("gps none");
            Thread.Sleep(4000);
            Host.Execute("gps 45.0703 7.6869 6");
            Assert.True(WaitFor(() => got != DateTime.MinValue, 8000));
        }
        finally { time.ValidUTCTimeAvailable -= onTime; }
        Assert.InRange((DateTime.UtcNow - got).TotalSeconds, -1, 10);
        Assert.InRange((DateTime.UtcNow - DateTime.FromFileTimeUtc(time.CurrentUTCTime)).TotalSeconds, -1, 10);
        Assert.Equal(hDateTimeSource.GPS, time.DateTimeSource);
    }

    [Fact]
    public void C3DateTime_TimeFromTheNetwork_WithTheSavedOffset()
    {
        string device = POTRMessageMap.Device;
        POTRMessageMap.Device = "LIGHT";
        try
        {
            C3DateTime time = Time();
            Host.Execute("gps none");
            time.UnlinkTickCountToGPS();
            DateTimeRecoveryStruct sync = new DateTimeRecoveryStruct { DateTimeReadFromNetwork = new DateTime(2020, 1, 1, 10, 0, 0), DateTimeValid = new DateTime(2020, 1, 1, 11, 0, 0) };
            using (Stream f = File.Create("/" + App + "/NetworkTimeSync.xml")) new XmlSerializer(typeof(DateTimeRecoveryStruct)).Serialize(f, sync);
            time.LoadNetworkTimeSync();
            Assert.Equal(hDateTimeSource.NETWORK, time.DateTimeSource);
            TimeSpan offset = DateTime.FromFileTimeUtc(time.CurrentUTCTime) - time.ActualNetworkTime;
            Assert.InRange(offset.TotalMinutes, 59, 61);
        }
        finally { POTRMessageMap.Device = device; }
    }

    [Fact]
    public void C3DateTime_LastGoodCoordinates_SavedAndUsedWithoutFix()
    {
        C3DateTime time = Time();
        Host.Execute("gps 45.0703 7.6869 6");
        Thread.Sleep(4000);
        Assert.True(time.ActualGPSPosition.IsValid);
        time.SaveLastGoodGPSCoordinates();
        Assert.Contains("45.0703", File.ReadAllText("/" + App + "/GPS_LastGoodCoord.xml"));
        Host.Execute("gps none");
        GpsDataStruct old = time.ActualGPSPosition;
        Assert.True(old.IsValid);
        Assert.Equal(45.0703, old.Latitude);
        Assert.Equal(7.6869, old.Longitude);
        Assert.Equal(4, old.Quality);
    }

    [Fact]
    public void C3DateTime_GpsErrorAfterKilometresWithoutFix()
    {
        string device = POTRMessageMap.Device;
        int errors = 0;
        C3DateTime time = Time();
        C3DateTime.GPSErrorPresentEventHandler onError = e => Interlocked.Increment(ref errors);
        time.GPSErrorPresent += onError;
        System.Reflection.MethodInfo timerTick = typeof(C3DateTime).GetMethod("CheckGPSError", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        try
        {
            CANInfo.Init();
            Fenvilia.Convergence.VehiclePerformanceRecord.SignalAbstraction.Instance.Init();
            POTRMessageMap.Device = "LIGHT";
            Host.Execute("gps none");
            Host.Execute("signal VDHR.TotalDistance 5000");
            time.ResetKmForGPSErrorChecking();
            Host.Execute("signal VDHR.TotalDistance 5010");
            timerTick.Invoke(time, new object[] { null });
            Assert.Equal(0, errors);
            Host.Execute("signal VDHR.TotalDistance 5030");
            timerTick.Invoke(time, new object[] { null });
            Assert.Equal(1, errors);
        }
        finally
        {
            time.GPSErrorPresent -= onError;
            POTRMessageMap.Device = device;
        }
    }

    // ---- CAN grabber and DM1 ----

    [Fact]
    public void CANGrabber_DM1FramesRaiseDM1EventsWithTheirFaults()
    {
        List<DM1DataStruct> got = new List<DM1DataStruct>();
        CANGrabber.DM1EventHandler onDm1 = (s, e) => { lock (got) got.Add(e.DM1Data); };
        CANGrabber.Instance.DM1Event += onDm1;
        try
        {
            Assert.True(CANGrabber.Instance.Init(2, CANGrabber.ACTIVE_DRIVERS.FMS));
            Host.Execute("dm1 0x21 0x1234 3 5 0 0x20C 7 1 0");
            Host.Execute("dm1 0x22");
            Assert.True(WaitFor(() => { lock (got) return got.Count >= 2; }, 3000));
        }
        finally
        {
            CANGrabber.Instance.DM1Event -= onDm1;
            CANGrabber.Instance.Dispose();
        }
        DM1DataStruct two = got.First(d => d.ECU_ID == 0x21);
        Assert.Equal(new uint[] { 0x1234, 0x20C }, two.ErrorList.Select(f => f.DTC));
        Assert.Equal(new byte[] { 3, 7 }, two.ErrorList.Select(f => f.FMI));
        Assert.Equal(new byte[] { 5, 1 }, two.ErrorList.Select(f => f.OC));
        Assert.Empty(got.First(d => d.ECU_ID == 0x22).ErrorList);
    }

    [Fact]
    public void C3DateTime_TimeFromTheCC_WhenAllowed()
    {
        C3DateTime time = Time();
        Host.Execute("gps none");
        time.UnlinkTickCountToGPS();
        DateTime got = DateTime.MinValue;
        C3DateTime.ValidUTCTimeAvailableEventHandler onTime = (s, e) => got = e.UTCTime;
        time.ValidUTCTimeAvailable += onTime;
        time.AllowTimeSyncWithCC = true;
        try
        {
            Assert.True(time.GetSyncTimeFromCC());
            Assert.True(WaitFor(() => got != DateTime.MinValue, 30000));
        }
        finally
        {
            time.AllowTimeSyncWithCC = false;
            time.ValidUTCTimeAvailable -= onTime;
        }
        Assert.Equal(hDateTimeSource.CONV_CENTER, time.DateTimeSource);
        Assert.InRange((DateTime.UtcNow - got).TotalSeconds, -1, 30);
        Assert.InRange((DateTime.UtcNow - DateTime.FromFileTimeUtc(time.CurrentUTCTime)).TotalSeconds, -1, 30);
    }

    // ---- DM1: telediag (DM1Manager, DM1Data) and the assistance history (DM1Collector, DM1CollectionAndInfo) ----

    [Fact]
    public void DM1Manager_ChangedDM1_StampedSavedCopiedToUsbSentToCC_TakenBackAfterSuspend()
    {
        C3DateTime time = Time();
        Host.Execute("gps 45.0703 7.6869 6");
        Assert.True(WaitFor(() => time.CurrentUTCTime != 0 && time.ActualGPSPosition.Latitude == 45.0703, 8000));
        Directory.CreateDirectory("/TELEDIAG");
        bool hardDisk = Directory.Exists("/Hard Disk");
        Directory.CreateDirectory("/Hard Disk");
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Fenvilia\" + App)) { key.SetValue("RDMEnabled", "ON"); key.SetValue("RDMLogOnUSB", "ON"); }
        int saving = DiagnosticParameters.SavingTimerValue;
        DiagnosticParameters.SavingTimerValue = 100;
        List<DM1DataStruct> changes = new List<DM1DataStruct>();
        DM1ChangeEventHandler onChange = d => { lock (changes) changes.Add(d); };
        DM1Manager.DM1Change += onChange;
        try
        {
            DM1Manager.InitDM1Manager(App);
            Host.Execute("dm1 0x31 0x1234 3 5 0");
            string sent = null;
            Assert.True(WaitFor(() => (sent = ConvergenceCenter.Requests.LastOrDefault(r => r.Contains("<dm1 address=\"49\""))) != null, 30000));
            Assert.Contains("X-DstApp: cdr\n", sent);
            Assert.Matches("<dm1-set><dm1 address=\"49\" gmt=\"20\\d{12}\" x=\"45.0703\" y=\"7.6869\" gps=\"\\d\"><DTC><SPN>0x1234</SPN><FMI>0x3</FMI><OC>0x5</OC><CM>0x0</CM></DTC></dm1></dm1-set>", sent);
            Assert.True(WaitFor(() => File.Exists("/TELEDIAG/DM1Data.xml") && File.ReadAllText("/TELEDIAG/DM1Data.xml").Contains("<SPN>0x1234</SPN>"), 3000));
            Assert.Contains(Directory.GetFiles("/Hard Disk/_DM1Files", "LogDM1Data_*.xml"), f => File.ReadAllText(f).Contains("<SPN>0x1234</SPN>"));

            // Suspended and started again: the stored DM1 is taken back, so the same frame is no change; its end is.
            Host.Execute("power None ReadyToSuspend");
            Host.Execute("power KeyOn");
            File.WriteAllText("/TELEDIAG/DM1Data.xml", Regex.Replace(File.ReadAllText("/TELEDIAG/DM1Data.xml"), "gmt=\"\\d+\"", "gmt=\"20200101000000\""));
            DM1Manager.InitDM1Manager(App);
            Assert.Contains("gmt=\"20200101000000\"", DM1Data.GetSerializedXMLData(true)); // its own stamp, not the time of the start
            Host.Execute("dm1 0x31 0x1234 3 5 0");
            Host.Execute("dm1 0x31");
            Assert.True(WaitFor(() => { lock (changes) return changes.Count >= 2; }, 3000));
        }
        finally
        {
            DM1Manager.DM1Change -= onChange;
            DM1Manager.Enabled = false; // else the next valid time (another test) starts the telediag again
            DiagnosticParameters.SavingTimerValue = saving;
            if (Directory.Exists("/Hard Disk/_DM1Files")) Directory.Delete(hardDisk ? "/Hard Disk/_DM1Files" : "/Hard Disk", true);
        }
        Assert.Equal(2, changes.Count);
        Assert.Single(changes[0].ErrorList);
        Assert.Empty(changes[1].ErrorList);
    }

    [Fact]
    public void DM1Collector_HistoryOfAppearingAndEndingFaults_SavedTable_XmlAndPackedSms()
    {
        C3DateTime time = Time();
        Host.Execute("gps 45.0703 7.6869 6");
        Assert.True(WaitFor(() => time.CurrentUTCTime != 0 && time.ActualGPSPosition.Latitude == 45.0703, 8000));
        DM1Collector.Start(App);
        TestCan.Rewire();
        foreach (string signal in new[] { "VDHR.TotalDistance 12345.6", "EEC1.engine_speed 1500", "EEC1.percent_torque 40", "ENG_TEMP.eng_cool_temp 90", "ENG_TEMP.eng_oil_temp 100" })
            Host.Execute("signal " + signal);
        Assert.True(WaitFor(() => DM1Collector.IsGPSPresent && DM1Collector.OdometerAtLastGPSFix == 12345.6, 8000));
        string table = "/" + App + "/DM1Table.dmt", xml, sms;
        try
        {
            // Two faults, the second ends, then comes back as the first ends.
            Host.Execute("dm1 0x00 0x1234 3 5 0 0x20C 7 1 0");
            Host.Execute("dm1 0x00 0x1234 3 5 0");
            Host.Execute("dm1 0x00 0x20C 7 2 0");
            Assert.True(WaitFor(() => File.Exists(table) && File.ReadAllText(table).Contains("|0|4660|3|0|False|1|5|"), 3000));
            Assert.Contains("|0|524|7|0|True|2|2|", File.ReadAllText(table));
            Assert.Equal(2, DM1Collector.DM1Count);
            xml = DM1Collector.Dm1XMLStream("AssistanceRequest", "393331234567", "393339876543", 12346);
            sms = DM1Collector.Dm1SMSStream("AssistanceRequest", "393331234567", "393339876543", 12346);
            // The CAN falls silent with the key on: after three 3-s timeouts its subscribers hear of it.
            bool lost = false;
            CANTimeOutEventHandler h = () => lost = true;
            DM1Collector.CANTimeOut += h;
            for (int i = 0; i < 32; i++)
                Host.Execute("can 18FEF100 00");
            Assert.True(WaitFor(() => lost, 15000));
            DM1Collector.CANTimeOut -= h;
        }
        finally
        {
            DM1Collector.Stop();
            // Stop leaves the 30 s CAN check running, which would start the grabber again after the test.
            ((Timer)typeof(DM1Collector).GetField("CANConsistencyTimer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Dispose();
            CANGrabber.Instance.Dispose();
        }
        Assert.Contains("driverPhoneNumber=\"+393331234567\" fleetPhoneNumber=\"+393339876543\"", xml);
        Assert.Contains("<di ecuID=\"0\" stillActive=\"0\"", xml);
        Assert.Matches("<di ecuID=\"0\" stillActive=\"1\" timeAtLastOccurrence=\"20\\d{12}\" occurrenceCount=\"2\" odometerAtLastOccurrence=\"12345.6\"><DTC><SPN>524</SPN><FMI>7</FMI><OC>2</OC><CM>0</CM></DTC><VehicleParams>"
            + "<VehicleParam Param=\"EngineSpeed\" Unit=\"rpm\">1500</VehicleParam><VehicleParam Param=\"EngineTorque\" Unit=\"percent\">40</VehicleParam>"
            + "<VehicleParam Param=\"EngineCoolantTemperature\" Unit=\"DegC\">90</VehicleParam><VehicleParam Param=\"EngineOilTemperature\" Unit=\"DegC\">100</VehicleParam></VehicleParams></di>", xml);
        // acas0, 1 = assistance request, position, language and fix time, odometer at fix, two phones, odometer, then the
        // DM1s bit-packed, the still active one first: ECU, SPN(19) FMI(5), active(1) occurrences(16) OC(7).
        Assert.StartsWith("acas01", sms);
        byte[] position = Convert.FromBase64String(sms.Substring(6, 11) + "=");
        Array.Reverse(position);
        Assert.Equal((450703L << 32) + 76869, BitConverter.ToInt64(position, 0));
        string rest = sms.Substring(6 + 11 + 6 + 4 + 9 + 9);
        Assert.Equal(Convert.ToBase64String(new byte[] { 0, 0x30, 0x3A }), rest.Substring(0, 4));
        byte[] dm1 = Convert.FromBase64String(rest.Substring(4) + new string('=', (4 - rest.Length % 4) % 4));
        Assert.Equal(0, dm1[0]);
        Assert.Equal(524u, (uint)(dm1[1] << 11 | dm1[2] << 3 | dm1[3] >> 5));
        Assert.Equal(7, dm1[3] & 31);
        Assert.Equal(128, dm1[4] & 128);
        Assert.Equal(2, (dm1[4] & 127) << 9 | dm1[5] << 1 | dm1[6] >> 7);
        Assert.Equal(2, dm1[6] & 127);
    }
}
