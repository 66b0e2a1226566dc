/*
 * Links a TextSmsReceived to an id string and a read flag.
 */
namespace POTRApp
{
	public struct TextSmsRelatedToMissionReceived
	{
		public TextSmsReceived TextSms;
		public string Id;
		public bool bIsRead;
	}
}
