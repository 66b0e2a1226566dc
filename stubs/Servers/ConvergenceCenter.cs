// Stand-in for the Convergence Center (CC): receives the units' FCCP HTTP POSTs on 127.0.0.1 (default port 80, where
// controlcenter.example points; "cc=<port>[,<folder>]"), prints each request's headers and body, answers "X-Status: 200 OK";
// a request for X-DstApp "get_time" is answered with the current UTC time (dd/MM/yyyy HH:mm:ss) in the body, a configuration
// request (<CONFIG cmd="GET") with the file config.xml of the folder (default: the current directory), a request for any
// other X-DstApp <dst> with the text of the file <folder>/<dst>.xml; each when the file is there (written by the user or a test).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Servers
{
    public class ConvergenceCenter : IServer
    {
        public const int DefaultPort = 80;
        static ConvergenceCenter _running;
        string _folder = ".";
        static readonly List<string> _requests = new List<string>();
        HttpListener _listener;

        public string Word { get { return "cc"; } }

        /// <summary>Every request received so far, as printed (headers, blank line, body).</summary>
        public static string[] Requests { get { lock (_requests) return _requests.ToArray(); } }

        public void Start(string options)
        {
            string[] parts = (options ?? "").Split(new[] { ',' }, 2);
            int port = parts[0].Length == 0 ? DefaultPort : int.Parse(parts[0]);
            if (parts.Length > 1) _folder = parts[1];
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Prefixes.Add("http://controlcenter.example:" + port + "/"); // the request's Host when called by that name
            _listener.Start();
            Console.WriteLine("cc: listening on http://127.0.0.1:" + port + "/");
            Program.Serve(_listener, "cc", Answer);
        }

        public void Stop() { _listener.Stop(); }

        /// <summary>Starts the CC on its default port once per process (for in-process use, e.g. tests).</summary>
        public static void EnsureRunning()
        {
            lock (_requests)
            {
                if (_running != null) return;
                ConvergenceCenter cc = new ConvergenceCenter();
                cc.Start(null);
                _running = cc;
            }
        }

        void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.ASCII)) body = reader.ReadToEnd();
            StringBuilder text = new StringBuilder(request.HttpMethod + " " + request.Url.PathAndQuery + "\n");
            foreach (string name in request.Headers.AllKeys) text.Append(name + ": " + request.Headers[name] + "\n");
            text.Append("\n" + body);
            lock (_requests) _requests.Add(text.ToString());
            Console.WriteLine("cc: " + text.ToString().Replace("\n", "\ncc: "));

            string dst = request.Headers["X-DstApp"], config = Path.Combine(_folder, "config.xml"), file = Path.Combine(_folder, dst + ".xml");
            string answer = dst == "get_time" ? DateTime.UtcNow.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)
                : body.Contains("<CONFIG cmd=\"GET\"") && File.Exists(config) ? File.ReadAllText(config)
                : File.Exists(file) ? File.ReadAllText(file) : "";
            byte[] bytes = Encoding.ASCII.GetBytes(answer);
            HttpListenerResponse response = context.Response;
            response.StatusCode = 200;
            response.Headers.Add("X-Status", "200 OK");
            response.ContentType = "text/xml";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
