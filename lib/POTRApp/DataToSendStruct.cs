/*
 * One outgoing payload with source and destination applications and an attempt count.
 */
namespace POTRApp
{
    public struct DataToSendStruct
    {
        public string Data;
        public string DestApplication;
        public string SrcApplication;
        public int NumberOfAttempt;
    }
}
