using System;

namespace BRARITIA.Utils
{
    /// <summary>
    /// used to notify the new UTC time Event    
    /// </summary>
    public class ValidUTCTimeAvailableEventArgs : EventArgs
    {

        protected DateTime _UTCTime;

        /// <summary>
        /// Stored as given; the DateTime Kind is neither checked nor converted to UTC.
        /// </summary>
        public ValidUTCTimeAvailableEventArgs( DateTime UTCTime )
        {
            this._UTCTime = UTCTime;
        }

        public DateTime UTCTime
        {
            get { return this._UTCTime; }
        }

    }
}
