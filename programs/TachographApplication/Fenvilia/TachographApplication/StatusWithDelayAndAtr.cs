/*
 * Adds the card answer-to-reset record to the status with delay; it is stored in the same XML file
 * because Status registers this type with XmlInclude.
 */
using Fenvilia.DTCO;

namespace Fenvilia.TachographApplication
{
    public class StatusWithDelayAndAtr : StatusWithDelay
    {
        private CardAnswerToReset atr;

        public CardAnswerToReset Atr
        {
            get { return atr; }
            set { atr = value; }
        }

        public StatusWithDelayAndAtr()
        {
        }

        public StatusWithDelayAndAtr(
            byte[] sessionId, StatusEnum statusValue,  string filePath, 
            int delay, CardAnswerToReset atr)
            : base(sessionId, statusValue, filePath, delay)
        {
            this.atr = atr;
        }

        public override object Clone()
        {
            // Passes SessionId and Atr on as they are, without copying them.
            return new StatusWithDelayAndAtr(SessionId, StatusValue, StatusFilePath, Delay, atr);
        }
    }
}
