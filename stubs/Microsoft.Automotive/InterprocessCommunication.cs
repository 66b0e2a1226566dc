// Stand-in for Microsoft.Automotive.InterprocessCommunication: named message queues shared by all processes of the
// machine (one folder a queue under $MSGQ_DIR, default /tmp/msgq; one file a message); prints "msgq: <queue> <message>" for each write.
// Queue names match whatever their case, as on the platform ("SPB" and "spb" are one queue).
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Microsoft.Automotive.InterprocessCommunication
{
    public class MsgQueueTimeoutException : Exception
    {
        public MsgQueueTimeoutException() : base("Message queue read timed out") { }
    }

    public class MsgQueue : IDisposable
    {
        static int _counter;
        readonly string _name;
        readonly string _dir;
        readonly int _maxMessages;
        readonly int _maxLength;

        /// <summary>Opens (creating if needed) the named queue; a reader starts from an empty queue, as a queue nobody read did not exist.</summary>
        public MsgQueue(string name, bool noPrecommit, bool allowBroken, int maxMessages, int maxMessageLength, bool readAccess)
        {
            _name = name;
            _maxMessages = maxMessages;
            _maxLength = maxMessageLength;
            _dir = Path.Combine(Environment.GetEnvironmentVariable("MSGQ_DIR") ?? "/tmp/msgq", name.ToUpperInvariant());
            Directory.CreateDirectory(_dir);
            if (readAccess)
                foreach (string f in Directory.GetFiles(_dir)) File.Delete(f);
        }

        public void Write(byte[] data, int length)
        {
            if (length > _maxLength) throw new IOException("Message longer than the queue allows: " + length);
            if (Directory.GetFiles(_dir, "*.msg").Length >= _maxMessages) throw new IOException("Message queue full: " + _name);
            string id = DateTime.UtcNow.Ticks.ToString("D19") + "-" + System.Diagnostics.Process.GetCurrentProcess().Id + "-" + Interlocked.Increment(ref _counter).ToString("D6");
            string tmp = Path.Combine(_dir, "." + id);
            using (FileStream f = File.Create(tmp)) f.Write(data, 0, length);
            File.Move(tmp, Path.Combine(_dir, id + ".msg"));
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < length; i++) text.Append(data[i] >= 32 && data[i] < 127 ? (char)data[i] : '.');
            Host.Print("msgq:", _name + " " + text);
        }

        /// <summary>Blocks until a message arrives (oldest first) or the timeout passes.</summary>
        public void Read(byte[] buffer, int length, TimeSpan timeout, out int flags)
        {
            flags = 0;
            DateTime end = DateTime.UtcNow + timeout;
            while (true)
            {
                string[] files = Directory.GetFiles(_dir, "*.msg");
                if (files.Length > 0)
                {
                    Array.Sort(files, StringComparer.Ordinal);
                    byte[] data = File.ReadAllBytes(files[0]);
                    File.Delete(files[0]);
                    Array.Copy(data, buffer, Math.Min(data.Length, Math.Min(length, buffer.Length)));
                    return;
                }
                if (DateTime.UtcNow >= end) throw new MsgQueueTimeoutException();
                Thread.Sleep(10);
            }
        }

        public void Dispose() { }
    }
}
