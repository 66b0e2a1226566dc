/*
 * Holds a received text message with its culture, arrival time and request id, plus a notified
 * flag that can only be set once.
 */
using System;

namespace BRARITIA.Utils
{
    public struct TextSmsReceived
    {
        public string Text;
        public System.Globalization.CultureInfo Culture;
        public DateTime TimeOfArrival;
        public string ReqID;

        private bool _notified;
        public bool IsNotified
        {
            get
            {
                return this._notified;
            }
            set
            {
                // Equivalent to !_notified && value: only a false-to-true change is applied, so
                // the flag cannot be cleared. Since this is a struct, the change stays on the copy
                // it was made on.
                if (!(this._notified || !value))
                    this._notified = value;
            }
        }
    }
}
