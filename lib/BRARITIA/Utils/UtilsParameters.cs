/*
 * Holds process-wide settings as static properties with built-in defaults, read by the other
 * classes. Examples are the always-active switch used by Activation and the message size, queue
 * size and read timeout used by MsgQAbstraction. Setters store any value without checks, except
 * the two address properties, which ignore null. A change affects only later reads;
 * MsgQAbstraction takes the sizes each time it opens a queue.
 */
namespace BRARITIA.Utils
{
    public class UtilsParameters
    {
        #region //Flag for application always activated, without HW dongle
        /// <summary>
        /// When true, StartCheckingForActivation skips the activation query and treats the
        /// application as active at once.
        /// </summary>
        private static bool _ApplicationAlwaysActive = false;
        public static bool ApplicationAlwaysActive
        {
            get { return UtilsParameters._ApplicationAlwaysActive; }
            set { UtilsParameters._ApplicationAlwaysActive = value; }
        }
        #endregion
        #region //Parameters for synchronizing time using GPS
        /// <summary>
        /// Both are in milliseconds and accept any value, including zero or negatives.
        /// </summary>
        private static int _TimeBeforeFirstSync = 10000; //10 seconds
        private static int _TimeBeforeLaterSync = 20000; //20 seconds
        public static int TimeBeforeFirstSync
        {
            get { return UtilsParameters._TimeBeforeFirstSync; }
            set { UtilsParameters._TimeBeforeFirstSync = value; }
        }
        public static int TimeBeforeLaterSync
        {
            get { return UtilsParameters._TimeBeforeLaterSync; }
            set { UtilsParameters._TimeBeforeLaterSync = value; }
        }
        #endregion
        #region //Parameters for using fake timestamp for old gps coordinates on driver session
        private static bool _ForceFakeOldGPSCoordinates = false;
        public static bool ForceFakeOldGPSCoordinates
        {
            get { return UtilsParameters._ForceFakeOldGPSCoordinates; }
            set { UtilsParameters._ForceFakeOldGPSCoordinates = value; }
        }
        #endregion
        #region //Parameters for gps distance whem fault disappeared at start driver
        private static int _RaiseGPSErrorDistance = 20;
        public static int RaiseGPSErrorDistance
        {
            get { return UtilsParameters._RaiseGPSErrorDistance; }
            set { UtilsParameters._RaiseGPSErrorDistance = value; }
        }
        #endregion
        #region //Parameter for GPS Fault Event Enable
        private static int _GpsFaultEvent = 1;
        public static int GpsFaultEvent
        {
            get { return UtilsParameters._GpsFaultEvent; }
            set { UtilsParameters._GpsFaultEvent = value; }
        }
        #endregion
        #region //Parameters for Messaging API
        /// <summary>
        /// Size in bytes of each queue message and of the receive buffer; with the 45-byte header,
        /// the default leaves 83 bytes for a payload.
        /// </summary>
        private static int _MESSAGE_MAX_LEN = 128;
        /// <summary>
        /// Passed together with MESSAGE_MAX_LEN to every MsgQueue constructor in MsgQAbstraction.
        /// </summary>
        private static int _MAX_NUBER_OF_MESSAGE = 2;
        /// <summary>
        /// Queue read timeout in milliseconds. The receive loop retries after each timeout, so this
        /// sets how often it rechecks its stop flag.
        /// </summary>
        private static int _READ_TIMEOUT = 30000; //30 seconds
        private static string _URICC = "http://203.0.113.21/frontend/conv.ccp";
        private static int _GSMErrorTimeout = 600000; // 10 minuti
        public static int MESSAGE_MAX_LEN
        {
            get { return UtilsParameters._MESSAGE_MAX_LEN; }
            set { UtilsParameters._MESSAGE_MAX_LEN = value; }
        }
        public static int MAX_NUBER_OF_MESSAGE
        {
            get { return UtilsParameters._MAX_NUBER_OF_MESSAGE; }
            set { UtilsParameters._MAX_NUBER_OF_MESSAGE = value; }
        }
        public static int READ_TIMEOUT
        {
            get { return UtilsParameters._READ_TIMEOUT; }
            set { UtilsParameters._READ_TIMEOUT = value; }
        }
        public static string URICC
        {
            get { return UtilsParameters._URICC; }
            // Null is ignored, so this address keeps its previous value instead of becoming null.
            set { if(value != null) UtilsParameters._URICC = value; }
        }
        public static int GSMErrorTimeout
        {
            get { return UtilsParameters._GSMErrorTimeout; }
            set { UtilsParameters._GSMErrorTimeout = value; }
        }
        #endregion
        #region //Parameters for sending queue dimension
        private static int _ParSendingQueueDimension = 100;
        public static int ParSendingQueueDimension
        {
            get { return UtilsParameters._ParSendingQueueDimension; }
            set { UtilsParameters._ParSendingQueueDimension = value; }
        }
        private static string _CONVERGENCE_CENTER = "http://203.0.113.21/frontend/conv.ccp";
        public static string CONVERGENCE_CENTER
        {
            get { return UtilsParameters._CONVERGENCE_CENTER; }
            // Same null guard as URICC: assigning null leaves the current address in place.
            set { if (value != null) UtilsParameters._CONVERGENCE_CENTER = value; }
        }
        #endregion
    }
}
