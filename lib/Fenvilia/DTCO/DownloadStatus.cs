/*
 * Plain data holders with no behaviour: DownloadRequestList flags which items a download should
 * cover, and DownloadStatus holds a completion flag and two byte counters for each item, kept per
 * calendar day for daily activities and separately for two cards.
 */
using System;
using System.Collections.Generic;

namespace Fenvilia.DTCO
{
    public class DownloadRequestList
    {
        public bool Overview;
        /// <summary>
        /// Unlike the other items, daily activities are requested as an array of days, one status
        /// entry each.
        /// </summary>
        public CalendarDay[] CalendarDayActivities;
        public bool EventsAndFaults;
        public bool DetailedSpeed;
        public bool TechnicalData;
        public uint CardDownload;
        public uint AdditionalData;
    }

    public class BasicStatus
    {
        public bool completed;
        /// <summary>
        /// Both counters are bytes, so each holds values from 0 to 255.
        /// </summary>
        public byte wrapAroundCounter;
        public byte blockSequenceCounter;
    }

    public class DailyActivityStatus
    {
        public DateTime calendarDay;
        public bool completed;
        public byte wrapAroundCounter;
        public byte blockSequenceCounter;
    }

    public class DownloadStatus
    {
        public BasicStatus OverviewStatus;
        public List<DailyActivityStatus> CalendarDayActivitiesStatus;
        public BasicStatus EventsAndFaultsStatus;
        public BasicStatus DetailedSpeedStatus;
        public BasicStatus TechnicalDataStatus;
        public BasicStatus Card1Status;
        public BasicStatus Card2Status;
    }

}
