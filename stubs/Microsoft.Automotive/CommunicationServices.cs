// Stand-in for Microsoft.Automotive.CommunicationServices (GPRS): Establish ends in the status the console's
// "gprs <ConnectionStatus>" chose (default Connected); traffic then goes through the host's own network.
using System;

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
