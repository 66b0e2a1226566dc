/*
 * Abstract vehicle socket shaped like System.Net.Sockets.Socket. Subclasses supply bind, connect,
 * close and shutdown, blocking and timestamped sends and receives, Begin/End asynchronous pairs,
 * and starting and stopping tester-present. Connection state and endpoints are protected fields
 * for subclasses to set. Address family, protocol and socket type sit in private fields at their
 * Unspecified or Unknown defaults. Option properties give fixed values unless overridden.
 * IndependentTransportsClient forwards its buffer, timeout, addressing and tester-present members
 * to this class, so these defaults are what a client sees.
 */
using System;
using System.Net.Sockets;

namespace Fenvilia.Transport
{
    public abstract class IndependentTransportsSocket: IDisposable
    {
        #region Protected fields        
        /// <summary>
        /// Backs Connected; the base never changes it, so only a subclass can report a connection.
        /// </summary>
        protected bool isConnected = false;
        /// <summary>
        /// Exposed read-only through LocalEndPoint and RemoteEndPoint; null until a subclass
        /// assigns them.
        /// </summary>
        protected IndependentTransportsEndPoint localEndPoint = null;
        protected IndependentTransportsEndPoint remoteEndPoint = null;
        #endregion

        #region Internal fields
        internal static ushort SolIndependentTransport = 0;
        internal static ushort SolSocket = 0;
        #endregion

        #region Abstract and Virtual methods
        /// <summary>
        /// Each Begin call returns an IAsyncResult that must be passed to the matching End call,
        /// which yields the byte count.
        /// </summary>
        public abstract IAsyncResult BeginReceive(byte[] buffer, int offset, int size, AsyncCallback callback, object state);
        public abstract IAsyncResult BeginReceiveFrom(byte[] buffer, int offset, int size, AsyncCallback callback, object state);
        public abstract IAsyncResult BeginSend(byte[] buffer, int offset, int size, AsyncCallback callback, object state);

        public abstract void Bind(IndependentTransportsEndPoint localEP);
        public abstract void Close();
        public abstract void Connect(IndependentTransportsEndPoint remoteEP);

        public abstract int EndReceive(IAsyncResult asyncResult);
        public abstract int EndReceiveFrom(IAsyncResult asyncResult);
        public abstract int EndSend(IAsyncResult asyncResult);

        public abstract bool GetTesterPresentState(out TesterPresent testerPresent);

        /// <summary>
        /// The overloads differ in the buffer range: the whole buffer, its first size bytes, or
        /// size bytes from offset. remoteEP reports the sender.
        /// </summary>
        public abstract int ReceiveFrom(byte[] buffer, out IndependentTransportsEndPoint remoteEP);
        public abstract int ReceiveFrom(byte[] buffer, int size, out IndependentTransportsEndPoint remoteEP);
        public abstract int ReceiveFrom(byte[] buffer, int offset, int size, out IndependentTransportsEndPoint remoteEP);

        /// <summary>
        /// Timestamped variants return the byte count like the plain calls and also give a long
        /// timestamp through an out parameter.
        /// </summary>
        public abstract int ReceiveFromWithTimestamp(byte[] buffer, int offset, int size, out IndependentTransportsEndPoint remoteEndPoint, out long timestamp);
        public abstract int ReceiveWithTimestamp(byte[] buffer, int offset, int size, out long timestamp);

        public abstract int SendWithTimestamp(byte[] buffer, int offset, int size, out long timestamp);

        public abstract void Shutdown(SocketShutdown how);
        
        public abstract void StartTesterPresent(TesterPresent testerPresent);
        public abstract void StopTesterPresent();
        #endregion

        #region private fields
        /// <summary>
        /// Private and without setters, so subclasses cannot change these; the public properties
        /// below report these initial values.
        /// </summary>
        private IndependentTransportsAddressFamily addressFamily = IndependentTransportsAddressFamily.Unspecified;
        private int handle = 0;
        private IndependentTransportsProtocolType protocolType = IndependentTransportsProtocolType.Unspecified;
        private SocketType socketType = SocketType.Unknown;
        #endregion

        #region Constructors
        public IndependentTransportsSocket(){}

        internal IndependentTransportsSocket(IndependentTransportsAddressFamily addressFamily, SocketType socketType, IndependentTransportsProtocolType protocolType) { }
        #endregion

        #region Internal Methods
        internal void AddAsyncResult(IndependentTransportsAsyncResult asyncResult) { }

        internal virtual IndependentTransportsEndPoint CreateEndPoint()
        {
            return null;
        }
        internal void OnTargetPresentError() { }

        internal static void RemoveAllAsyncResult(IndependentTransportsSocket socket){}

        internal static void RemoveAsyncResult(IndependentTransportsAsyncResult asyncResult, bool notifyThread){}
        internal void SetTesterPresent(TesterPresent testerPresent){}

        internal static int SIOControl(byte i, byte o, byte v, byte t, short af, short code)
        {
            return 0;
        }

        internal static int SioInOut(short af, short code)
        {
            return 0;
        }

        internal static int SioVoid(short af, short code)
        {
            return 0;
        }
        #endregion

        #region private methods
        /// <summary>
        /// As an explicit interface member, this is reachable only through an IDisposable
        /// reference. It calls the virtual Dispose(true) so subclass cleanup runs before
        /// finalisation is suppressed.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private static void ThreadProc()
        {
        }

        private void throwIfDisposed() { }
        #endregion

        #region Protected methods
        protected void IndependentTransportsThrowIfDisposed() { }

        protected virtual void Dispose(bool disposing) { }
        #endregion

        #region Public properties
        public IndependentTransportsAddressFamily AddressFamily
        {
            get { return this.addressFamily; }
        }

        /// <summary>
        /// Always throws NotSupportedException and is not virtual, so the stream's base
        /// DataAvailable, which reads it, throws as well.
        /// </summary>
        public int Available
        {
            get 
            {
                throw new NotSupportedException("Unsupported");
            }
        }

        public bool Connected
        {
           get { return this.isConnected; }
        }

        public int IndependentTransportsError
        {
            get { return 0; }
        }

        public int Handle
        {
            get { return this.handle; }
        }

        public IndependentTransportsEndPoint LocalEndPoint
        {
            get { return this.localEndPoint; }
        }

        /// <summary>
        /// Fixed at 0 and not virtual, so a client's MaximumMessageSize also reads 0.
        /// </summary>
        public int MaximumMessageSize
        {
            get { return 0; }
        }

        public IndependentTransportsProtocolType ProtocolType
        {
            get { return this.protocolType; }
        }
        
        /// <summary>
        /// Not virtual, unlike the timeouts: the setter discards the value and the getter returns
        /// 0.
        /// </summary>
        public int ReceiveBuffer
        {
            set { }
            get { return 0; }
        }

        /// <summary>
        /// The base setter discards the value and the getter returns 0; a value is kept only if a
        /// subclass overrides this.
        /// </summary>
        public virtual int ReceiveTimeout
        {
            set { }
            get { return 0; }
        }
        
        /// <summary>
        /// Both accessors throw NotImplementedException, so a subclass must override this before
        /// the client's RemoteDiagnosticsAddress can be used.
        /// </summary>
        public virtual IndependentTransportsEndPoint RemoteDiagnosticsAddress
        {
            get 
            {
                throw new NotImplementedException("RemoteAddress Not implemented in the base class");
            }
            set 
            {
                throw new NotImplementedException("RemoteAddress Not implemented in the base class");
            }
        }

        public IndependentTransportsEndPoint RemoteEndPoint 
        { 
            get { return this.remoteEndPoint; } 
        }
        
        public virtual int SendTimeout
        {
            set {}
            get{ return 0; }
        }

        public SocketType SocketType
        {
            get { return this.socketType; }
        }

        /// <summary>
        /// Not virtual: the setter discards its value and the getter always returns Physical.
        /// </summary>
        public TargetAddressType TargetAddressType
        {
            set { }
            get
            {
                return Fenvilia.Transport.TargetAddressType.Physical;
            }
        }
        #endregion
    }
}
