/*
 * Driver menu states; IDLE is zero, so a default field starts idle.
 */
namespace POTRApp
{
	public enum hDriverStateMachine
	{
		IDLE = 0,
		SHOW_STATE = 1,
		SCROLLING_STATE = 2,
		SHOW_INPUTDIGIT = 3,
		CONFIRMING_STATE = 4
	}

}
