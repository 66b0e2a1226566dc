// Stand-in for Microsoft.Automotive.CommunicationServices (GPRS): Establish ends in the status the console's
// "gprs <ConnectionStatus>" chose (default Connected); traffic then goes through the host's own network.
using System;
using System.Collections.Generic;

namespace Microsoft.Automotive.CommunicationServices
{
    public enum ConnectionStatus
    {
        Unknown = 0, Connected, Connecting, Disconnected, Offline, Active, Compatible, AccessDeniedByPolicy, AgreementAlteredByUser,
        AuthenticationCancelled, AuthenticationFailed, Connection, ConnectionCanceled, ConnectionDisabled, ConnectionFailed,
        ConnectionLinkFailed, CouldNotSelectCoverage, DestinationAddressUnavailable, DialUpFailed, Disabled, Established,
        Establishing, EvdoCallFailed, ExclusiveConflict, GprsCallFailed, HighPriorityBlocksSent, HighSpeedCallFailed,
        Link16CallFailed, LowPriorityBlocksSent, MediumPriorityBlocksSent, NetworkSearch, NoPathToDestination, NoResources,
        NotConfigured, PendingAvailability, PendingConnection, PendingConnectionAttempt, PendingDisconnection,
        PendingEstablishment, PendingRelease, PhoneOff, Released, Releasing, RoamingRestricted, SatelliteCallFailed,
        SmsCallFailed, Suspended, UnableToConnect, Unconfigured, UserAborted, WaitingConnection, WaitingForConnection,
        WaitingForNetwork, WaitingForPath, WaitingForPhone, WimaxCallFailed
    }

    public enum ConnectionPriority { BestEffort, Normal, High, UpgradeAlways }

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
}

namespace Microsoft.Automotive.CommunicationServices
{
    // SMS: console "sms <from> <text...>" delivers to the started accounts whose rules match; Send prints "sms-out <to>:".
    public enum SmsProviderType { Embedded, InProcess }
    public enum SmsRuleCondition { StartsWith, EndsWith, SubjectHeader }
    public enum SmsRulePriority { Highest, SMSMAXINTERCEPTIONPRIORITY = Highest }
    public enum InterceptionAction { Yes, Intercept = Yes }

    public class SmsMessage
    {
        public string Message { get; set; }
        public DateTime ReceiveTime { get; set; }
        public string SourceAddress { get; set; }
        public string SourceAddressType { get; set; }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(SmsMessage message) { Message = message; }
        public SmsMessage Message { get; private set; }
    }

    public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);

    public class SmsRule
    {
        public SmsRule(string text, SmsRuleCondition condition) { Text = text; Condition = condition; }
        public string Text { get; private set; }
        public SmsRuleCondition Condition { get; private set; }
        public bool CaseSensitive { get; set; }
        public SmsRulePriority Priority { get; set; }
        public InterceptionAction Intercept { get; set; }
        public event MessageReceivedEventHandler Notify;

        internal bool Matches(string text)
        {
            StringComparison c = CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (Condition == SmsRuleCondition.EndsWith) return text.EndsWith(Text, c);
            if (Condition == SmsRuleCondition.SubjectHeader) return text.Split(' ')[0].Equals(Text, c);
            return text.StartsWith(Text, c);
        }

        internal void Raise(SmsMessage m)
        {
            MessageReceivedEventHandler h = Notify;
            if (h != null) h(this, new MessageReceivedEventArgs(m));
        }
    }

    public class SmsAccount
    {
        static readonly List<SmsAccount> _started = new List<SmsAccount>();
        readonly List<SmsRule> _rules = new List<SmsRule>();

        public SmsAccount(SmsProviderType provider) { }

        public void AddRule(SmsRule rule) { _rules.Add(rule); }

        public void Start() { lock (_started) _started.Add(this); }

        public void Send(string number, string text) { Host.Print("sms-out " + number + ":", text); }

        internal static void RegisterCommands()
        {
            Host.Register("sms", args => Deliver(args[0], string.Join(" ", args, 1, args.Length - 1)));
        }

        static void Deliver(string from, string text)
        {
            SmsMessage m = new SmsMessage { Message = text, ReceiveTime = DateTime.UtcNow, SourceAddress = from, SourceAddressType = "International" };
            SmsAccount[] accounts;
            lock (_started) accounts = _started.ToArray();
            foreach (SmsAccount a in accounts)
                foreach (SmsRule r in a._rules.ToArray())
                    if (r.Matches(text)) { r.Raise(m); break; }
        }
    }
}
