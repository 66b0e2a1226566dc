/*
 * Base for pending asynchronous transport operations, following the standard IAsyncResult pattern
 * over an IndependentTransportsSocket. The outcome of an operation is kept in internal fields:
 * bytes transferred, error code, success flag and timestamp. These fields are exposed through
 * read-only properties. Callers can block on a ManualResetEvent, created unsignalled and handed
 * out as AsyncWaitHandle. Subclasses supply buffer setup, the blocking wait and disposal.
 */
using System;


namespace Fenvilia.Transport
{
    using System;
    using System.Net.Sockets;
    using System.Security.Permissions;
    using System.Threading;

    public abstract class IndependentTransportsAsyncResult : IAsyncResult, IDisposable
    {
        internal int bytesTransferred = 0;
        private bool completed = false;
        private ManualResetEvent completedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Tracks whether the matching End call has already run; internal code reads and writes it
        /// through EndCalled.
        /// </summary>
        private bool endCalled = false;
        internal int error = 0;
        private IndependentTransportsSocket socket = null;
        private object state = null;
        internal bool success = false;
        internal long timestamp = 0;

        internal IndependentTransportsAsyncResult(IndependentTransportsSocket socket, AsyncCallback callback, object state){}

        internal virtual void CopyData(){}

        public abstract void Dispose();

        protected virtual void Dispose(bool disposing){}
        
        /// <summary>
        /// Subclasses size their own input and output buffers here, since the base holds no byte
        /// storage.
        /// </summary>
        internal abstract void InitializeBuffers(int inBufferSize, int outBufferSize);
        
        internal abstract void InternalWaitForCompletion();
        
           
        internal virtual void OnCompletion(bool success, int error){}

        public object AsyncState
        {
            get { return this.state; }
        }

        public WaitHandle AsyncWaitHandle
        {
            // The same event instance is returned on every call, so every waiter shares one
            // signal.
            get{ return this.completedEvent; }
        }

        public int BytesTransferred
        {
            get { return this.bytesTransferred; }
        }

        /// <summary>
        /// Always false, so callers that branch on this take the asynchronous path even when an
        /// operation finished at once.
        /// </summary>
        public bool CompletedSynchronously 
        {
            get { return false; }
        }
        
        internal bool EndCalled
        {
            get { return this.endCalled; }
            set { this.endCalled = value; }
        }

        public int ErrorCode
        {
            get { return this.error; }
        }

        public bool IsCompleted
        {
            get { return this.completed; }
        }

        public IndependentTransportsSocket Socket
        {
            get { return this.socket; }
        }

        public bool Success
        {
            get { return this.success; }
        }

        public long Timestamp
        {
            get { return this.timestamp; }
        }
    }
}
