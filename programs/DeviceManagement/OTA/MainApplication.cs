/*
 * Runs a device-management agent that keeps a persisted queue of actions (device registration,
 * server lookup, application update, download, install and uninstall, installed-app reporting, log
 * upload) and executes them one at a time on a background thread. Requests come in through SMS
 * manager events, the installed-applications checker and three scheduled flags, and all of them
 * pass through EnqueueAction, which applies the startup prerequisites, charges a coin budget kept
 * in the registry and saves the queue to \DM\ActionsQueue.xml. ExecuteActionsThread peeks at the
 * head, connects through DownloadManager, calls the OTA web service, and removes the action on
 * success or leaves it at the head for a later retry. Downloads finish asynchronously:
 * OnDownloadCompleteEvent signals the waiting DownloadApplicationProcedure through
 * _downloadTickCount and queues the INS_APP step at the front. Two other threads hold the key-on
 * power state while an action runs and push buffered log lines to the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Xml;
using downloadManager;
using Microsoft.Win32;
using System.IO;
using Microsoft.Automotive.Windows;
using Microsoft.Automotive.Power;
using DeviceManagement.it.fenvilia.conv_rp1;
using System.Net;
using ToolHelp;
using Microsoft.Automotive.Reliability;

namespace OTA
{

    /// <summary>
    /// Singleton application object: the constructor stores itself in _instance, and every
    /// Instance.PrintLog call, including those in the nested Action class and the static helpers,
    /// relies on that reference existing before it is used.
    /// </summary>
    public class MainApplication : Microsoft.Automotive.Windows.Application
    {
        // Inner clas that wraps commands to be executed by DM application
        public class Action
        {
            /// <summary>
            /// The numeric values double as indexes into the _coins table read by
            /// Action.NumberOfCoins, so reordering or renumbering these members changes what each
            /// action costs; in text the kinds are written by name and parsed back
            /// case-insensitively.
            /// </summary>
            public enum ActionType
            {
                UNKNOWN             = 0,
                GET_USER_AND_PASS   = 1,
                DELETE_ALL_APPS     = 2,
                SEND_LOGS           = 3,
                SEND_INSTALLED_APPS = 4,
                UPD_ALL_APPS        = 5,
                UPD_APP             = 6,
                DWN_APP             = 7,
                INS_APP             = 8,
                UPD_STATUS          = 9,
                UNINST_APP          = 10,
                CLEAR               = 11,
                DUMMY               = 12,
                GET_SRV             = 13
            }
            /// <summary>
            /// XmlSerializer needs a public parameterless constructor to rebuild the
            /// List&lt;Action&gt; in LoadActionsQueue; it then fills the object through the public
            /// read/write properties (Cmd, Param1 to Param4, RetryCount, InProgress).
            /// </summary>
            public Action()
            {}
            public Action(ActionType cmd, string param1, string param2, string param3, string param4)
            {
                _cmd = cmd;
                _param1 = param1;
                _param2 = param2;
                _param3 = param3;
                _param4 = param4;
            }
            /// <summary>
            /// Produces "CMD;p1;p2..." and skips null or empty parameters, so Action(UPD_APP,
            /// "Nav", null, "1", null) becomes "UPD_APP;Nav;1"; Create fills parameters strictly in
            /// order, so positions only line up again when no earlier parameter was empty.
            /// </summary>
            public string Serialize()
            {
                StringBuilder sb = new StringBuilder(string.Empty);
                sb.Append(_cmd.ToString());
                if (!string.IsNullOrEmpty(this.Param1)) sb.Append(";" + this.Param1);
                if (!string.IsNullOrEmpty(this.Param2)) sb.Append(";" + this.Param2);
                if (!string.IsNullOrEmpty(this.Param3)) sb.Append(";" + this.Param3);
                if (!string.IsNullOrEmpty(this.Param4)) sb.Append(";" + this.Param4);
                return sb.ToString();
            }
            /// <summary>
            /// Inverse of Serialize: "upd_app;Nav;SP1" gives Cmd UPD_APP, Param1 "Nav", Param2
            /// "SP1" and Param3/Param4 null. An unknown command name makes Enum.Parse throw and a
            /// null input makes Split throw; both are caught, logged and turned into a null return.
            /// </summary>
            public static Action Create(string serialized)
            {
                Action action = null;

                try
                {
                    string[] parts = serialized.Split(';');
                    Action.ActionType actionType = (ActionType)Enum.Parse(typeof(ActionType), parts[0], true);
                    string[] paramspart = new string[4];

                    int index = 0;
                    // Copies at most four parts after the command, so any fifth or later parameter
                    // is dropped rather than overflowing paramspart.
                    for (int i = 1; i < parts.Length && index < paramspart.Length; i++) paramspart[index++] = parts[i];
                    action = new Action(actionType, paramspart[0], paramspart[1], paramspart[2], paramspart[3]);
                }
                catch (Exception exc)
                {
                    Instance.PrintLog("[DM][Action.Create] Exception: " + exc.Message);
                    action = null;
                }
                return action;
            }
            public ActionType Cmd
            {
                get { return _cmd; } 
                set { _cmd = value; }
            }
            public string Param1
            {
                get { return _param1; }
                set { _param1 = value; } 
            }
            public string Param2
            {
                get { return _param2; }
                set { _param2 = value; }  
            }
            public string Param3
            {
                get { return _param3; }
                set { _param3 = value; }
            }
            public string Param4
            {
                get { return _param4; }
                set { _param4 = value; }
            }
            /// <summary>
            /// Counts execution attempts; ExecuteActionsThread raises it before each run and saves
            /// the queue, so attempts made before a restart still count toward the retry limit.
            /// </summary>
            public int RetryCount
            {
                get { return _retryCount; }
                set { _retryCount = value; }
            }
            /// <summary>
            /// Lets INS_APP run in two passes: the first pass sets this, saves the queue and
            /// launches the installer; if the action is still at the head later (a failed install
            /// or a restart during installation, since the flag is persisted), the second pass only
            /// verifies the installed version.
            /// </summary>
            public bool InProgress
            {
                get { return _inProgress; }
                set { _inProgress = value; }
            }

            /// <summary>
            /// Looks up the cost for this kind by its numeric value: UPD_APP (6) costs 40, DWN_APP
            /// (7) 20, GET_SRV (13) 2, DUMMY (12) 0. A value outside the table throws
            /// IndexOutOfRangeException, which is caught and gives 0.
            /// </summary>
            public int NumberOfCoins
            {
                get
                {
                    int coins = 0;
                    try
                    {
                        coins = _coins[(int)_cmd];
                    }
                    catch
                    { coins = 0; }
                    return coins;
                }
            }
            /// <summary>
            /// Log form of the action with " - " separators and the retry count, for example
            /// "DWN_APP - Nav - SP1 - RC: 2"; empty parameters are left out just as in Serialize.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(_cmd.ToString());
                if (!string.IsNullOrEmpty(_param1))
                {
                    sb.Append(" - "); sb.Append(_param1);
                }
                if (!string.IsNullOrEmpty(_param2))
                {
                    sb.Append(" - "); sb.Append(_param2);
                }
                if (!string.IsNullOrEmpty(_param3))
                {
                    sb.Append(" - "); sb.Append(_param3);
                }
                if (!string.IsNullOrEmpty(_param4))
                {
                    sb.Append(" - "); sb.Append(_param4);
                }
                sb.Append(" - RC: "); sb.Append(_retryCount);
                return sb.ToString();
            }
            // Action coins: reserve 2 times each action for retries
            private int[] _coins = { 0, 10, 10, 10, 10, 20, 40, 20, 20, 10, 10, 5, 0, 2 };
            /// <summary>
            /// These backing fields are not serialized directly; XmlSerializer reaches them through
            /// the matching public properties, and a freshly created action starts as UNKNOWN with
            /// null parameters, no retries and not in progress.
            /// </summary>
            private ActionType      _cmd = ActionType.UNKNOWN;
            private string          _param1 = null;
            private string          _param2 = null;
            private string          _param3 = null;
            private string          _param4 = null;
            private int             _retryCount = 0;
            private bool            _inProgress = false;
        }

        // Miscellaneous
        private downloadManager.DownloadManager _downloadManager = null;
        /// <summary>
        /// Replaced with InstalledApplicationsChecker.Instance in OnStartingUp and again on every
        /// ActiveApplicationsCount call, so it is set after the first active-application check.
        /// </summary>
        private InstalledApplicationsChecker _installedApplicationsChecker = null;
        private Config _appConfiguration = null;
        /// <summary>
        /// Power notification listener created in OnStartingUp; each notification it raises makes
        /// OnPowerNotify write the log backup.
        /// </summary>
        private AutomotivePowerNotifications _powerMngmnt = null;
        /// <summary>
        /// Shared web-service proxy, built when the connection status becomes "Connected" and
        /// disposed on any other status; the update, registration and reporting procedures all go
        /// through it, while SendLogsProcedure builds its own local proxy.
        /// </summary>
        private OTAService _OTAService = null;
        private Microsoft.Automotive.Windows.Window _mainWindow = null;
        private SMSManager _smsManager = null;
        /// <summary>
        /// Created by StartWatchdog; the long-running loops (idle wait, download wait,
        /// installed-app reporting) call WatchdogRefresh to keep it from expiring.
        /// </summary>
        private WatchdogTimer _watchDog = null;

        private bool                _deleteAllAppsScheduled   = false;
        /// <summary>
        /// The three Scheduled flags are requests rather than queue entries: whenever the execute
        /// thread finds the queue empty it turns each set flag into a queued action, and the
        /// matching switch case clears the flag only when that action succeeds, so a failed request
        /// is queued again on a later idle pass. Setters log only on an actual change.
        /// </summary>
        public bool DeleteAllAppsScheduled
        {
            get { return _deleteAllAppsScheduled; }
            set 
            {
                if (_deleteAllAppsScheduled != value)
                {
                    _deleteAllAppsScheduled = value;
                    Instance.PrintLog("[DM][Program.DeleteAllAppsScheduled] Value changed to " + value.ToString());
                }
            }
        }
        private bool                _sendInstalledAppsScheduled = false;
        public bool SendInstalledAppsScheduled
        {
            get { return _sendInstalledAppsScheduled; }
            set 
            {
                if (_sendInstalledAppsScheduled != value)
                {
                    _sendInstalledAppsScheduled = value;
                    Instance.PrintLog("[DM][Program.SendInstalledAppsScheduled] Value changed to " + value.ToString());
                }
            }
        }
        private bool                _sendLogsScheduled = false;
        public bool SendLogsScheduled
        {
            get { return _sendLogsScheduled; }
            set 
            {
                if (_sendLogsScheduled != value)
                {
                    _sendLogsScheduled = value;
                    Instance.PrintLog("[DM][Program.SendLogsScheduled] Value changed to " + value.ToString());
                }
            }
        }

        /// <summary>
        /// Mirrors the last status reported through OnConnectionStatusChangeEvent; Connect asks
        /// DownloadManager to connect only while this is false, and Disconnect resets it.
        /// </summary>
        private static bool         _connected = false;
        /// <summary>
        /// Read from DownloadManager at startup; it is sent as the device key with each log upload
        /// and mixed into the encrypted credential.
        /// </summary>
        string                      _deviceID = "";
        private Thread              _keepDeviceAliveThread = null;
        private Thread              _sendLogsThread = null;
        /// <summary>
        /// Handshake between the download callbacks and DownloadApplicationProcedure: a positive
        /// value is the tick count of the last start or progress event, 0 means completed and -1
        /// means failed.
        /// </summary>
        private int                 _downloadTickCount = 0;

        /// <summary>
        /// Action currently being executed, read and written only through CurrentAction under
        /// _actionSync; while it is non-null KeepDeviceAliveThread holds the key-on power state.
        /// </summary>
        Action                      _action = null;
        private object              _actionSync = new object();
        private Thread              _actionExecuteThread = null;
        private object              _lastActionSync = new object();
        /// <summary>
        /// Ordered queue whose element 0 is the next action to run; high-priority actions are
        /// inserted at the front. Every change is followed by SaveActionsQueue, and the list object
        /// itself serves as the lock.
        /// </summary>
        private List<Action>        _actionsQueue = new List<Action>();

        /// <summary>
        /// Buffer of log lines waiting for upload, filled by WriteLog, drained by SendLogsProcedure
        /// and saved to \DM\LogsBackup.xml by SaveLogsBackup.
        /// </summary>
        private List<string>        _logsToBeSent = new List<string>();
        /// <summary>
        /// Dirty flag set by WriteLog; SaveLogsBackup skips writing when it is false and resets it
        /// after each write attempt.
        /// </summary>
        private bool                _logsChanged = false;
        /// <summary>
        /// Serializes SendLogsProcedure between SendLogsThread and the SEND_LOGS action so that two
        /// uploads do not send and remove the same lines.
        /// </summary>
        private object              _logsSendSync = new object();
        /// <summary>
        /// Set once by OnShuttingDown; each worker loop tests it at the top of its cycle, so a
        /// thread stops only after its current wait or step ends.
        /// </summary>
        private bool                _appShuttingDown = false;

        // Pending updates
        private string              _expectedVer = string.Empty;
        /// <summary>
        /// Together with _expectedVer this carries the download's expected version and provider
        /// from DownloadApplicationProcedure to OnDownloadCompleteEvent, which copies both, clears
        /// them and puts them into the INS_APP action.
        /// </summary>
        private string              _serviceProvider = string.Empty;

        // Server URL
        private bool                _getSrvAlreadyDone = false;
        /// <summary>
        /// GET_SRV downloads this text file and, if its first line starts with "http", uses that
        /// line as the service base URL; _getSrvAlreadyDone is not persisted, so each process run
        /// fetches it once.
        /// </summary>
        private string              _serverURL = "https://cmconvergence.example/logs/DeviceManagementWSLocation.txt";

        // Singleton
        private static              MainApplication _instance = null;
        /// <summary>
        /// Set by the constructor, so it is null only before the MainApplication object exists.
        /// </summary>
        public static MainApplication Instance
        {
            get { return _instance; }
        }
        public Config AppConfiguration
        {
            get { return _appConfiguration; }
        }

        /// <summary>
        /// The constructor sets Instance and creates the worker threads before Run, so they exist
        /// before the framework calls OnStartingUp.
        /// </summary>
        private static void Main(string[] args)
        {
            MainApplication app = new MainApplication();
            app.Run();
        }

        /// <summary>
        /// Creates the worker threads without starting them; OnStartingUp starts them only after
        /// configuration, the download manager and the saved queue are loaded, because all three
        /// thread bodies use those.
        /// </summary>
        public MainApplication()
        {
            _mainWindow = new Microsoft.Automotive.Windows.Window();
            MainWindow = _mainWindow;
            //
            _instance = this;
            //
            _actionExecuteThread = new Thread(ExecuteActionsThread);
            // Background threads do not keep the process alive, so OnShuttingDown waits for each
            // for at most 10 seconds and does not depend on them finishing.
            _actionExecuteThread.IsBackground = true;
            _actionExecuteThread.Priority = ThreadPriority.BelowNormal;

            _keepDeviceAliveThread = new Thread(KeepDeviceAliveThread);
            _keepDeviceAliveThread.IsBackground = true;

            _sendLogsThread = new Thread(SendLogsThread);
            _sendLogsThread.IsBackground = true;
            _sendLogsThread.Priority = ThreadPriority.Lowest;
        }
        public bool IsShuttingDown
        {
            get { return _appShuttingDown;  }
        }

        /// <summary>
        /// -1 marks "not yet read from the registry"; the getter replaces it with the stored value
        /// on first use.
        /// </summary>
        private int                 _numberOfCoins = -1;
        /// <summary>
        /// Global work budget persisted in the registry under the DeviceManagement key as a string.
        /// Enqueuing adds the action's cost, each attempt and each idle pass subtract one, and
        /// success subtracts the cost minus attempts plus one, so a 20-coin action that succeeds on
        /// its second attempt costs 2 + (20 - 2 + 1) = 21 in all. A missing or empty value reads as
        /// 0.
        /// </summary>
        private int NumberOfCoins
        {
            get
            {
                lock (this)
                {
                    if (_numberOfCoins < 0)
                    {
                        object coins = null;
                        ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\DeviceManagement", "NumberOfCoins", ref coins);
                        if (coins != null && !string.IsNullOrEmpty((string)coins)) _numberOfCoins = int.Parse((string)coins);
                        else _numberOfCoins = 0;
                    }
                    return _numberOfCoins;
                }
            }
            set
            { 
                lock (this)
                {
                    // Calling the getter here forces the lazy load before the log line uses
                    // _numberOfCoins; values below zero are ignored, so a subtraction that would
                    // go negative leaves the stored count unchanged. lock(this) is re-entrant, so
                    // the nested getter call does not block.
                    if (NumberOfCoins != value && value >= 0)
                    {
                        Instance.PrintLog("[DM][MainApplication.NumberOfCoins] Updating the number of coins from " + _numberOfCoins + " to " + value + "...");
                        WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\DeviceManagement", "NumberOfCoins", value.ToString());
                        _numberOfCoins = value;
                    }
                }
            }
        }

        /// <summary>
        /// Once the queue already holds 30 actions, the next enqueue drops the new action and also
        /// clears and saves the whole queue.
        /// </summary>
        private int                 _maxAllowedActions = 30;
        /// <summary>
        /// Only sets the flag; the SEND_INSTALLED_APPS action is queued by the execute thread on
        /// its next idle pass.
        /// </summary>
        public void ScheduleSendInstalledApps()
        {
            SendInstalledAppsScheduled = true;
        }
        /// <summary>
        /// An action is dropped at selection time when RetryCount exceeds 5; RetryCount is raised
        /// before each attempt, so an action gets at most six attempts (RetryCount 1 to 6) before
        /// removal.
        /// </summary>
        private int                 _actionRetryCounter = 5;

        // Internal methods to manage the action queue
        private void EnqueueAction(Action action)
        {
            EnqueueAction(action, false);
        }
        /// <summary>
        /// Returns how many queued actions have the kind, not a boolean; callers test for 0, or for
        /// at most 1 when the action being counted is itself still at the head.
        /// </summary>
        private int QueueContains(Action.ActionType actionType)
        {
            int counter = 0;
            lock (_actionsQueue)
            {
                foreach (Action act in _actionsQueue)
                    if (act.Cmd == actionType) counter++;
            }
            return counter;
        }
        /// <summary>
        /// Builds "{CMD;p1}{CMD}..." in queue order for the startup log of pending actions.
        /// </summary>
        private string GetActions()
        {
            StringBuilder sb = new StringBuilder(string.Empty);
            lock (_actionsQueue)
            {
                foreach (Action act in _actionsQueue)
                    sb.Append("{" + act.Serialize() + "}");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Runs after DeviceManagement itself was reinstalled and verified: for every queued
        /// DWN_APP of another application it puts an UNINST_APP for that application at the front.
        /// The candidates are collected first because EnqueueAction modifies _actionsQueue, which
        /// cannot change while it is enumerated; each one is inserted at position 0, so the
        /// uninstalls end up in reverse order of their DWN_APP entries.
        /// </summary>
        private void UpdateQueueWithUninst()
        {
            Instance.PrintLog("[DM][MainApplication.UpdateQueueWithUninst]");
            Queue<Action> localQueue = new Queue<Action>();
            Action act;
            lock (_actionsQueue)
            {
                foreach (Action a in _actionsQueue)
                {
                    act = a;
                    if (act.Cmd == Action.ActionType.DWN_APP && act.Param1.ToUpper() != "DEVICEMANAGEMENT")
                        localQueue.Enqueue(new Action(Action.ActionType.UNINST_APP, act.Param1, null, null, null));
                }
                foreach (Action a in localQueue)
                {
                    act = a;
                    NumberOfCoins += act.NumberOfCoins;
                    EnqueueAction(act, true);
                }
            }
        }
        /// <summary>
        /// Central entry for all new actions. Nothing is queued while no application is active.
        /// While the device is unregistered, any other action first adds GET_USER_AND_PASS at the
        /// front, and unless the server URL was fetched in this run or is already queued, GET_SRV
        /// goes in front of that. On a first start with an empty queue, enqueuing SEND_LOGS gives
        /// [GET_SRV, GET_USER_AND_PASS, SEND_LOGS] and adds 2 + 10 + 10 = 22 coins.
        /// </summary>
        private void EnqueueAction(Action action, bool highPriority)
        {
            // Never put in the queue if no active application
            if (ActiveApplicationsCount() <= 0)
            {
                Instance.PrintLog("[DM][MainApplication.EnqueueAction] No active application. Action " + action.ToString() + " enqueuing skipped!");
                return;
            }

            // Before executing any operation get the server URL and start with device registration (after first INSTALLDM)
            if (CfgFirstStart && action.Cmd != Action.ActionType.GET_USER_AND_PASS && action.Cmd != Action.ActionType.GET_SRV)
            {
                // The recursive calls pass GET_USER_AND_PASS and GET_SRV themselves, which both
                // prerequisite checks exclude, so the recursion stops after one level.
                if (QueueContains(Action.ActionType.GET_USER_AND_PASS) == 0)
                {
                    Instance.PrintLog("[DM][MainApplication.EnqueueAction] Device not yet registered. Registering action enqueuing...");
                    EnqueueAction(new Action(Action.ActionType.GET_USER_AND_PASS, null, null, null, null), true);
                }
            }
            if (action.Cmd != Action.ActionType.GET_SRV && action.Cmd != Action.ActionType.GET_USER_AND_PASS && QueueContains(Action.ActionType.GET_SRV) == 0)
            {
                if (_getSrvAlreadyDone == false)
                {
                    EnqueueAction(new Action(Action.ActionType.GET_SRV, null, null, null, null), true);
                }
            }

            lock (_actionsQueue)
            {
                if (_actionsQueue.Count >= _maxAllowedActions)
                {
                    Instance.PrintLog("[DM][MainApplication.EnqueueAction] Not enough space in actions queue. Action " + action.ToString() + " enqueuing skipped!");
                    _actionsQueue.Clear();
                    SaveActionsQueue();
                    return;
                }
                // Parameter summary joined with "-" used only in the log line, e.g. "Nav-SP1-1".
                StringBuilder sb = new StringBuilder("");
                if (!string.IsNullOrEmpty(action.Param1)) sb.Append(action.Param1);
                if (!string.IsNullOrEmpty(action.Param2)) sb.Append("-" + action.Param2);
                if (!string.IsNullOrEmpty(action.Param3)) sb.Append("-" + action.Param3);
                if (!string.IsNullOrEmpty(action.Param4)) sb.Append("-" + action.Param4);
                // Front insertion is used for prerequisites and follow-up steps (registration,
                // server URL, INS_APP after a download, uninstalls after a self-update) so they
                // run before the rest of the queue.
                if (highPriority)
                {
                    _actionsQueue.Insert(0, action);
                    NumberOfCoins += action.NumberOfCoins;
                    Instance.PrintLog("[DM][MainApplication.EnqueueAction] " + action.ToString() + 
                                                     " (" + sb.ToString() + ") action inserted. " + 
                                                     action.NumberOfCoins + " coins added. Available coins: " + NumberOfCoins);
                }
                else
                {
                    _actionsQueue.Add(action);
                    NumberOfCoins += action.NumberOfCoins;
                    Instance.PrintLog("[DM][MainApplication.EnqueueAction] " + action.ToString() +
                                                      " (" + sb.ToString() + ") action enqueued. " + 
                                                      action.NumberOfCoins + " coins added. Available coins: " + NumberOfCoins);
                }
                // Saved after every change so the pending queue, with retry counts and in-progress
                // flags, survives a restart or power loss.
                SaveActionsQueue();
            }
        }
        /// <summary>
        /// Replaces the in-memory list with the saved one; a missing or unreadable file ends in a
        /// logged exception and leaves the current queue, empty at startup, as it is.
        /// </summary>
        private void LoadActionsQueue()
        {
            lock (_actionsQueue)
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<Action>));
                try
                {
                    string backup = @"\DM\ActionsQueue.xml";
                    Instance.PrintLog("[DM][MainApplication.LoadActionsQueue] Loading actions queue from " + backup);
                    using (System.IO.Stream stream = new System.IO.FileStream(backup, System.IO.FileMode.Open,
                                                                        System.IO.FileAccess.Read, System.IO.FileShare.None))
                    {
                        if (!stream.CanRead)
                        {
                            stream.Close();
                            Instance.PrintLog("[DM][MainApplication.LoadActionsQueue] Cannot read file!");
                            return;
                        }
                        _actionsQueue = (List<Action>)serializer.Deserialize(stream);
                        stream.Close();
                    }
                }
                catch (Exception exc)
                {
                    Instance.PrintLog("[DM][MainApplication.LoadActionsQueue] Exception: " + exc.Message);
                }
            }
        }
        /// <summary>
        /// FileMode.Create truncates any previous file, so the file always holds the latest
        /// snapshot; the \DM folder is created first because FileStream will not create
        /// directories. Many callers already hold the queue lock, which Monitor allows the same
        /// thread to take again.
        /// </summary>
        private void SaveActionsQueue()
        {
            lock (_actionsQueue)
            {
                try
                {
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<Action>));
                    string backup = @"\DM\ActionsQueue.xml";
                    Instance.PrintLog("[DM][MainApplication.SaveActionsQueue] Saving actions queue into " + backup);
                    System.IO.Directory.CreateDirectory(@"\DM");
                    using (System.IO.Stream stream = new System.IO.FileStream(backup, System.IO.FileMode.Create,
                                                                        System.IO.FileAccess.Write, System.IO.FileShare.None))
                    {
                        if (!stream.CanWrite)
                        {
                            stream.Close();
                            Instance.PrintLog("[DM][MainApplication.SaveActionsQueue] Cannot write file!");
                            return;
                        }
                        serializer.Serialize(stream, _actionsQueue);
                        stream.Flush();
                        stream.Close();
                    }
                }
                catch (Exception exc)
                {
                    Instance.PrintLog("[DM][MainApplication.SaveActionsQueue] Exception: " + exc.Message);
                }
            }
        }
        /// <summary>
        /// Restores log lines buffered before the last shutdown; as with the queue, a missing file
        /// is only logged and the buffer stays as it is.
        /// </summary>
        private void LoadLogsBackup()
        {
            Instance.PrintLog("[DM][MainApplication.LoadLogsBackup]");
            lock (_logsToBeSent)
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<string>));
                try
                {
                    string backup = @"\DM\LogsBackup.xml";
                    Instance.PrintLog("[DM][MainApplication.LoadLogsBackup] Loading logs backup from " + backup);
                    using (System.IO.Stream stream = new System.IO.FileStream(backup, System.IO.FileMode.Open,
                                                                        System.IO.FileAccess.Read, System.IO.FileShare.None))
                    {
                        if (!stream.CanRead)
                        {
                            stream.Close();
                            Instance.PrintLog("[DM][MainApplication.LoadLogsBackup] Cannot read file!");
                            return;
                        }
                        _logsToBeSent = (List<string>)serializer.Deserialize(stream);
                        stream.Close();
                    }
                }
                catch (Exception exc)
                {
                    Instance.PrintLog("[DM][MainApplication.LoadLogsBackup] Exception: " + exc.Message);
                }
            }
        }
        /// <summary>
        /// Writes only when WriteLog added lines since the last save, and clears the dirty flag
        /// even if writing failed, so a failed save is not retried until new lines arrive.
        /// </summary>
        private void SaveLogsBackup()
        {
            Instance.PrintLog("[DM][MainApplication.SaveLogsBackup]");
            if (_logsChanged == false) return;
            lock (_logsToBeSent)
            {
                try
                {
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<string>));
                    string backup = @"\DM\LogsBackup.xml";
                    Instance.PrintLog("[DM][MainApplication.SaveLogsBackup] Saving actions queue into " + backup);
                    System.IO.Directory.CreateDirectory(@"\DM");
                    using (System.IO.Stream stream = new System.IO.FileStream(backup, System.IO.FileMode.Create,
                                                                        System.IO.FileAccess.Write, System.IO.FileShare.None))
                    {
                        if (!stream.CanWrite)
                        {
                            stream.Close();
                            Instance.PrintLog("[DM][MainApplication.SaveLogsBackup] Cannot write file!");
                            return;
                        }
                        serializer.Serialize(stream, _logsToBeSent);
                        stream.Flush();
                        stream.Close();
                    }
                }
                catch( Exception exc)
                {
                    Instance.PrintLog("[DM][MainApplication.SaveLogsBackup] Exception: " + exc.Message);
                }
            }
            _logsChanged = false;
        }

        // Config shortcuts
        public string CfgNetUser
        {
            // Each shortcut setter writes straight into the loaded configuration data and saves
            // the configuration immediately; CfgCABURLs saves only when the value actually
            // changes.
            get { return _appConfiguration._configData.netUser;  }
            set
            {
                _appConfiguration._configData.netUser = value;
                _appConfiguration.SaveConfiguration();
            }
        }
        public string CfgNetPass
        {
            get { return _appConfiguration._configData.netPass; }
            set
            {
                _appConfiguration._configData.netPass = value;
                _appConfiguration.SaveConfiguration();
            }
        }
        /// <summary>
        /// True until GetAndSaveUserPass succeeds; while it stays true, EnqueueAction keeps putting
        /// a registration action in front of other work.
        /// </summary>
        public bool CfgFirstStart
        {
            get { return _appConfiguration._configData.PrimoAvvio; }
            set
            {
                _appConfiguration._configData.PrimoAvvio = value;
                _appConfiguration.SaveConfiguration();
            }
        }
        public string CfgNetProxy
        {
            get { return _appConfiguration._configData.strProxy;  }
            set
            {
                _appConfiguration._configData.strProxy = value;
                _appConfiguration.SaveConfiguration();
            }
        }
        /// <summary>
        /// Base address of the web service; "OTAService.asmx" is appended directly, so it needs its
        /// trailing '/'. It is rewritten by a successful GET_SRV download.
        /// </summary>
        public string CfgCABURLs
        {
            get { return _appConfiguration._configData.strConvUrlCabs; }
            set
            {
                if (_appConfiguration._configData.strConvUrlCabs != value)
                {
                    _appConfiguration._configData.strConvUrlCabs = value;
                    _appConfiguration.SaveConfiguration();
                }
            }
        }

        // Action sync
        Action CurrentAction
        {
            // Guarded by its own lock because KeepDeviceAliveThread and GetStat read it while the
            // execute thread changes it.
            get { lock (_actionSync) return _action; }
            set { lock (_actionSync) _action = value; }
        }

        /// <summary>
        /// Takes the next action information
        /// </summary>
        /// <returns>Action information.</returns>
        private Action GetNextAction()
        {
            // Peeks at the head without removing it; the action stays queued until RemoveAction,
            // so one interrupted by a crash or power loss runs again after restart.
            Action foundAction = null;
            try
            {
                lock (_actionsQueue)
                {
                    if (_actionsQueue.Count > 0) foundAction = _actionsQueue[0];
                }
            }
            catch { foundAction = null; }
            return foundAction;
        }

        /// <summary>
        /// Removes the action from the execution queue.
        /// </summary>
        /// <param name="action">Action to be removed from the execution queue.</param>
        private void RemoveAction(Action action)
        {
            // Taken before removal only for the log; List.Remove compares references, because
            // Action does not override Equals, so an action already cleared by RemoveAllActions is
            // simply not found.
            string actionToString = action.ToString();
            try
            {
                lock (_actionsQueue)
                {
                    if (_actionsQueue.Count > 0) 
                    {
                        _actionsQueue.Remove(action);
                        SaveActionsQueue();
                    }
                }
            }
            catch { }
            Instance.PrintLog("[DM][MainApplication.RemoveAction] Action " + actionToString + " removed!");
        }
        /// <summary>
        /// Used when the coin budget runs out and when an SMS clear request arrives; the empty
        /// queue is saved at once.
        /// </summary>
        public void RemoveAllActions()
        {
            try
            {
                lock (_actionsQueue)
                {
                    _actionsQueue.Clear();
                    SaveActionsQueue();
                }
            }
            catch { }
            Instance.PrintLog("[DM][MainApplication.RemoveAllActions] All actions have been removed!");
        }
        /// <summary>
        /// Also gates WriteLog, so log lines are buffered only while at least one action is queued.
        /// </summary>
        private int QueuedActionsCount
        {
            get
            {
                try
                {
                    lock (_actionsQueue) return _actionsQueue.Count;
                }
                catch { }
                return 0;
            }
        }
        /// <summary>
        /// Every 5 seconds, while an action is running and the key is off, forces the key-on power
        /// state and signals key-off activity so the device stays up during long updates; failures
        /// of either call are ignored so the loop keeps going.
        /// </summary>
        private void KeepDeviceAliveThread()
        {
            while (!_appShuttingDown)
            {
                // Prevent device to sleep while upgrading!
                if (CurrentAction != null && !IsKeyOn)
                {
                    try
                    {
                        AutomotivePowerNotifications.SetSystemPowerState(PowerStates.PowerStateCoreBit, ExtendedAutomotivePowerState.KeyOn, PowerStateOption.SkipMessages);
                    }
                    catch
                    { }
                    try
                    {
                        AutomotivePowerNotifications.SetKeyOffActivityEvent();
                    }
                    catch
                    { }
                }
                // Joining the current thread cannot finish before the timeout, so this works as a
                // 5-second sleep that ends early only by timeout.
                Thread.CurrentThread.Join(5000);
            }
        }
        /// <summary>
        /// Key-on requires both the plain power state string "keyon" and the extended KeyOn state;
        /// any other combination counts as key off.
        /// </summary>
        private bool IsKeyOn
        {
            get
            {
                string powerState = default(string);
                ExtendedAutomotivePowerState extPowerState = ExtendedAutomotivePowerState.KeyOff;
                //
                AutomotivePowerNotifications.GetSystemPowerState(out powerState, out extPowerState);
                //
                if (powerState == "keyon" && extPowerState == ExtendedAutomotivePowerState.KeyOn)
                    return true;
                else
                    return false;
            }
        }

        // The main execution thread
        private void ExecuteActionsThread()
        {
            // Counts idle passes of 10 seconds each; on the 41st (about seven minutes without
            // work) the SMS listener is switched off if no application is active, and the count
            // restarts.
            ulong waitForActionCounter = 0;
            // Set after DeviceManagement verifies its own new version, and handled at the top of
            // the next pass so that UpdateQueueWithUninst runs before the next action is picked.
            bool updateQueueWithUninst = false;
            while (!_appShuttingDown)
            {
                try
                {
                    Action action = null;
                    // Inner loop that waits until the head of the queue is an action still within
                    // its retry limit, dropping any that have used up their attempts.
                    do
                    {
                        // Refresh watchdog
                        this.WatchdogRefresh();

                        // Update queue
                        if (updateQueueWithUninst)
                        {
                            UpdateQueueWithUninst();
                            updateQueueWithUninst = false;
                        }

                        action = GetNextAction();
                        if (action == null)
                        {
                            Debug.WriteLine("[DM][MainApplication.ExecuteActionsThread] No action in progress or queued. " + NumberOfCoins + " coins available.");
                            // With nothing to do the connection is released; Disconnect is a no-op
                            // when already disconnected.
                            Disconnect();
                            waitForActionCounter++;
                            if (waitForActionCounter > 40)
                            {
                                if (SMSManager.IsActive() && ActiveApplicationsCount() <= 0)
                                {
                                    SMSManager.SetActiveStatus(false);
                                    Instance.PrintLog("[DM][MainApplication.ExecuteActionsThread] Application disabled until next request!");
                                }
                                waitForActionCounter = 0;
                            }
                            // Each idle pass costs one coin, so a leftover budget drains at one
                            // coin per 10 seconds until the setter stops it at zero.
                            NumberOfCoins--;
                            Thread.CurrentThread.Join(10000);
                            // Scheduled requests become queued actions only here, after an idle
                            // wait, so they never run in the middle of other queued work;
                            // EnqueueAction still drops them while no application is active.
                            if (DeleteAllAppsScheduled)     EnqueueAction(new Action(Action.ActionType.DELETE_ALL_APPS, null, null, null, null));
                            if (SendInstalledAppsScheduled) EnqueueAction(new Action(Action.ActionType.SEND_INSTALLED_APPS, null, null, null, null));
                            if (SendLogsScheduled)          EnqueueAction(new Action(Action.ActionType.SEND_LOGS, null, null, null, null));
                        }
                        else
                        {   // Check for retry counter
                            // Retry limit check at selection: with the limit at 5, an action whose
                            // RetryCount reached 6 is removed and the loop looks at the next one.
                            if (action.RetryCount > _actionRetryCounter)
                            {
                                Instance.PrintLog("[DM][MainApplication.ExecuteActionsThread] Retry count exceeded!!");
                                RemoveAction(action);
                                action = null;
                            }
                            // Check for shutdown signal
                            if (_appShuttingDown)
                            {
                                Instance.PrintLog("[DM][MainApplication.ExecuteActionsThread] Shutting thread down...");
                                return;
                            }
                        }
                    } while (action == null);
                    
                    // Refresh watchdog
                    this.WatchdogRefresh();
                    
                    // Increment retry counter
                    action.RetryCount++;

                    // Rewind the queue if no coins or update in progress
                    NumberOfCoins--;
                    // Each attempt costs one coin first; when the budget reaches zero the entire
                    // queue is discarded, e.g. a budget of 1 becomes 0 and every pending action is
                    // dropped, and continue restarts the outer loop.
                    if (NumberOfCoins <= 0)
                    {
                        RemoveAllActions();
                        continue;
                    }

                    Instance.PrintLog("[DM][MainApplication.ExecuteActionsThread] Start executing action \"" + action.ToString() + "\" (tentative " + action.RetryCount + ")...");

                    // Marks the action as running, which makes KeepDeviceAliveThread hold power,
                    // and saves the queue so the raised RetryCount is persisted before any work
                    // starts.
                    CurrentAction = action;
                    SaveActionsQueue();
                    bool actionResult = true;

                    // Refresh watchdog
                    this.WatchdogRefresh();
                    
                    // Each case sets actionResult; true removes the action and charges its coins,
                    // false leaves it at the head for another attempt.
                    switch (CurrentAction.Cmd)
                    {
                        // With several DELETE_ALL_APPS queued, only the last one does the remote
                        // call: the first sees a count of 2, succeeds without work and is removed,
                        // and the next sees 1 and runs.
                        case Action.ActionType.DELETE_ALL_APPS:
                            // Executes only once
                            if (QueueContains(Action.ActionType.DELETE_ALL_APPS) <= 1) actionResult = RemoveRemoteApplications(); else actionResult = true;
                            if (actionResult) DeleteAllAppsScheduled = false;
                            break;

                        case Action.ActionType.SEND_INSTALLED_APPS:
                            // Executes only once
                            if (QueueContains(Action.ActionType.SEND_INSTALLED_APPS) <= 1) actionResult = SendInstalledApplications(); else actionResult = true;
                            if (actionResult) SendInstalledAppsScheduled = false;
                            break;

                        // After a successful registration the device asks for the server-side
                        // application list to be cleared and the installed list to be resent.
                        case Action.ActionType.GET_USER_AND_PASS:
                            actionResult = GetAndSaveUserPass();
                            if (actionResult)
                            {
                                DeleteAllAppsScheduled = true;
                                SendInstalledAppsScheduled = true;
                            }
                            break;

                        // Param1 holds "ALL" for this kind (see OnUpdateAppRequestEvent), so the
                        // provider and new-install flag are in Param2 and Param3.
                        case Action.ActionType.UPD_ALL_APPS:
                            actionResult = UpdateAllApplications(CurrentAction.Param2, CurrentAction.Param3);
                            break;

                        // Param1 is the application name, Param2 the provider and Param3 the
                        // new-install flag; SetVersionReg is called with an empty string for the
                        // application whatever the update result.
                        case Action.ActionType.UPD_APP:
                            actionResult = UpdateApplication(CurrentAction.Param1, CurrentAction.Param2, CurrentAction.Param3);
                            InstalledApplicationsChecker.SetVersionReg(CurrentAction.Param1, string.Empty);
                            break;

                        // Param1 application name, Param2 provider, Param3 expected version;
                        // success here means the file finished downloading, and the INS_APP step
                        // has then been queued at the front by OnDownloadCompleteEvent.
                        case Action.ActionType.DWN_APP:
                            actionResult = DownloadApplication(CurrentAction.Param1, CurrentAction.Param2, CurrentAction.Param3);
                            break;

                        /*
                         * Command to install the downloaded application
                         */
                        case Action.ActionType.INS_APP:    // InstallLocalDM parameters: [file path]
                            // First pass: the flag is saved before the installer starts, so if
                            // installing restarts this process, the reloaded action goes straight
                            // to the verification pass.
                            if (CurrentAction.InProgress == false)
                            {
                                CurrentAction.InProgress = true;
                                SaveActionsQueue();
                                actionResult = InstallApplication(CurrentAction.Param1, CurrentAction.Param2);
                            }
                            else
                            {
                                // After installation, check the current application version
                                int retriesCounter = 0;
                                bool isAppInstalled = false;
                                string appName = string.Empty;
                                
                                // Verification: strips the path from Param1, reduces the file name
                                // to the application name through the checker and adds ".exe",
                                // then compares the installed version with Param2 up to five
                                // times, waiting 5 seconds before every check but the first (at
                                // most 20 seconds of waiting).
                                do
                                {
                                    Instance.PrintLog("[DM][MainApplication.ExecuteActionsThread] Checking sw version... ");
                                    string appFileName = _installedApplicationsChecker.GetFileNameFromFullPath(CurrentAction.Param1);
                                    appFileName = _installedApplicationsChecker.GetAppNameFromFileName(appFileName);
                                    appFileName += ".exe";
                                    appName = _installedApplicationsChecker.GetAppNameFromFileName(appFileName);
                                    if (IsVersionAsExpected(appFileName, CurrentAction.Param2)) isAppInstalled = true;
                                    if (retriesCounter != 0) System.Threading.Thread.Sleep(5000);
                                    retriesCounter++;
                                } while (!isAppInstalled && retriesCounter < 5);

                                // A wrong version queues a normal-priority UPD_APP with
                                // new-install flag "1", taking the provider from Param3 as set by
                                // OnDownloadCompleteEvent.
                                if (!isAppInstalled)
                                {
                                    Instance.PrintLog("[DM][MainApplication.ExecuteActionsThread] " + appName + " ver is not the expected one (" + CurrentAction.Param2 + ")!");
                                    // add action for manual installation
                                    Action newAction = new Action(Action.ActionType.UPD_APP, appName, CurrentAction.Param3,"1", null);
                                    EnqueueAction(newAction);
                                }
                                else
                                {
                                    Instance.PrintLog("[DM][MainApplication.ExecuteActionsThread] " + appName + " ver is the expected one (" + CurrentAction.Param2 + ")!");
                                    // A verified new DeviceManagement version triggers
                                    // UpdateQueueWithUninst on the next pass.
                                    if (appName.ToUpper() == "DEVICEMANAGEMENT") updateQueueWithUninst = true;
                                }
                                // The verification pass counts as success either way, so INS_APP
                                // leaves the queue and any follow-up is handled by the UPD_APP
                                // queued above.
                                actionResult = true;
                            }
                            break;
                        // actionResult stays true, so UPD_STATUS is removed and charged after only
                        // logging.
                        case Action.ActionType.UPD_STATUS:
                            SendStatusProcedure();
                            break;

                        // The uninstall result is not used, so actionResult stays true and
                        // UNINST_APP is removed whether or not wceload succeeded.
                        case Action.ActionType.UNINST_APP:
                            UninstallApplication(action.Param1);
                            break;

                        case Action.ActionType.SEND_LOGS:
                            actionResult = SendLogs();
                            if (actionResult) SendLogsScheduled = false;
                            break;
                        // True means the URL file downloaded; reading it and updating CfgCABURLs
                        // happen in OnDownloadCompleteEvent.
                        case Action.ActionType.GET_SRV:
                            actionResult = GetServerURL();
                            break;
                        // UNKNOWN, CLEAR and DUMMY land here; actionResult stays true, so they are
                        // removed after the log line.
                        default:
                            Instance.PrintLog("[DM][MainApplication.ExecuteActionsThread] Unknown action!!!");
                            break;
                    }
                    if (actionResult)
                    {
                        string executedAction = action.ToString();
                        // Final charge is cost minus attempts plus one: a 40-coin UPD_APP that
                        // succeeds on its first attempt is charged 40 more here after the one coin
                        // taken for the attempt.
                        int coins = action.NumberOfCoins - action.RetryCount + 1;
                        RemoveAction(action);
                        NumberOfCoins -= coins;
                        Instance.PrintLog("[DM][MainApplication.ExecuteActionsThread] Action " + executedAction + " executed successfully." + coins + " coins removed. " + NumberOfCoins + " left");
                    }
                    else
                    {
                        // The failed action stays at the head with its raised RetryCount and is
                        // picked again on the next pass.
                        Instance.PrintLog("[DM][MainApplication.ExecuteActionsThread] Action " + action.ToString() + " executed with error(s)!");
                    }

                    // Clearing the current action lets KeepDeviceAliveThread stop forcing the
                    // key-on state.
                    CurrentAction = null;

                    // Refresh watchdog
                    this.WatchdogRefresh();
                }
                catch( Exception exc )
                {
                    // Any exception in a pass is logged and the loop continues; the action is
                    // still in the queue and is retried on the next pass.
                    Instance.PrintLog("[DM][MainApplication.ExecuteActionsThread] Exception: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Check if the already installed application has its expected version.
        /// </summary>
        /// <param name="fileName">Installed file path.</param>
        /// <param name="expectedVer">Expected application version.</param>
        /// <returns></returns>
        private bool IsVersionAsExpected(string fileName, string expectedVer)
        {
            // Get version from OBU
            string obuVer = _installedApplicationsChecker.GetVersion(fileName);
            // The comparison is an exact, case-sensitive string match, so "1.2" and "1.2.0" count
            // as different versions.
            Instance.PrintLog("[DM][MainApplication.IsVersionAsExpected] Actual installed version of " + fileName + " is \"" + obuVer + "\"");
            if (expectedVer == obuVer)
                return true;
            else
                return false;
        }
        
        /*
            * Parses the application name from a full file path
            */
        private static string GetAppNameFromFullFilePath(string fileName)
        {
            // Parse the application name from filename
            int slash_pos = fileName.LastIndexOf("\\") + 1;
            // Takes the text between the last backslash and the first dot: for
            // "\Temp\Nav.ARM920.CAB" slash_pos is 6, dot_pos 9 and the result "Nav". With no dot
            // the length is negative and Substring throws.
            int dot_pos = fileName.IndexOf(".");
            int length = dot_pos - slash_pos;
            string app_name = fileName.Substring(slash_pos, length);
            return app_name;
        }
        
        /*
            * Closes an application
            */
        private static void CloseApp(string appName)
        {
            // Matches the name plus ".exe" against every running process name case-insensitively
            // and shuts down each match; any failure while listing or shutting down is swallowed.
            try
            {
                appName += ".exe";
                ProcessHandler[] processes = ProcessHandler.GetProcesses();
                foreach (ProcessHandler prc in processes)
                {
                    if (appName.ToLower() == prc.ProcessName.ToLower())
                    {
                        Instance.PrintLog("[DM][MainApplication.CloseApp] Shuttingdown " + appName + "...");
                        prc.Shutdown();
                        Instance.PrintLog("[DM][MainApplication.CloseApp] done!");
                    }
                }
            }
            catch
            { }
        }

        /*
            * Wrapper for WriteLog and Debug.WriteLine methods. Creates a log level sensible method
            */
        public void PrintLog(string str)
        {
            // Every log line goes both to the debugger output and, subject to WriteLog's
            // conditions, to the upload buffer.
            Debug.WriteLine(str);
            Instance.WriteLog(str);
        }
        
        /// <summary>
        /// Writes log into buffer.
        /// </summary>
        /// <param name="str"></param>
        public void WriteLog(string str)
        {
            // Lines are buffered only while some application is active and the queue is not empty;
            // when the buffer grows past 100 lines it is emptied completely, so the 101st line
            // clears everything, itself included.
            if (ActiveApplicationsCount() <= 0) return;
            if (QueuedActionsCount <= 0) return;
            _logsChanged = true;
            lock (_logsToBeSent)
            {
                _logsToBeSent.Add(str);
                if (_logsToBeSent.Count > 100) _logsToBeSent.Clear();
            }
        }

        /// <summary>
        /// Every 10 seconds, if lines are waiting and the connection is already up, uploads
        /// directly; otherwise on the 1st, 9th, 17th... check (the post-incremented counter is a
        /// multiple of 8, about every 80 seconds) it either discards the buffer when no coins are
        /// left or schedules a SEND_LOGS action so the execute thread opens a connection.
        /// </summary>
        private void SendLogsThread()
        {
            ulong connectionRetriesCounter = 0;
            while (!_appShuttingDown)
            {
                Thread.CurrentThread.Join(10000);
                lock (_logsToBeSent)
                {
                    // continue leaves the lock block, and the lock is released on that exit like
                    // on any other.
                    if (_logsToBeSent.Count <= 0) continue;
                }
                if (_downloadManager.Connected) SendLogsProcedure();
                else
                {             
                    if ((connectionRetriesCounter++) % 8 == 0)
                    {
                        lock (_logsToBeSent)
                        {
                            if (NumberOfCoins <= 0) _logsToBeSent.Clear();
                            else if (_logsToBeSent.Count > 0) SendLogsScheduled = true;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// An empty buffer succeeds at once without connecting; otherwise the connection must come
        /// up within ConnectAndWaitForConnection's 20 seconds.
        /// </summary>
        private bool SendLogs()
        {
            lock (_logsToBeSent)
            {
                if (_logsToBeSent.Count <= 0) return true;
            }
            
            if (!ConnectAndWaitForConnection())
            {
                Instance.PrintLog("[DM][MainApplication.SendLogsProcedure] Cannot connect! Failed!");
                return false;
            }

            return SendLogsProcedure();
        }

        // Send logs to a remote source
        private bool SendLogsProcedure()
        {
            // Builds its own proxy from the current configuration instead of using the shared
            // _OTAService, so it does not depend on a connection event having created one.
            DeviceManagement.it.fenvilia.conv_rp1.OTAService _OTAService = null;
            lock (_logsSendSync)
            {
                try
                {
                    _OTAService = new DeviceManagement.it.fenvilia.conv_rp1.OTAService();
                    _OTAService.Url = _appConfiguration._configData.strConvUrlCabs + "OTAService.asmx";

                    NetworkCredential netCred = new NetworkCredential(_appConfiguration._configData.netUser,
                                                                      _appConfiguration._configData.netPass);
                    _OTAService.Credentials = netCred;

                    WebProxy webProxy = new WebProxy(_appConfiguration._configData.strProxy, false);
                    _OTAService.Proxy = webProxy;

                    // Sets the process-wide ServicePointManager.CertificatePolicy to a MyPolicy
                    // instance, which also affects every other HTTPS call in the process.
                    System.Net.ServicePointManager.CertificatePolicy = new MyPolicy();
                }
                catch (Exception exc)
                {
                    Instance.PrintLog("[DM][MainApplication.SendLogsProcedure] Exception: " + exc.Message);
                    return false;
                }

                try
                {
                    // Creates a single big string of 30 KB
                    StringBuilder logsBigString = new StringBuilder();
                    // Declared outside the loop so the removal step below knows how many leading
                    // lines were included in the upload.
                    int i = 0;
                    lock (_logsToBeSent)
                    {
                        for (; i < _logsToBeSent.Count; i++)
                        {
                            string log = _logsToBeSent[i];
                            // Lines are taken in order until one would bring the text to 30000
                            // characters: with three 10000-character lines the first two are added
                            // (20002 with line breaks) and the third would reach 30002, so i ends
                            // at 2.
                            if (logsBigString.Length + log.Length < 30000)
                                logsBigString.Append(log + '\r' + '\n');
                            else
                                break;
                        }
                    }

                    // Send 'static message'. Cannot clear status
                    _OTAService.SetStatusNocredential (_deviceID, logsBigString.ToString());

                    // Removes the first i entries, exactly the ones sent; with i = 2 it removes
                    // index 0, steps j back to -1 and i down to 1, then removes index 0 again and
                    // stops, leaving lines added meanwhile in place.
                    lock (_logsToBeSent)
                    {
                        if (_logsToBeSent.Count > 0)
                        {
                            for (int j = 0; j < i; j++)
                            {
                                _logsToBeSent.RemoveAt(j--);
                                i--;
                            }
                        }
                    }
                }
                catch( Exception exc )
                {
                    Instance.PrintLog("[DM][MainApplication.SendLogsProcedure] Exception: " + exc.Message);
                    return false;
                }
                try
                {
                    // Dispose failures are only logged; the upload already succeeded, so the
                    // method still returns true.
                    _OTAService.Dispose();
                }
                catch( Exception exc )
                {
                    Instance.PrintLog("[DM][MainApplication.SendLogsProcedure] Exception: " + exc.Message);
                }
                return true;
            }
        }

        // Downloads application complete event callback
        private void OnDownloadCompleteEvent(object obj, string fullFilePath)
        {
            // Copies the pending expected version and provider and clears them at once, so values
            // from this download cannot leak into the next one.
            this.WatchdogRefresh();
            string ver = _expectedVer;
            string svcProvider = _serviceProvider;
            //
            _expectedVer = string.Empty;
            _serviceProvider = string.Empty;
            // An empty path means the download failed; -1 makes the waiting loop in
            // DownloadApplicationProcedure stop with an error.
            if (string.IsNullOrEmpty(fullFilePath))
            {
                Instance.PrintLog("[DM][MainApplication.OnDownloadCompleteEvent] Download error!");
                _downloadTickCount = -1;
            }
            else
            {
                Instance.PrintLog("[DM][MainApplication.OnDownloadCompleteEvent] \"" + fullFilePath + "\" download completed.");
                // The running action decides how the file is used: for GET_SRV the first line
                // becomes the service base URL if it starts with "http" in any letter case, and
                // the done flag is set whenever the file could be read; an empty file gives a null
                // line, the call on it throws and the flag stays unset.
                if (CurrentAction.Cmd == Action.ActionType.GET_SRV)
                {
                    try
                    {
                        string contents = string.Empty;
                        using (StreamReader reader = new StreamReader(fullFilePath))
                        {
                            contents = reader.ReadLine();
                        }
                        if (contents.ToLower().StartsWith("http"))
                        {
                            CfgCABURLs = contents;
                            Instance.PrintLog("[DM][MainApplication.OnDownloadCompleteEvent] " + contents + " set into CfgCABURLs");
                        }
                        _getSrvAlreadyDone = true;
                    }
                    catch
                    {
                        Instance.PrintLog("[DM][MainApplication.OnDownloadCompleteEvent] Unable to read config file.");
                    }
                }
                else
                    EnqueueAction(new Action(Action.ActionType.INS_APP, fullFilePath, ver, svcProvider, null), true);

                // Reaching 0 only after the INS_APP was inserted at the front means that, when
                // DWN_APP is removed on success, INS_APP is the next action to run.
                _downloadTickCount = 0;
            }
        }

        /// <summary>
        /// Uninstalls an application via control center commands.
        /// </summary>
        /// <param name="appName">Application to be uninstalled</param>
        /// <returns>Returns true if procedure successfully completed.</returns>
        private bool UninstallApplication(string appName)
        {
            // Runs wceload with "/u" and the name plus ".ARM920.CAB", e.g. "Nav" gives "/u
            // Nav.ARM920.CAB", and blocks until it exits.
            if (string.IsNullOrEmpty(appName)) return false;
            bool procedureComplete = true;
            Process proc = new Process();
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.FileName = Path.GetFullPath(@"\windows\wceload.exe");
            proc.StartInfo.Arguments = "/u " +  appName + ".ARM920.CAB";
            Instance.PrintLog("[DM][MainApplication.UninstallApplicationProcedure] File path: " + appName);
            try
            {
                // The Exited and Disposed handlers only log; completion is detected by polling in
                // CheckInstallationProgress.
                proc.Exited += new EventHandler(OnProcessExited);
                proc.Disposed += new EventHandler(OnProcessDisposed);
                proc.Start();
                procedureComplete = CheckInstallationProgress(proc);
            }
            catch (Exception e)
            {
                Instance.PrintLog("[DM][MainApplication.UninstallApplicationProcedure] Exception: " + e.Message);
                procedureComplete = false;
            }
            //
            return procedureComplete;
        }

        /// <summary>
        /// Install a CAB file via control center commands.
        /// </summary>
        /// <param name="fullFilePath">Full path to the file to be installed.</param>
        /// <param name="expectedVer">Expected version of the application after installation</param>  
        /// <returns>Returns true if procedure successfully completed.</returns>
        private bool InstallApplication(string fullFilePath, string expectedVer)
        {
            // Runs wceload with "/i" and the full CAB path, blocks until it exits and reports
            // success from the exit code; an empty path fails at once and any exception while
            // starting counts as failure.
            if (string.IsNullOrEmpty(fullFilePath)) return false;
            bool procedureComplete = true;
            Process proc = new Process();
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.FileName = Path.GetFullPath(@"\windows\wceload.exe");
            proc.StartInfo.Arguments = "/i " + Path.GetFullPath(fullFilePath);
            Instance.PrintLog("[DM][MainApplication.InstallApplication] File path: " + fullFilePath);
            try
            {
                proc.Exited += new EventHandler(OnProcessExited);
                proc.Disposed += new EventHandler(OnProcessDisposed);
                string appName = GetAppNameFromFullFilePath(fullFilePath);
                proc.Start();
                procedureComplete = CheckInstallationProgress(proc);
            }
            catch (Exception e)
            {
                Instance.PrintLog("[DM][MainApplication.InstallApplication] Exception: " + e.Message);
                procedureComplete = false;
            }
            return procedureComplete;
        }
        /// <summary>
        /// Polls every 5 seconds until the process exits, blocking the calling thread for the whole
        /// installation, and then waits one more second before returning.
        /// </summary>
        private bool CheckInstallationProgress(Process process)
        {
            while (!process.HasExited)
            {
                Instance.PrintLog("[DM][MainApplication.CheckInstallationProgress] Update in progress....");
                Thread.Sleep(5000);
            }
            Instance.PrintLog("[DM][MainApplication.CheckInstallationProgress] Exit Code:" + process.ExitCode);
            // Any code whose low byte is 128 to 255 also counts as failure, e.g. 200 casts to -56,
            // while 0 to 127 pass.
            if (process.ExitCode < 0 || (sbyte)process.ExitCode < 0) // Mono on Linux keeps an exit code's low 8 bits: -1 arrives as 255
            {
                Instance.PrintLog("[DM][MainApplication.CheckInstallationProgress] +--------------------+");
                Instance.PrintLog("[DM][MainApplication.CheckInstallationProgress] |                    |");
                Instance.PrintLog("[DM][MainApplication.CheckInstallationProgress] |    Update error!   |");
                Instance.PrintLog("[DM][MainApplication.CheckInstallationProgress] |                    |");
                Instance.PrintLog("[DM][MainApplication.CheckInstallationProgress] +--------------------+");
                Thread.CurrentThread.Join(1000);
                return false;
            }
            else
            {
                Instance.PrintLog("[DM][MainApplication.CheckInstallationProgress] +-------------------------+");
                Instance.PrintLog("[DM][MainApplication.CheckInstallationProgress] |                         |");
                Instance.PrintLog("[DM][MainApplication.CheckInstallationProgress] |    Update completed.    |");
                Instance.PrintLog("[DM][MainApplication.CheckInstallationProgress] |                         |");
                Instance.PrintLog("[DM][MainApplication.CheckInstallationProgress] +-------------------------+");
                Thread.CurrentThread.Join(1000);
                return true;
            }
        }
        /// <summary>
        /// Only logs; nothing depends on this handler.
        /// </summary>
        private void OnProcessDisposed(object sender, EventArgs e)
        {
            Instance.PrintLog("[DM][MainApplication.OnProcessDisposed]");
        }

        /*
         * Process completition management
         */
        private void OnProcessExited(object sender, EventArgs e)
        {
            // Only logs; HasExited polling is what ends the wait.
            Instance.PrintLog("[DM][MainApplication.OnProcessExited]");
        }

        /// <summary>
        /// Sets the key-on status for 3 minutes, starting from device start up. This action
        /// is necessary to be sure the device will remain alive during update procedure and to 
        /// download updates from fota servers, if present.
        /// </summary>
        private void KeyOnFor3MinutesThread()
        {
            // 180 rounds of one second each hold the key-on state for about three minutes after
            // startup, independently of whether any action runs.
            Instance.PrintLog("[DM][MainApplication.KeyOnFor3MinutesThread]");
            int keepKeyOnCounter = 0;
            while (keepKeyOnCounter < 180)
            {
                try
                {
                    AutomotivePowerNotifications.SetSystemPowerState(PowerStates.PowerStateCoreBit, ExtendedAutomotivePowerState.KeyOn, PowerStateOption.SkipMessages);
                }
                catch
                { }
                try
                {
                    AutomotivePowerNotifications.SetKeyOffActivityEvent();
                }
                catch
                { }

                keepKeyOnCounter++;
                Thread.CurrentThread.Join(1000);
            }
        }
        protected override void OnUninstall()
        {
            // The watchdog is stopped and disposed before the application shuts down.
            Instance.PrintLog("[DM][MainApplication.OnUninstall]");
            StopWatchdog();
            base.Shutdown();
        }

        // Shuts down the application
        protected override void OnShuttingDown(ShuttingDownEventArgs e)
        {
            // The flag stops all three worker loops; each thread is then given up to 10 seconds,
            // so shutdown can wait up to 30 seconds, and the key-on startup thread is not waited
            // for.
            Instance.PrintLog("[DM][MainApplication.OnShuttingDown]");
            _appShuttingDown = true;

            // Terminate the threads, wait 10 seconds max for each thread. It is not done by application close!
            _sendLogsThread.Join(10000);
            _keepDeviceAliveThread.Join(10000);
            _actionExecuteThread.Join(10000);
        }
        
        /// <summary>
        /// Downloads an application via URL.
        /// </summary>
        /// <param name="url">Full serverUrl path of the application.</param>
        /// <param name="serviceProvider">String reporting the service provider to be used to download the application.</param>
        /// <param name="expectedVer">Epected application version.</param>
        /// <returns>Returns false on error</returns>
        public bool DownloadApplicationProcedure(string url, string serviceProvider, string expectedVer)
        {
            // Register downloader events
            _downloadManager.DownloadCompletedEvent -= new DownloadManager.DownloadCompletedHandler(OnDownloadCompleteEvent);
            // Removing before adding keeps exactly one subscription per handler over repeated
            // downloads, since removing a delegate that is not subscribed has no effect.
            _downloadManager.DownloadedKBytesEvent -= new DownloadManager.DownloadedKBytesHandler(OnKBytesDownloadedEvent);
            _downloadManager.DownloadCompletedEvent += new DownloadManager.DownloadCompletedHandler(OnDownloadCompleteEvent);
            _downloadManager.DownloadedKBytesEvent += new DownloadManager.DownloadedKBytesHandler(OnKBytesDownloadedEvent);

            Instance.PrintLog("[DM][MainApplication.DownloadApplicationProcedure] Start downloading " + url + "...");
            
            try
            {
                // Start the downloader for MainApplication in the configation file
                _expectedVer = expectedVer;
                // Set before the download starts so the completion callback can read them, and
                // reset if DownloadFile refuses the request.
                _serviceProvider = serviceProvider;
                if (!_downloadManager.DownloadFile(_appConfiguration._configData.strProxy, url))
                {
                    _expectedVer = string.Empty;
                    _serviceProvider = string.Empty;
                    return false;
                }
            }
            catch (Exception exc)
            {
                Instance.PrintLog("[DM][MainApplication.DownloadApplicationProcedure] Exception: " + exc.Message);
                return false;
            }

            // Arms the handshake; from here the completion callback sets 0 or -1 and progress
            // events refresh the tick count.
            _downloadTickCount = System.Environment.TickCount;

            // Wait until the download completes
            while (_downloadTickCount > 0)
            {
                // Wakes every 10 seconds and refreshes the watchdog; the 1000000 ms timeout (about
                // 16.7 minutes) counts from the last progress event, because
                // OnKBytesDownloadedEvent keeps resetting _downloadTickCount.
                Instance.PrintLog("[DM][MainApplication.DownloadApplicationsProcedure] Waiting for download completion...");
                WatchdogRefresh();
                Thread.CurrentThread.Join(10000);
                if (_downloadTickCount > 0)
                {
                    if (Environment.TickCount - _downloadTickCount > 1000000)
                    {
                        Instance.PrintLog("[DM][MainApplication.DownloadApplicationsProcedure] Timeout!");
                        _downloadManager.ForceDisconnection();
                        return false;   // Time out
                    }

                    Instance.PrintLog("[DM][MainApplication.DownloadApplicationsProcedure] Download in progress...");
                }
                else if (_downloadTickCount == 0)
                {
                    Instance.PrintLog("[DM][MainApplication.DownloadApplicationsProcedure] Download completed successfully!");
                    return true;
                }
                else
                {
                    Instance.PrintLog("[DM][MainApplication.DownloadApplicationsProcedure] Download completed with error!");
                    _downloadManager.ForceDisconnection();
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Counts registry-listed applications whose activation state is "1"; it reads the registry
        /// on every call, and EnqueueAction and WriteLog call it each time.
        /// </summary>
        public int ActiveApplicationsCount()
        {
            int activeApps = 0;
            _installedApplicationsChecker = InstalledApplicationsChecker.Instance;
            ArrayList strApps = new ArrayList();
            strApps = _installedApplicationsChecker.GetInstalledApplicationsListFromRegistry();
            for (int i = 0; i < strApps.Count; i++)
            {
                string activationStatus = _installedApplicationsChecker.ParseAndGetAppActivationState(strApps[i].ToString());
                if (!string.IsNullOrEmpty(activationStatus) && activationStatus == "1")
                    activeApps++;
            }
            return activeApps;
        }
        /// <summary>
        /// Stops and disposes the watchdog if one was created; failures are only logged.
        /// </summary>
        private void StopWatchdog()
        {
            try
            {
                if (_watchDog != null)
                {
                    _watchDog.Stop();
                    _watchDog.Dispose();
                }
            }
            catch (Exception exc)
            {
                Instance.PrintLog("[DM][MainApplication.StopWatchdog] Exception: " + exc.Message);
            }
        }
        private void StartWatchdog()
        {
            try
            {
                // If creation or start fails the error is logged; _watchDog stays null when
                // creation fails, and WatchdogRefresh then does nothing.
                _watchDog = WatchdogTimer.Create("WDTimerDeviceManagement", 4 * 60000, 5000, WatchdogTimer.Action.SuspendResume, 0x00004315);
                _watchDog.Start();
            }
            catch (Exception exc)
            {
                Instance.PrintLog("[DM][MainApplication.StartWatchdog] Exception: " + exc.Message);
            }
        }
        private void WatchdogRefresh()
        {
            // Null check lets the loops refresh freely even when StartWatchdog failed or has not
            // run yet.
            if (_watchDog != null) _watchDog.Refresh();
        }
        protected override void OnStartingUp(StartingUpCancelEventArgs e)
        {
            // Subscribes to install notifications before anything else so version changes are
            // turned into scheduled reports.
            _installedApplicationsChecker = InstalledApplicationsChecker.Instance;
            _installedApplicationsChecker.NewApplicationInstalledEvent += new InstalledApplicationsChecker.NewApplicationInstalled(OnNewApplicationInstalledEvent);
            KeyOnFor3Minutes();

            Instance.PrintLog("[DM][MainApplication.OnStartingUp]  _____             __  __                             _   ");
            Instance.PrintLog("[DM][MainApplication.OnStartingUp] |  __ \\           |  \\/  |                           | |  ");
            Instance.PrintLog("[DM][MainApplication.OnStartingUp] | |  | | _____   _| \\  / |_ __   __ _ _ __ ___  _ __ | |_ ");
            Instance.PrintLog("[DM][MainApplication.OnStartingUp] | |  | |/ _ \\ \\ / / |\\/| | '_ \\ / _` | '_ ` _ \\| '_ \\| __|");
            Instance.PrintLog("[DM][MainApplication.OnStartingUp] | |__| |  __/\\ V /| |  | | | | | (_| | | | | | | | | | |_ ");
            Instance.PrintLog("[DM][MainApplication.OnStartingUp] |_____/ \\___| \\_/ |_|  |_|_| |_|\\__, |_| |_| |_|_| |_|\\__|");
            Instance.PrintLog("[DM][MainApplication.OnStartingUp]                                  __/ |                    ");
            Instance.PrintLog("[DM][MainApplication.OnStartingUp]                                 |___/                     ");

            // Starting up main config
            _appConfiguration = new Config();           // Read the main configuration
            // Configuration is loaded before the services below because they read the proxy,
            // credentials and base URL from it.
            _appConfiguration.LoadConfiguration();      // Load auxiliary configuration

            // Start power management listening
            _powerMngmnt = new AutomotivePowerNotifications(5);
            // All power notification types are delivered to OnPowerNotify, which saves the log
            // backup each time.
            _powerMngmnt.Notify += new AutomotivePowerNotificationsEventHandler(OnPowerNotify);
            _powerMngmnt.Start(PowerNotificationTypes.All);

            _downloadManager = new DownloadManager();
            // The device ID comes from the download manager, so it must exist before anything
            // uploads logs or builds credentials.
            _deviceID = _downloadManager.GetDeviceID();

            _smsManager = SMSManager.Instance;
            // SMS requests arrive through these four events and end up as queued actions,
            // scheduled flags or a cleared queue.
            _smsManager.UpdateAppRequestEvent += new SMSManager.UpdateAppRequestEventHandler(OnUpdateAppRequestEvent);
            _smsManager.UninstallAppRequestEvent += new SMSManager.UninstallAppRequestEventHandler(OnUninstallAppRequestEvent);
            _smsManager.ClearRequestEvent += new SMSManager.ClearRequestEventHandler(OnClearRequestEvent);
            _smsManager.SendInstalledAppEvent += new SMSManager.SendInstalledAppEventHandler(OnSendInstalledAppEvent);

            // Saved actions and log lines are restored before the worker threads start, so
            // interrupted work resumes on the first pass.
            LoadActionsQueue();
            Instance.PrintLog("[DM][MainApplication.OnStartingUp] " + QueuedActionsCount + " pending actions at startup.");
            Instance.PrintLog("[DM][MainApplication.OnStartingUp] Pending actions: " + GetActions());

            LoadLogsBackup();

            // With the key off, startup waits 30 seconds before starting the watchdog and the
            // worker threads.
            if (!IsKeyOn) Thread.CurrentThread.Join(30000);

            // Starts the threads
            StartWatchdog();

            // Threads start only after every field they use has been set above.
            _keepDeviceAliveThread.Start();
            _actionExecuteThread.Start();
            _sendLogsThread.Start();
        }
        private void KeyOnFor3Minutes()
        {
            Instance.PrintLog("[DM][MainApplication.KeyOnFor3Minutes] Launching thread... ");
            Thread keepKeyOnFor3MinutesThread = new Thread(KeyOnFor3MinutesThread);
            keepKeyOnFor3MinutesThread.IsBackground = true;
            keepKeyOnFor3MinutesThread.Priority = ThreadPriority.Lowest;
            keepKeyOnFor3MinutesThread.Start();
        }
        public bool IsAppListedInServiceProvider(string appName, string serviceProvider)
        {
            bool result = false;
            try
            {
                // Linear exact-match search of the provider's application list on the shared
                // proxy; any failure, including a missing connection, returns false.
                string[] appsForDevice = _OTAService.GetApplicationList(GetEncryptedPrivateCredential(), serviceProvider);
                Instance.PrintLog("[DM][MainApplication.IsAppListedInServiceProvider] Search application " + appName);
                for (int i = 0; i < appsForDevice.Length; i++)
                {
                    if (appsForDevice[i] == appName)
                    {
                        result = true;
                        break;
                    }
                }
            }
            catch(Exception exc)
            {
                Instance.PrintLog("[DM][MainApplication.IsAppListedInServiceProvider] Exception: " + exc.Message);
            }
            return result;
        }
        public void OnConnectionStatusChangeEvent(object obj, string connectionStatus)
        {
            Instance.PrintLog("[DM][MainApplication.OnConnectionStatusChangeEvent] Connection status:" + connectionStatus);
            /*
             * Connection status management
             */
            try
            {
                // Only the exact string "Connected" counts as connected; every other status is
                // treated as a disconnection.
                if (connectionStatus == "Connected")
                {
                    _connected = true;
                    //
                    _OTAService = new OTAService();
                    // The proxy is rebuilt from the current configuration on each connection, so
                    // credential or URL changes take effect on the next connect.
                    WebProxy oWebProxy = new WebProxy(_appConfiguration._configData.strProxy, false);
                    _OTAService.Url = _appConfiguration._configData.strConvUrlCabs + "OTAService.asmx";
                    NetworkCredential oCredential = new NetworkCredential(_appConfiguration._configData.netUser,
                                                                          _appConfiguration._configData.netPass);
                    _OTAService.Credentials = oCredential;
                    _OTAService.Proxy = (IWebProxy)oWebProxy;
                    //
                    System.Net.ServicePointManager.CertificatePolicy = new MyPolicy();
                    //
                }
                else
                {
                    _connected = false;
                    try
                    {
                        // Disposing the shared proxy on disconnection means procedures must
                        // connect first; the wrapper methods do so through
                        // ConnectAndWaitForConnection.
                        if (_OTAService != null) _OTAService.Dispose();
                    }
                    catch (Exception exc)
                    {
                        Instance.PrintLog("[DM][MainApplication.OnConnectionStatusChangeEvent] Exception: " + exc.Message);
                    }
                }
            }
            catch (Exception exc)
            { 
                Instance.PrintLog("[DM][MainApplication.OnConnectionStatusChangeEvent] Exception :" + exc.Message);
            }
        }
        private void SendStatusProcedure()
        {
            // Only logs, so UPD_STATUS does no work.
            Instance.PrintLog("[DM][MainApplication.SendStatusProcedure] Unimplemented!");
        }
        private bool UpdateApplicationProcedure(string appName, string serviceProvider, string newInstall)
        {
            Instance.PrintLog("[DM][MainApplication.UpdateApplicationProcedure] Update application " + appName);
            string strApps = string.Empty;
            _installedApplicationsChecker.GetVersion(appName + ".exe");
            // Registry entries of installed applications; they are joined with ';' only for the
            // log.
            ArrayList strApps1 = _installedApplicationsChecker.GetInstalledApplicationsListFromRegistry();
            foreach (object st in strApps1)
            {
                string s = (string)st;
                strApps += "" + s + ";";
            }
            Instance.PrintLog("[MainApplication.UpdateApplicationProcedure] Already installed apps: " + strApps);
            //
            bool inList = false;
            string appInfo = string.Empty;
            try
            {
                WatchdogRefresh();
                // Finds the registry entry whose parsed name matches case-insensitively; the whole
                // entry is kept so version parsing works on it.
                foreach (object st in strApps1)
                {
                    string app = (string)st;
                    string thisAppName = _installedApplicationsChecker.ParseAndGetAppName(app);
                    if (thisAppName.ToUpper() == appName.ToUpper())
                    {
                        inList = true;
                        appInfo = app;
                        break;
                    }
                }
                // If the app is not registered locally, try with the force installation option
                if (string.IsNullOrEmpty(appInfo)) appInfo = appName + "||0";

                if (inList) Instance.PrintLog("[DM][MainApplication.UpdateApplicationProcedure] " + appInfo + " already installed.");
                else Instance.PrintLog("[DM][MainApplication.UpdateApplicationProcedure] " + appInfo + " not present.");
                /*
                    * Managing force install via flag
                    */
                if (inList || newInstall == "1")
                {
                    string appSrvVersion = string.Empty;
                    string appObuVersion = string.Empty;
                    // An update queues two normal-priority actions at the end of the queue, e.g.
                    // for "Nav": UNINST_APP Nav, then DWN_APP Nav with provider and server
                    // version; DeviceManagement is not uninstalled first. The download's
                    // completion later queues INS_APP at the front.
                    if (IsAppUpdateNeeded(appInfo, serviceProvider, newInstall, inList, out appSrvVersion, out appObuVersion))
                    {
                        try
                        {
                            if (appName.ToUpper() != "DEVICEMANAGEMENT")
                                EnqueueAction(new Action(Action.ActionType.UNINST_APP, appName, null, null, null));
                            EnqueueAction(new Action(Action.ActionType.DWN_APP, appName, serviceProvider, appSrvVersion, null));
                        }
                        catch { }
                    }
                }
                else
                {
                    Instance.PrintLog("[DM][MainApplication.UpdateApplicationProcedure] Application not available on the device. Installation denied!");
                }
            }
            catch( Exception exc )
            {
                Instance.PrintLog("[DM][MainApplication.UpdateApplicationProcedure] Exception: " + exc.Message);
                return false;
            }
            // True means the check ran, not that something was queued; only exceptions from the
            // lookup make the action fail and be retried.
            return true;
        }
        private bool UpdateAllApplicationsProcedure(string serviceProvider, string newInstall)
        {
            bool result = true;
            string[] appsForDevice = null;
            try
            {
                // The provider's list is queued with DeviceManagement first: ["Nav",
                // "DeviceManagement", "Radio"] gives UPD_APP DeviceManagement, UPD_APP Nav,
                // UPD_APP Radio, each appended through OnUpdateAppRequestEvent.
                appsForDevice = _OTAService.GetApplicationList(GetEncryptedPrivateCredential(), serviceProvider);
                Instance.PrintLog("[DM][MainApplication.UpdateAllApplicationsProcedure] Updating all applications. Currently installed apps count: " + appsForDevice.Length + ".");
                foreach (string str in appsForDevice)
                {
                    if (str.ToUpper() == "DEVICEMANAGEMENT") OnUpdateAppRequestEvent(null, str, serviceProvider, newInstall);  // Add UPDATEA DevMng first
                }
                foreach (string str in appsForDevice)
                {
                    if (str.ToUpper() != "DEVICEMANAGEMENT") OnUpdateAppRequestEvent(null, str, serviceProvider, newInstall);
                }
            }
            catch (Exception exc)
            {
                Instance.PrintLog("[DM][MainApplication.UpdateAllApplicationsProcedure] Exception: " + exc.Message);
                result = false;
            }
            Instance.PrintLog("[DM][MainApplication.UpdateAllApplicationsProcedure] Procedure completed.");
            return result;
        }
        /// <summary>
        /// Compares the installed version parsed from the entry with the server's latest: "1.0"
        /// against "1.1" needs an update. An empty server version is treated as equal to the
        /// installed one, so only a new install of an absent application ("1" with appExists false)
        /// still counts; any exception returns false.
        /// </summary>
        private bool IsAppUpdateNeeded(string appInfo, string serviceProvider, string newInstall, bool appExists, out string srvAppVersion, out string obuAppVersion)
        {
            bool updateNeeded = false;
            srvAppVersion = string.Empty;
            obuAppVersion = string.Empty;
            try
            {
                string appName = _installedApplicationsChecker.ParseAndGetAppName(appInfo);
                Instance.PrintLog("[DM][MainApplication.IsAppUpdateNeeded] Check for " + appName + " (" + appInfo + ")...");

                obuAppVersion = _installedApplicationsChecker.ParseAndGetAppVersion(appInfo);
                Instance.PrintLog("[DM][MainApplication.IsAppUpdateNeeded] " + appName + ": appVersion \"" + obuAppVersion + "\" installed.");

                // Try to get the app version from remote server
                try
                {
                    Release release = _OTAService.GetLatestVersion(GetEncryptedPrivateCredential(), appName, serviceProvider);
                    srvAppVersion = release.Version.Trim();
                    if (srvAppVersion == null) srvAppVersion = string.Empty;
                    Instance.PrintLog("[DM][MainApplication.IsAppUpdateNeeded] " + appName + ": appVersion \"" + srvAppVersion + "\" available on server.");

                    if (srvAppVersion == string.Empty) srvAppVersion = obuAppVersion;
                    if (obuAppVersion != srvAppVersion || (appExists == false && newInstall == "1"))
                    {
                        Instance.PrintLog("[DM][MainApplication.IsAppUpdateNeeded] The OBU appVersion is not up-to-date. " + appName + " added into queue.");
                        updateNeeded = true;
                    }
                }
                catch (Exception exc)
                {
                    Instance.PrintLog("[DM][MainApplication.IsAppUpdateNeeded] Exception (A):" + exc.Message);
                }
            }
            catch (Exception exc)
            {
                Instance.PrintLog("[DM][MainApplication.IsAppUpdateNeeded] Exception (B): " + exc.Message);
            }
            return updateNeeded;
        }
        /// <summary>
        /// Any service failure is logged and returns false, although RemoveRemoteApplications still
        /// reports success to the queue.
        /// </summary>
        private bool RemoveRemoteApplicationsProcedure()
        {
            try
            {
                _OTAService.DeleteAllApplication(GetEncryptedPrivateCredential());
            }
            catch (Exception exc)
            {
                Instance.PrintLog("[DM][MainApplication.RemoveRemoteApplicationsProcedure] Exception: " + exc.Message);
                return false;
            }
            return true;
        }
        private bool GetAndSaveUserPassProcedure()
        {
            Instance.PrintLog("[DM][MainApplication.GetAndSaveUserPassProcedure] Registering device...");
            try
            {
                // The request carries an encrypted account built from the device ID and current
                // credentials; the reply is decrypted and the new user and password are written
                // into the loaded configuration data without saving here.
                CryptorAccount crypter = new CryptorAccount(_downloadManager.GetDeviceID(), 
                                                            _appConfiguration._configData.netUser,
                                                            _appConfiguration._configData.netPass);
                string userPass = _OTAService.RegisterMe(crypter.EncryptedAccount, "xxxxxxxxx");
                CryptorAccount decrypter = new CryptorAccount(userPass);
                string username = decrypter.Username;
                string password = decrypter.Password;
                _appConfiguration._configData.netUser = decrypter.Username;
                _appConfiguration._configData.netPass = decrypter.Password;
            }
            catch (Exception e)
            {
                Instance.PrintLog("[DM][MainApplication.GetAndSaveUserPassProcedure] Exception: " + e.Message);
                return false;
            }
            Instance.PrintLog("[DM][MainApplication.GetAndSaveUserPassProcedure] Device registration completed.");
            return true;
        }
        private bool SendInstalledApplicationsProcedure()
        {
            // For each installed entry the service is asked to validate name and version with the
            // last flag true, then again with false if that was refused; failing both marks an
            // error, and an exception ends the loop early.
            ArrayList installedApps = _installedApplicationsChecker.GetInstalledApplicationsListFromRegistry();
            Instance.PrintLog("[DM][MainApplication.SendInstalledApplicationsProcedure] Sending currently installed applications list...");

            bool inList = false;
            bool procedureError = false;
            Instance.PrintLog("[DM][MainApplication.SendInstalledApplicationsProcedure] *************** - APPLICATIONS LIST START - **************");
            foreach (string str in installedApps)
            {
                WatchdogRefresh();
                try
                {
                    string appName = _installedApplicationsChecker.ParseAndGetAppName(str);
                    string appVersion = _installedApplicationsChecker.ParseAndGetAppVersion(str);
                    inList = _OTAService.ValidateApplication(GetEncryptedPrivateCredential(), appName, appVersion, true, true);
                    if (inList == false)
                    {
                        inList = _OTAService.ValidateApplication(GetEncryptedPrivateCredential(), appName, appVersion, true, false);
                        if (inList == false)
                        {
                            procedureError = true;
                            Instance.PrintLog("[DM][MainApplication.SendInstalledApplicationsProcedure] procedureError up!");
                        }
                        Instance.PrintLog("[DM][MainApplication.SendInstalledApplicationsProcedure] UPD App:" + appName + " V." + appVersion);
                    }
                    else
                    {
                        Instance.PrintLog("[DM][MainApplication.SendInstalledApplicationsProcedure] INS App:" + appName + " V." + appVersion);
                    }
                }
                catch (Exception exc)
                {
                    Instance.PrintLog("[DM][MainApplication.SendInstalledApplicationsProcedure] Exception: " + exc.Message);
                    procedureError = true;
                    break;
                }
            }
            Instance.PrintLog("[DM][MainApplication.SendInstalledApplicationsProcedure] **************** - APPLICATIONS LIST END - ***************");
            // True only when every entry was accepted by one of the two calls.
            return !procedureError;
        }
        private string GetEncryptedPrivateCredential()
        {
            // Built fresh on each call from the current device ID and credentials, so new
            // credentials from registration are used right away.
            CryptorAccount crypter = new CryptorAccount(_deviceID,
                                                        _appConfiguration._configData.netUser,
                                                        _appConfiguration._configData.netPass);
            return crypter.EncryptedAccount;
        }
        private bool GetServerURL()
        {
            // Needs its own connection; success means the URL file downloaded, and the completion
            // callback applies it.
            if (!ConnectAndWaitForConnection())
            {
                Instance.PrintLog("[DM][MainApplication.DownloadApplication] Cannot connect! Failed!");
                return false;
            }
            bool result = DownloadApplicationProcedure(_serverURL, string.Empty, string.Empty);
            return result;
        }
        private bool DownloadApplication(string appName, string serviceProvider, string expectedVer)
        {
            string url = string.Empty;

            if (!ConnectAndWaitForConnection())
            {
                Instance.PrintLog("[DM][MainApplication.DownloadApplication] Cannot connect! Failed!");
                return false;
            }

            Instance.PrintLog("[DM][MainApplication.DownloadApplication] Requesting download path for " + appName + " (" + serviceProvider + ")...");
            try
            {
                // A provider is required because the server looks up the release per provider;
                // without one the action fails and is retried.
                if (string.IsNullOrEmpty(serviceProvider))
                {
                    Instance.PrintLog("[DM][MainApplication.DownloadApplication] No service provider defined. Cannot continue!");
                    return false;
                }

                // Gets the CAB url for the application from remote server
                Release app = _OTAService.GetLatestVersion(GetEncryptedPrivateCredential(), appName, serviceProvider);
                // The CAB address always comes from the server's latest release; expectedVer only
                // travels on to the INS_APP verification.
                url = app.UrlCAB;
                //
                Instance.PrintLog("[DM][MainApplication.DownloadApplication] CAB name: " + appName);
                Instance.PrintLog("[DM][MainApplication.DownloadApplication] Service provider: " + serviceProvider);
            }
            catch (Exception exc)
            {
                Instance.PrintLog("[DM][MainApplication.DownloadApplication] Exception: " + exc.Message);
                return false;
            }

            /*
             * Enforce download URL path, changing PROD for PRODTEST and DEVTEST
             */
            if (BuildType.ToUpper() != "PRODTEST" && BuildType.ToUpper() != "DEVTEST")
            {
                try
                {
                    // Unless the build type is PRODTEST or DEVTEST (an empty build type included),
                    // "PROD/" is put before the file name: "a/b/Nav.CAB" becomes
                    // "a/b/PROD/Nav.CAB", and with no '/' iL is -1, giving "PROD/" plus the whole
                    // address.
                    int iL = url.LastIndexOf('/');
                    url = url.Substring(0, iL + 1) + "PROD/" + url.Substring(iL + 1);
                }
                catch
                { }
            }
            //
            bool returnValue = this.DownloadApplicationProcedure(url, serviceProvider, expectedVer); // Not controlled by connection manager

            return returnValue;
        }

        /*
            * Handling of power notifications
            */
        private void OnPowerNotify(object sender, AutomotivePowerNotificationEventArgs e)
        {
            // Logs the notification and saves the log backup, which writes only if new lines were
            // buffered.
            Instance.PrintLog("[DM][MainApplication.OnPowerNotify] Power Notify                   :" + e.Message);
            Instance.PrintLog("[DM][MainApplication.OnPowerNotify] Power Notify ExtendedPowerState:" + e.ExtendedPowerState);
            Instance.PrintLog("[DM][MainApplication.OnPowerNotify] Power Notify PowerState        :" + e.PowerState);
            SaveLogsBackup();
        }
        private void OnClearRequestEvent()
        {
            // Drops every queued action immediately, including one that is currently running but
            // still at the head.
            RemoveAllActions();
        }
        private void OnSendInstalledAppEvent()
        {
            // Queued as SEND_INSTALLED_APPS on the next idle pass of the execute thread.
            SendInstalledAppsScheduled = true;
        }

        /*
            * Updates the application named 'appName'
            */
        private void OnUpdateAppRequestEvent(object obj, string appName, string serviceProvider, string newInstall)
        {
            // Parameters are stored as [appName, provider, newInstall]; only the exact uppercase
            // name "ALL" selects the all-applications update.
            if (string.IsNullOrEmpty(appName)) return;
            // Manages single application or all applications
            if (appName == "ALL")
            {
                Action action = new Action(Action.ActionType.UPD_ALL_APPS, appName, serviceProvider, newInstall, null);
                EnqueueAction(action);
            }
            else EnqueueAction(new Action(Action.ActionType.UPD_APP, appName, serviceProvider, newInstall, null));
        }
        private void OnUninstallAppRequestEvent(object obj, string fileName)
        {
            // The name goes in Param1, which UninstallApplication turns into the CAB name.
            EnqueueAction(new Action(Action.ActionType.UNINST_APP, fileName, null, null, null));
        }
        private void Connect()
        {
            Instance.PrintLog("[DM][MainApplication.Connect] ");
            // Unsubscribing first keeps a single handler however often Connect is called.
            _downloadManager.ConnectionStatusEvent -= new DownloadManager.ConnectionStatusHandler(OnConnectionStatusChangeEvent);
            _downloadManager.ConnectionStatusEvent += new DownloadManager.ConnectionStatusHandler(OnConnectionStatusChangeEvent);
            // Connection completes asynchronously; callers wait for the Connected property rather
            // than for this call.
            if (!_connected) _downloadManager.Connect();
        }
        private void Disconnect()
        {
            // Resets the flag even when no disconnect was needed, so the next Connect always asks
            // the download manager again.
            if (_connected)
            {
                Instance.PrintLog("[DM][MainApplication.Disconnect] ");
                _downloadManager.Disconnect();
                Thread.CurrentThread.Join(100);
            }
            _connected = false;
        }
        private bool ConnectAndWaitForConnection()
        {
            // Polls the download manager every 1.5 seconds for up to 20 seconds, about 14 checks;
            // on timeout it disconnects so the next attempt starts clean, and the calling action
            // fails and is retried.
            if (_downloadManager.Connected) return true;
            Connect();
            WatchdogRefresh();
            int tickCounter = Environment.TickCount;
            while (Environment.TickCount < (tickCounter + 20000))   // Wait up to 20 seconds
            {
                if (_downloadManager.Connected) return true;
                Thread.CurrentThread.Join(1500);
            }
            Instance.PrintLog("[DM][MainApplication.ConnectAndWaitForConnection] Connection timeout!");
            Disconnect();
            return false;
        }
        private bool UpdateAllApplications(string serviceProvider, string newInstall)
        {
            Instance.PrintLog("[DM][MainApplication.UpdateAllApplications] " + serviceProvider +" - " + newInstall);
            // Each wrapper below connects first, so an action whose kind needs the server fails
            // and is retried when no connection comes up.
            if (!ConnectAndWaitForConnection())
            {
                Instance.PrintLog("[DM][MainApplication.UpdateAllApplications] Cannot connect! Failed!");
                return false;
            }
            bool returnValue = UpdateAllApplicationsProcedure(serviceProvider, newInstall);
            return returnValue;
        }
        private bool UpdateApplication(string appName, string serviceProvider, string newInstall)
        {
            Instance.PrintLog("[DM][MainApplication.UpdateApplication] " + appName + " - " + serviceProvider + " - " + newInstall);
            if (!ConnectAndWaitForConnection())
            {
                Instance.PrintLog("[DM][MainApplication.UpdateApplication] Cannot connect! Failed!");
                return false;
            }
            bool returnValue = UpdateApplicationProcedure(appName, serviceProvider, newInstall);
            return returnValue;
        }
        private bool GetAndSaveUserPass()
        {
            Instance.PrintLog("[DM][MainApplication.GetAndSaveUserPass]");
            if (!ConnectAndWaitForConnection())
            {
                Instance.PrintLog("[DM][MainApplication.GetAndSaveUserPass] Cannot connect! Failed!");
                return false;
            }
            bool returnValue = GetAndSaveUserPassProcedure();
            // Clearing the first-start flag saves the configuration and stops EnqueueAction from
            // adding registration actions.
            if (returnValue) CfgFirstStart = false;
            else Instance.PrintLog("[DM][MainApplication.GetAndSaveUserPass] Procedure error!");
            
            return returnValue;
        }
        private bool SendInstalledApplications()
        {
            Instance.PrintLog("[DM][MainApplication.SendInstalledApplications]");
            if (!ConnectAndWaitForConnection())
            {
                Instance.PrintLog("[DM][MainApplication.SendInstalledApplications] Cannot connect! Failed!");
                return false;
            }
            bool returnValue = this.SendInstalledApplicationsProcedure();
            if (!returnValue) Instance.PrintLog("[DM][MainApplication.SendInstalledApplications] Procedure error!");
            return returnValue;
        }
        private bool RemoveRemoteApplications()
        {
            Instance.PrintLog("[DM][MainApplication.RemoveRemoteApplications]");
            if (!ConnectAndWaitForConnection())
            {
                Instance.PrintLog("[DM][MainApplication.RemoveRemoteApplications] Cannot connect! Failed!");
                return false;
            }
            bool returnValue = RemoveRemoteApplicationsProcedure();
            if (!returnValue) Instance.PrintLog("[DM][MainApplication.RemoveRemoteApplications] Procedure error!");
            // The queue always sees success, so DELETE_ALL_APPS is removed and
            // DeleteAllAppsScheduled cleared even when the remote call failed.
            return true;    // Do not stop queue because of this exception
        }
        private void OnNewApplicationInstalledEvent(object obj, string appName, string appVer)
        {
            string tAppName = appName;
            string tAppVer  = appVer;
            if (string.IsNullOrEmpty(tAppName)) tAppName = "N/A";
            if (string.IsNullOrEmpty(tAppVer)) tAppVer = "N/A";
            // Any install or version change schedules both a remote list clear and a fresh
            // installed-apps report.
            Instance.PrintLog("[DM][MainApplication.OnNewApplicationInstalledEvent] Version change detected: " + appName + " ---> " + appVer);
            
            // Handle immediate action
            SendInstalledAppsScheduled = true;
            DeleteAllAppsScheduled = true;
        }
        private void OnKBytesDownloadedEvent(object obj, string KBytes)
        {
            try
            {
                Instance.PrintLog("[DM][MainApplication.OnKBytesDownloadedEvent] Download in progress ... " + KBytes + " kBytes");
                // Each progress event moves the reference tick forward, restarting the 1000000 ms
                // download timeout.
                _downloadTickCount = Environment.TickCount;
                WatchdogRefresh();
            }
            catch
            { }
        }

        /// <summary>
        /// Returns the Automotive build type!
        /// </summary>
        public static string BuildType
        {
            get
            {
                string strBuildType = string.Empty;
                try
                {
                    // Read from the platform's ImageType registry value; any failure gives an
                    // empty string, which DownloadApplication treats as a production build.
                    strBuildType = SMSManager.ReadRegistry(Microsoft.Win32.Registry.LocalMachine, "Software\\Microsoft\\Automotive\\CurrentVersion", "ImageType");
                }
                catch
                { strBuildType = string.Empty; }

                return strBuildType;
            }
        }

        internal string GetStat()
        {
            // Builds a compact status line such as
            // "{CurAct:None}{NxtAct:SEND_LOGS}{BldTyp:N/A}{AppAct:False}{ActCnt:0}"; the
            // {AppVer:...} part appears only when the checker exists and returns a non-empty
            // version.
            Action currentAction = CurrentAction;
            Action nextAction = GetNextAction();
            string buildType = BuildType;
            string txt = null;
            StringBuilder message = new StringBuilder();
            if (currentAction == null) txt = "None"; else txt = currentAction.Cmd.ToString();
            message.Append("{CurAct:" + txt + "}");
            if (nextAction == null) txt = "None"; else txt = nextAction.Cmd.ToString();
            message.Append("{NxtAct:" + txt + "}");
            if (string.IsNullOrEmpty(buildType)) txt = "N/A"; else txt = buildType;
            message.Append("{BldTyp:" + txt + "}");
            txt = "N/A";
            // Report app version and activaction status
            if (_installedApplicationsChecker != null)
            {
                string appName = "DeviceManagement.exe";
                txt = _installedApplicationsChecker.GetVersion(appName);
                if (!string.IsNullOrEmpty(txt)) message.Append("{AppVer:" + txt + "}");
            }
            message.Append("{AppAct:" + SMSManager.IsActive().ToString() + "}");
            message.Append("{ActCnt:" + ActiveApplicationsCount().ToString() + "}");

            return message.ToString();
        }

        private static void WriteRegistry(RegistryKey parentKey, string subKey, string valueName, object value)
        {
            try
            {
                // Opens the key writable and creates it when missing; the value is stored as
                // passed, so NumberOfCoins ends up as a string value.
                RegistryKey rk = parentKey.OpenSubKey(subKey, true);
                if (rk == null)
                    rk = parentKey.CreateSubKey(subKey);
                rk.SetValue(valueName, value);
                rk.Close();
            }
            catch (Exception exc)
            {
                Instance.PrintLog("[DM][GetAppVer.WriteRegistry] Exception: " + exc.Message);
            }
        }
        private static void ReadRegistry(RegistryKey parentKey, string subKey, string valueName, ref object value)
        {
            try
            {
                // A missing key throws and is caught, leaving value unchanged; a missing value
                // name makes GetValue return null, which the NumberOfCoins getter reads as 0.
                RegistryKey rk = parentKey.OpenSubKey(subKey, true);
                if (rk == null) throw new Exception("The registry key doesn't exist");
                value = rk.GetValue(valueName);
                rk.Close();
                return;
            }
            catch (Exception exc)
            {
                Instance.PrintLog("[DM][GetAppVer.ReadRegistry] Exception: " + exc.Message);
            }
        }
    }
}
