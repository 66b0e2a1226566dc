/*
 * Abstract Stream for message reads and writes over an IndependentTransportsSocket. Read, write,
 * flush, their asynchronous forms, and timestamped read and write variants are all left to
 * subclasses. The base fixes the capability flags and rejects positioning, as a network stream
 * does: CanSeek is false, and Length and Position throw NotSupportedException. DataAvailable asks
 * the socket whether bytes are waiting.
 */
using System;
using System.IO;

namespace Fenvilia.Transport
{
    public abstract class IndependentTransportsStream : Stream, IDisposable
    {
        /// <summary>
        /// Private and assigned nowhere in the class, so CanRead and CanWrite report false unless a
        /// subclass overrides them.
        /// </summary>
        bool readable = false;
        /// <summary>
        /// Internal field, also exposed to subclasses through the protected Socket property.
        /// </summary>
        internal IndependentTransportsSocket socket = null;
        bool writeable = false;

        #region Constructors
        public IndependentTransportsStream(){}

        public IndependentTransportsStream(IndependentTransportsSocket socket){}
        
        public IndependentTransportsStream(IndependentTransportsSocket socket, bool ownsSocket)
        {
        }
        #endregion

        #region protected methods
        protected override void Dispose(bool disposing)
        {
        }
        #endregion

        #region private methods
        private void InitIndependentTransportsStream(IndependentTransportsSocket socket)
        {
        }

        /// <summary>
        /// Stream.Dispose calls Close, which is abstract here, so the subclass Close is what runs
        /// when this stream is disposed.
        /// </summary>
        void IDisposable.Dispose()
        {
            base.Dispose();
        }

        protected void ThrowIfDisposed()
        {
        }

        protected void ThrowIfSocketIsNull()
        {
        }
        #endregion
        
        #region Abstract methods
        public abstract override IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state);
        public abstract override IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state);
        public abstract override void Close();
        public abstract override int EndRead(IAsyncResult asyncResult);
        public abstract override void EndWrite(IAsyncResult asyncResult);
        public abstract override void Flush();
        public abstract override int Read(byte[] buffer, int offset, int size);
        public abstract override int ReadByte();
        /// <summary>
        /// Same contract as Read, plus an out timestamp for the received data.
        /// </summary>
        public abstract int ReadWithTimestamp(byte[] buffer, int offset, int size, out long timestamp);
        public abstract override long Seek(long offset, SeekOrigin origin);
        public abstract override void SetLength(long value);
        public abstract override void Write(byte[] buffer, int offset, int size);
        public abstract override void WriteByte(byte value);
        /// <summary>
        /// Same contract as Write, plus an out timestamp for the sent data.
        /// </summary>
        public abstract void WriteWithTimestamp(byte[] buffer, int offset, int size, out long timestamp);
        #endregion

        #region public properties
        
        public override bool CanRead
        {
            get
            {
                return this.readable;
            }
        }

        public override bool CanSeek 
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return this.writeable; }
        }

        /// <summary>
        /// Defers to Stream.ReadTimeout, which throws InvalidOperationException unless a subclass
        /// overrides this again.
        /// </summary>
        public override int ReadTimeout
        {
            get
            {
                return base.ReadTimeout;
            }
            set
            {
                base.ReadTimeout = value;
            }
            
        }

        public virtual bool DataAvailable
        {
            get 
            {
                ThrowIfDisposed();
                ThrowIfSocketIsNull();
                // Any nonzero Available counts as data waiting; for example, Available 3 gives
                // true and 0 gives false.
                return (this.socket.Available == 0 ? false : true); 
            }
        }

        /// <summary>
        /// Length and Position always throw, matching CanSeek being false; Seek and SetLength are
        /// left abstract for subclasses.
        /// </summary>
        public override long Length 
        { 
            get 
            {
                throw new NotSupportedException("Unsupported");
            } 
        }

        public override long Position 
        {
            get 
            {
                throw new NotSupportedException("Unsupported");
            }
            set 
            {
                throw new NotSupportedException("Unsupported");
            }
        }

        protected IndependentTransportsSocket Socket
        {
            get { return this.socket; }
        }
        #endregion
    }
}
