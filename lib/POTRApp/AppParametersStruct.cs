/*
 * Holds the on-board application settings: byte values for driver and menu features, the driver
 * code, message and mission text arrays, identity strings, and the tracking and VPR switches.
 */
namespace POTRApp
{
    public struct AppParametersStruct
    {
        public byte ApplicationDriverIdentity;
        public byte ApplicationDriverActivity;
        public byte ApplicationMissionMenu;
        public byte ApplicationMessagesMenu;
        public string ApplicationDriverIdCode;
        public string[] ApplicationTextMessaging;
        public string[] ApplicationTextMission;
        public string engineVer; // engine-version
        public string msisdn; // platform-mobile-network-number
        public string iddDisabled;
        public bool bTrackingEnabled; // Manages Activation ON / OFF.
        public bool bVprLoggingEnabled; // Manages VPR ON / OFF.
    }
}
