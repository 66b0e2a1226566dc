/*
 * Numbers the HMI events, grouping initialisation, short key presses, speech end and grammar
 * recognition into separate numeric ranges.
 */
namespace Fenvilia.Convergence.HmiMachine
{
    public enum HmiEventsEnum : int
    {
        /// <summary>
        /// Zero is the default for an unset enum field, so an uninitialised event reads as
        /// NotValid.
        /// </summary>
        NotValid = 0,

        //events received from hmi objects.
        InitKeyboard = 1,
        InitVoice = 2,
        ShortPressureKeyScanDown = 10,
        ShortPressureKeyScanUp = 11,
        ShortPressureKeyCancel = 12,
        ShortPressureKeyTel = 13,
        ShortPressureKeySource = 14,
        ShortPressureKeySpeak = 15,
        SpeakingEnded = 30,

        GrammarRecognized = 50


    }
}
