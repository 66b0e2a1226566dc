// Stand-in for the CAN C3 diagnostic transport (ISO 15765 client, socket, stream) and the tachograph vehicle unit (VU) on it.
// The VU answers the UDS services Tachograph uses; TransferData blocks come from <folder>/<section>.dat.
// Console: `vu data <folder>` (default: $VU_DATA), `vu nrc <sid> <code> [times] [after]` (hex sid/code: the next
// `times` requests of that service, after `after` positive answers, get the negative response 7F <sid> <code>).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Automotive;

namespace Fenvilia.Transport
{
    public class CanC3DiagnosticsEndPoint : IndependentTransportsEndPoint
    {
        public CanC3DiagnosticsEndPoint(int address, int port) : base(address, port, IndependentTransportsAddressFamily.Can) { }
    }

    public class CanC3DiagnosticsClient : IndependentTransportsClient
    {
        public CanC3DiagnosticsClient(CanC3DiagnosticsEndPoint local) : base(local)
        {
            Client = new CanC3DiagnosticsSocket();
            ResponsePendingTimeout = 5000;
        }

        public override void Close() { Dispose(); }

        public override void Connect(int address, int port) { Connect(new CanC3DiagnosticsEndPoint(address, port)); }

        public override IndependentTransportsStream GetStream() { return new CanC3DiagnosticsStream((CanC3DiagnosticsSocket)Client); }
    }

    /// <summary>The ISO-TP link to the VU: each request is answered by the VU into a queue the reader waits on.</summary>
    public class CanC3DiagnosticsSocket : IndependentTransportsSocket
    {
        readonly Queue<byte[]> _responses = new Queue<byte[]>();
        readonly VehicleUnit _vu = VehicleUnit.Instance;
        int _receiveTimeout = 2000;
        TesterPresent _testerPresent;
        bool _testerPresentOn;

        public override int ReceiveTimeout { get { return _receiveTimeout; } set { _receiveTimeout = value; } }

        public override void Connect(IndependentTransportsEndPoint remoteEP) { remoteEndPoint = remoteEP; isConnected = true; }

        public override void Close() { isConnected = false; }

        public override void StartTesterPresent(TesterPresent testerPresent) { _testerPresent = testerPresent; _testerPresentOn = true; }

        public override void StopTesterPresent() { _testerPresentOn = false; }

        public override bool GetTesterPresentState(out TesterPresent testerPresent) { testerPresent = _testerPresent; return _testerPresentOn; }

        public override int SendWithTimestamp(byte[] buffer, int offset, int size, out long timestamp)
        {
            byte[] request = new byte[size];
            Array.Copy(buffer, offset, request, 0, size);
            byte[] response = _vu.Answer(request);
            lock (_responses)
            {
                if (response != null) _responses.Enqueue(response);
                Monitor.PulseAll(_responses);
            }
            timestamp = DateTime.Now.Ticks;
            return size;
        }

        public override int ReceiveWithTimestamp(byte[] buffer, int offset, int size, out long timestamp)
        {
            byte[] response;
            lock (_responses)
            {
                DateTime end = DateTime.Now.AddMilliseconds(_receiveTimeout);
                while (_responses.Count == 0)
                {
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    if (left <= 0 || !Monitor.Wait(_responses, left)) throw new SocketException(10060);
                }
                response = _responses.Dequeue();
            }
            Array.Copy(response, 0, buffer, offset, Math.Min(size, response.Length));
            timestamp = DateTime.Now.Ticks;
            return Math.Min(size, response.Length);
        }

        // Socket calls the diagnostic client never makes
        public override IAsyncResult BeginReceive(byte[] b, int o, int s, AsyncCallback c, object st) { throw new NotSupportedException(); }
        public override IAsyncResult BeginReceiveFrom(byte[] b, int o, int s, AsyncCallback c, object st) { throw new NotSupportedException(); }
        public override IAsyncResult BeginSend(byte[] b, int o, int s, AsyncCallback c, object st) { throw new NotSupportedException(); }
        public override void Bind(IndependentTransportsEndPoint localEP) { localEndPoint = localEP; }
        public override int EndReceive(IAsyncResult r) { throw new NotSupportedException(); }
        public override int EndReceiveFrom(IAsyncResult r) { throw new NotSupportedException(); }
        public override int EndSend(IAsyncResult r) { throw new NotSupportedException(); }
        public override int ReceiveFrom(byte[] b, out IndependentTransportsEndPoint ep) { throw new NotSupportedException(); }
        public override int ReceiveFrom(byte[] b, int s, out IndependentTransportsEndPoint ep) { throw new NotSupportedException(); }
        public override int ReceiveFrom(byte[] b, int o, int s, out IndependentTransportsEndPoint ep) { throw new NotSupportedException(); }
        public override int ReceiveFromWithTimestamp(byte[] b, int o, int s, out IndependentTransportsEndPoint ep, out long t) { throw new NotSupportedException(); }
        public override void Shutdown(SocketShutdown how) { }
    }

    public class CanC3DiagnosticsStream : IndependentTransportsStream
    {
        readonly CanC3DiagnosticsSocket _socket;

        public CanC3DiagnosticsStream(CanC3DiagnosticsSocket socket) : base(socket) { _socket = socket; }

        public override void Write(byte[] buffer, int offset, int size) { long t; _socket.SendWithTimestamp(buffer, offset, size, out t); }
        public override void WriteWithTimestamp(byte[] buffer, int offset, int size, out long timestamp) { _socket.SendWithTimestamp(buffer, offset, size, out timestamp); }
        public override int Read(byte[] buffer, int offset, int size) { long t; return _socket.ReceiveWithTimestamp(buffer, offset, size, out t); }
        public override int ReadWithTimestamp(byte[] buffer, int offset, int size, out long timestamp) { return _socket.ReceiveWithTimestamp(buffer, offset, size, out timestamp); }
        public override void Close() { }
        public override void Flush() { }

        // Stream calls the diagnostic client never makes
        public override IAsyncResult BeginRead(byte[] b, int o, int s, AsyncCallback c, object st) { throw new NotSupportedException(); }
        public override IAsyncResult BeginWrite(byte[] b, int o, int s, AsyncCallback c, object st) { throw new NotSupportedException(); }
        public override int EndRead(IAsyncResult r) { throw new NotSupportedException(); }
        public override void EndWrite(IAsyncResult r) { throw new NotSupportedException(); }
        public override int ReadByte() { throw new NotSupportedException(); }
        public override void WriteByte(byte value) { throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }

    /// <summary>The simulated tachograph VU: sessions, remote authentication (routine 0x0180), upload of the sections.</summary>
    public class VehicleUnit
    {
        public static readonly VehicleUnit Instance = new VehicleUnit();

        static readonly string[] Sections = { null, "Overview", "Activities", "EventsAndFaults", "DetailedSpeed", "TechnicalData", "Card" };
        const int BlockSize = 251;

        class Fault { public byte Code; public int Times, After; }

        readonly Dictionary<byte, Fault> _faults = new Dictionary<byte, Fault>();
        string _folder = Environment.GetEnvironmentVariable("VU_DATA");
        int _authSteps = -1;  // -1: no remote authentication open; else the CompanyCardToVUData steps answered

        VehicleUnit() { Host.Register("vu", Command); }

        void Command(string[] args)
        {
            lock (this)
            {
                if (args[0] == "data") _folder = args[1];
                else if (args[0] == "nrc")
                    _faults[Convert.ToByte(args[1], 16)] = new Fault { Code = Convert.ToByte(args[2], 16),
                        Times = args.Length > 3 ? int.Parse(args[3]) : 1, After = args.Length > 4 ? int.Parse(args[4]) : 0 };
            }
        }

        /// <summary>The VU's answer to one request; null when the request asks for no answer.</summary>
        public byte[] Answer(byte[] q)
        {
            lock (this)
            {
                Fault f;
                if (_faults.TryGetValue(q[0], out f) && f.After-- <= 0)
                {
                    if (--f.Times <= 0) _faults.Remove(q[0]);
                    return Negative(q, f.Code);
                }
                switch (q[0])
                {
                    case 0x10: // DiagnosticSessionControl: default or remote session, with P2 = 50 ms and P2* = 5000 ms
                        if (q[1] != 0x01 && q[1] != 0x7E) return Negative(q, 0x12);
                        return new byte[] { 0x50, q[1], 0x00, 0x32, 0x01, 0xF4 };
                    case 0x3E: // TesterPresent
                        return (q[1] & 0x80) != 0 ? null : new byte[] { 0x7E, q[1] };
                    case 0x31: // RoutineControl
                        return Routine(q);
                    case 0x35: // RequestUpload: maxNumberOfBlockLength 0xFF
                        return new byte[] { 0x75, 0x10, 0xFF };
                    case 0x36: // TransferData
                        return Transfer(q);
                    case 0x37: // RequestTransferExit
                        return new byte[] { 0x77, 0x00 };
                }
                return Negative(q, 0x11);
            }
        }

        byte[] Routine(byte[] q)
        {
            if (q.Length < 5 || q[1] != 0x01 || q[2] != 0x01 || q[3] != 0x80) return Negative(q, 0x31);
            byte[] status;
            switch (q[4])
            {
                case 0x01: // RemoteCompanyCardReady(ATR) -> VUReady
                    _authSteps = 0;
                    status = new byte[] { 0x02 };
                    break;
                case 0x03: // CompanyCardToVUData -> VUToCompanyCardData (a GET CHALLENGE for the card) twice, then RemoteAuthenticationSucceeded
                    if (_authSteps < 0) return Negative(q, 0x24);
                    status = _authSteps++ < 2 ? new byte[] { 0x04, 0x00, 0x84, 0x00, 0x00, 0x08 } : new byte[] { 0x06 };
                    break;
                case 0x07: // RemoteDownloadDataRequest -> RemoteDownloadAccessGranted
                    if (_authSteps < 0) return Negative(q, 0x24);
                    status = new byte[] { 0x08 };
                    break;
                case 0x09: // CloseRemoteAuthentication -> RemoteAuthenticationClosed
                    _authSteps = -1;
                    status = new byte[] { 0x0A };
                    break;
                default:
                    return Negative(q, 0x31);
            }
            byte[] r = new byte[4 + status.Length];
            r[0] = 0x71; r[1] = q[1]; r[2] = q[2]; r[3] = q[3];
            status.CopyTo(r, 4);
            return r;
        }

        // 36 bsc wac type [yyyy-mm-dd as unix time BE | card]: block (wac * 256 + bsc - 1) of the section, 251 bytes a block
        byte[] Transfer(byte[] q)
        {
            if (q.Length < 4 || q[3] == 0 || q[3] >= Sections.Length || _folder == null) return Negative(q, 0x31);
            string name = Sections[q[3]];
            if (q[3] == 2 && q.Length >= 8)
                name += "_" + new DateTime(1970, 1, 1).AddSeconds((uint)(q[4] << 24 | q[5] << 16 | q[6] << 8 | q[7])).ToString("yyyy-MM-dd");
            else if (q[3] == 6 && q.Length >= 5)
                name += q[4];
            string path = Path.Combine(_folder, name + ".dat");
            if (!File.Exists(path)) return Negative(q, 0x31);
            byte[] data = File.ReadAllBytes(path);
            int offset = (q[2] * 256 + q[1] - 1) * BlockSize;
            int length = Math.Max(0, Math.Min(BlockSize, data.Length - offset));
            byte[] r = new byte[4 + length];
            r[0] = 0x76; r[1] = q[1]; r[2] = q[2]; r[3] = q[3];
            if (length > 0) Array.Copy(data, offset, r, 4, length);
            return r;
        }

        static byte[] Negative(byte[] q, byte code) { return new byte[] { 0x7F, q[0], code }; }
    }
}
