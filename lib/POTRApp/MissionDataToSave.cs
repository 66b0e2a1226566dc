/*
 * Typed mission list plus untyped ArrayLists for states and unread updates, with counters, ids and
 * a key-debounce flag.
 */
using System.Collections;
using System.Collections.Generic;

namespace POTRApp
{
	public struct MissionDataToSave
	{
		public List<MissionReceivedData> ListOfMissions;
		public ArrayList ListOfMissionStates;
		public int iPendingUpdateMissionsToPopUp;
		public ArrayList UpdatedMissionsStillNotRead;
		public int iMissionInProgress;
		public bool bMissionKeyDebounce;
		public int IDMissionToDisplay;
	}
}
