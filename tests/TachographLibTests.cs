// Tachograph library (001 UDS client, 019 UDS model, 007 Tachograph, 004 data-center client) over the VU stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Fenvilia.DataCenter;
using Fenvilia.DiagnosticsUtilities;
using Fenvilia.DTCO;
using Fenvilia.Transport;
using Fenvilia.UDS;
using Microsoft.Automotive;
using Microsoft.Win32;
using Xunit;

namespace TachographLibTests
{
    public class TachographLibTests : IDisposable
    {
        static readonly byte[] Atr = { 0x3B, 0xFF, 0x94, 0x00 };
        static readonly DateTime Day = new DateTime(2024, 3, 1);
        readonly string _vu = Path.Combine(Path.GetTempPath(), "vu-" + Guid.NewGuid().ToString("N"));

        public TachographLibTests()
        {
            // The library's settings next to the program, as the unit installs them
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tachograph", "Tachograph.config"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App.config"), true);
            // The VU's sections: Overview 2 full blocks + 98 bytes, TechnicalData exactly 2 blocks, one day of activities
            GC.KeepAlive(VehicleUnit.Instance); // the VU is on the bus before the first diagnostic client
            Directory.CreateDirectory(_vu);
            File.WriteAllBytes(Path.Combine(_vu, "Overview.dat"), Bytes(600, 1));
            File.WriteAllBytes(Path.Combine(_vu, "TechnicalData.dat"), Bytes(502, 2));
            File.WriteAllBytes(Path.Combine(_vu, "Activities_2024-03-01.dat"), Bytes(100, 3));
            Host.Execute("vu data " + _vu);
            Host.Execute("power KeyOn_EngineNotRunning");
        }

        public void Dispose()
        {
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App.config"));
            Directory.Delete(_vu, true);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Fenvilia\TachoApplication", false);
        }

        static byte[] Bytes(int n, int seed) { return Enumerable.Range(0, n).Select(i => (byte)(i * 7 + seed)).ToArray(); }

        static Ecu157653 NewEcu()
        {
            CanC3DiagnosticsClient client = new CanC3DiagnosticsClient(new CanC3DiagnosticsEndPoint(0xF1, 1));
            client.Connect(new CanC3DiagnosticsEndPoint(0xEE, 1));
            return new Ecu157653(client);
        }

        static DownloadRequestList Drl()
        {
            return new DownloadRequestList { Overview = true, TechnicalData = true,
                CalendarDayActivities = new[] { new CalendarDay { _DataInputType = DataInputType.Specific, _CalendarDateTime = Day } } };
        }

        // TachographApplication's authentication: Begin, steps relayed until Y2, then the request list
        static List<AuthenticationStatus> Authenticate(Tachograph t, DownloadRequestList drl)
        {
            List<AuthenticationStatus> seen = new List<AuthenticationStatus>();
            AuthenticationStepInfo step = t.BeginAuthentication(new CardAnswerToReset { atr = Atr });
            seen.Add(step.status);
            while (step.status == AuthenticationStepResult.Y1)
            {
                step = t.AuthenticationStep(step);
                seen.Add(step.status);
                if (step.status == AuthenticationStepResult.Y1)
                    step.requiredAuthenticationData = new byte[] { 0x90, 0x00 }; // the card's reply through the data center
            }
            step = t.CompleteAuthentication(drl);
            seen.Add(step.status);
            return seen;
        }

        static DownloadInfo Download(Tachograph t)
        {
            DownloadInfo info = null;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                Assert.True(t.DataDownload(o => { info = (DownloadInfo)o; done.Set(); }));
                Assert.True(done.WaitOne(20000));
            }
            return info;
        }

        // ---- UDS client (001/019) over the VU stand-in

        [Fact]
        public void UdsServicesReachTheVehicleUnit()
        {
            Ecu157653 ecu = NewEcu();
            DiagnosticSessionControl_157653_Response session = (DiagnosticSessionControl_157653_Response)ecu.diagnosticAndCommunicationManagement.DiagnosticSessionControl(0x7E);
            Assert.Equal(0x7Eu, session.diagnosticSessionType);
            Assert.Equal(50, session.P2);

            RoutineControlResponseData ready = ecu.remoteActivationOfRoutine.RoutineControl(RoutineControlTypeEnum.startRoutine, 0x180, new byte[] { 0x01, 0x3B })[0];
            Assert.Equal(RoutineControlTypeEnum.StartRoutine, ready.routineControlType);
            Assert.Equal(0x180u, ready.routineId);
            Assert.Equal(new byte[] { 0x02 }, ready.routineStatusRecord);

            Assert.Equal(0xFF, ecu.uploadDownload.RequestUpload(0, 4, new byte[4], 4, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF })[0].maxNumberOfBlockLength[0]);
            TransferDataResponseData block = ecu.uploadDownload.TransferData(1, new byte[] { 0x00, (byte)TransferDataType.Overview })[0];
            Assert.Equal(1u, block.blockSequenceCounter);
            Assert.Equal(253, block.transferResponseParameterRecord.Length);
            Assert.Equal(Bytes(251, 1), block.transferResponseParameterRecord.Skip(2).ToArray());
            Assert.Equal(0x00, ecu.uploadDownload.RequestTransferExit(new byte[1])[0].transferResponseParameterRecord[0]);
        }

        [Fact]
        public void ServicesBuiltOnTheTransportAloneReachTheVehicleUnit()
        {
            CanC3DiagnosticsClient client = new CanC3DiagnosticsClient(new CanC3DiagnosticsEndPoint(0xF1, 1));
            client.Connect(new CanC3DiagnosticsEndPoint(0xEE, 1));
            Assert.Equal(0x7Eu, new DiagnosticAndCommunicationManagement_157653(client).DiagnosticSessionControl(0x7E).diagnosticSessionType);
            Assert.Equal(0x180u, new RemoteActivationOfRoutine_157653(client).RoutineControl(RoutineControlTypeEnum.startRoutine, 0x180, new byte[] { 0x01, 0x3B })[0].routineId);
            Assert.Equal(0xFF, new UploadDownload_157653(client).RequestUpload(0, 4, new byte[4], 4, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF })[0].maxNumberOfBlockLength[0]);
            // The VU has no DID or DTC service: its refusal is the answer
            Assert.Throws<serviceNotSupportedException>(() => new DataTransmission_157653(client).ReadDataByIdentifier(new uint[] { 0xF190 }));
            Assert.Throws<serviceNotSupportedException>(() => new StoredDataTransmission_157653(client).ReadDTCInformation(ReadDTCInformationSubFunctionEnum.reportDTCByStatusMask, new DTCStatusMask { value = 0x08 }));
        }

        [Fact]
        public void NegativeResponseRaisesItsTypedException()
        {
            Ecu157653 ecu = NewEcu();
            Host.Execute("vu nrc 31 31");
            Assert.Throws<requestOutOfRangeException>(() => ecu.remoteActivationOfRoutine.RoutineControl(RoutineControlTypeEnum.startRoutine, 0x180, new byte[] { 0x09 }));
            // conditionsNotCorrect on TransferData is not retried
            Host.Execute("vu nrc 36 22");
            Assert.Throws<conditionsNotCorrectException>(() => ecu.uploadDownload.TransferData(1, new byte[] { 0x00, 0x01 }));
            Assert.Equal(253, ecu.uploadDownload.TransferData(1, new byte[] { 0x00, 0x01 })[0].transferResponseParameterRecord.Length);
        }

        [Fact]
        public void BusyIsRetriedUpToMaxRetryUnlessItIsToBeThrown()
        {
            Ecu157653 ecu = NewEcu();
            Host.Execute("vu nrc 10 21 2");
            Assert.Equal(0x7Eu, ecu.diagnosticAndCommunicationManagement.DiagnosticSessionControl(0x7E).diagnosticSessionType);
            Host.Execute("vu nrc 10 21 3"); // MaxRetry 2: the third busy answer aborts
            Assert.Throws<NoUdsResponseForRequest>(() => ecu.diagnosticAndCommunicationManagement.DiagnosticSessionControl(0x7E));
            ecu.ThrowExceptionIfErrorsOccurred(new UDSErrors { Busy = true });
            Host.Execute("vu nrc 10 21");
            Assert.Throws<busyRepeatRequestException>(() => ecu.diagnosticAndCommunicationManagement.DiagnosticSessionControl(0x7E));
        }

        // ---- Tachograph (007)

        [Fact]
        public void RemoteAuthenticationRunsToAccessGranted()
        {
            Tachograph t = new Tachograph();
            Assert.Equal(new List<AuthenticationStatus> { AuthenticationStepResult.Y1, AuthenticationStepResult.Y1, AuthenticationStepResult.Y1, AuthenticationStepResult.Y2, AuthenticationStepResult.Y0 },
                         Authenticate(t, Drl()));
            Assert.False(t.AuthenticationInProgress);
        }

        [Fact]
        public void RejectedAuthenticationStepClosesTheAuthentication()
        {
            Tachograph t = new Tachograph();
            t.BeginAuthentication(new CardAnswerToReset { atr = Atr });
            Host.Execute("vu nrc 31 24");
            Assert.Throws<RequestSequenceError>(() => t.AuthenticationStep(new AuthenticationStepInfo { status = AuthenticationStatus.AuthenticationProceed }));
            Assert.False(t.AuthenticationInProgress);
            // the VU's remote authentication was closed: a step now is out of sequence again
            Assert.Throws<requestSequenceErrorException>(() => NewEcu().remoteActivationOfRoutine.RoutineControl(RoutineControlTypeEnum.startRoutine, 0x180, new byte[] { 0x03 }));
        }

        [Fact]
        public void DataDownloadFetchesTheRequestedSections()
        {
            Tachograph t = new Tachograph();
            try
            {
                Authenticate(t, Drl());
                Assert.True(t.RequestUpload(o => { }));
                DownloadInfo info = Download(t);
                Assert.Equal(DownloadResponse.Ok, info.status);
                Assert.Equal(new List<TransferDataType> { TransferDataType.Overview, TransferDataType.TechnicalData, TransferDataType.Activities }, info.data.Select(d => d.type).ToList());
                Assert.Equal(File.ReadAllBytes(Path.Combine(_vu, "Overview.dat")), info.data[0].rawData);
                Assert.Equal(File.ReadAllBytes(Path.Combine(_vu, "TechnicalData.dat")), info.data[1].rawData);
                Assert.Equal(File.ReadAllBytes(Path.Combine(_vu, "Activities_2024-03-01.dat")), info.data[2].rawData);
                t.RequestTransferExit();
            }
            finally { t.deleteStatus(); }
        }

        [Fact]
        public void DataDownloadResumesAfterAnInterruption()
        {
            Tachograph t = new Tachograph();
            try
            {
                Authenticate(t, Drl());
                Host.Execute("vu nrc 36 22 1 2"); // the third block is refused
                DownloadInfo failed = Download(t);
                Assert.Equal(DownloadResponse.DownloadFailed, failed.status);
                Assert.Empty(failed.data);

                DownloadInfo info = Download(t); // goes on from the saved counters
                Assert.Equal(DownloadResponse.DownloadCompleted, info.status);
                Assert.Equal(File.ReadAllBytes(Path.Combine(_vu, "Overview.dat")), info.data[0].rawData);
                Assert.Equal(3, info.data.Count);
            }
            finally { t.deleteStatus(); }
        }

        // ---- Patch protocol (004)

        static readonly byte[] Sid = Enumerable.Range(0x10, 16).Select(i => (byte)i).ToArray();

        static byte[] Fragment(int pid, int seq, int flagsAndCommand, params byte[] data)
        {
            List<byte> b = new List<byte> { (byte)(pid << 4 | seq) };
            b.AddRange(Sid);
            b.Add((byte)flagsAndCommand);
            b.AddRange(data);
            b.Add(Utils.calculateChecksum(b.ToArray()));
            return b.ToArray();
        }

        [Fact]
        public void PatchMessageAndSmsEncodeAndDecodeWithChecksum()
        {
            PatchMessage m = new PatchMessage { Pid = 0, SequenceNumber = 3, Session = Sid, Command = RDTCOCmdEnum.Key, Data = new byte[] { 0xA1, 0xB2 } };
            m.CreateRawMessageData();
            byte[] raw = m.RawMessageData;
            Assert.Equal(new byte[] { 0x03 }.Concat(Sid).Concat(new byte[] { 0x02, 0xA1, 0xB2 }).ToArray(), raw.Take(raw.Length - 1).ToArray());
            Assert.Equal(raw.Take(raw.Length - 1).Aggregate((byte)0, (x, y) => (byte)(x ^ y)), m.Checksum);
            Assert.True(((PatchMessage)m.Clone()).IsChecksumCorrect());

            PatchSms sms = new PatchSms(raw);
            Assert.Equal(RDTCOCmdEnum.KeyR, sms.Command);
            Assert.Equal(3, sms.SequenceNumber);
            Assert.Equal(Sid, sms.Session);
            Assert.Equal(new byte[] { 0xA1, 0xB2 }, sms.Data);
            Assert.True(sms.IsChecksumValid());
            raw[18] ^= 0xFF;
            Assert.False(new PatchSms(raw).IsChecksumValid());

            m.CreateRawMessageData(false);
            Assert.False(m.IsChecksumCorrect());
        }

        [Fact]
        public void SmsManagerReassemblesFragmentsAndRaisesItsEvents()
        {
            SmsManager sms = new SmsManager("T1", "DC");
            List<string> events = new List<string>();
            PatchMessage msg = null;
            sms.ActivationEvent += delegate { events.Add("active"); };
            sms.DeactivationEvent += delegate { events.Add("inactive"); };
            sms.PatchMessageAvailable += (s, e) => { events.Add("patch"); msg = e.Msg; };

            Host.Execute("sms +390000 T1DC0ACTIVE_YES");
            Host.Execute("sms +390000 T1DC0" + Convert.ToBase64String(Fragment(1, 4, 0x40 | 0x02, 1, 2)));
            Host.Execute("sms +390000 T1DC0" + Convert.ToBase64String(Fragment(1, 6, 0x02, 5)));
            Assert.Equal(new[] { "active" }, events);
            Host.Execute("sms +390000 T1DC0" + Convert.ToBase64String(Fragment(1, 5, 0x80 | 0x02, 3, 4)));
            Host.Execute("sms +390000 T1DC0ACTIVE_NO");

            Assert.Equal(new[] { "active", "patch", "inactive" }, events);
            Assert.True(sms.ActivationFlag && sms.DeactivationFlag);
            Assert.Equal(RDTCOCmdEnum.Key, msg.Command);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, msg.Data);
            Assert.Equal(3, msg.NumberOfFragments);
            Assert.True(msg.IsChecksumCorrect());
        }

        [Fact]
        public void SmsWithWrongChecksumRaisesWrongChecksumEvent()
        {
            SmsManager sms = new SmsManager("T2", "DC");
            ClearEventArgs clear = null;
            PatchMessage msg = null;
            sms.WrongChecksumEvent += (s, e) => clear = e;
            sms.PatchMessageAvailable += (s, e) => msg = e.Msg;
            byte[] bad = Fragment(0, 7, 0x07, 0x10);
            bad[bad.Length - 1] ^= 0x55;
            Host.Execute("sms +390000 T2DC0" + Convert.ToBase64String(bad));

            Assert.Equal((byte)ClearReasonCodeEnum.WrongChecksum, clear.ReasonCode);
            Assert.Equal(7, clear.SequenceNumber);
            Assert.Equal(Sid, clear.SessionId);
            Assert.False(msg.IsChecksumCorrect());
        }

        static PatchMessage Mt(RDTCOCmdEnum command, int seq, int fragments)
        {
            return new PatchMessage { Command = command, SequenceNumber = (byte)seq, NumberOfFragments = (byte)fragments, Session = Sid, Direction = RDTCOMsgDirection.MT };
        }

        [Fact]
        public void SessionSequenceNumbersFollowTheMessagesAndPersist()
        {
            Session s = new Session();
            Assert.True(s.StartNewSession(Sid));
            Assert.True(s.CheckSequence(Mt(RDTCOCmdEnum.Key, 1, 1)));
            Assert.False(s.CheckSequence(Mt(RDTCOCmdEnum.Key, 1, 1)));
            Assert.True(s.CheckSequence(Mt(RDTCOCmdEnum.AuthenticatedConfirm, 0, 1)));
            Assert.Equal(1, s.GetNextSequence(Mt(RDTCOCmdEnum.SigV, 0, 0)));
            Assert.Equal(1, s.GetNextSequence(Mt(RDTCOCmdEnum.ResultDownload, 0, 0)));

            Registry.LocalMachine.OpenSubKey(@"Software\Fenvilia\TachoApplication", true).SetValue("RxSeq", "14");
            Session restored = new Session();
            Assert.Equal(Sid, restored.LoadSavedSessionId());
            Assert.Equal(14, restored.GetNextSequence(Mt(RDTCOCmdEnum.SigV, 0, 0)));
            Assert.Equal(1, restored.GetNextSequence(Mt(RDTCOCmdEnum.ResultDownload, 0, 0)));
            // a 3-fragment Key.R from 15 wraps the 4-bit sequence to 1
            restored.StartNewSession(Sid, false);
            Assert.True(restored.CheckSequence(Mt(RDTCOCmdEnum.Key, 15, 3)));
            Assert.Equal(1, restored.GetNextSequence(Mt(RDTCOCmdEnum.SigV, 0, 0)));
            Assert.Equal("1", Registry.LocalMachine.OpenSubKey(@"Software\Fenvilia\TachoApplication").GetValue("RxSeq"));
        }

        [Fact]
        public void DataCenterClientPostsTheDownloadWithItsHeadersAndPassword()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string uri = "http://127.0.0.1:" + port + "/rdtco/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(uri);
            listener.Start();

            Session session = new Session();
            session.StartNewSession(Sid);
            DataCenterClient client = new DataCenterClient("NULL", uri, "SRCAPP", "DSTAPP", 1000, 5000, 0, 0);
            byte[] body = null;
            System.Collections.Specialized.NameValueCollection headers = null;
            bool sent = false;
            Thread dataCenter = new Thread(() =>
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch (HttpListenerException) { return; }
                headers = c.Request.Headers;
                using (MemoryStream ms = new MemoryStream()) { c.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
                c.Response.AddHeader("X-Status", "200 OK");
                c.Response.ContentLength64 = 0;
                c.Response.Close();
                // its Download.C comes back by SMS, as TachographApplication hands it over
                session.AddToHistory(Mt(RDTCOCmdEnum.DataDownload, 0, 1));
                while (!Volatile.Read(ref sent)) { client.SignalMTDataReceived(); Thread.Sleep(10); }
            });
            dataCenter.Start();
            try
            {
                client.SendDownloadedData(session, new DownloadInfo { status = DownloadResponse.Ok, data = new List<DownloadData> {
                    new DownloadData { type = TransferDataType.Overview, rawData = new byte[] { 1, 2, 3 } },
                    new DownloadData { type = TransferDataType.Activities, rawData = new byte[] { 4 } } } });
            }
            finally { Volatile.Write(ref sent, true); listener.Stop(); dataCenter.Join(); }

            byte[] expected = new byte[] { 0x00 }.Concat(Sid).Concat(new byte[] { 0x05, 0xFE, 2, 1, 3, 0, 0, 0, 1, 2, 3, 2, 1, 0, 0, 0, 4 }).ToArray();
            Assert.Equal(expected.Concat(new[] { Utils.calculateChecksum(expected) }), body);
            Assert.Equal("SRCAPP", headers["X-SrcApp"]);
            Assert.Equal("DSTAPP", headers["X-DstApp"]);
            Assert.Equal("1.0", headers["X-VersionID"]);
            Assert.Equal("SYNC", headers["X-DeviceCallMode"]);
            Assert.False(string.IsNullOrEmpty(headers["X-IMSI"]));
            string auth = Encoding.ASCII.GetString(Convert.FromBase64String(headers["Authorization"].Substring("Basic ".Length)));
            // the unit's id and its device password (the device settings, through dps)
            Assert.Equal((Environment.GetEnvironmentVariable("DEVICE_ID") ?? "0000000001") + ":" + (Environment.GetEnvironmentVariable("DEVICE_PASSWORD") ?? "000102030405060708090A0B0C0D0E0F").ToUpperInvariant(), auth);
        }
    }
}
