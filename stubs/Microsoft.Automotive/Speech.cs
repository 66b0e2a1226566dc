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
        public Announcer(string text) { Text = text; }
        public string Text { get; set; }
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

        public static void Initialize()
        {
            CultureChangedEventHandler h = Started;
            if (h != null) h(null, new CultureChangedEventArgs(CultureInfo.CurrentUICulture));
        }

        public static void ActivateSR() { }

        /// <summary>Speaks on the UI loop, after the caller's current work.</summary>
        public static void Enqueue(Announcer announcer, SpeechPriority priority) { Host.Post(announcer.Speak); }
    }

    public class SpeechDialog
    {
        readonly List<Announcer> _queue = new List<Announcer>();
        public event SpeechDialogEndedEventHandler Ended;

        public void Enqueue(Announcer announcer, bool wait) { _queue.Add(announcer); }

        public void Start()
        {
            Announcer[] items = _queue.ToArray();
            _queue.Clear();
            Host.Post(delegate
            {
                foreach (Announcer a in items) a.Speak();
                SpeechDialogEndedEventHandler h = Ended;
                if (h != null) h(this, new SpeechDialogEndedEventArgs());
            });
        }
    }

    public class RecognitionProperty
    {
        public RecognitionProperty(string value) { Value = value; }
        public string Value { get; private set; }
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

        public void Commit() { lock (_active) if (!_active.Contains(this)) _active.Add(this); }

        public void ActivateRule(int id) { Commit(); }

        internal static void RegisterCommands()
        {
            Host.Register("say", args =>
            {
                RecognitionResult r = new RecognitionResult { RuleId = int.Parse(args[0]), Properties = new List<RecognitionProperty>() };
                for (int i = 1; i < args.Length; i++) r.Properties.Add(new RecognitionProperty(args[i]));
                Grammar[] active;
                lock (_active) active = _active.ToArray();
                foreach (Grammar g in active)
                {
                    if (!g.Rules.ContainsKey(r.RuleId)) continue;
                    g.RecognitionResult = r;
                    EventHandler h = g.Recognition;
                    if (h != null) h(g, EventArgs.Empty);
                }
            });
        }
    }
}
