/*
 * Wraps a received SMS as event data and copies its body into Text when the wrapper is built.
 * Valid, Culture and IsMission are read-only. A failure while copying is logged, and the
 * constructor does not rethrow it.
 */
using System;
using System.Globalization;

using Fenvilia.Convergence;
using Fenvilia.Convergence.Logging;
using POTRApp;

namespace BRARITIA.Utils
{
    public class TextSmsReceivedEventArgs : EventArgs
    {
        protected bool _valid=false;
        public bool Valid
        {
            get { return _valid; }
        }

        protected SmsReceivedStruct _theSMS;
        public SmsReceivedStruct SMS
        {
            get { return _theSMS; }
        }

        protected bool _bIsMission;

        protected string _Body;

        protected CultureInfo _SMSCulture;
        public CultureInfo Culture
        {
            get { return _SMSCulture; }
        }

        public string Text
        {
            get { return _Body; }
        }

        public bool IsMission
        {
            get { return _bIsMission; }
        }

        public TextSmsReceivedEventArgs(SmsReceivedStruct mySMS)
        {
            try
            {
                this._theSMS = mySMS;
                _valid = true;

                _Body = mySMS.Body;

                _valid = true;
            }
            catch (Exception e)
            {
                // Only the exception's message is logged before it is swallowed. Fields assigned
                // before the failure keep their values, so the caller still gets an object.
                LogManager.WriteLine("[ModemManager::TextSmsReceivedEventArgs] Exception " + e.Message);
            }
        }
    }
}
