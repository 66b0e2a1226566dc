/*
 * Listens for command SMS messages on the embedded modem and turns them into actions: registry
 * activation flags, configuration settings, a status reply, a reboot, or events that other
 * components handle for installs, uninstalls and clears. The first read of Instance builds the
 * single object, whose constructor registers two subject-header rules that both route to
 * OnSMSReceived and then starts the account. OnSMSReceived strips the header, splits the rest on
 * spaces and switches on the second token. Most commands first make sure the device is marked
 * active through SetActiveStatus, which writes the DeviceManagement registry key and resets the
 * InstalledApplicationsChecker cache. ReadRegistry and WriteRegistry catch and log their own
 * failures.
 */
using System;
using System.Data;


using Microsoft.Win32;

using Microsoft.Automotive.CommunicationServices;
using Microsoft.Automotive.Power;


using System.Collections.Generic;

using System.Threading;
using System.Text.RegularExpressions;


namespace OTA
{
    /// <summary>
    ///  Single instance manager to catch and handle OTA SMS commands
    /// </summary>
    /// <remarks>SMS Managers are single instance</remarks>
    internal class SMSManager
    {
        // Command header
        private const string _pdcHeader = "dmcr0";

        // Singleton instance
        private static SMSManager _instance = null;

        // Embedded SMS account
        private SmsAccount embeddedAccount;

        // SMS interception rule
        private static SmsRule rule;

        #region Events

        // To notify the UpdateApplication SMS command
        public delegate void UpdateAppRequestEventHandler(object obj, string appName, string serviceProvider, string newInstall);

        /// <summary>
        /// Raised by both INS and UPD; the fourth argument carries the install index from the SMS,
        /// or "1" when the SMS has none.
        /// </summary>
        public event UpdateAppRequestEventHandler UpdateAppRequestEvent;

        // To notify the UninstallApplication SMS command
        public delegate void UninstallAppRequestEventHandler(object obj, string appName);

        /// <summary>
        /// Raised by UNI, and only when the SMS contains an application name token.
        /// </summary>
        public event UninstallAppRequestEventHandler UninstallAppRequestEvent;

        // To notify the ClearDatabase SMS command (Not to test out!!)
        public delegate void ClearRequestEventHandler();

        /// <summary>
        /// Raised by CLR, which unlike most other commands does not touch the activation flag
        /// first.
        /// </summary>
        public event ClearRequestEventHandler ClearRequestEvent;

        // To notify the GetVersion SMS command
        public delegate void SendInstalledAppEventHandler();

        /// <summary>
        /// Raised by both PAI and GET with no arguments.
        /// </summary>
        public event SendInstalledAppEventHandler SendInstalledAppEvent;
        
        public delegate void GetAppsRequestEventHandler();

        public event GetAppsRequestEventHandler GetAppsRequestEvent;

        #endregion

        #region ClassConstructors

        /// <summary>
        /// The constructor registers the SMS command with the SMS account and adds SmsRules to redirect
        /// messages with SubjectHeader "OTA" and "dmcr0OTA" to this class.
        /// </summary>
        private SMSManager()
        {
            // Instantiate a new embedded SMS account
            embeddedAccount = new SmsAccount(SmsProviderType.Embedded);

            // instantiate new SmsRule objects for bothe the commands SMS OTA and SMS dmcr0OTA. 
            rule = new SmsRule("OTA", SmsRuleCondition.SubjectHeader);
            // Both rules notify the same handler, so a message with either header reaches
            // OnSMSReceived, and the handler then tells the two apart by checking for the "dmcr0"
            // prefix.
            rule.Notify += new MessageReceivedEventHandler(OnSMSReceived);
            // Header matching ignores case, so "ota" and "DMCR0ota" are also caught; the handler's
            // lowercase check for the prefix follows the same rule.
            rule.CaseSensitive = false;
            rule.Priority = SmsRulePriority.SMSMAXINTERCEPTIONPRIORITY;
            rule.Intercept = InterceptionAction.Intercept;
            embeddedAccount.AddRule(rule);

            // The static field is reused for the second rule, whose header is the command prefix
            // followed by "OTA".
            rule = new SmsRule(_pdcHeader+"OTA", SmsRuleCondition.SubjectHeader);
            rule.Notify += new MessageReceivedEventHandler(OnSMSReceived);
            rule.CaseSensitive = false;
            rule.Priority = SmsRulePriority.SMSMAXINTERCEPTIONPRIORITY;
            rule.Intercept = InterceptionAction.Intercept;
            embeddedAccount.AddRule(rule);

            // Start is called only after both rules have been added to the account.
            embeddedAccount.Start();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Singleton implementation
        /// </summary>
        public static SMSManager Instance
        {
            // Reading this property for the first time builds the SMS account and starts
            // interception, so any caller that only wants the static helpers should use them
            // directly instead.
            get
            {
                if (_instance == null)
                    _instance = new SMSManager();
                return _instance;
            }
        }

        #endregion

        #region ClassMethods

        /// <summary>
        /// OnSMSReceived parses received SMS strings to dispatch
        /// SMS commands to their corresponding event handlers. As part
        /// of the Notifee pattern, this method is called upon a message
        /// reception by an SmsRule (typically a System SmsRule)
        /// </summary>
        /// <param name="sender">Raising SMS rule</param>
        /// <param name="e">Received SMS details</param>
        private void OnSMSReceived(object sender, MessageReceivedEventArgs e)
        {
            // The whole handler is wrapped in a try, so a malformed message, such as one shorter
            // than its header or one with no command token, is only logged.
            try
            {
                string command = String.Empty;
                 
                MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] DATE: " + e.Message.ReceiveTime);
                MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] FROM: " + e.Message.SourceAddress);
                MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] TYPE: " + e.Message.SourceAddressType);
                // The message text is passed through MaskSecrets before it is logged, so a CFG
                // password does not reach the log.
                MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] SMS: " + MaskSecrets(e.Message.Message));

                //////////////////////////////////////////////////////////////
                // SMS Syntax is:
                // "dmcr0OTA | UPD | ApplicationName | ServiceProvider[| Idx]" or
                // "dmcr0OTA | INS | ApplicationName | ServiceProvider[| Idx]" or
                // "dmcr0OTA | UNI | ApplicationName" or
                // "dmcr0OTA | PAI" or
                // "dmcr0OTA | RES"
                //////////////////////////////////////////////////////////////

                string msg = e.Message.Message;
                // The sender's address is used only by STS, to send the reply back.
                string o_msg = e.Message.SourceAddress;

                //Rimuovo la parte fissa dell'header dell'sms
                if (msg.ToLower().StartsWith(_pdcHeader))
                    msg = msg.Substring(_pdcHeader.Length);
                //Rimuovo il subject header standard dell'sms
                msg = msg.Substring(3);

                MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] Message: " + MaskSecrets(msg));

                char[] delimiter = { ' ' };
                string[] smsParameters;

                // Worked example: "dmcr0OTA UPD Nav SP 2" loses "dmcr0" and then "OTA", leaving "
                // UPD Nav SP 2". Splitting that gives ["", "UPD", "Nav", "SP", "2"], which is why
                // the command is read at index 1. Two spaces in a row would leave an empty token
                // and shift every index after it.
                smsParameters = msg.Split(delimiter);

                //Definish il comando da eseguire
                command = smsParameters[1];

                MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] CMD: " + command);

                // Commands are matched exactly and are case-sensitive, unlike the header; an
                // unknown or lowercase command matches no case and does nothing.
                switch (command)
                {
                        //090315 Modificato i comandi ricevuti come sms sotto
                    case "INS":
                        // Locals declared in this section are in scope for the whole switch block,
                        // so UPD and UNI reuse these names.
                        string appName = String.Empty;
                        string serviceProvider = String.Empty;
                        string nIdx = String.Empty;

                        try
                        {
                            appName = smsParameters[2];
                            serviceProvider = smsParameters[3];

                            //SMS Syntax:
                            // dmcr0OTA | INS | app_name | service_prov | install_idx
                            nIdx = smsParameters[4];
                        }
                        catch (Exception ex)
                        {
                            // If the index token is missing, appName and serviceProvider keep the
                            // values read before the failure, and nIdx stays empty until the
                            // default below.
                            MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] " + ex.Message);
                        }
                        // A missing name or provider ends the command here, before activation or
                        // any event.
                        if (string.IsNullOrEmpty(appName) || string.IsNullOrEmpty(serviceProvider))
                        {
                            MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] SMS Syntax error.");
                            break;
                        }
                        // With no index in the SMS, "SP" in "OTA INS Nav SP" results in index "1".
                        if (string.IsNullOrEmpty(nIdx))
                            nIdx = "1";

                        // Only the exact uppercase provider "QUALCOMM" is renamed before it is
                        // logged and passed on in the event.
                        if (serviceProvider == "QUALCOMM")
                            serviceProvider = "Service_Convergence";

                        MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] Application: " + appName);
                        MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] Service Provider: " + serviceProvider);
                        MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] Idx: " + nIdx);

                        // The device is marked active before the event is raised, so the handlers
                        // run with the flag already written and the cached application list
                        // already reset.
                        if (!IsActive())
                            SetActiveStatus(true);

                        // Raise UpdateApplication event
                        if (UpdateAppRequestEvent != null)
                            UpdateAppRequestEvent(this, appName, serviceProvider, nIdx);
                        break;
                    case "UPD":
                        // These variables are reset because they are shared with the INS section.
                        appName = String.Empty;
                        serviceProvider = String.Empty;
                        nIdx = String.Empty;

                        try
                        {
                            appName = smsParameters[2];
                            serviceProvider = smsParameters[3];
                            //SMS Syntax:
                            //dmcr0OTA | UPD | app_name | service_provider | Idx
                            nIdx = smsParameters[4];
                        }
                        catch (Exception exc)
                        {
                            MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] " + exc.Message);
                        }
                        if (string.IsNullOrEmpty(appName) || string.IsNullOrEmpty(serviceProvider))
                        {
                            MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] SMS Syntax error.");
                            break;
                        }
                        if (string.IsNullOrEmpty(nIdx))
                            nIdx = "1";

                        if (serviceProvider == "QUALCOMM")
                            serviceProvider = "Service_Convergence";

                        MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] Application: " + appName);
                        MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] Service Provider: " + serviceProvider);
                        MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] Idx: " + nIdx);

                        if (!IsActive())
                            SetActiveStatus(true);

                        // Raise UpdateApplication event
                        if (UpdateAppRequestEvent != null)
                            UpdateAppRequestEvent(this, appName, serviceProvider, nIdx);

                        break;
                    case "UNI":
                        try
                        {
                            // UNI needs only the name at index 2; any further tokens are ignored.
                            appName = smsParameters[2];
                        }
                        catch (Exception ex)
                        {
                            MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] " + ex.Message);
                            // Without a name, UNI stops here, and the activation flag is left as
                            // it was.
                            break;
                        }
                        MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] Application: " + appName);

                        if (!IsActive())
                            SetActiveStatus(true);

                        // Raise UninstallApplication event
                        if (UninstallAppRequestEvent != null)
                            UninstallAppRequestEvent(this, appName);
                        break;
                    case "RES":
                        // Reboot blocks this handler for at least 15 seconds between its two power
                        // calls.
                        Reboot();
                        break;
                    case "PAI":
                        if (!IsActive())
                            SetActiveStatus(true);
                        // Raise messagesend event
                        if (SendInstalledAppEvent != null)
                            SendInstalledAppEvent();
                        break;
                    case "GET":
                        if (!IsActive())
                            SetActiveStatus(true);
                        // Raise messagesend event
                        if (SendInstalledAppEvent != null)
                            SendInstalledAppEvent();
                        break;
                        // The full token array is passed on; index 0 is the empty token and index
                        // 1 is "CFG", which HandleCFGMessage skips.
                        case "CFG":
                            HandleCFGMessage(smsParameters);
                            break;
                    case "STS":
                        try
                        {
                            // With no sender address there is nowhere to reply, so nothing is
                            // sent.
                            if (string.IsNullOrEmpty(o_msg))
                                break;
                            // A sender longer than 10 characters gets a leading "+": a 12-digit
                            // address becomes "+" followed by those 12 digits, while a 10-digit
                            // one is sent as it stands.
                            if (o_msg.Length > 10)
                                o_msg = o_msg.Insert(0, "+");
                            string messaggio = "OTA STS ";
                            // The reply is "OTA STS " followed by the application's status text;
                            // any failure in building or sending it is dropped without a log line.
                            messaggio += MainApplication.Instance.GetStat();
                            if (!string.IsNullOrEmpty(messaggio))
                                SendSMS(o_msg, messaggio);
                        }
                        catch
                        {
                        }
                        break;
                    case "CLR":
                        // Raise ClearDB event
                        if (ClearRequestEvent != null)
                            ClearRequestEvent();
                        break;
                }
            }
            catch (Exception exc)
            {
                // Failures from any command that lacks its own catch end here, including
                // exceptions thrown by event handlers.
                MainApplication.Instance.PrintLog("[DM][SMSManager.OnSMSReceived] Exception: " + exc.Message);
            }
        }

        // Hides password values of configuration commands before logging
        private static string MaskSecrets(string text)
        {
            if (text == null)
                return null;
            // Replaces "PWD=" and the run of non-space characters after it, so "OTA CFG USR=a
            // PWD=xyz" becomes "OTA CFG USR=a PWD=***". The match is case-sensitive, so "pwd=xyz"
            // is left as it is.
            return Regex.Replace(text, @"PWD=\S*", "PWD=***");
        }

        /// <summary>
        /// Collects KEY=VALUE tokens into a dictionary first and only then applies them to
        /// MainApplication's settings, so a parse failure partway through still applies the pairs
        /// read before it.
        /// </summary>
        private void HandleCFGMessage(string[] smsParameters)
        {
            //Salvataggio delle chiavi di configurazione
            if (smsParameters == null)
                return;

            // Keying by parameter name means a key repeated in one SMS keeps only its last value:
            // "URL=a URL=b" applies "b".
            Dictionary<string, string> configurationCommands = new Dictionary<string, string>();

            try
            {
                // Starts at index 2 to skip the empty token and "CFG" left by the split in
                // OnSMSReceived.
                for (int i = 2; i < smsParameters.Length; i++)
                {
                    string[] pair = smsParameters[i].Split(new char[] { '=' });
                    // Only exactly one '=' with text on both sides is accepted: "USR=x" is kept,
                    // while "USR=", "=x" and "URL=a=b" (three parts) are dropped without a log
                    // line.
                    if (pair.Length == 2 &&
                        !string.IsNullOrEmpty(pair[0]) &&
                        !string.IsNullOrEmpty(pair[1]))
                    {
                        configurationCommands[pair[0]] = pair[1];
                        // The PWD value is masked here as well, matching MaskSecrets.
                        MainApplication.Instance.PrintLog("[DM][SMSManager.HandleCFGMessage] Param " +
                            pair[0] + "=" + (pair[0] == "PWD" ? "***" : pair[1]) + " added.");
                    }
                }
            }
            catch (Exception E)
            {
                MainApplication.Instance.PrintLog("[DM][SMSManager.HandleCFGMessage] Exception: " + E.Message);
            }

            MainApplication app = MainApplication.Instance;

            foreach (KeyValuePair<string, string> p in configurationCommands)
            {
                // Keys are compared with exact case, so "usr=x" reaches the default branch.
                switch (p.Key)
                {
                    case "USR":
                        app.CfgNetUser = p.Value;
                        break;
                    case "PWD":
                        app.CfgNetPass = p.Value;
                        break;
                    case "FST":
                        // The value is uppercased first, so "yes", "True" and "1" set first start
                        // to true, and any other text sets it to false.
                        switch (p.Value.ToUpper())
                        {
                            case "1":
                            case "TRUE":
                            case "YES":
                                app.CfgFirstStart = true;
                                break;
                            default:
                                app.CfgFirstStart = false;
                                break;
                        }
                        break;
                    case "URL":
                        // The URL value is stored exactly as received; the SMS split on spaces
                        // means it cannot contain a space.
                        app.CfgCABURLs = p.Value;
                        break;
                    case "PRX":
                        app.CfgNetProxy = p.Value;
                        break;
                    default:
                        MainApplication.Instance.PrintLog("[DM][SMSManager.HandleCFGMessage] Unhandled param!");
                        break;
                }
            }
        }

        /// <summary>
        /// Closes power with no option, waits 15 seconds, then closes power again with the Reset
        /// option; any failure is dropped, and the calling thread is blocked during the wait.
        /// </summary>
        internal static void Reboot()
        {
            MainApplication.Instance.PrintLog("[DM][SMSManager.Reboot] Rebooting...");
            try
            {
                // Reset all power states.
                AutomotivePowerNotifications.SetSystemPowerState(PowerStates.ClosePower, ExtendedAutomotivePowerState.Unknown, PowerStateOption.None);
                // Joining the current thread with a timeout only returns once the timeout ends, so
                // this acts as a 15-second sleep.
                Thread.CurrentThread.Join(15 * 1000);
                AutomotivePowerNotifications.SetSystemPowerState(PowerStates.ClosePower, ExtendedAutomotivePowerState.Unknown, PowerStateOption.Reset);
            }
            catch
            { }
        }

        /// <summary>
        ///  Send a SMS message from embedded modem
        /// </summary>
        /// <param name="num">Number of receiver party</param>
        /// <param name="msg">Message to send</param>
        public void SendSMS(string num, string msg)
        {
            // Exceptions from Send are not caught here and propagate to the caller.
            MainApplication.Instance.PrintLog("[DM][SMSManager.SendSMS] Sending SMS \"" + msg + "\" to " + num + "...");

            // Send given message with ITS Method
            embeddedAccount.Send(num, msg);
        }

        //modifica inserita eliminare isActivable
        //questa fase de parte del solo controllo sui parametri di autenticazione
        internal static bool IsActive()
        {
            // A missing key or value, or one that is not a string, comes back as an empty string
            // from ReadRegistry, so the device counts as active only when the value is exactly
            // "1".
            string activation = ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\DeviceManagement", "Active");
            if (!string.IsNullOrEmpty(activation) && activation == "1")
                return true;
            else
                return false;
        }

        internal static void SetActiveStatus(bool bActive)
        {
            // Writing is skipped when the flag already matches, so the cache reset below happens
            // only on a real change.
            if (IsActive() == bActive)
                return;
            MainApplication.Instance.PrintLog("[DM][SMSManager.SetActiveStatus] Setting active status to " + bActive.ToString() + "...");

            if (bActive)
            {
                WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\DeviceManagement", "Active", "1");
                // Both branches also store "installed" under a value named after the key.
                // InstalledApplicationsChecker lists a Fenvilia subkey only when that value reads
                // "installed", so DeviceManagement appears in its list with Active as its state.
                WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\DeviceManagement", "DeviceManagement", "installed");
            }
            else
            {
                WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\DeviceManagement", "Active", "0");
                WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\DeviceManagement", "DeviceManagement", "installed");
            }

            // The checker otherwise serves its cached list for up to two minutes; resetting the
            // refresh time makes its next call rescan the registry and see the new Active value.
            InstalledApplicationsChecker.Instance.InvalidateCachedInstalledApplicationsList();
        }

        //Metodo che ritorna la chiave di registro SMS, scritta con try..catch per evitare crash se non ci sono stati chiave non è inizializzata
        internal static string ReadRegistry(RegistryKey parentKey, string subKey, string valueName)
        {
            RegistryKey rk;
            string value = string.Empty;
            try
            {
                // The key is opened for writing even though it is only read here.
                rk = parentKey.OpenSubKey(subKey, true);

                if (rk == null)
                {
                    value = string.Empty;
                    return value;
                }

                // A non-string value makes this cast throw; the catch then logs it and returns an
                // empty string, as it does for a missing key or value.
                value = (string)rk.GetValue(valueName);
                rk.Close();

                if (string.IsNullOrEmpty(value))
                    value = string.Empty;
            }
            catch (Exception exc)
            {
                MainApplication.Instance.PrintLog("[DM][SMSManager.ReadRegistry] Exception: " + exc);
                value = string.Empty;
            }

            return value;
        }

        internal static void WriteRegistry(RegistryKey parentKey, string subKey, string valueName, object value)
        {
            try
            {
                // A missing key is created, so a first write works on a device where the Fenvilia
                // subkey is absent.
                RegistryKey rk = parentKey.OpenSubKey(subKey, true);

                if (rk == null)
                    rk = parentKey.CreateSubKey(subKey);

                rk.SetValue(valueName, value);
                // The value is flushed before the key is closed.
                rk.Flush();
                rk.Close();
            }
            catch (Exception exc)
            {
                // Failures are logged but not rethrown, so callers such as SetActiveStatus cannot
                // tell whether the write succeeded.
                MainApplication.Instance.PrintLog("[DM][SMSManager.WriteRegistry] Exception: " + exc.Message);
            }
        }
        #endregion
    }
}
