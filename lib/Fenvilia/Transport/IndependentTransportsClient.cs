/*
 * Transport client built around an IndependentTransportsSocket. An interface declares the
 * operations, and an abstract base forwards most of them to the socket. Every forwarding member
 * first calls ThrowIfDisposed and then ThrowExceptionIfSocketIsNull, so a disposed client raises
 * ObjectDisposedException before a missing socket raises InvalidOperationException. Dispose closes
 * the stream and then the socket under a lock, and marks the client cleaned up. Subclasses supply
 * Close, Connect by address and port, and GetStream, and install the socket through the protected
 * Client property. ResponsePendingTimeout and VciItem live on the client itself and skip the
 * guards.
 */
using System;

namespace Fenvilia.Transport
{
    #region Abstract and virtual Methods
    /// <summary>
    /// Public surface of a client; the abstract class below implements each member listed here.
    /// </summary>
    public interface IIndependentTransportsClient
    {
        void Close();

        void Connect(int address, int port);

        void Connect(IndependentTransportsEndPoint remoteEP);

        void Dispose();

        IndependentTransportsStream GetStream();

        bool GetTesterPresentState(out TesterPresent testerPresent);

        int MaximumMessageSize { get; }

        int ReceiveBuffer { get; set; }

        int ReceiveTimeout { get; set; }

        int ResponsePendingTimeout { get; set; }

        IndependentTransportsEndPoint RemoteDiagnosticsAddress { get; set; }

        int SendTimeout { get; set; }

        void StartTesterPresent(TesterPresent testerPresent);

        void StopTesterPresent();

        TargetAddressType TargetAddressType { get; set; }

        VCIItem[] VciItems { get; }

        VCIItem VciItem { get; set; }

        IInputOutputControl Ioctl { get; }
    }
    #endregion

    public abstract class IndependentTransportsClient : IDisposable, IIndependentTransportsClient
    {
        private IndependentTransportsStream dataStream;
        /// <summary>
        /// Set by Dispose and never cleared, and checked first by every guarded member.
        /// </summary>
        private bool m_cleanedUp;
        /// <summary>
        /// Null until a subclass assigns Client, and set back to null by Dispose.
        /// </summary>
        private IndependentTransportsSocket socket;

        private VCIItem[] vciItems;
        private VCIItem m_vciItem;
        /// <summary>
        /// Held on the client rather than on the socket, so replacing Client or disposing does not
        /// affect it.
        /// </summary>
        private int responsePendingTimeout;
        
        private IInputOutputControl _ioctl;

        #region Constructors

        public IndependentTransportsClient()
        {
        }

        public IndependentTransportsClient(IndependentTransportsEndPoint localEP)
        {
        }

        public IndependentTransportsClient(IndependentTransportsSocket acceptedSocket)
        {
        }
        #endregion

        #region Public methods

        public abstract void Close();

        public abstract void Connect(int address, int port);

        /// <summary>
        /// Disposal is checked before the socket, so on a disposed client this throws
        /// ObjectDisposedException even though the socket is also null by then.
        /// </summary>
        public virtual void Connect(IndependentTransportsEndPoint remoteEP)
        {
            ThrowIfDisposed();
            ThrowExceptionIfSocketIsNull();
            this.socket.Connect(remoteEP);
        }

        public virtual void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// The disposing flag is not consulted. The stream is closed before the socket it was built
        /// on, and both are nulled. A second call therefore finds nothing to close and only sets
        /// the flag again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Locking on this keeps two concurrent Dispose calls from closing the same stream or
            // socket twice.
            lock (this)
            {
                if (this.dataStream != null)
                {
                    this.dataStream.Close();
                }
                this.dataStream = null;
                if (this.socket != null)
                {
                    this.socket.Close();
                    this.socket = null;
                }
            }
            // Written after the lock is released; from here on every guarded member throws
            // ObjectDisposedException.
            this.m_cleanedUp = true;
        }

        public abstract IndependentTransportsStream GetStream();

        /// <summary>
        /// Both the return value and the out struct come straight from the socket; the client adds
        /// only the two guards.
        /// </summary>
        public virtual bool GetTesterPresentState(out TesterPresent testerPresent)
        {
            ThrowIfDisposed();
            ThrowExceptionIfSocketIsNull();
            return this.socket.GetTesterPresentState(out testerPresent);
        }

        /// <summary>
        /// TesterPresent is a struct, so the socket receives a copy and later changes to the
        /// caller's value do not reach it.
        /// </summary>
        public virtual void StartTesterPresent(TesterPresent testerPresent)
        {
            ThrowIfDisposed();
            ThrowExceptionIfSocketIsNull();
            this.socket.StartTesterPresent(testerPresent);
        }

        public virtual void StopTesterPresent()
        {
            ThrowIfDisposed();
            ThrowExceptionIfSocketIsNull();
            this.socket.StopTesterPresent();
        }

        /// <summary>
        /// Throws InvalidOperationException while no socket has been set through Client; subclasses
        /// may override the check.
        /// </summary>
        protected virtual void ThrowExceptionIfSocketIsNull()
        {
            if (this.socket == null)
                throw new InvalidOperationException("socket is null");
        }

        /// <summary>
        /// Names the runtime type in the exception, so a derived client reports its own class name
        /// rather than this base.
        /// </summary>
        protected virtual void ThrowIfDisposed()
        {
            if (this.m_cleanedUp)
                throw new ObjectDisposedException(this.GetType().FullName);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Setting a socket drops the cached stream reference, so no stream built over the previous
        /// socket is kept. The previous socket is simply replaced.
        /// </summary>
        protected IndependentTransportsSocket Client
        {
            get { return this.socket; }
            set
            {
                this.socket = value;
                this.dataStream = null;
            }
        }

        /// <summary>
        /// Pass-through with the usual two guards; the base socket reports 0 here.
        /// </summary>
        public int MaximumMessageSize
        {
            get 
            {
                ThrowIfDisposed();
                ThrowExceptionIfSocketIsNull();
                return this.socket.MaximumMessageSize;
            }
        }

        /// <summary>
        /// Buffer size and both timeouts are stored on the socket and not on the client, so
        /// installing a new socket through Client discards whatever values were set before.
        /// </summary>
        public int ReceiveBuffer
        {
            get 
            {
                ThrowIfDisposed();
                ThrowExceptionIfSocketIsNull();
                return this.socket.ReceiveBuffer;
            }
            set
            {
                ThrowIfDisposed();
                ThrowExceptionIfSocketIsNull();
                this.socket.ReceiveBuffer = value;
            }
        }

        public int ReceiveTimeout
        {
            get
            {
                ThrowIfDisposed();
                ThrowExceptionIfSocketIsNull();
                return this.socket.ReceiveTimeout;
            }
            set
            {
                ThrowIfDisposed();
                ThrowExceptionIfSocketIsNull();
                this.socket.ReceiveTimeout = value;
            }
        }

        /// <summary>
        /// Unguarded: it can be read and written before a socket exists and after Dispose.
        /// </summary>
        public int ResponsePendingTimeout
        {
            get { return responsePendingTimeout; }
            set { responsePendingTimeout = value; }
        }

        /// <summary>
        /// The base socket throws NotImplementedException both ways, so this works only when the
        /// installed socket overrides RemoteDiagnosticsAddress.
        /// </summary>
        public IndependentTransportsEndPoint RemoteDiagnosticsAddress
        {
            get
            {
                ThrowIfDisposed();
                ThrowExceptionIfSocketIsNull();
                return this.socket.RemoteDiagnosticsAddress ;
            }
            set
            {
                ThrowIfDisposed();
                ThrowExceptionIfSocketIsNull();
                this.socket.RemoteDiagnosticsAddress = value;
            }
        }

        public int SendTimeout
        {
            get
            {
                ThrowIfDisposed();
                ThrowExceptionIfSocketIsNull();
                return this.socket.SendTimeout;
            }
            set
            {                
                ThrowIfDisposed();
                ThrowExceptionIfSocketIsNull();
                this.socket.SendTimeout = value;
            }
        }

        /// <summary>
        /// indicate physical or functional type of target addressing 
        /// </summary>
        public TargetAddressType TargetAddressType
        {
            // The socket property is not virtual, so through this client reads always return
            // Physical and writes have no effect.
            get 
            {
                ThrowIfDisposed();
                ThrowExceptionIfSocketIsNull();
                return this.socket.TargetAddressType ;
            }
            set 
            {
                ThrowIfDisposed();
                ThrowExceptionIfSocketIsNull();
                this.socket.TargetAddressType = value; 
            }
        }

        public VCIItem[] VciItems
        {
            get { return vciItems; }
        }

        /// <summary>
        /// Current Vehicle CommunicationInterface, target of diagnostic communication
        /// </summary>
        public VCIItem VciItem
        {
            // VCIItem is a struct, so the getter hands back a copy. Changing its fields alters
            // nothing stored here until the copy is assigned back.
            get { return m_vciItem; }
            set { m_vciItem = value; }
        }

        public IInputOutputControl Ioctl
        {
            get { return _ioctl; }
        }

        #endregion
    }
}
