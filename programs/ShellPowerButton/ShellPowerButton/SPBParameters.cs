namespace ShellPowerButton
{
    class SPBParameters
    {
        private static int _KEYOFFTIMEOUT = 60;
        private static int _WATCHDOG_PERIOD = 300000;

        public static int WATCHDOG_PERIOD
        {
            get { return _WATCHDOG_PERIOD; }
            set { _WATCHDOG_PERIOD = value; }
        }

        public static int KEYOFFTIMEOUT
        {
            get { return _KEYOFFTIMEOUT; }
            set { _KEYOFFTIMEOUT = value; }
        }

    }
}
