namespace Assistance
{
    /// <summary>
    /// Process-wide settings held in static fields with defaults. The setters take any value
    /// without range checks, so a change affects every user of this class for the rest of the
    /// process.
    /// </summary>
    public class ANSParameters
    {
        static int _KM_THRESHOLD = 10; // kilometers before darwing again the distance bar in ts screen
        static int _TIMEOUT_T1 = 30000; // msec timeout for SAT vocal interaction
        static int _TIMEOUT_T2 = 30000; // msec timeout for head up dispayed msg
        static int _CONNECTION_TIMEOUT = 10000; // msec
        static string _CC_NUMBER = "+tbd";
        static int _TIME_BEFORE_DOSSIER_REQUEST = 10000;
        static int _MAX_DOSSIER = 3; // maximun number of dossiers
        static int _DISTRACTION_TRESHOLD = 4; // Km/h distraction threashold
        static int _TIMEOUT_DRIVER_CARD = 60000; // msec waiting for the driver card after starting
        static int _TIMEOUT_INSERT_NUMBER = 20000; // msec, timeot between selection of new number in TS or when cursor is pressed
        /// <summary>
        /// Both odometer values are in msec. With the defaults, the due time (30000) is half the
        /// check period (60000).
        /// </summary>
        static int _SAVE_ODOMETER_DUE_TIME = 30000; // due time in msec to assure that odometer value run is up to date in nand (best effort value)
        static int _SAVE_ODOMETER_TIMER = 60000; // msec, for checking every minutes;
        static int _HOLDSCREEN_TIME = 60000; // msec , if operator doesnt' push bar in holdscreen, go back or to close
        /// <summary>
        /// Unlike most values here this is in minutes, not msec. 180 minutes is 10,800,000 msec if
        /// it is passed to a msec timer.
        /// </summary>
        static int _ETA_HOLDSCREEN = 180; // minutes (3 hours), to advantege the operator, just warning him about the incoming hold
        /// <summary>
        /// Also in minutes; convert it before comparing or mixing it with the msec timeouts.
        /// </summary>
        static int _CLOSED_HOLDSCREEN = 180; // minutes (3 hours), to advantage the operator, just warning him about the closed hold
        static int _NEW_DOSSIER_FROM_ETA_HOLDSCREEN = 10000; // msec, time that the user waits before new request (for the go box)
        /// <summary>
        /// In seconds, not msec: 60 here equals 60000 msec.
        /// </summary>
        static int _KEEPALIVE_TIME = 60; // seconds, keep alive 
        static int _WATCHDOG_PERIOD = 300000;
        // Member properties
        public static int WATCHDOG_PERIOD
        {
            get { return _WATCHDOG_PERIOD; }
            set { _WATCHDOG_PERIOD = value; }
        }

        public static int KM_THRESHOLD
        {
            get { return _KM_THRESHOLD; }
            set { _KM_THRESHOLD = value; }
        }
        public static int TIMEOUT_T1
        {
            get { return _TIMEOUT_T1; }
            set { _TIMEOUT_T1 = value; }
        }
        public static int TIMEOUT_T2
        {
            get { return _TIMEOUT_T2; }
            set { _TIMEOUT_T2 = value; }
        }
        public static int CONNECTION_TIMEOUT
        {
            get { return _CONNECTION_TIMEOUT; }
            set { _CONNECTION_TIMEOUT = value; }
        }
        public static string CC_NUMBER
        {
            get { return _CC_NUMBER; }
            // A null value is ignored and the previous number is kept, so the getter never returns
            // null.
            set { if( value != null) _CC_NUMBER = value; }
        }
        public static int TIME_BEFORE_DOSSIER_REQUEST
        {
            get { return _TIME_BEFORE_DOSSIER_REQUEST; }
            set { _TIME_BEFORE_DOSSIER_REQUEST = value; }
        }
        public static int MAX_DOSSIER
        {
            get { return _MAX_DOSSIER; }
            set { _MAX_DOSSIER = value; }
        }
        public static int DISTRACTION_TRESHOLD
        {
            get { return _DISTRACTION_TRESHOLD; }
            set { _DISTRACTION_TRESHOLD = value; }
        }
        public static int TIMEOUT_DRIVER_CARD
        {
            get { return _TIMEOUT_DRIVER_CARD; }
            set { _TIMEOUT_DRIVER_CARD = value; }
        }
        public static int TIMEOUT_INSERT_NUMBER
        {
            get { return _TIMEOUT_INSERT_NUMBER; }
            set { _TIMEOUT_INSERT_NUMBER = value; }
        }
        public static int SAVE_ODOMETER_DUE_TIME
        {
            get { return _SAVE_ODOMETER_DUE_TIME; }
            set { _SAVE_ODOMETER_DUE_TIME = value; }
        }
        public static int SAVE_ODOMETER_TIMER
        {
            get { return _SAVE_ODOMETER_TIMER; }
            set { _SAVE_ODOMETER_TIMER = value; }
        }

        public static int HOLDSCREEN_TIME
        {
            get { return _HOLDSCREEN_TIME; }
            set { _HOLDSCREEN_TIME = value; }
        }

        public static int ETA_HOLDSCREEN
        {
            get { return _ETA_HOLDSCREEN; }
            set { _ETA_HOLDSCREEN = value; }
        }

        public static int CLOSED_HOLDSCREEN
        {
            get { return _CLOSED_HOLDSCREEN; }
            set { _CLOSED_HOLDSCREEN = value; }
        }

        public static int NEW_DOSSIER_FROM_ETA_HOLDSCREEN
        {
            get { return _NEW_DOSSIER_FROM_ETA_HOLDSCREEN; }
            set { _NEW_DOSSIER_FROM_ETA_HOLDSCREEN = value; }
        }

        public static int KEEPALIVE_TIME
        {
            get { return _KEEPALIVE_TIME; }
            set { _KEEPALIVE_TIME = value; }
        }

    }
}
