// Stand-in for Microsoft.Automotive.Windows: the application host (Run drives the UI loop of Host.cs) and its window.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Automotive.Threading;
using Microsoft.Automotive.Windows.Input;

namespace Microsoft.Automotive.Windows
{
    public class CultureChangedEventArgs : EventArgs
    {
        public CultureChangedEventArgs(CultureInfo culture) { Culture = culture; }
        public CultureInfo Culture { get; private set; }
    }

    public delegate void CultureChangedEventHandler(object sender, CultureChangedEventArgs e);
}

namespace Microsoft.Automotive.Windows
{
    public class StartingUpCancelEventArgs : CancelEventArgs { }

    public class ShuttingDownEventArgs : EventArgs { }

    public enum HotkeyModifiers { None = 0 }

    public class HotkeyEventArgs : EventArgs
    {
        public HotkeyEventArgs(Key key) { Key = key; }
        public Key Key { get; private set; }
    }

    public class Application
    {
        public delegate void HotkeyEventHandler(object sender, HotkeyEventArgs e);

        static Application _current;
        readonly List<Key> _hotkeys = new List<Key>();
        readonly UIContext _context = new UIContext();

        public Application() { _current = this; }

        public static Application Current { get { return _current; } }

        public UIContext Context { get { return _context; } }

        internal readonly Microsoft.Automotive.Shell.MainMenu Menu = new Microsoft.Automotive.Shell.MainMenu();
        internal Window ActiveWindow;

        public Window MainWindow { get; set; }

        /// <summary>The folder of the program, with the trailing separator the callers append file names to.</summary>
        public string StartingDirectory { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; } }

        public bool IsDisplayIdle { get { return true; } }

        public event HotkeyEventHandler Hotkey;
        public event CultureChangedEventHandler UICultureChanged;
        public event EventHandler Activated;

        protected virtual void OnStartingUp(StartingUpCancelEventArgs e) { }
        protected virtual void OnShuttingDown(ShuttingDownEventArgs e) { }
        protected virtual void OnActivate(EventArgs e) { }
        protected virtual void OnDeactivate(EventArgs e) { }
        protected virtual void OnUninstall() { }

        /// <summary>Ends the UI loop, as "quit" does.</summary>
        public void Shutdown() { Host.Quit(); }

        public void RegisterHotkey(Key key, HotkeyModifiers modifiers)
        {
            lock (_hotkeys)
            {
                if (_hotkeys.Contains(key)) throw new InvalidOperationException("Hotkey already registered: " + key);
                _hotkeys.Add(key);
            }
        }

        public void UnregisterHotkey(Key key)
        {
            lock (_hotkeys) _hotkeys.Remove(key);
        }

        /// <summary>Starts the application and serves the console until quit or end of input.</summary>
        public void Run()
        {
            if (!Start()) return;
            Host.ReadConsole();
            Stop();
        }

        Thread _loop;

        /// <summary>In-process API: OnStartingUp on the UI loop; false when it was cancelled.</summary>
        public bool Start()
        {
            _current = this;
            _loop = new Thread(Host.Loop);
            _loop.IsBackground = true;
            _loop.Start();
            while (!Host.Running) Thread.Sleep(1);
            StartingUpCancelEventArgs e = new StartingUpCancelEventArgs();
            Host.Invoke(delegate { OnStartingUp(e); return null; });
            if (e.Cancel) { Host.Quit(); _loop.Join(); return false; }
            Host.Invoke(delegate { OnActivate(EventArgs.Empty); return null; });
            return true;
        }

        /// <summary>In-process API: one console command, run on the UI loop.</summary>
        public void Command(string line) { Host.Execute(line); }

        /// <summary>In-process API: OnShuttingDown, then the UI loop ends.</summary>
        public void Stop()
        {
            if (_loop == null) return;
            Host.Invoke(delegate { OnShuttingDown(new ShuttingDownEventArgs()); return null; });
            Host.Quit();
            _loop.Join();
            _loop = null;
        }

        internal bool RaiseHotkey(Key key)
        {
            lock (_hotkeys) if (!_hotkeys.Contains(key)) return false;
            HotkeyEventHandler h = Hotkey;
            if (h != null) h(this, new HotkeyEventArgs(key));
            return true;
        }

        internal void RaiseCultureChanged(CultureInfo culture)
        {
            CultureChangedEventHandler h = UICultureChanged;
            if (h != null) h(this, new CultureChangedEventArgs(culture));
        }
    }

    public class Window
    {
        static Window _active;
        readonly Application _owner = Application.Current;

        public FrameworkElement Content { get; set; }

        /// <summary>The active window of the running program (each program is a process of its own on the unit).</summary>
        public static Window Active { get { Application app = Application.Current; return app != null ? app.ActiveWindow : _active; } }

        public void RequestActivation() { if (_owner != null) _owner.ActiveWindow = this; else _active = this; }

        public void Hide()
        {
            if (_owner != null) { if (_owner.ActiveWindow == this) _owner.ActiveWindow = null; }
            else if (_active == this) _active = null;
        }
    }
}

namespace Microsoft.Automotive.Threading
{
    public delegate object UIContextOperationCallback(object arg);

    public class UIContext
    {
        public object Invoke(UIContextOperationCallback callback, object arg)
        {
            return Host.Invoke(delegate { return callback(arg); });
        }

        public void BeginInvoke(UIContextOperationCallback callback, object arg)
        {
            Host.Post(delegate { callback(arg); });
        }
    }

    /// <summary>A timer whose Tick runs on the UI loop.</summary>
    public class UITimer
    {
        static readonly List<UITimer> _timers = new List<UITimer>();
        bool _enabled;
        DateTime _due;

        public UITimer(int interval) { Interval = interval; }

        public int Interval { get; set; }

        public event EventHandler Tick;

        public bool Enabled { get { return IsEnabled; } set { IsEnabled = value; } }

        public bool IsEnabled
        {
            get { return _enabled; }
            set { if (value) Start(); else Stop(); }
        }

        public void Start()
        {
            _due = DateTime.UtcNow.AddMilliseconds(Interval);
            _enabled = true;
            lock (_timers) if (!_timers.Contains(this)) _timers.Add(this);
        }

        public void Stop()
        {
            _enabled = false;
            lock (_timers) _timers.Remove(this);
        }

        internal static void TickAll()
        {
            UITimer[] due;
            DateTime now = DateTime.UtcNow;
            lock (_timers) due = _timers.FindAll(t => t._due <= now).ToArray();
            foreach (UITimer t in due)
            {
                t._due = now.AddMilliseconds(t.Interval);
                EventHandler h = t.Tick;
                if (h != null) h(t, EventArgs.Empty);
            }
        }
    }
}
