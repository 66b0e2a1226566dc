using System;
using Fenvilia.Convergence.Logging;
using ELLEDEX.Automotive.StatusLine;

namespace POTRApp {
	/// <summary>
	/// Class ValidUTCTimeAvailableEventArgs. This class carries the data of an event that a valid utc time is available.
	/// </summary>
	public class ValidUTCTimeAvailableEventArgs : EventArgs {
		protected DateTime _UTCTime;
		public ValidUTCTimeAvailableEventArgs(DateTime UTCTime) {
			_UTCTime = UTCTime;
		}
		public DateTime UTCTime {
			get { return _UTCTime;}
		}
	}
	
	/// <summary>
	/// Class TriggerEndedScrollEventArgs.
	/// </summary>
	public class TriggerEndedScrollEventArgs: EventArgs
	{
		private string sku;
		private int change;

		public string Sku {
			get { return sku; }
		}

		public int Change {
			get { return change; }
		}

		public TriggerEndedScrollEventArgs(string sku, int change)
		{
			this.sku = sku;
			this.change = change;
		}
    }
}
