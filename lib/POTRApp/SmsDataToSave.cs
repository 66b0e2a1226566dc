/*
 * Simplified received texts in a typed list, replies in an untyped ArrayList, plus the notice
 * type.
 */
using System.Collections;
using System.Collections.Generic;

namespace POTRApp
{
	public struct SmsDataToSave
	{
		public List<TextSmsReceivedSimplified> ListOfReceivedSmsSimplified;
		public ArrayList ListOfReplySms;
		public hTypeOfNotice NoticeType;
	}
}
