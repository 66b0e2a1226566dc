/*
 * Event data that pairs a received SMS with the command recognized from it. Both values are set
 * once in the constructor and exposed read-only.
 */
using System;
using POTRApp;

namespace BRARITIA.Utils
{
    /// <summary>
    /// raise this event anytime the demandSystem driver recognize an SMS trigger 
    /// </summary>
    public class  SmsTriggerHappenedEventArgs : EventArgs
    {
        private readonly SmsReceivedStruct _theSMS;
        public SmsReceivedStruct SMS
        {
            get 
            {
                return this._theSMS;
            }
        }

        private readonly hCommandReceived _Cmd;
        public hCommandReceived Cmd
        {
            get
            {
                return this._Cmd;
            }

        }

        /// <summary>
        /// Both values are stored as given, with no null check and no check that the command
        /// matches the message.
        /// </summary>
        public SmsTriggerHappenedEventArgs(SmsReceivedStruct mySMS, hCommandReceived myCmd)
        {
            this._theSMS = mySMS;
            this._Cmd = myCmd;
        }
    }
}
