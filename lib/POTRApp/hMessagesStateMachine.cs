/*
 * Message menu states; IDLE is zero, the rest number the menus 1 to 7.
 */
namespace POTRApp
{
	public enum hMessagesStateMachine
	{
		IDLE = 0,
		FIRST_MENU = 1,
		OPTION_MENU = 2,
		ANSWER_MENU = 3,
		DELETING_STATUS = 4,
		OPTION_NOTICE_STATUS = 5,
        OPTION_NOTICE_MENU = 6,
        NOTIFICATION_MENU = 7
	}

}
