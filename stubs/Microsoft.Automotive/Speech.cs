// Stand-in for Microsoft.Automotive.Speech: text-to-speech prints "speech: <text>" and then raises Ended;
// recognition comes from the console's "say <ruleId> [value...]" on the active grammars.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Automotive.Windows;

namespace Microsoft.Automotive.Speech
{
    public enum SpeechPriority { Critical, BACKGROUND }

    public class SpeechInteractionEndedEventArgs : EventArgs { }

    public delegate void SpeechInteractionEndedEventHandler(object sender, SpeechInteractionEndedEventArgs e);

    public class SpeechDialogEndedEventArgs : EventArgs { }

    public delegate void SpeechDialogEndedEventHandler(object sender, SpeechDialogEndedEventArgs e);

    public class Announcer
    {
        public Announcer() { }
        public Announcer(string text) { Text = text; }
        public string Text { get; set; }
        /// <summary>A question of a speech panel: a dialog enqueuing it to wait holds until the answer is recognised.</summary>
        internal bool Question { get; set; }
        public event SpeechInteractionEndedEventHandler Ended;

        internal void Speak()
        {
            Host.Print("speech:", Text);
            SpeechInteractionEndedEventHandler h = Ended;
            if (h != null) h(this, new SpeechInteractionEndedEventArgs());
        }
    }

    public static class SpeechService
    {
        public static event CultureChangedEventHandler Started;
        public static event EventHandler Shutdown;
        public static event EventHandler Busy;
        public static event EventHandler Idle;

        /// <summary>The speech engine starts: Started is raised on the UI loop once the caller's work is done.</summary>
        public static void Initialize()
        {
            System.Action raise = delegate
            {
                CultureChangedEventHandler h = Started;
                if (h != null) h(null, new CultureChangedEventArgs(CultureInfo.CurrentUICulture));
            };
            if (Host.Running) Host.Post(raise); else raise();
        }

        public static void ActivateSR() { }

        /// <summary>Speaks on the UI loop, after the caller's current work.</summary>
        public static void Enqueue(Announcer announcer, SpeechPriority priority) { Host.Post(announcer.Speak); }
    }

    /// <summary>Speaks its queue on the UI loop, then raises Ended; End or Dispose stops what is left of it.
    /// An item enqueued with wait = true is a question: the dialog goes on after the next recognition.</summary>
    public class SpeechDialog : IDisposable
    {
        static readonly List<SpeechDialog> _waiting = new List<SpeechDialog>();
        readonly List<KeyValuePair<Announcer, bool>> _queue = new List<KeyValuePair<Announcer, bool>>();
        System.Action _resume;
        bool _ended;
        public event SpeechDialogEndedEventHandler Ended;
        public event EventHandler Cancel;

        public bool IsRunning { get; private set; }

        public void Enqueue(Announcer announcer) { Enqueue(announcer, false); }
        public void Enqueue(Announcer announcer, bool wait) { _queue.Add(new KeyValuePair<Announcer, bool>(announcer, wait)); }

        public void ClearQueue() { _queue.Clear(); }

        public void Start()
        {
            KeyValuePair<Announcer, bool>[] items = _queue.ToArray();
            _queue.Clear();
            _ended = false;
            IsRunning = true;
            Host.Post(delegate { Run(items, 0); });
        }

        void Run(KeyValuePair<Announcer, bool>[] items, int first)
        {
            for (int i = first; i < items.Length; i++)
            {
                if (_ended) return;
                items[i].Key.Speak();
                if (items[i].Value && items[i].Key.Question)
                {
                    int next = i + 1;
                    _resume = delegate { Run(items, next); };
                    lock (_waiting) _waiting.Add(this);
                    return;
                }
            }
            IsRunning = false;
            SpeechDialogEndedEventHandler h = Ended;
            if (h != null && !_ended) h(this, new SpeechDialogEndedEventArgs());
        }

        /// <summary>A recognition answered the waiting questions: their dialogs go on.</summary>
        internal static void ResumeWaiting()
        {
            SpeechDialog[] waiting;
            lock (_waiting) { waiting = _waiting.ToArray(); _waiting.Clear(); }
            foreach (SpeechDialog d in waiting)
            {
                System.Action r = d._resume;
                d._resume = null;
                if (r != null) Host.Post(r);
            }
        }

        public void End()
        {
            _ended = true;
            IsRunning = false;
            _queue.Clear();
            lock (_waiting) _waiting.Remove(this);
        }

        public void Dispose() { End(); }
    }

    public class RecognitionProperty
    {
        public RecognitionProperty(int value) { Value = value; }
        public int Value { get; private set; }
    }

    public class RecognitionResult
    {
        public int RuleId { get; internal set; }
        public List<RecognitionProperty> Properties { get; internal set; }
    }

    /// <summary>A grammar of a speech panel: rule ids and their phrases.</summary>
    public class Grammar
    {
        static readonly List<Grammar> _active = new List<Grammar>();
        public readonly Dictionary<int, string> Rules = new Dictionary<int, string>();

        public event EventHandler Recognition;
        public RecognitionResult RecognitionResult { get; private set; }

        public void Commit() { Active = true; }

        /// <summary>An active grammar hears the console's "say".</summary>
        public bool Active
        {
            get { lock (_active) return _active.Contains(this); }
            set { lock (_active) { _active.Remove(this); if (value) _active.Add(this); } }
        }

        public void ActivateRule(int id) { Commit(); }

        internal static void RegisterCommands()
        {
            Host.Register("say", args =>
            {
                RecognitionResult r = new RecognitionResult { RuleId = int.Parse(args[0]), Properties = new List<RecognitionProperty>() };
                for (int i = 1; i < args.Length; i++) r.Properties.Add(new RecognitionProperty(int.Parse(args[i])));
                Grammar[] active;
                lock (_active) active = _active.ToArray();
                bool heard = false;
                foreach (Grammar g in active)
                {
                    if (!g.Rules.ContainsKey(r.RuleId)) continue;
                    heard = true;
                    g.RecognitionResult = r;
                    EventHandler h = g.Recognition;
                    if (h != null) h(g, EventArgs.Empty);
                }
                if (heard) SpeechDialog.ResumeWaiting();
            });
        }
    }
}
