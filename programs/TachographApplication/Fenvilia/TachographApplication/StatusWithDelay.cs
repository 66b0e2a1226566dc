/*
 * Extends the saved status with an integer delay, which is serialized along with the base fields.
 */
using Fenvilia.DTCO;

namespace Fenvilia.TachographApplication
{
    public class StatusWithDelay : Status
    {
        private int delay;

        public int Delay
        {
            get { return delay; }
            set { delay = value; }
        }

        public StatusWithDelay()
        {
        }

        public StatusWithDelay(byte[] sessionId, StatusEnum statusValue, string filePath, int delay)
            : base(sessionId, statusValue, filePath)
        {
            this.delay = delay;
        }

        public override object Clone()
        {
            // The clone gets the same SessionId array as the original, not a copy.
            return new StatusWithDelay(SessionId, StatusValue, StatusFilePath, delay);
        }
    }
}
