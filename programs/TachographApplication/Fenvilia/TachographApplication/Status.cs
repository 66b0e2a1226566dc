/*
 * Holds the tachograph application's state, a StatusEnum value and a session id, and saves it as
 * XML. Write serializes the object to its file path and, when the \Hard Disk\ directory exists,
 * writes a second copy there. Read deserializes a file and restores the path, which the XML does
 * not hold. Because of the XmlInclude attributes, a file written from a subclass reads back as
 * that subclass.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Fenvilia.DTCO;

namespace Fenvilia.TachographApplication
{
    /// <summary>
    /// Status class to keep current status of tachograph application 
    /// </summary>
    [XmlInclude(typeof (StatusWithDelay))]
    [XmlInclude(typeof (StatusWithDelayAndAtr))]
    [XmlInclude(typeof (StatusWithDelayAndAtrAndDrl))]
    [XmlInclude(typeof (CalendarDay))]
    [XmlInclude(typeof (DateTime))]
    [XmlInclude(typeof(DataInputType))]
    public class Status : ICloneable
    {
        /// <summary>
        /// Prefix for the second copy, joined to statusFilePath as plain text, so a path of
        /// status.xml gives \Hard Disk\status.xml.
        /// </summary>
        private const string usbKeyPath = @"\Hard Disk\";
        private StatusEnum statusValue;
        private byte[] sessionId;        
        private string statusFilePath;
        public StatusEnum StatusValue
        {
            get { return statusValue; }
            set { statusValue = value; }
        }

        public byte[] SessionId
        {
            get { return sessionId; }
            set { sessionId = value; }
        }
        
        /// <summary>
        /// Not serialized. Read sets it from its argument, but an instance built by the
        /// parameterless constructor has no path until one is assigned, and Write needs it.
        /// </summary>
        [XmlIgnore]
        public string StatusFilePath
        {
            get { return statusFilePath; }
            set { statusFilePath = value; }
        }

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to rebuild the object.
        /// </summary>
        public Status()
        {
        }

        public Status(byte[] sessionId, StatusEnum statusValue, string filePath)
        {
            this.sessionId = sessionId;
            this.statusValue = statusValue;
            statusFilePath = filePath;
        }

        /// <summary>
        /// Write current status to file
        /// </summary>
        public void Write()
        {
            XmlSerializer writer =
                new XmlSerializer(typeof (Status));
            // FileMode.Create truncates any existing file, so each Write replaces the previous
            // status instead of appending to it.
            using (
                FileStream file = new FileStream(statusFilePath,
                                                 FileMode.Create,
                                                 FileAccess.Write))
            {
                writer.Serialize(file, this);
            }

            if (Directory.Exists(usbKeyPath))
            {
                XmlSerializer writerUsb = new XmlSerializer(typeof (Status));
                using (
                    FileStream fileUsb =
                        new FileStream(usbKeyPath + statusFilePath, FileMode.Create,
                                       FileAccess.Write))
                {
                    writerUsb.Serialize(fileUsb, this);
                }
            }
        }

        /// <summary>
        /// Read Status from file
        /// </summary>
        public static Status Read(string statusFilePath)
        {
            Status status = null;
            // Serializing as typeof(Status) still lets the result be any subclass registered by
            // XmlInclude; CalendarDay[] is added as a further known type.
            XmlSerializer writer = new XmlSerializer(typeof (Status), new Type[] { typeof(CalendarDay[])});
            using (FileStream file = new FileStream(statusFilePath, FileMode.Open, FileAccess.Read))
            {
                status = (Status) writer.Deserialize(file);
            }
            status.statusFilePath = statusFilePath;
            return status;
        }

        public virtual object Clone()
        {
            // Copies the session id array so the clone can change independently; a null sessionId
            // throws here.
            return new Status((byte[]) sessionId.Clone(), statusValue, statusFilePath);
        }

        /// <summary>
        /// XmlSerializer stores these values by name, so renaming a member stops older status files
        /// from reading back.
        /// </summary>
        public enum StatusEnum
        {
            NotDefined = 0,
            AppNotActive = 1,
            AppActiveIdle = 2,
            WaitBeginAuth = 3,
            FirstAuthStep = 4,
            IntermediateAuthStep = 5,
            AbortAuthAndRetry = 6,
            AbortAuthAndDeactivate = 7,
            AbortAuthAndIdle = 8,
            StartDownload = 9,
            PerformDownload = 10,
            Downloading = 11,
            DownloadWaitForKeyOn = 12,
            SendDownloadedData = 13,
            WaitForClear = 14,
            Clearing = 15,
        }
    }
}
