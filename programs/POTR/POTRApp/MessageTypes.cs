/*
 * Holds a received text SMS with its text, culture, arrival time and request ID, and sends an SMS
 * notification through the Messages singleton whenever IsNotified changes from false to true.
 */
using System;
using System.Globalization;

using BRARITIA.Utils;


namespace POTRApp
{
    #region Structures

    public struct TextSmsReceived
    {
        public string Text;
        public CultureInfo Culture;
        public DateTime TimeOfArrival;
        public string ReqID;

        private bool _notified;
        public bool IsNotified
        {
            get
            {
                return _notified;
            }
            set
            {
                // "Sends", not "Notifies"
                if ((_notified == false) && (value == true))
                    Messages.Instance.SendSMSNotificationToCC(this);

                // The flag is stored only after the send call, so the copy passed to
                // SendSMSNotificationToCC still shows IsNotified as false.
                _notified = value;
            }
        }
    }

   
    #endregion
}
