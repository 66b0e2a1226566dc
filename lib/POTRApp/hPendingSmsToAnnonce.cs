/*
 * How many texts await announcement: none, one, or several.
 */
namespace POTRApp
{
	public enum hPendingSmsToAnnounce
	{
		NONE = 0, 
		ONESMS = 1,
		MANYSMS = 2
	}
}
