/*
 * Writes the application's debug lines to a temporary log file, rotates it into numbered files
 * once it grows past a size limit, and uploads those files in the background through InvioFile.
 * Initialize must run first: it hooks power notifications, creates the local folders and reloads
 * the persisted enable flag, FTP settings and file counter. Start or a LOG ON command then opens
 * the temporary file, and WriteLine appends to it with a periodic size check. Rotation can be
 * triggered by size, by a GET LOG command or by a power event. It copies the temporary file into
 * the log folder and starts a thread that uploads and deletes pending files.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Microsoft.Automotive.Power;

namespace Fenvilia.Convergence.Logging
{
	/// <summary>
	/// Carries one debug message text, read back through Text.
	/// </summary>
	public class DebugMessageEventArgs : EventArgs
	{
		protected string _DebugMessage;

		public DebugMessageEventArgs(string DebugMessage)
		{
			_DebugMessage = DebugMessage;
		}

		public string Text
		{
			get{ return _DebugMessage; }
		}
	}


	static public class LogManager
	{
		/// <summary>
		/// Size limit in bytes for the temporary log. IsLogFileFull reports full only when the file
		/// is strictly larger than this.
		/// </summary>
		private const int _MaxLogFileLength = 250000;
		/// <summary>
		/// Rotation copies into the log folder only while that folder holds fewer than this many
		/// entries. When the copy is skipped, the temporary file is still deleted.
		/// </summary>
		private const int _MaxNumOfLogFiles = 4;

		private static string _applicationName = "";
		private static string _folderName = "";
		private static bool _bFileLoggingEnabled = false;
		/// <summary>
		/// Sequence number for the next rotated file, persisted in LogFileCounter.txt and padded to
		/// six digits; with application name "App", 7 gives \AppLog\AppLog_000007.txt.
		/// </summary>
		private static int _iFileCounter = 0;
		private static System.IO.FileInfo _theLogFileInfo;
		private static System.IO.StreamWriter _theStrWr = null;
		/// <summary>
		/// Serialises writes and rotation inside this process, while _theMutex adds a wait of at
		/// most five seconds inside WriteLine.
		/// </summary>
		private static object _mutexObj = new Object();
		private static Mutex _theMutex;
		/// <summary>
		/// Counts writes since the last size check, and is reset after each check and after a
		/// forced rotation.
		/// </summary>
		private static int _iFileLengthCheckCounter = 0;
		private static bool _IsInitialized = false;
		/// <summary>
		/// True while ThreadSendLog is uploading, so that a second sending thread returns
		/// immediately.
		/// </summary>
		private static bool _bIsSending = false;
		private static string _RemoteFolder;
		private static string _FtpAddress;
		private static string _UserName;
		private static string _Password;
		/// <summary>
		/// Becomes true once the counter wraps past 999999, so later copies may overwrite existing
		/// numbered files.
		/// </summary>
		private static bool _bOverwriteLogFiles = false;
		private static int _iNumOfPendingFiles = 0;


		// public properties

		public static int MaxLogFileLength
		{
			get
			{
				return _MaxLogFileLength;
			}
		}

		public static int MaxNumOfLogFiles
		{
			get
			{
				return _MaxNumOfLogFiles;
			}
		}

		public static bool IsSending
		{
			get
			{
				return _bIsSending;
			}
		}

		public static int PendingFiles
		{
			get
			{
				return _iNumOfPendingFiles;
			}
		}



		// public methods

		public static void Initialize(string RemoteFolder, string RemoteSubFolder, string ApplicationName)
		{
			power = new AutomotivePowerNotifications();
			power.Notify += new AutomotivePowerNotificationsEventHandler(OnPowerEvent);
			// Casting -1 sets every bit of the flags type, which asks for all notification types.
			power.Start(unchecked((PowerNotificationTypes)(-1)));
			_applicationName = ApplicationName;
			// _folderName is the remote base folder, to which the sending thread appends the
			// sub-folder. Local data lives in \App and \AppLog at the device root, for application
			// name "App".
			_folderName = RemoteFolder + "Log";
			if (System.IO.Directory.Exists(@"\" + _applicationName) == false) System.IO.Directory.CreateDirectory(@"\" + _applicationName);
			if (System.IO.Directory.Exists(@"\" + _applicationName + "Log") == false) System.IO.Directory.CreateDirectory(@"\" + _applicationName + "Log");
			// The enable flag must be loaded before Start or WriteLine runs, because both methods
			// check it.
			LoadLoggingState();
			LoadFileNumber();

			if (_bFileLoggingEnabled == true)
				System.Diagnostics.Debug.WriteLine("[" + _applicationName + "][LogManager::Initialize] Logging enabled !!!");
			else
				System.Diagnostics.Debug.WriteLine("[" + _applicationName + "][LogManager::Initialize] Logging disabled !!!");

			_RemoteFolder = RemoteSubFolder;
			_theMutex = new Mutex();

		}

		// private methods

		private static AutomotivePowerNotifications power;

		private static void LoadLoggingState()
		{
			try
			{
				using (System.IO.StreamReader theStrRead = System.IO.File.OpenText(@"\" + _applicationName + @"\LogManager.txt"))
				{
					String line;
					line = "";
					while ((line = theStrRead.ReadLine()) != null)
					{
						// Settings layout is either a line "1" followed by FTP address, user name
						// and password, or a single "0". Reading continues to the end, so the last
						// flag line read wins.
						if (line == "1")
						{
							_bFileLoggingEnabled = true;
							_FtpAddress = theStrRead.ReadLine();
							_UserName = theStrRead.ReadLine();
							_Password = theStrRead.ReadLine();
						}
						else
							_bFileLoggingEnabled = false;
					}
				}
			}
			catch
			{
				// A missing or unreadable settings file is recreated from the current flag, which
				// starts out false.
				SaveLoggingState(_bFileLoggingEnabled);
			}
		}

		private static void SaveFileNumber()
		{
			try
			{
				using (System.IO.StreamWriter theStr = System.IO.File.CreateText(@"\" + _applicationName + @"\LogFileCounter.txt"))
				{
					theStr.WriteLine(_iFileCounter);
					theStr.Flush();
					theStr.Close();
				}
			}
			catch
			{
				// do nowt
			}
		}

		private static void LoadFileNumber()
		{
			try
			{
				using (System.IO.StreamReader theStrRead = System.IO.File.OpenText(@"\" + _applicationName + @"\LogFileCounter.txt"))
				{
					String line;
					line = "";
					while ((line = theStrRead.ReadLine()) != null)
					{
						// The last parsed line wins. A parse error falls to the catch, which
						// restarts numbering at 0 and rewrites the file.
						_iFileCounter = int.Parse(line);
					}
				}
			}
			catch
			{
				_iFileCounter = 0;
				SaveFileNumber();
			}
		}

		public static bool Start()
		{
			try
			{
				// Returns false without opening a file when logging is disabled. An exception
				// while opening turns logging off.
				if (_bFileLoggingEnabled == false) return false;
				StartSendingAndCreateNewLogFile();
				_IsInitialized = true;
			}
			catch
			{
				_bFileLoggingEnabled = false;
				_IsInitialized = true;
			}
			return _IsInitialized;
		}

		public static bool HandleDebugMessage(string debugMessage)
		{
			try
			{
				// Strips an optional application-name prefix, ignoring case. After that, only "LOG
				// ON" is matched ignoring case, while "LOG OFF" and "GET LOG" must match exactly.
				if (debugMessage.ToUpper().StartsWith(_applicationName.ToUpper() + " ") == true) debugMessage = debugMessage.Substring(_applicationName.Length + 1);

				string key;
				if (debugMessage.ToUpper().StartsWith("LOG ON") == true) key = "LOG ON"; else key = debugMessage;

				switch (key)
				{
					case "LOG ON":

						//Log ON <ftp server> <username> <password>
                        string[] strParams = debugMessage.Split(' ');
						// Expects at least five space-separated words, as in "LOG ON srv usr pwd",
						// which yields the address, user and password at indexes 2 to 4. Fewer
						// words make the indexing throw, and the command is rejected.
						try
						{
							_FtpAddress = strParams[2];
							_UserName = strParams[3];
							_Password = strParams[4];
						}
						catch
						{
							LogManager.WriteLine("[LogManager::OnDebugMessageReceived] Enable log sms syntax is wrong!");
							return false;
						}


						_bFileLoggingEnabled = true;
						SaveLoggingState(true);

						// The settings are saved even when logging is already running, and only
						// the opening of the file is skipped.
						if (_IsInitialized == true) return true;
						StartSendingAndCreateNewLogFile();
						_IsInitialized = true;

						LogManager.WriteLine("[LogManager::OnDebugMessageReceived] Logging enabled.");
						return true;

					case "LOG OFF":
						_bFileLoggingEnabled = false;
						SaveLoggingState(false);
						// Shutdown only clears the initialised flag, so the temporary file stays
						// open and is reused by the next rotation.
						Shutdown();
						LogManager.WriteLine("[LogManager::OnDebugMessageReceived] Logging disabled.");
						return true;

					case "GET LOG":
						if (_bFileLoggingEnabled == false) return false;
						StartSendingAndCreateNewLogFile();
						// Resetting the counter postpones the next size check by eleven writes.
						_iFileLengthCheckCounter = 0;

						LogManager.WriteLine("[LogManager::OnDebugMessageReceived] Sending log now.");

						return true;
					default:
						return false;
				}
			}
			catch (Exception e)
			{
				LogManager.WriteLine("[LogManager::OnDebugMessageReceived] Exception " + e.Message);
			}
			return false;
		}

		private static void SaveLoggingState(bool enabled)
		{
			// Rewrites the whole settings file. IO errors are not caught here and reach the
			// caller.
			using (System.IO.StreamWriter theStrWr = System.IO.File.CreateText(@"\" + _applicationName + @"\LogManager.txt"))
			{
				if (enabled == true)
				{
					theStrWr.WriteLine("1");
					theStrWr.WriteLine(_FtpAddress);
					theStrWr.WriteLine(_UserName);
					theStrWr.WriteLine(_Password);
				}
				else
				{
					theStrWr.WriteLine("0");
				}
				theStrWr.Flush();
				theStrWr.Close();
			}
		}

		public static void Shutdown()
		{
			_IsInitialized = false;
		}

		private static void StartSendingAndCreateNewLogFile()
		{
			string strRootPath = @"\" + _applicationName + @"Log\";

			try
			{
				string[] strFiles;
				lock (_mutexObj)
				{
					// Rotation happens only when a writer is already open, so the first call just
					// opens the temporary file.
					if (_theStrWr != null)
					{
						_theStrWr.Flush();
						_theStrWr.Close();
						_theStrWr = null;

						if (System.IO.File.Exists(@"\" + _applicationName + @"\TempLog.txt") == true)
						{
							// Advances to the first unused number; for example, a counter at 5
							// with files 6 and 7 present ends at 8. Past 999999 it restarts at 0
							// and enables overwriting.
							_iFileCounter++;
							while (System.IO.File.Exists(@"\" + _applicationName + @"Log\" + _applicationName + @"Log_" + _iFileCounter.ToString("000000") + @".txt") == true)
							{
								_iFileCounter++;
								if (_iFileCounter > 999999)
								{
									_bOverwriteLogFiles = true;
									_iFileCounter = 0;
									break;
								}
							}

							strFiles = System.IO.Directory.GetFileSystemEntries(strRootPath);
							if (strFiles.Length < MaxNumOfLogFiles)
							{
								try
								{
									System.IO.File.Copy(@"\" + _applicationName + @"\TempLog.txt", @"\" + _applicationName + @"Log\" + _applicationName + @"Log_" + _iFileCounter.ToString("000000") + @".txt", _bOverwriteLogFiles);
								}
								catch { }
							}
							// The sending thread reads only the log folder, not the temporary file
							// that is deleted and reopened next.
							AsyncSendFile();
							System.IO.File.Delete(@"\" + _applicationName + @"\TempLog.txt");
						}
					}

					// AutoFlush puts each line on disk at once, so the size check sees the current
					// length.
					_theStrWr = System.IO.File.AppendText(@"\" + _applicationName + @"\TempLog.txt");
					_theStrWr.AutoFlush = true;
				}

				_theLogFileInfo = new System.IO.FileInfo(@"\" + _applicationName + @"\TempLog.txt");
			}
			catch
			{
				// do nowt
			}
		}

		private static void AsyncSendFile()
		{
			Thread thread = new Thread(new ThreadStart(ThreadSendLog));
			thread.IsBackground = true;
			thread.Start();
		}

		private static void ThreadSendLog()
		{
			string strAutoState = default(string);

			string strWakeupState = default(string);
			string strRootPath = @"\" + _applicationName + @"Log\";

			string[] strFiles;
			string strFile;
			int iCounter;

			// If an upload is already running, a newly rotated file simply stays in the log folder
			// until a later sending thread picks it up.
			if (_bIsSending == true)
			{
				LogManager.WriteLine("[LogManager::ThreadSendLog] Exiting because of re-entrance");
				return;
			}
			Microsoft.Automotive.Power.ExtendedAutomotivePowerState extpowerstate = (Microsoft.Automotive.Power.ExtendedAutomotivePowerState)0;

			AutomotivePowerNotifications.GetSystemPowerState(out strAutoState, out extpowerstate); 
			// No upload starts while the system is suspending.
			if ((extpowerstate == ExtendedAutomotivePowerState.SuspendingConvenience) || (extpowerstate == ExtendedAutomotivePowerState.SuspendingNow))
			{
				LogManager.WriteLine("[LogManager::ThreadSendLog] Exiting because suspending !");
				return;
			}

			_bIsSending = true;
			InvioFile Invio = new InvioFile();
			Invio.SetFtpAccessData(_FtpAddress, _UserName, _Password);
			Invio.RemoteFolder = _folderName + @"\" + _RemoteFolder;

			LogManager.WriteLine("[LogManager::ThreadSendLog] Sending log file");
			strFiles = System.IO.Directory.GetFileSystemEntries(strRootPath);
			// Sorting the paths sends files in counter order, because six-digit zero padding keeps
			// the names in lexical order.
			System.Array.Sort(strFiles);

			try
			{
				for (int i = 0; i < strFiles.Length; i++)
				{
					if (System.IO.File.Exists(strFiles[i]) == false) continue;
					strFile = System.IO.Path.GetFileName(strFiles[i]);
					// Archives left in the folder are skipped, so only plain log files are sent.
					if (strFile.EndsWith(@".zip") == true) continue;
					// Makes up to five InviaFile calls per file, each with up to six passes of its
					// own, waiting 15 seconds between calls. If the system starts suspending, the
					// loop stops and the file stays for a later run.
					for (iCounter = 0; iCounter < 5; iCounter++)
					{
						if (Invio.InviaFile(strRootPath, strFile) == true)
						{
							// A file is deleted only after a successful upload, and the counter is
							// saved each time.
							System.IO.File.Delete(@"\" + _applicationName + @"Log\" + strFile);
							SaveFileNumber();
							break;
						}
						LogManager.WriteLine("[LogManager::ThreadSendLog] Error sending file " + strFile + ". Attempt " + iCounter);
						SaveFileNumber();
						System.Threading.Thread.Sleep(15000);
						Microsoft.Automotive.Power.ExtendedAutomotivePowerState extpowerstate1 = (Microsoft.Automotive.Power.ExtendedAutomotivePowerState)0;
						Microsoft.Automotive.Power.AutomotivePowerNotifications.GetSystemPowerState(out strWakeupState, out extpowerstate1);
						if ((extpowerstate1 == ExtendedAutomotivePowerState.SuspendingConvenience) || (extpowerstate1 == ExtendedAutomotivePowerState.SuspendingNow)) break;
					}
				}
			}
			catch
			{
				LogManager.WriteLine("[LogManager::ThreadSendLog] Exception");
				SaveFileNumber();
			}

			_bIsSending = false;
		}

		private static bool IsLogFileFull()
		{
			// Refresh is needed because FileInfo keeps the length it read earlier.
			_theLogFileInfo.Refresh();
			long length = _theLogFileInfo.Length;
			System.Diagnostics.Debug.WriteLine("[" + _applicationName + "][LogManager::ThreadSendLog] Log file length: " + length.ToString());
			if (length > LogManager.MaxLogFileLength) return true;
			return false;
		}

		public static void WriteLine(string txtDebug)
		{
			bool bMutexGrabbed = false;
			// Every line reaches debug output with the application prefix. File output also needs
			// logging to be enabled and initialised.
			string buf = "[" + _applicationName + "]" + txtDebug;
			System.Diagnostics.Debug.WriteLine(buf);
			if (_bFileLoggingEnabled == false) return;
			if (_IsInitialized == false) return;

			try
			{
				lock (_mutexObj)
				{
					// While no writer is open, before Start or after a rotation that failed to
					// reopen the file, only debug output is produced.
					if (_theStrWr != null)
					{
						// If the mutex is not obtained within five seconds, the line is left out
						// of the file.
						bMutexGrabbed = _theMutex.WaitOne(5000, false);
						if (bMutexGrabbed == false)
							return;
						// Each line is prefixed with the millisecond tick count, as in "123456
						// [App]text".
						_theStrWr.WriteLine(System.Environment.TickCount + @" " + buf);
						_iFileLengthCheckCounter++;
						// The size is checked only when the counter exceeds 10, that is on every
						// eleventh write, which keeps file-system queries rare.
						if (_iFileLengthCheckCounter > 10)
						{
							if (IsLogFileFull() == true)
								StartSendingAndCreateNewLogFile();

							_iFileLengthCheckCounter = 0;
						}
						_theMutex.ReleaseMutex();
						bMutexGrabbed = false;
					}
				}
			}
			catch (System.IO.IOException exc)
			{
				System.Diagnostics.Debug.WriteLine("[" + _applicationName + "][LogManager::WriteLine] IOException: " + exc.Message);
				if (exc.StackTrace != null)
					System.Diagnostics.Debug.WriteLine("[" + _applicationName + "][LogManager::WriteLine] IOException stack: " + exc.StackTrace);

				// After an IO error while the mutex was held, the file is rotated so that writing
				// continues in a fresh temporary file.
				if (bMutexGrabbed == true)
				{
					System.Diagnostics.Debug.WriteLine("[" + _applicationName + "][LogManager::WriteLine] IOException: Releasing Mutex");
					_theMutex.ReleaseMutex();
					StartSendingAndCreateNewLogFile();
					_iFileLengthCheckCounter = 0;
				}
			}
			catch (Exception exc)
			{
				System.Diagnostics.Debug.WriteLine("[" + _applicationName + "][LogManager::WriteLine] Exception " + exc + "!!!!");
				if (bMutexGrabbed == true)
					_theMutex.ReleaseMutex();
			}
		}

		public static void OnPowerEvent(object sender, Microsoft.Automotive.Power.AutomotivePowerNotificationEventArgs e)
		{
			// On a return to the running state, the file is rotated and sent only if logging is
			// enabled, and the two listed wake sources cause no action.
			if (e.PowerState == PowerStates.RunningAuto)
			{
				if (((uint)Microsoft.Automotive.Power.AutomotivePowerNotifications.WakeSource == 0x00000820) || ((uint)Microsoft.Automotive.Power.AutomotivePowerNotifications.WakeSource == 0x00000821))
				{
				}
				else
				{
					LogManager.WriteLine("[LogManager::OnPowerEvent] Power event: " + e.PowerState.ToString() + " - " + Microsoft.Automotive.Power.AutomotivePowerNotifications.WakeSource.ToString());

					if (_bFileLoggingEnabled == true)
					{
						StartSendingAndCreateNewLogFile();
					}
					LogManager.WriteLine("[LogManager::OnPowerEvent] Power event handled.");
				}
			}

			// This further power-state value triggers the same logging and rotation.
			if (((int)e.PowerState) == 0x00800000)
			{
				LogManager.WriteLine("[LogManager::OnPowerEvent] Power event: " + e.PowerState.ToString() + " - " + Microsoft.Automotive.Power.AutomotivePowerNotifications.WakeSource.ToString());

				if (_bFileLoggingEnabled == true)
				{
					StartSendingAndCreateNewLogFile();
				}
				LogManager.WriteLine("[LogManager::OnPowerEvent] Power event handled.");

			}
		}
	}
}
