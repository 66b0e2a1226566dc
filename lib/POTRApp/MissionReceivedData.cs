/*
 * One mission: description, id string, start and end times, read flag.
 */
using System;

namespace POTRApp
{
    public struct MissionReceivedData
    {
        public string Description;
        public string Id;
        public DateTime StartTime;
        public DateTime EndTime;
        public bool IsRead;
    }
}
