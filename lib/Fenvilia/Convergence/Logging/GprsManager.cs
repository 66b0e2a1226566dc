/*
 * Opens and tracks one GPRS data connection to a single network destination that the constructor
 * adds. Connect first releases any earlier connection, then creates a best-effort Connection,
 * subscribes ConnectionStatusChanged and starts establishing it. That handler sets the public
 * connected flag and records how long establishment took. Callers poll connessione.Status or
 * connected until the link is up, and call Disconnect when they are done.
 */
using System.Collections;
using System;
using System.Runtime.InteropServices;
using Microsoft.Automotive.CommunicationServices;
using Microsoft.Automotive.Telephony;
 
namespace Fenvilia.Convergence.Logging
{
	/// <summary>
	/// Classe per la gestione della connesione GPRS
	/// </summary>
	internal class GprsManager
	{
		#region Eventi

		/// <summary>
		/// Null until Connect runs and null again after Disconnect, so callers must call Connect
		/// before reading its Status.
		/// </summary>
		public Connection connessione;
		private ArrayList ResultArray;
		public bool connected;
		int networkDestinationIndex;
		ArrayList networkDestinationArray;
		/// <summary>
		/// Holds the tick count taken at Establish until Connected arrives, then holds the elapsed
		/// milliseconds; for example a start at 1000 and Connected at 4200 leave 3200.
		/// </summary>
		long ConnectionTime;

		public GprsManager()
		{
			networkDestinationArray = new ArrayList();
			ResultArray = new ArrayList();
			networkDestinationArray.Add(new NetworkDestination(new Guid("436EF144-ABCD-4863-A041-8F905A62C572")));
			networkDestinationIndex = 0;
		}

		public void Disconnect()
		{

			if (connessione != null)
			{
				// Release gives the connection back before the reference is dropped.
				connessione.Release();
				connessione = null;

			}

			connected = false;

		}


		public void Connect()
		{
			// Calling Disconnect first keeps at most one live connection per manager, even when
			// Connect is called twice in a row.
			Disconnect();

			if (networkDestinationIndex >= 0 && networkDestinationIndex < this.networkDestinationArray.Count)
			{
				connessione = new Connection((NetworkDestination)networkDestinationArray[0], ConnectionPriority.BestEffort);
				connessione.StatusChanged += ConnectionStatusChanged;
				// The start tick is read just before Establish, so the measured time covers only
				// establishment.
				ConnectionTime = Environment.TickCount; connessione.Establish();
			}
			else
			{
				LogManager.WriteLine("[GPRS MANAGER] Could not establish a connection.");
			}

		}



		private void connessione_StatusChanged(object sender, ConnectionStatusEventArgs e)
		{
			LogManager.WriteLine("GRPR CONNECTION : " + e.Status);
			if (e.Status == ConnectionStatus.Connected)
				connected = true;
		}



		private void ConnectionStatusChanged(object sender, ConnectionStatusEventArgs e)
		{
			string Result = string.Empty;
			LogManager.WriteLine("GprsConnection connection status: " + e.Status.ToString());

			switch (e.Status)
			{
				case ConnectionStatus.Connected:
					connected = true;
					ConnectionTime = Environment.TickCount - ConnectionTime;
					// The timing message is only collected in ResultArray and is not written to
					// the log.
					ResultArray.Add(string.Format("Connection created in {0} msec", ConnectionTime));
					break;

				case ConnectionStatus.Connection:
					connected = true;
					break;

				case ConnectionStatus.Disabled:
				case ConnectionStatus.Disconnected:
				case ConnectionStatus.HighPriorityBlocksSent:
				case ConnectionStatus.LowPriorityBlocksSent:
				case ConnectionStatus.MediumPriorityBlocksSent:
				case ConnectionStatus.NetworkSearch:
				case ConnectionStatus.Offline:
				case ConnectionStatus.PendingAvailability:
				case ConnectionStatus.PendingConnection:
				case ConnectionStatus.PendingConnectionAttempt:
				case ConnectionStatus.PendingEstablishment:
					if (!connected)
					{
					}
					break;
				case ConnectionStatus.PendingDisconnection:
					break;
				case ConnectionStatus.PendingRelease:
					break;
			}
		}

		#endregion
	}
}
