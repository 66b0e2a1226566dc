// Stand-in for Microsoft.Automotive.CommunicationServices: GPRS (Establish ends in the status the console's
// "gprs <ConnectionStatus>" chose, default Connected; traffic then goes through the host's own network) and SMS accounts
// with interception rules ("sms <from> <text...>" goes to every started account whose rule matches; Send prints "sms-out <to>: <text>").
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Automotive.CommunicationServices
{
    public enum ConnectionStatus
    {
        // Aliases of Connected placed so that Mono's ToString() still gives "Connected" (005 compares the name)
        Unknown = 0, Active = 1, Connected = 1, Established = 1, Connecting, Disconnected, Offline, Compatible, AccessDeniedByPolicy, AgreementAlteredByUser,
        AuthenticationCancelled, AuthenticationFailed, Connection, ConnectionCanceled, ConnectionDisabled, ConnectionFailed,
        ConnectionLinkFailed, CouldNotSelectCoverage, DestinationAddressUnavailable, DialUpFailed, Disabled,
        Establishing, EvdoCallFailed, ExclusiveConflict, GprsCallFailed, HighPriorityBlocksSent, HighSpeedCallFailed,
        Link16CallFailed, LowPriorityBlocksSent, MediumPriorityBlocksSent, NetworkSearch, NoPathToDestination, NoResources,
        NotConfigured, PendingAvailability, PendingConnection, PendingConnectionAttempt, PendingDisconnection,
        PendingEstablishment, PendingRelease, PhoneOff, Released, Releasing, RoamingRestricted, SatelliteCallFailed,
        SmsCallFailed, Suspended, UnableToConnect, UserAborted, WaitingConnection, WaitingForConnection,
        WaitingForNetwork, WaitingForPath, WaitingForPhone, WimaxCallFailed,
        Unconfigured = NotConfigured // POTR's MenuManager reads the status ModemManager reads as NotConfigured
    }

    public enum ConnectionPriority { BestEffort, Normal, High, UpgradeAlways }

    public enum DialUpPriority { BestEffort, Normal, High, UpgradeAlways }

    public class NetworkDestination
    {
        public NetworkDestination(Guid id) { Id = id; }
        public Guid Id { get; private set; }
    }

    public class ConnectionStatusEventArgs : EventArgs
    {
        public ConnectionStatusEventArgs(ConnectionStatus status) { Status = status; }
        public ConnectionStatus Status { get; private set; }
    }

    public delegate void ConnectionStatusEventHandler(object sender, ConnectionStatusEventArgs e);

    public class Connection : IDisposable
    {
        static ConnectionStatus _outcome = ConnectionStatus.Connected;

        public Connection(NetworkDestination destination, ConnectionPriority priority) { Status = ConnectionStatus.Disconnected; }

        public ConnectionStatus Status { get; private set; }
        public event ConnectionStatusEventHandler StatusChanged;

        public void Establish()
        {
            Change(ConnectionStatus.Connecting);
            ConnectionStatus outcome = _outcome;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { Change(outcome); });
        }

        public void Release() { Change(ConnectionStatus.Released); }

        public void Release(bool force) { Release(); }

        public void Dispose() { if (Status == ConnectionStatus.Connected) Release(); }

        void Change(ConnectionStatus status)
        {
            Status = status;
            ConnectionStatusEventHandler h = StatusChanged;
            if (h != null) h(this, new ConnectionStatusEventArgs(status));
        }

        internal static void RegisterCommands()
        {
            Host.Register("gprs", args => _outcome = (ConnectionStatus)Enum.Parse(typeof(ConnectionStatus), args[0], true));
        }
    }

    public enum SmsProviderType { EmbeddedPhone, Embedded, InProcess, SignalSimulator }

    [Flags]
    public enum SmsRuleCondition { StandardCondition = 1, CompletePartCondition = 2, StartsWith = 4, EndsWith = 8, Anywhere = 16, SubjectHeader = 32 }

    public enum SmsRulePriority { Normal, High, Highest, EventTrigger, SMSMAXINTERCEPTIONPRIORITY }

    public enum InterceptionAction { Yes, Consume, Intercept, Hide, Result }

    public enum SmsAddressType { Unknown, International, National }

    public class SmsMessage
    {
        public string Message { get; internal set; }
        public string SourceAddress { get; internal set; }
        public SmsAddressType SourceAddressType { get; internal set; }
        public DateTime ReceiveTime { get; internal set; }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(SmsMessage message) { Message = message; }
        public SmsMessage Message { get; private set; }
    }

    public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);

    public class SmsRule
    {
        readonly string _text;
        readonly SmsRuleCondition _condition;

        public SmsRule(string text, SmsRuleCondition condition)
        {
            _text = text;
            _condition = condition;
            CaseSensitive = true;
        }

        public SmsRulePriority Priority { get; set; }
        public InterceptionAction Intercept { get; set; }
        public bool CaseSensitive { get; set; }
        public event MessageReceivedEventHandler Notify;

        /// <summary>Anywhere: contained; EndsWith: at the end; any other condition: at the start of the text.</summary>
        internal bool Matches(string text)
        {
            StringComparison cmp = CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if ((_condition & SmsRuleCondition.Anywhere) != 0) return text.IndexOf(_text, cmp) >= 0;
            if ((_condition & SmsRuleCondition.EndsWith) != 0) return text.EndsWith(_text, cmp);
            return text.StartsWith(_text, cmp);
        }

        internal void Raise(SmsMessage message)
        {
            MessageReceivedEventHandler h = Notify;
            if (h != null) h(this, new MessageReceivedEventArgs(message));
        }
    }

    public class SmsAccount
    {
        static readonly List<SmsAccount> _started = new List<SmsAccount>();
        readonly List<SmsRule> _rules = new List<SmsRule>();

        internal static void RegisterCommands()
        {
            Host.Register("sms", delegate(string[] a) { Deliver(a[0], string.Join(" ", a, 1, a.Length - 1)); });
        }

        public SmsAccount(SmsProviderType provider) { }

        public static SmsProviderType DefaultProvider { get { return SmsProviderType.EmbeddedPhone; } }

        public void AddRule(SmsRule rule) { lock (_rules) _rules.Add(rule); }

        public void Start() { lock (_started) if (!_started.Contains(this)) _started.Add(this); }

        public void Send(string destination, string text) { Host.Print("sms-out " + destination + ":", text); }

        /// <summary>An incoming SMS: each started account gives it to its first matching rule, highest priority first.</summary>
        static void Deliver(string from, string text)
        {
            SmsMessage message = new SmsMessage
            {
                Message = text,
                SourceAddress = from,
                SourceAddressType = from.StartsWith("+") ? SmsAddressType.International : SmsAddressType.National,
                ReceiveTime = DateTime.UtcNow
            };
            SmsAccount[] accounts;
            lock (_started) accounts = _started.ToArray();
            foreach (SmsAccount account in accounts)
            {
                SmsRule rule;
                lock (account._rules) rule = account._rules.OrderByDescending(r => r.Priority).FirstOrDefault(r => r.Matches(text));
                if (rule != null) rule.Raise(message);
            }
        }
    }
}
