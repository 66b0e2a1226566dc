// Stand-in for the tachograph data center (RDTCO "Patch" protocol): receives the unit's HTTP POSTs of Patch messages on
// 127.0.0.1 ("dc=<port>[,<request list hex>[,<first day>,<last day>]]", default 8090, request 09 = Overview + TechnicalData,
// days yyyy-MM-dd), prints each decoded, answers "X-Status: 200 OK". It decides nothing: after each message it prints, as
// "dc: next <name>: sms <from> <text>", the SMS the data center could send next (built with the project's PatchMessage),
// for the user to give to the unit's console: ACTIVE_YES/ACTIVE_NO, Call.R (new session, request list, ATR), Key.R (card
// data) after a Key.C, Authenticated.C after Authenticated.I, Download.C after Download.I, Clear.C after Clear.I, Clear.R.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Fenvilia.DataCenter;
using Fenvilia.DTCO;

namespace Servers
{
    public class DataCenter : IServer
    {
        public const int DefaultPort = 8090;
        /// <summary>The SMS's start: the unit's short name (X-SrcAppShort), the data center's (X-DstAppShort), mode 0.</summary>
        public const string SmsPrefix = "RDDC0";
        public const string SmsFrom = "+390000000001";
        static readonly string[] Names = { "Call.R", "Call.C/Key.C", "Key.R", "Authenticated.I", "Authenticated.C", "Download.I", "Download.C", "Clear.I", "Clear.C", "Clear.I_bis" };
        static readonly Random _random = new Random();
        static readonly object _lock = new object();
        static readonly Dictionary<string, string> _next = new Dictionary<string, string>();
        static readonly List<PatchMessage> _received = new List<PatchMessage>();
        static DataCenter _running;
        static byte[] _session;
        static int _rx;            // the unit's receive sequence, as its messages show it
        static int _keyCs;         // Key.C received in this session
        static bool _keyTaken;     // the unit went on after its last Key.C: the Key.R was taken
        static byte _request = 0x09;
        static DateTime? _firstDay, _lastDay;
        HttpListener _listener;

        public string Word { get { return "dc"; } }

        /// <summary>The SMS text composed last under that name (e.g. "Key.R"), null if none.</summary>
        public static string Next(string name) { lock (_lock) { string s; return _next.TryGetValue(name, out s) ? s : null; } }

        /// <summary>Every Patch message received so far.</summary>
        public static PatchMessage[] Received { get { lock (_lock) return _received.ToArray(); } }

        public void Start(string options)
        {
            string[] parts = (options ?? "").Split(',');
            int port = parts[0].Length == 0 ? DefaultPort : int.Parse(parts[0]);
            if (parts.Length > 1) _request = Convert.ToByte(parts[1], 16);
            if (parts.Length > 3)
            {
                _firstDay = DateTime.ParseExact(parts[2], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                _lastDay = DateTime.ParseExact(parts[3], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Console.WriteLine("dc: listening on http://127.0.0.1:" + port + "/");
            lock (_lock)
            {
                Compose("ACTIVE_YES", SmsPrefix + "ACTIVE_YES");
                Compose("ACTIVE_NO", SmsPrefix + "ACTIVE_NO");
                NewSession();
            }
            Program.Serve(_listener, "dc", Answer);
        }

        /// <summary>Starts the data center on its default port once per process (for in-process use, e.g. tests).</summary>
        public static void EnsureRunning()
        {
            lock (_lock)
            {
                if (_running != null) return;
                _running = new DataCenter();
            }
            _running.Start(null);
        }

        static void Answer(HttpListenerContext context)
        {
            byte[] body;
            using (MemoryStream ms = new MemoryStream()) { context.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
            Console.WriteLine("dc: POST " + context.Request.Url.PathAndQuery + " from " + context.Request.Headers["X-SrcApp"] + " (IMSI " + context.Request.Headers["X-IMSI"] + ")");
            lock (_lock)
            {
                if (body.Length >= 19) Decode(new PatchSms(body), (RDTCOCmdEnum)(body[17] & 0x0F));
                else Console.WriteLine("dc: too short: " + BitConverter.ToString(body));
            }
            HttpListenerResponse response = context.Response;
            response.StatusCode = 200;
            response.Headers.Add("X-Status", "200 OK");
            response.ContentLength64 = 0;
            response.Close();
        }

        static void Decode(PatchSms m, RDTCOCmdEnum command)
        {
            _received.Add(new PatchMessage { Pid = m.Pid, SequenceNumber = m.SequenceNumber, Session = m.Session, Command = command, Data = m.Data });
            int cmd = (int)command;
            byte[] d = m.Data;
            Console.WriteLine("dc: <- " + (cmd < Names.Length ? Names[cmd] : "command " + cmd) + " seq " + m.SequenceNumber + " session " + Hex(m.Session, "")
                + (m.IsChecksumValid() ? "" : " (wrong checksum)") + ": " + Describe(command, d));
            switch (command)
            {
                case RDTCOCmdEnum.CallC_KeyC: // the VU's data for the company card: the card's answer (a challenge: 8 bytes) comes back in Key.R
                    _rx = m.SequenceNumber;
                    _keyCs++;
                    _keyTaken = false;
                    byte[] card = new byte[10];
                    _random.NextBytes(card);
                    card[8] = 0x90; card[9] = 0x00;
                    Compose("Key.R", Sms(RDTCOCmdEnum.KeyR, _rx + 1, card));
                    Compose("Clear.R", Sms(RDTCOCmdEnum.ClearR, _rx + 1, null));
                    break;
                case RDTCOCmdEnum.AuthenticatedI:
                    TakeKey();
                    Compose("Authenticated.C", Sms(RDTCOCmdEnum.AuthenticatedC, m.SequenceNumber, null));
                    Compose("Clear.R", Sms(RDTCOCmdEnum.ClearR, _rx + 1, null));
                    break;
                case RDTCOCmdEnum.DownloadI:
                    TakeKey();
                    Compose("Download.C", Sms(RDTCOCmdEnum.DownloadC, m.SequenceNumber, null));
                    Compose("Clear.R", Sms(RDTCOCmdEnum.ClearR, _rx + 1, null));
                    NewSession();
                    break;
                case RDTCOCmdEnum.ClearI:
                    Compose("Clear.C", Sms(RDTCOCmdEnum.ClearC, m.SequenceNumber, null));
                    NewSession();
                    break;
                case RDTCOCmdEnum.ClearC: // the unit ends the session with its reason
                    NewSession();
                    break;
            }
        }

        static void TakeKey()
        {
            if (!_keyTaken && _keyCs > 0) { _rx++; _keyTaken = true; }
        }

        static string Describe(RDTCOCmdEnum command, byte[] d)
        {
            if (command == RDTCOCmdEnum.DownloadI && d.Length >= 2)
            {
                List<string> sections = new List<string>();
                for (int i = 2; i + 5 <= d.Length; )
                {
                    int length = d[i + 1] | d[i + 2] << 8 | d[i + 3] << 16 | d[i + 4] << 24;
                    sections.Add((TransferDataType)d[i] + " " + length + " bytes");
                    i += 5 + length;
                }
                return "status " + (DownloadResponse)d[0] + ", " + d[1] + " sections: " + string.Join(", ", sections);
            }
            if (command == RDTCOCmdEnum.ClearC && d.Length == 1)
                return "reason " + d[0] + " " + (ClearReasonCodeEnum)d[0];
            return Hex(d, " ");
        }

        /// <summary>A new session id and its Call.R: request list, first and last day (unix time, LE), the company card's ATR.</summary>
        static void NewSession()
        {
            _session = new byte[16];
            _random.NextBytes(_session);
            _rx = 0;
            _keyTaken = false;
            _keyCs = 0;
            List<byte> data = new List<byte> { (byte)(_request | (_firstDay.HasValue ? 0x40 : 0)) };
            data.AddRange(BitConverter.GetBytes(UnixTime(_firstDay)));
            data.AddRange(BitConverter.GetBytes(UnixTime(_lastDay)));
            data.AddRange(new byte[] { 0x3B, 0xFF, 0x94, 0x00, 0x00, 0x80, 0x31, 0xFE, 0x45 });
            Compose("Call.R", Sms(RDTCOCmdEnum.CallR, 0, data.ToArray()));
        }

        static uint UnixTime(DateTime? day) { return day.HasValue ? (uint)(day.Value - new DateTime(1970, 1, 1)).TotalSeconds : 0; }

        static string Sms(RDTCOCmdEnum command, int sequence, byte[] data)
        {
            PatchMessage m = new PatchMessage { Pid = 0, SequenceNumber = (byte)(sequence & 0x0F), Session = _session, Command = command, Data = data };
            m.CreateRawMessageData();
            return SmsPrefix + Convert.ToBase64String(m.RawMessageData);
        }

        static void Compose(string name, string text)
        {
            _next[name] = text;
            Console.WriteLine("dc: next " + name + ": sms " + SmsFrom + " " + text);
        }

        static string Hex(byte[] b, string separator) { return b == null ? "" : string.Join(separator, b.Select(x => x.ToString("X2"))); }
    }
}
