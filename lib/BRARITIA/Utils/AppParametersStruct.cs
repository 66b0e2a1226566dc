/*
 * Groups byte settings, a driver code string, two string arrays of texts, several identifier
 * strings and two boolean switches into one value type with no behaviour. Copying it copies the
 * fields, but the two arrays remain shared references.
 */
namespace BRARITIA.Utils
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
        public string engineVer;
        public string msisdn;
        public string iddDisabled;

        /// <summary>
        /// Enables tracking for "ready to displ"
        /// </summary>
        public bool bTrackingEnabled;
    
        /// <summary>
        /// Enables VPR logging
        /// </summary>
        public bool bVprLoggingEnabled;

    }
}
