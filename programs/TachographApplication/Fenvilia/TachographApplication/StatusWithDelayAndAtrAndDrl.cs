/*
 * Adds a download request list to the status with delay and answer-to-reset. Like the other status
 * types it relies on Status to write and read the file, and its parameterless constructor serves
 * XmlSerializer.
 */
using Fenvilia.DTCO;

namespace Fenvilia.TachographApplication
{
    public class StatusWithDelayAndAtrAndDrl : StatusWithDelayAndAtr
    {
        private DownloadRequestList downloadRequestList;

        public DownloadRequestList DownloadRequestList
        {
            get { return downloadRequestList; }
            set { downloadRequestList = value; }
        }

        public StatusWithDelayAndAtrAndDrl()
        {
        }

        public StatusWithDelayAndAtrAndDrl(byte[] sessionId,  StatusEnum statusValue, string filePath, 
            int delay, CardAnswerToReset atr, DownloadRequestList downloadRequestList)
            : base(sessionId, statusValue,filePath, delay, atr)
        {
            this.downloadRequestList = downloadRequestList;
        }

        public override object Clone()
        {
            // Reuses the same SessionId, Atr and download request list objects rather than copying
            // them.
            return new StatusWithDelayAndAtrAndDrl(
                SessionId, StatusValue, StatusFilePath, Delay, Atr, downloadRequestList);
        }
    }
}
