// Stand-in for the Microsoft Auto platform host: the console of DESIGN.md §4a.
// One UI loop per process runs Context.Invoke callbacks, UITimer ticks and the console commands
// (one a line, from standard input or from the in-process API that tests use).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.Automotive
{
    public static class Host
    {
        static readonly Dictionary<string, Action<string[]>> _commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);
        static readonly Queue<System.Action> _work = new Queue<System.Action>();
        static readonly List<string> _lines = new List<string>();
        static Thread _uiThread;

        /// <summary>Each stand-in type with a static RegisterCommands() adds its console commands here.</summary>
        static Host()
        {
            foreach (Type t in typeof(Host).Assembly.GetTypes())
            {
                System.Reflection.MethodInfo m = t.GetMethod("RegisterCommands", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                if (m != null && m.GetParameters().Length == 0) m.Invoke(null, null);
            }
        }
        static bool _quit;

        /// <summary>Every line the unit printed (display:, speech:, sms-out ...), for tests.</summary>
        public static event Action<string> Output;

        public static bool Running { get { return _uiThread != null; } }

        public static bool OnUIThread { get { return Thread.CurrentThread == _uiThread; } }

        /// <summary>A console command word and what it does; each stand-in registers its own.</summary>
        public static void Register(string word, Action<string[]> handler)
        {
            lock (_commands) _commands[word] = handler;
        }

        public static void Print(string prefix, string text)
        {
            string line = prefix + " " + text;
            lock (_lines) { _lines.Add(line); Console.WriteLine(line); }
            Action<string> h = Output;
            if (h != null) h(line);
        }

        public static string[] Lines { get { lock (_lines) return _lines.ToArray(); } }

        public static void ClearLines() { lock (_lines) _lines.Clear(); }

        /// <summary>Runs a piece of work on the UI loop; from the UI thread itself it runs at once.</summary>
        public static void Post(System.Action work)
        {
            lock (_work) { _work.Enqueue(work); Monitor.PulseAll(_work); }
        }

        public static object Invoke(Func<object> work)
        {
            if (_uiThread == null || OnUIThread) return work();
            object result = null;
            Exception error = null;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                Post(delegate { try { result = work(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
                done.WaitOne();
            }
            if (error != null) throw error;
            return result;
        }

        /// <summary>Executes one console line on the UI loop and returns when it is done.</summary>
        public static void Execute(string line)
        {
            string[] words = line.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            string[] args = new string[words.Length - 1];
            Array.Copy(words, 1, args, 0, args.Length);
            string word = words[0];
            if (word.Equals("wait", StringComparison.OrdinalIgnoreCase))
            {
                Thread.Sleep(int.Parse(args[0]));
                return;
            }
            if (word.Equals("quit", StringComparison.OrdinalIgnoreCase)) { Quit(); return; }
            Action<string[]> handler;
            lock (_commands) _commands.TryGetValue(word, out handler);
            if (handler == null) { Console.WriteLine("unknown command: " + word); return; }
            Invoke(delegate { handler(args); return null; });
        }

        public static void Quit()
        {
            lock (_work) { _quit = true; Monitor.PulseAll(_work); }
        }

        /// <summary>The UI loop: work items and timer ticks until quit.</summary>
        internal static void Loop()
        {
            _quit = false;
            _uiThread = Thread.CurrentThread;
            while (true)
            {
                System.Action work = null;
                lock (_work)
                {
                    if (_work.Count == 0 && !_quit) Monitor.Wait(_work, 10);
                    if (_work.Count > 0) work = _work.Dequeue();
                    else if (_quit) break;
                }
                if (work != null)
                {
                    try { work(); }
                    catch (Exception ex) { Console.WriteLine("unhandled: " + ex); }
                }
                try { Microsoft.Automotive.Threading.UITimer.TickAll(); }
                catch (Exception ex) { Console.WriteLine("unhandled: " + ex); }
            }
            _uiThread = null;
        }

        /// <summary>Reads console commands until "quit" or end of input.</summary>
        internal static void ReadConsole()
        {
            string line;
            while (!_quit && (line = Console.ReadLine()) != null)
            {
                try { Execute(line); }
                catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
            }
            Quit();
        }
    }
}
