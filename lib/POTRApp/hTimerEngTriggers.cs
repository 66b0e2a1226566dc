/*
 * Values 0 to 5 pair the position, VPR and send groups with engine on and engine off.
 */
namespace POTRApp
{
    public enum hTimerEngTriggers
	{
		POS_ENG_ON = 0,
		POS_ENG_OFF = 1,
		VPR_ENG_ON = 2,
		VPR_ENG_OFF = 3,
		SEND_ENG_ON = 4,
		SEND_ENG_OFF = 5
	}
}
