/*
 * Aliases: UNKNOWN equals NOT_VALID, FROM_CC equals CONV_CENTER, C3_COUNTER and UP_SECONDS equal
 * NETWORK.
 */
namespace POTRApp
{
	public enum hDateTimeSource
	{
		NOT_VALID = 0,
		NETWORK = 1,
		CONV_CENTER = 2,
        GPS = 3,
        FROM_CC = CONV_CENTER,
        C3_COUNTER = NETWORK,
        UP_SECONDS = NETWORK,
		UNKNOWN = 0
	}
}
