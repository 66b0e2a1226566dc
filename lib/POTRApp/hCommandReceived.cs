/*
 * Codes 1 to 5 match RequestId; 10 to 12 cover config update and activation, 20 and 21 switch
 * TELEDIAG.
 */
namespace POTRApp
{
	public enum hCommandReceived
	{
		UNKNOWN = 0,
		POS_REQ = 1, 
		HISTORY_REQ = 2, 
		VPR_REQ = 3, 
		SET_POS_TIME_DISTANCE = 4, 
		VPR_SET_SCHEDULE_TIME_DISTANCE = 5,
		CONFIG_UPD = 10, 
		ACTIVE_NO = 11,
		ACTIVE_YES = 12,
		TELEDIAG_OFF = 20,
		TELEDIAG_ON = 21
	}
}
