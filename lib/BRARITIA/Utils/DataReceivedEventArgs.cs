using System;

namespace BRARITIA.Utils
{
    /// <summary>
    /// Arguments passed to the event when a data line is received.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        protected string _DataReceived;

        /// <summary>
        /// Both values are stored as given with no null check; Header refers to the caller's
        /// collection itself, so later changes to it show here.
        /// </summary>
        public DataReceivedEventArgs(string ReceivedData, System.Net.WebHeaderCollection HeaderC )
        {
            _DataReceived = ReceivedData;
            _Header = HeaderC;
        }
        /// <summary>
        /// String received
        /// </summary>
        public string Data
        {
            get 
            {
                return _DataReceived;
            }
        }

        protected System.Net.WebHeaderCollection _Header;
        public System.Net.WebHeaderCollection Header
        {
            get
            {
                return _Header;
            }
        }

    }
}
