// Starts the stand-in servers named on the command line: "Servers.exe <word>[=<options>] ...", e.g. "Servers.exe cc".
// Each server is a class implementing IServer (one file each); it runs until the process is stopped.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace Servers
{
    public interface IServer
    {
        /// <summary>The command-line word that starts this server.</summary>
        string Word { get; }

        /// <summary>Starts serving in the background; options is the text after "=" (or null).</summary>
        void Start(string options);
    }

    public static class Program
    {
        /// <summary>Answers the listener's requests on a background thread until it stops; errors are printed under the server's word.</summary>
        public static void Serve(HttpListener listener, string word, Action<HttpListenerContext> answer)
        {
            Thread t = new Thread(delegate ()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    try { answer(context); }
                    catch (Exception ex) { Console.WriteLine(word + ": error: " + ex.Message); }
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        public static int Main(string[] args)
        {
            Dictionary<string, IServer> servers = typeof(Program).Assembly.GetTypes()
                .Where(t => typeof(IServer).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
                .Select(t => (IServer)Activator.CreateInstance(t))
                .ToDictionary(s => s.Word, StringComparer.OrdinalIgnoreCase);
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Servers.exe <server>[=<options>] ...   servers: " + string.Join(", ", servers.Keys));
                return 1;
            }
            foreach (string arg in args)
            {
                string[] parts = arg.Split(new[] { '=' }, 2);
                IServer server;
                if (!servers.TryGetValue(parts[0], out server))
                {
                    Console.WriteLine("unknown server: " + parts[0]);
                    return 1;
                }
                server.Start(parts.Length > 1 ? parts[1] : null);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
