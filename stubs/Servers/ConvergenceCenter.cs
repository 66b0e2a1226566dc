// Stand-in for the Convergence Center (CC): receives the units' FCCP HTTP POSTs on 127.0.0.1 (default port 8089,
// "cc=<port>[,<folder>]"), prints each request's headers and body, answers "X-Status: 200 OK"; a request for X-DstApp
// "get_time" is answered with the current UTC time (dd/MM/yyyy HH:mm:ss) in the body, a request for any other X-DstApp
// <dst> with the text of the file <folder>/<dst>.xml when there is one (written by the user or a test), else empty.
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
        public const int DefaultPort = 8089;
        static readonly List<string> _requests = new List<string>();
        HttpListener _listener;
        string _folder;

        public string Word { get { return "cc"; } }

        /// <summary>Every request received so far, as printed (headers, blank line, body).</summary>
        public static string[] Requests { get { lock (_requests) return _requests.ToArray(); } }

        public void Start(string options)
        {
            string[] parts = (options ?? "").Split(new[] { ',' }, 2);
            int port = parts[0] == "" ? DefaultPort : int.Parse(parts[0]);
            _folder = parts.Length > 1 ? parts[1] : null;
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Console.WriteLine("cc: listening on http://127.0.0.1:" + port + "/");
            Thread t = new Thread(Serve);
            t.IsBackground = true;
            t.Start();
        }

        public void Stop() { _listener.Stop(); }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                try { Answer(context); }
                catch (Exception ex) { Console.WriteLine("cc: error: " + ex.Message); }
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

            string dst = request.Headers["X-DstApp"], file = _folder == null ? null : Path.Combine(_folder, dst + ".xml");
            string answer = dst == "get_time" ? DateTime.UtcNow.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)
                : file != null && File.Exists(file) ? File.ReadAllText(file) : "";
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
