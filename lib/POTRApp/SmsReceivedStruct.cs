/*
 * One received message's fields; all are strings except the hDeviceCallMode call mode and the
 * timestamp.
 */
using System;

namespace POTRApp
{
    public struct SmsReceivedStruct
    {
        public string DstApp;
        public string SrcApp;
        public hDeviceCallMode CenterCallMode;
        public DateTime TimeStamp;
        public string Version;
        public string Check;
        public string Body;
        public string ReqId;
        public string SourceNumber;
    }
}
