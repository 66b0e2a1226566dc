/*
 * Struct of tester-present settings handed to sockets when tester-present starts: a public
 * timeout, resolution and suppress-response flag, beside internal reserved fields and an event
 * handle.
 */
using System;
using System.Runtime.InteropServices;


namespace Fenvilia.Transport
{
    /// <summary>
    /// Sequential layout keeps fields in declared order, so the reserved ints come first and the
    /// handle last.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TesterPresent
    {
        //reserved fields
        internal int testerPresentType;
        internal int addressType;

        private int timeout;
        private int resolution;
        private bool suppressResponse;

        internal IntPtr hEvent;

        public int Timeout
        {
            get { return this.timeout; }
            set { this.timeout = value; }
        }

        public int Resolution
        {
            get { return this.resolution; }
            set { this.resolution = value; }
        }

        public bool SuppressResponse
        {
            get { return this.suppressResponse; }
            set { this.suppressResponse = value; }
        }

        /// <summary>
        /// Zeroes the reserved fields and the handle; for example, new TesterPresent(2000, true,
        /// 10) gives Timeout 2000, SuppressResponse true and Resolution 10.
        /// </summary>
        public TesterPresent(int timeout, bool suppressResponse, int resolution)
        {
            this.testerPresentType = 0;
            this.addressType = 0;
            this.timeout = timeout;
            this.suppressResponse = suppressResponse;
            this.resolution = resolution;
            this.hEvent = IntPtr.Zero;
        }
    }
}
