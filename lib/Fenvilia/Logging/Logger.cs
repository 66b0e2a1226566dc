using Fenvilia.Convergence.Logging;

namespace Fenvilia.Logging
{
	/// <summary>
	/// Severity of a log line
	/// </summary>
	public enum TraceEventType
	{
		Critical,
		Error,
		Warning,
		Information,
		Verbose
	}

	/// <summary>
	/// Levelled log of the diagnostic libraries, written through the Convergence LogManager
	/// </summary>
	public static class Logger
	{
		public static void Write(string message)
		{
			Write(message, TraceEventType.Information);
		}

		public static void Write(string message, TraceEventType severity)
		{
			LogManager.WriteLine("[" + severity + "] " + message);
		}
	}
}
