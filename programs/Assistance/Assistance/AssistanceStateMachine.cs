/*
 * Runs one roadside-assistance request as a blocking state machine. It gates the request on
 * odometer and GPS checks, then tries a mobile data link, falls back to SMS, and finishes once a
 * case number (the "dossier") is known or an error occurs. StartAssistance loops on the calling
 * thread and calls one handler per state, and each handler sets _NextStatus. Modem-manager
 * callbacks for data and SMS replies decode the answers into the same static fields and signal
 * AutoResetEvents that release the handler's waits. Every state change is also written to the
 * registry, so Restore can detect a run that was interrupted. A small driver-info struct with a
 * pipe-separated text form sits alongside.
 */
using System;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace Assistance
{
    /// <summary>
    /// All members are static, so there is one machine per process. The result of a run is read
    /// from Success, LastError and EstimatedTimeOfArrival after StartAssistance returns, or through
    /// the events.
    /// </summary>
    internal class AssistanceStateMachine
    {
		#region EXTERNAL EVENTS
			
		/// <summary>
		/// Raised on every loop pass of StartAssistance with the previous and current state,
		/// including passes where the state did not change; exceptions thrown by subscribers are
		/// logged and swallowed.
		/// </summary>
		public static event StatusChangedEventHandler StatusChanged;
		/// <summary>
		/// Raised from the SMS handler when an ETA message arrives; the flag is true when the
		/// dossier was already known and is the last one, and false when the dossier was new and
		/// has just been added.
		/// </summary>
		public static event ETAreceivedEventHandler ETAreceived;
		/// <summary>
		/// Raised with the dossier identifier taken from a CLOSED SMS; the closing time in that SMS
		/// is only logged.
		/// </summary>
		public static event DossierClosedReceivedEventHandler DossierClosedReceived;
		/// <summary>
		/// Raised with the dossier identifier taken from a NONUM SMS.
		/// </summary>
		public static event RecallInvokedEventHandler RecallInvoked;

		#endregion //EXTERNAL EVENTS

        /// <summary>
        /// Set by Init once it has subscribed to the modem events, so that calling Start or Init
        /// again does not attach the handlers a second time.
        /// </summary>
        private static bool bIsInitialized = false;               
        /// <summary>
        /// In-memory current state, used by the loop and by DataReceived to choose a decoder. The
        /// Status setter also updates it, but the Status getter reads the registry copy instead.
        /// </summary>
        private static States _Status = States.None;
        /// <summary>
        /// State requested for the next loop pass. It is written by the state handlers and also by
        /// the modem callbacks while a handler is blocked in a wait, so a handler must re-check it
        /// after every wait.
        /// </summary>
        private static States _NextStatus = States.None;
        /// <summary>
        /// State of the previous loop pass. SendRequestGPRS uses it to tell whether it came from
        /// the SMS path, and the loop uses it to decide whether to add the second timeout
        /// allowance.
        /// </summary>
        private static States _PreviousStatus = States.None;
        /// <summary>
        /// Arrival time parsed from the ETA SMS; it stays at DateTime's default value until such a
        /// message is handled.
        /// </summary>
        private static DateTime _EstimatedTimeOfArrival = new DateTime();
        //strings		
        private const string XML_SESSION_ID		= "SessionId";
        private const string XML_APPCODE = "AppCode";		
        //SessionRequest
        //XML TAGS
        private const string XML_POLLING_REQUEST = "PollingRequest";
        /// <summary>
        /// Element and attribute names for the polling request built by DossierRequest.
        /// </summary>
        private const string XML_ID_REQUEST = "idRequest";
        private const string XML_GET_OBJECT = "GetObjectBySession";
        private const string XML_POLLING_REQUEST_SESSION_ID = "sessionId";
        //SessionResponse
        //XML TAGS
        private const string XML_POLLING_RESPONSE = "PollingResponse";
        private const string XML_ANS_RESPONSE = "ANSResponse";
        private const string XML_POLLING_RESPONSE_SESSION_ID = "idSession";
        /// <summary>
        /// Element names read by DecodeDossierResponse: the dossier identifier, the OK/UP/KO
        /// feedback, and the failure cause checked for the text CRM.
        /// </summary>
        private const string XML_ID_DOSSIER = "IdDossier";
        private const string XML_FEEDBACK = "Feedback";
        private const string XML_KO_CAUSE = "KoCause";
        //local variable

        private static string SessionId = "";
        //Events Handle
        private static AutoResetEvent semMessageResponse         = new AutoResetEvent(false);
        /// <summary>
        /// Signalled by a DOSSIER SMS, whether it reports success or failure; SendRequestGPRS and
        /// WaitDossier wait on it. As AutoResetEvents, each Set releases a single wait and then
        /// resets itself.
        /// </summary>
        private static AutoResetEvent semDossierReceived         = new AutoResetEvent(false);
        /// <summary>
        /// Signalled by DataReceived when an HTTP reply has been processed, and by the DOSSIER and
        /// ETA SMS branches; SendDataGPRS and the polling step of SendRequestGPRS wait on it.
        /// </summary>
        private static AutoResetEvent semGPRSResponse            = new AutoResetEvent(false);
        /// <summary>
        /// Signalled by the connection-established callback and by a successful DOSSIER SMS;
        /// CheckFoGPRS and SendRequestGPRS wait on it after calling Connect.
        /// </summary>
        private static AutoResetEvent semConnection              = new AutoResetEvent(false);
        private static AutoResetEvent semEstimatedTimeReceived   = new AutoResetEvent(false);        
        //strings
        private static string stringDossier = "";        
        //variabili 
        private static int TimeOut;
        /// <summary>
        /// Tick count at which TimeOut was last reduced. Each working state subtracts the
        /// milliseconds elapsed since this mark from TimeOut and then moves the mark, so all waits
        /// draw on one shared budget.
        /// </summary>
        private static int TickCounter;
        /// <summary>
        /// NEW or UPDATE, taken from the OK/UP feedback of either the HTTP or the SMS dossier
        /// reply.
        /// </summary>
        private static SuccessCode _Success;
        /// <summary>
        /// Outcome code set at each step. NO_TEL counts as success wherever a dossier is recorded,
        /// and WaitDossier turns it back into OK.
        /// </summary>
        private static ErrorCode _LastError;
        /// <summary>
        /// Odometer value captured by CheckValidity at the start of a run and sent in both the data
        /// and the SMS request.
        /// </summary>
        private static double OdometerGood;
        /// <summary>
        /// When false, both request builders receive an empty driver ID.
        /// </summary>
        private static bool _UseNumber = false;
        /// <summary>
        /// True from the Start state until the loop in StartAssistance has ended.
        /// </summary>
        private static bool _IsRunning = false;


		public static DateTime EstimatedTimeOfArrival
		{
			get
			{
				return _EstimatedTimeOfArrival;
			}
		}
		/// <summary>
		/// Read by both request builders. The data request also sends the number when the ignition
		/// key is off, while the SMS request requires a valid driver ID.
		/// </summary>
		public static bool UseNumber
		{
			get
			{
				return _UseNumber;
			}
			set
			{
				_UseNumber = value;
			}
		}
		public static SuccessCode Success
		{
			get
			{
				return _Success;
			}
		}
		public static ErrorCode LastError
		{
			get
			{
				return _LastError;
			}
		}
		/// <summary>
		/// Lets other code tell whether StartAssistance is currently inside its loop.
		/// </summary>
		public static bool IsRunning
		{
			get
			{
				return _IsRunning;
			}
		}
        /// <summary>
        /// Persisted state. The setter writes the enum name under the LocalMachine key before
        /// updating _Status, and the getter always reads the registry back instead of returning the
        /// field.
        /// </summary>
        public static Assistance.States Status
        {           
            set
            {
                Fenvilia.Convergence.RegistryManager.RegistryMgr.WriteRegistry(Microsoft.Win32.Registry.LocalMachine,
                   "Software\\Fenvilia\\Assistance", "ActualStatus", value.ToString());
                _Status = value;                
            }
            get
            {
                object l;
                Fenvilia.Convergence.RegistryManager.RegistryMgr.ReadRegistry(Microsoft.Win32.Registry.LocalMachine,
                    "Software\\Fenvilia\\Assistance", "ActualStatus", out l);

                // A missing value gives a null string, which matches no name and so maps to None.
                return StatusFromString((string)l);                
            }
        }
        /// <summary>
        /// Maps an enum name back to its value by comparing against each name in turn; for example
        /// "SendDataSMS" gives SendDataSMS, while null or any unknown text gives None.
        /// </summary>
        private static Assistance.States StatusFromString(string strStatus)
        {
            if (strStatus == States.CheckForGPRS.ToString())
                return States.CheckForGPRS;
            else if (strStatus == States.End.ToString())
                return States.End;
            else if (strStatus == States.Error.ToString())
                return States.Error;            
            else if (strStatus == States.Idle.ToString())
                return States.Idle;            
            else if (strStatus == States.None.ToString())
                return States.None;            
            else if (strStatus == States.SendDataGPRS.ToString())
                return States.SendDataGPRS;            
            else if (strStatus == States.SendDataSMS.ToString())
                return States.SendDataSMS;
            else if (strStatus == States.SendRequestGPRS.ToString())
                return States.SendRequestGPRS;            
            else if (strStatus == States.Start.ToString())
                return States.Start;
            else if (strStatus == States.WaitDossier.ToString())
                return States.WaitDossier;
            else if (strStatus == States.WaitForSMSEstimatedTime.ToString())
                return States.WaitForSMSEstimatedTime;
            else
            return States.None;            
        }
        /// <summary>
        /// Hooks the SMS, data and connection callbacks exactly once and moves the machine to Idle,
        /// so that StartAssistance will then begin from Start.
        /// </summary>
        public static void Init()
        {
            if (!bIsInitialized)
            {                
                // Set before subscribing; this class disconnects explicitly, in the Error state
                // and after its loop ends.
                BRARITIA.Utils.ModemManager.bDisconnectAfterSending = false;
                BRARITIA.Utils.ModemManager.TextSMSReceived += new BRARITIA.Utils.ModemManager.TextSmsReceivedEventHandler(ModemManager_TextSMSReceived);
                BRARITIA.Utils.ModemManager.DataReceived += new BRARITIA.Utils.ModemManager.DataReceivedEventHandler(ModemManager_DataReceived);
                BRARITIA.Utils.ModemManager.ConnectionEstablished += new BRARITIA.Utils.ModemManager.ConnectionEstablishedEventHandler(ModemManager_ConnectionEstablished);
                bIsInitialized = true;
                _Status = States.Idle;
            }
        }
        /// <summary>
        /// Releases the connection wait in CheckFoGPRS or SendRequestGPRS.
        /// </summary>
        private static void ModemManager_ConnectionEstablished(EventArgs e)
        {
            semConnection.Set();
        }
        /// <summary>
        /// Handles an HTTP reply. On a 200 OK status it chooses the decoder by the state that is
        /// currently waiting, and on any other status it flags an error and wakes the waiting
        /// handler.
        /// </summary>
        private static void ModemManager_DataReceived(BRARITIA.Utils.DataReceivedEventArgs e)
        {
            try
            {
                string Status = e.Header.Get ("X-Status");
                if (Status == "200 OK")
                {
                    // Switching on _Status ties each reply to the request in flight: a reply
                    // received during SendDataGPRS carries the session ID, and one received during
                    // SendRequestGPRS carries the dossier.
                    switch (_Status)
                    {
                        case States.SendDataGPRS: //new dossier received 
                            if (!DecodeResponseToData(e.Data))
                            {
                                Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::DataReceived] Error On prasing data ");
                                _NextStatus = States.Error;
                            }
                            // Signalled even when parsing fails, so that SendDataGPRS wakes up at
                            // once and finds _NextStatus set to Error instead of waiting out its
                            // timeout.
                            semGPRSResponse.Set();
                            break;
                        case States.SendRequestGPRS:
                            if (!DecodeDossierResponse(e.Data))
                            {
                                Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::DataReceived] Error On prasing data ");
                                _NextStatus = States.Error;
                            }                            
                            // A KO feedback still decodes successfully here. _NextStatus then
                            // stays SendRequestGPRS, and SendRequestGPRS sends the machine to
                            // WaitDossier because _LastError is not OK.
                            semGPRSResponse.Set();
                            break;
                        // A data reply that arrives during the SMS state or any other state is
                        // logged and dropped, and no wait is released.
                        case States.SendDataSMS:
                        default:
                            Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::DataReceived] No data expected");
                            break;
                    }
                }
                else
                {
                    // A missing header makes Status null, which also lands here.
                    _LastError = ErrorCode.FAILURE;
                    _NextStatus = States.Error;
                    Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::DataReceived] Error X-Status: " + Status);
                    semGPRSResponse.Set();
                }
            }
            catch (Exception ex)
            {
                // An exception here leaves every wait handle unsignalled, so the waiting handler
                // runs until its timeout.
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::DataReceived] Exception: " + ex.Message);
            }
        }
        /// <summary>
        /// Decodes the reply to the assistance request. An empty AppCode element means the request
        /// was accepted, and the text of the SessionId element then becomes the session used for
        /// polling. A reply without an AppCode or SessionId element throws on Item(0), and the
        /// catch returns false with Error.
        /// </summary>
        private static bool DecodeResponseToData(string DataXml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(DataXml);
                XmlNodeList nl = doc.GetElementsByTagName(XML_APPCODE);
                //se il session ID
                if (nl.Item(0).InnerText == "")
                {
                    nl = doc.GetElementsByTagName(XML_SESSION_ID);
                    SessionId = nl.Item(0).InnerText;
                    Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::DecodeResponseToData] OK new session ID received: " + SessionId);
                    _LastError = ErrorCode.OK;
                    return true;        
                }
                else
                {
                    //session ID ERROR
                    _LastError = ErrorCode.FAILURE;
                    _NextStatus = States.Error;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::DecodeResponseToData] Exception: " + ex.Message);
                _NextStatus = States.Error;
                return false;
            }
        }
        /// <summary>
        /// Decodes a polling reply. It returns false only when the session does not match or
        /// parsing fails. For a matching session, OK or UP stores the dossier and success kind; any
        /// other feedback keeps the KO cause, where text containing CRM gives FAILURE_CRM.
        /// </summary>
        private static bool DecodeDossierResponse(string DataXml)
        {            
            try
            {
                string KoCause;
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(DataXml);
                
                XmlNodeList nl = doc.GetElementsByTagName(XML_POLLING_RESPONSE);
                XmlAttributeCollection xac = nl.Item(0).Attributes;
                // Compares the first attribute of the first PollingResponse element, by position
                // and not by name, with the stored SessionId; any other reply is rejected.
                if (xac.Item(0).Value == SessionId)
                {                    
                    nl = doc.GetElementsByTagName(XML_FEEDBACK);
                    string success = nl.Item(0).InnerText;
                    // For example, feedback UP with IdDossier D7 stores D7 in stringDossier and
                    // sets SUCCESS_UPDATE with OK.
                    if (success == "OK" || success == "UP")
                    {                        
                        nl = doc.GetElementsByTagName(XML_ID_DOSSIER);                        
                        stringDossier = nl.Item(0).InnerText;
                        Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::DecodeDossierResponse] OK new Dossier Received: " + DossierManager.LastDossier + " state: " + success);

                        if (success == "OK")
                            _Success = SuccessCode.SUCCESS_NEW;
                        else
                            _Success = SuccessCode.SUCCESS_UPDATE;
                        _LastError = ErrorCode.OK;
                    }
                    else
                    {
                        nl = doc.GetElementsByTagName(XML_KO_CAUSE);
                        KoCause = nl.Item(0).InnerText;
                        Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::DecodeDossierResponse] ErrorCode: " + KoCause);
                        if (KoCause.IndexOf("CRM") != -1)
                            _LastError = ErrorCode.FAILURE_CRM;
                        else
                            _LastError = ErrorCode.FAILURE;
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::DecodeDossierResponse] Exception: " + ex.Message);
                return false;               
            }
        }
        /// <summary>
        /// Parses replies from the call centre. After the fixed marker is removed, the first
        /// character selects the channel (only '1' is handled) and the rest is a '!'-separated
        /// message whose first field is SESSION, DOSSIER, ETA, CLOSED or NONUM. Any malformed text
        /// throws inside the try and is only logged.
        /// </summary>
        private static void ModemManager_TextSMSReceived(BRARITIA.Utils.TextSmsReceivedEventArgs e)
        {
            try
            {
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::TextSMSReceived] SMS received!!! text:");
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::TextSMSReceived] " + e.Text);
                // Replace removes every occurrence of the marker, not only a leading one; the next
                // character is then taken as the channel and stripped from the payload.
                string strTemp = e.Text.Replace("acas0", "");
                char where = strTemp[0];
                strTemp = strTemp.Remove(0, 1);

                Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::TextSMSReceived] SMS PAYLOAD TEXT: " + strTemp);
                // 1 SMS destinazione
                // 2 SMS Telefonata
                if (where == '1')
                {
                    // Messages are acted on only while the unit is activated; otherwise they are
                    // only logged.
                    if (BRARITIA.Utils.Activation.Instance.IsActivated)
                    {
                        string[] sms;
                        // For example, "SESSION!S1" sets SessionId to S1 and wakes SendDataSMS,
                        // which then moves to SendRequestGPRS.
                        if (strTemp.StartsWith("SESSION"))
                        {
                            Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::TextSMSReceived] Sessione received");
                            sms = strTemp.Split('!');
                            SessionId = sms[1];
                            semMessageResponse.Set();
                        }
                        else if (strTemp.StartsWith("DOSSIER"))
                        {
                            Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::TextSMSReceived] dossier received");
                            sms = strTemp.Split('!');

                            // The WARN variants need a fourth field: "DOSSIER!D42!OK_WARN!NONUM"
                            // gives D42, SUCCESS_NEW and NO_TEL, while any other fourth value
                            // gives OK. If that field is missing, the index throws, and no state
                            // or wait changes.
                            if ( sms[2] == "OK" || sms[2] == "UP" ||
                                 sms[2] == "OK_WARN" || sms[2] == "UP_WARN" )
                            {
                                stringDossier = sms[1];
                                Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::TextSMSReceived] OK new Dossier Received: " + stringDossier + " state: " + sms[2]);
                                if (sms[2] == "OK")
                                {
                                    _Success = SuccessCode.SUCCESS_NEW;
                                    _LastError = ErrorCode.OK;
                                }
                                else if( sms[2] == "UP" )
                                {
                                    _Success = SuccessCode.SUCCESS_UPDATE;
                                    _LastError = ErrorCode.OK;
                                } 
                                else if (sms[2] == "OK_WARN")
                                {
                                    _Success = SuccessCode.SUCCESS_NEW;
                                    if (sms[3] == "NONUM")
                                        _LastError = ErrorCode.NO_TEL;
                                    else
                                        _LastError = ErrorCode.OK;
                                }
                                else if (sms[2] == "UP_WARN")
                                {
                                    _Success = SuccessCode.SUCCESS_UPDATE;
                                    if (sms[3] == "NONUM")
                                        _LastError = ErrorCode.NO_TEL;
                                    else
                                        _LastError = ErrorCode.OK;
                                }

                                // The dossier may arrive while any handler is blocked, so all four
                                // handles are signalled; whichever of SendDataGPRS,
                                // SendRequestGPRS, SendDataSMS, WaitDossier or a connect wait is
                                // running wakes up and sees WaitForSMSEstimatedTime.
                                _NextStatus = States.WaitForSMSEstimatedTime;
                                semDossierReceived.Set();
                                semGPRSResponse.Set();
                                semMessageResponse.Set();
                                semConnection.Set();
                            }
                            else
                            {
                                // On failure the cause is the fourth field, and only the exact
                                // text "CRM UNAVAILABLE" maps to FAILURE_CRM.
                                Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::TextSMSReceived] ErrorCode: " + sms[3]);
                                if (sms[3] == "CRM UNAVAILABLE")
                                    _LastError = ErrorCode.FAILURE_CRM;
                                else 
                                    _LastError = ErrorCode.FAILURE;
                                // Only the dossier and data-reply waits are released here.
                                _NextStatus = States.Error;
                                semDossierReceived.Set();
                                semGPRSResponse.Set();
                            }
                        }
                        else if (strTemp.StartsWith("ETA"))
                        {
                            // Format ETA!dossier!time. A known dossier is accepted only when it is
                            // the last one recorded, and otherwise the message is ignored; an
                            // unknown dossier is added first. Either accepted case ends the run
                            // and raises ETAreceived.
                            Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::TextSMSReceived] ETA received");
                            sms = strTemp.Split('!');
                            string DossierNumber = sms[1];
                            string SmsETA;
                            //if dossier already exist
                            if (DossierManager.IsDossierPresent(DossierNumber))
                            {
                                //if it's the last one presente in the page (last dossier)
                                if (DossierManager.LastDossier == DossierNumber)
                                {
                                    SmsETA = sms[2];
                                    // Converts the time text with the diagnostics reader, which is
                                    // also how the SMS timestamp format is handled on the
                                    // unknown-dossier path below.
                                    _EstimatedTimeOfArrival = BRARITIA.Diagnostic.DM1CollectionAndInfo.ReadDTFromXML(SmsETA);
                                    _NextStatus = States.End;
                                    _LastError = ErrorCode.OK;
                                    semGPRSResponse.Set();
                                    semMessageResponse.Set();
                                    if (ETAreceived != null)
                                        ETAreceived(_EstimatedTimeOfArrival,true);
                                }
                            }
                            else //if dossier doesn't exist
                            {
                                SmsETA = sms[2];
                                _EstimatedTimeOfArrival = BRARITIA.Diagnostic.DM1CollectionAndInfo.ReadDTFromXML(SmsETA);
                                DossierManager.AddDossier(DossierNumber);
                                _NextStatus = States.End;                                                               
                                _LastError = ErrorCode.OK;
                                semGPRSResponse.Set();
                                semMessageResponse.Set();
                                if (ETAreceived != null)
                                    ETAreceived(_EstimatedTimeOfArrival,false);
                            }
                        }
                        else if (strTemp.StartsWith("CLOSED"))
                        {
                            sms = strTemp.Split('!');
                            // Format CLOSED!dossier!time; only the dossier identifier is passed on
                            // to subscribers.
                            Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::TextSMSReceived]Dossier closed:  " + sms[1] + " at time: " + sms[2]);
                            if (DossierClosedReceived != null)
                                DossierClosedReceived(sms[1]);
                        }
                        else if (strTemp.StartsWith("NONUM"))
                        {
                            sms = strTemp.Split('!');
                            // Format NONUM!dossier; the identifier is passed to RecallInvoked.
                            Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::TextSMSReceived]Recall Invoked Received , dossier:  " + sms[1] );
                            if (RecallInvoked != null)
                                RecallInvoked(sms[1]);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Catches index and parse errors from short or malformed texts, including an empty
                // text, where strTemp[0] throws.
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::SMSReceived] Exception: " + ex.Message);
            }
        }       
        /// <summary>
        /// Runs in the Start state. Resetting all five handles stops a signal left over from an
        /// earlier run from ending a wait early; CheckValidity then chooses between the data path
        /// and Error.
        /// </summary>
        public static void Start()
        {            
            if (!bIsInitialized)
            {
                Init();
            }
            semConnection.Reset();
            semDossierReceived.Reset();
            semEstimatedTimeReceived.Reset();
            semGPRSResponse.Reset();            
            semMessageResponse.Reset();
            if (CheckValidity())
            {
                _LastError = ErrorCode.OK;
                _NextStatus = States.CheckForGPRS;
            }
            else
            {
                _LastError = ErrorCode.FAILURE;
                _NextStatus = States.Error;
            }
        }
        /// <summary>
        /// Makes sure a data connection exists. After a connect timeout it retries while the
        /// remaining budget exceeds one connection timeout, and otherwise falls back to SMS.
        /// </summary>
        private static void CheckFoGPRS()
        {            
            BRARITIA.Utils.ModemManager.ClearSendingQueue();           
            if (!BRARITIA.Utils.ModemManager.IsConnected)
            {
                BRARITIA.Utils.ModemManager.Connect();
                if (semConnection.WaitOne(ANSParameters.CONNECTION_TIMEOUT, false))
                {
                    _LastError = ErrorCode.OK;
                    _NextStatus = States.SendDataGPRS;
                }
                else
                {
                    _LastError = ErrorCode.FAILURE_TIMEOUT;
                    // TimeOut still holds the value it had when this state began, since elapsed
                    // time is subtracted only in the loop. With a 90000 ms budget and a 30000 ms
                    // connection timeout, the attempts see 90000 and 60000 and retry, then see
                    // 30000 and switch to SMS.
                    if (TimeOut > ANSParameters.CONNECTION_TIMEOUT)
                    {
                        _NextStatus = States.CheckForGPRS;
                    }
                    else
                    {
                        _NextStatus = States.SendDataSMS;
                    }
                }
            }
            else
            {
                _LastError = ErrorCode.OK;
                _NextStatus = States.SendDataGPRS;
            }            
        }
        /// <summary>
        /// Sends the diagnostic assistance request over the data link and waits for the session
        /// reply for the rest of the budget; a queuing failure or timeout falls back to SMS.
        /// </summary>
        private static void SendDataGPRS()
        {
			string AssistanceRequest_XML;
			string driverId;
			if ( (DriverInfo.IsDriverIDValid || ! BRARITIA.Utils.PowerEventDispatcher.IsKeyOn ) && _UseNumber )
				driverId = DriverInfo.DriverNumber;
			else
					driverId = "";

			AssistanceRequest_XML = BRARITIA.Diagnostic.DM1Collector.Dm1XMLStream("AssistanceRequest", driverId, MainApplication.OwnerPhoneNumber, OdometerGood);


            // Clears any signal raised since Start, so that only a reply to this request, or an
            // SMS dossier, ends the wait.
            semGPRSResponse.Reset();
            if (BRARITIA.Utils.ModemManager.PutStringIntoSendQueue(AssistanceRequest_XML, "ans", "ans_client", true, 1))
            {
                if (semGPRSResponse.WaitOne(TimeOut, false))
                {
                    // A normal session reply leaves _NextStatus as it was, so the machine moves on
                    // to polling. If a DOSSIER SMS arrived meanwhile, the dossier is recorded
                    // here; an Error set by the decoder is kept.
                    if (_NextStatus != States.WaitForSMSEstimatedTime && _NextStatus != States.Error)
                    {                                                                                 
                        _LastError = ErrorCode.OK;
                        _NextStatus = States.SendRequestGPRS;
                    }
                    else
                    {
                        if (_NextStatus == States.WaitForSMSEstimatedTime &&
                           (LastError == ErrorCode.OK || LastError == ErrorCode.NO_TEL))
                            DossierManager.AddDossier(stringDossier);
                    }                    
                }
                else
                {
                    _LastError = ErrorCode.FAILURE_TIMEOUT;
                    _NextStatus = States.SendDataSMS;
                }
            }
            else
            {
                _LastError = ErrorCode.FAILURE;
                _NextStatus = States.SendDataSMS;
            }            
        }
        /// <summary>
        /// Gets the dossier after a session exists. It first gives the SMS channel
        /// TIME_BEFORE_DOSSIER_REQUEST to deliver it, and otherwise polls over HTTP, checking after
        /// each wait whether an SMS has already settled the outcome.
        /// </summary>
        private static void SendRequestGPRS()
        {
            Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStatemachine::SendRequestGPRS] Wait for sms, else send http request ");
            if (semDossierReceived.WaitOne(ANSParameters.TIME_BEFORE_DOSSIER_REQUEST, false))
            {
                // NO_TEL means the dossier exists but carries a warning, so it is recorded like
                // OK.
                if (_LastError == ErrorCode.OK || _LastError == ErrorCode.NO_TEL)
                {
                    Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStatemachine::SendRequestGPRS] Dossier Received via SMS");
                    DossierManager.AddDossier(stringDossier);
                    _NextStatus = States.WaitForSMSEstimatedTime;
                }
                else
                {
                    //sms received with error
                    _NextStatus = States.Error;
                }
            }
            else //dossier received from sms TIMEOUT expired, so retry with http 
            {
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStatemachine::SendRequestGPRS] Dossier not received via sms, do http Request");
                // Always built with request id 1, using the session obtained earlier by data or by
                // SMS.
                string strDossier = DossierRequest(1);

                // When the session came by SMS, there may be no data connection yet; a connect
                // timeout leaves the rest of the work to WaitDossier, which waits for the dossier
                // by SMS.
                if (_PreviousStatus == States.SendDataSMS)
                {
                    if (!BRARITIA.Utils.ModemManager.IsConnected)
                    {
                        BRARITIA.Utils.ModemManager.Connect();
                        if (!semConnection.WaitOne(ANSParameters.CONNECTION_TIMEOUT, false))
                        {
                            _LastError = ErrorCode.FAILURE_TIMEOUT;
                            _NextStatus = States.WaitDossier;
                            return;
                        }
                        // A DOSSIER SMS also signals semConnection, so the wait may have ended
                        // because the dossier arrived; in that case it is recorded and no poll is
                        // sent.
                        if (_NextStatus == States.WaitForSMSEstimatedTime &&
                            (LastError == ErrorCode.OK || LastError == ErrorCode.NO_TEL))
                        {
                            DossierManager.AddDossier(stringDossier);
                            return;
                        }
                    }

                }
                // If an SMS has already moved the machine to WaitForSMSEstimatedTime or End during
                // the earlier waits, polling is skipped.
                if (_NextStatus != States.WaitForSMSEstimatedTime && _NextStatus != States.End)
                {
                    semGPRSResponse.Reset();
                }
                else
                {
                    DossierManager.AddDossier(stringDossier);
                    return;
                }
                if (BRARITIA.Utils.ModemManager.PutStringIntoSendQueue(strDossier, "ans", "ans_client", true, 1))
                {
                    if (semGPRSResponse.WaitOne(TimeOut, false))
                    {
                        // Three outcomes after the wait: an SMS dossier arrived (record it); a
                        // decoded HTTP reply left _NextStatus unchanged (OK records and advances,
                        // KO goes to WaitDossier); or the decoder set Error, which is kept.
                        if (_NextStatus == States.WaitForSMSEstimatedTime && (_LastError == ErrorCode.OK || _LastError == ErrorCode.NO_TEL))
                        {
                            DossierManager.AddDossier(stringDossier);
                        }
                        else if (_NextStatus != States.Error && _NextStatus != States.WaitForSMSEstimatedTime)
                        {
                            if (_LastError == ErrorCode.OK)
                            {
                                DossierManager.AddDossier(stringDossier);
                                _NextStatus = States.WaitForSMSEstimatedTime;
                            }
                            else
                            {
                                _NextStatus = States.WaitDossier;
                            }
                        }

                    }
                    else
                    {
                        _LastError = ErrorCode.FAILURE_TIMEOUT;
                        _NextStatus = States.WaitDossier;
                    }
                }
                else
                {
                    _LastError = ErrorCode.FAILURE;
                    _NextStatus = States.WaitDossier;
                }
            }
        }
        /// <summary>
        /// Builds the polling request that asks for the dossier by session, for example a
        /// PollingRequest element with idRequest="1" wrapping a GetObjectBySession element with the
        /// session ID, preceded by an explicit XML declaration. It returns an empty string if
        /// writing fails.
        /// </summary>
        private static string DossierRequest(int IdRequest)
        {
            /* Esempio XML 
                <PollingRequest idRequest="1"> 
	                <GetObjectBySession sessionId="7718477e-b0ca-47aa-9d49-be816f3b707f"> 
	                </GetObjectBySession> 
                </PollingRequest> 
             */
            StringBuilder sb = new StringBuilder();
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = "    ";
                settings.Encoding = Encoding.UTF8;
                // Writes into the StringBuilder; Close flushes it before sb is read.
                XmlWriter w = XmlWriter.Create(sb);
                w.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
                w.WriteStartElement(XML_POLLING_REQUEST);
                w.WriteAttributeString(XML_ID_REQUEST, IdRequest.ToString());
                w.WriteStartElement(XML_GET_OBJECT);
                w.WriteAttributeString(XML_POLLING_REQUEST_SESSION_ID, SessionId);
                w.WriteEndElement();
                w.WriteEndElement();                              
                w.Flush();
                w.Close();
                return sb.ToString();
            }
            catch (Exception ex)
            {
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStatemachine::DossierRequest] Exception: " + ex.Message);
                return "";
            } 
        }
        /// <summary>
        /// Sends the request as a text SMS to the call-centre number and waits for the reply for
        /// the budget, which the loop has already extended by TIMEOUT_T2.
        /// </summary>
        private static void SendDataSMS()
        {
            string AssistanceRequest_SMS;
            string driverId = "";
            // Stricter than the data path: the driver number is sent only when the ID is valid,
            // whatever the key state.
            if (DriverInfo.IsDriverIDValid && _UseNumber)
                driverId = DriverInfo.DriverNumber;
            AssistanceRequest_SMS = BRARITIA.Diagnostic.DM1Collector.Dm1SMSStream("AssistanceRequest", driverId, MainApplication.OwnerPhoneNumber, OdometerGood);
            
            semMessageResponse.Reset();
            BRARITIA.Utils.ModemManager.SendTextSMS(ANSParameters.CC_NUMBER, AssistanceRequest_SMS);

            // The SESSION reply leaves _NextStatus untouched, which leads to SendRequestGPRS. A
            // DOSSIER reply sets WaitForSMSEstimatedTime and is recorded here, and an ETA reply
            // sets End.
            if (semMessageResponse.WaitOne(TimeOut, false))
            {
                //se il next status è quello di aspettare il dossier
                if (_NextStatus != States.WaitForSMSEstimatedTime && _NextStatus != States.End)
                {
                    _NextStatus = States.SendRequestGPRS;
                }
                else
                {
                    if (_NextStatus == States.WaitForSMSEstimatedTime &&
                       (LastError == ErrorCode.OK || LastError == ErrorCode.NO_TEL))
                        DossierManager.AddDossier(stringDossier);
                }                
            }
            else
            {
                _LastError = ErrorCode.FAILURE_TIMEOUT;
                _NextStatus = States.Error;
            }
        }

        /// <summary>
        /// Last chance for the dossier to arrive by SMS, using whatever budget remains; a timeout
        /// or a failure report ends in Error.
        /// </summary>
        private static void WaitDossier()
        {            
            Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStatemachine::WaitDossier] WaitDOssier start");
            if (semDossierReceived.WaitOne(TimeOut, false))
            {
                if (_LastError == ErrorCode.OK || _LastError == ErrorCode.NO_TEL)
                {
                    DossierManager.AddDossier(stringDossier);
                    // Turns a NO_TEL warning into OK, so the final error code reports success once
                    // the dossier is stored.
                    _LastError = ErrorCode.OK;
                    _NextStatus = States.WaitForSMSEstimatedTime;
                }
                else
                {
                    //received with errors
                    _NextStatus = States.Error;
                }

            }
            else
            {
                _LastError = ErrorCode.FAILURE_TIMEOUT;
                _NextStatus = States.Error;
            }
        }
        /// <summary>
        /// Allows a run only with a positive odometer, a GPS receiver present, and a last GPS fix
        /// recent in distance. For example, 12500 km now against 12480 km at the last fix gives 20,
        /// which passes a threshold of 50; a zero reading always fails.
        /// </summary>
        private static bool CheckValidity()
        {            
            OdometerGood = BRARITIA.Diagnostic.DM1Collector.LastGoodOdometer;
            if (OdometerGood < 0 )
            {
                // A negative collector value means no good reading is available, so the saved
                // value is used instead.
                OdometerGood = MainApplication.LoadOdometer();
            }

			if (OdometerGood > 0 && BRARITIA.Diagnostic.DM1Collector.IsGPSPresent &&
				(OdometerGood - BRARITIA.Diagnostic.DM1Collector.OdometerAtLastGPSFix) < ANSParameters.KM_THRESHOLD)
            {                        
                return true;
            }
            else
            {
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::CheckValidity] Unable to proceed! OdometerGood:" + OdometerGood +
                                                                " GPS Present:" + BRARITIA.Diagnostic.DM1Collector.IsGPSPresent +
                                                                " Odometer At Last Fix:" + BRARITIA.Diagnostic.DM1Collector.OdometerAtLastGPSFix);
                return false;
            }
        }
        /// <summary>
        /// Uses the state persisted in the registry: if a previous run stopped in a working or
        /// error state, the state is reset to Idle and true is returned. Finished, idle and
        /// ETA-waiting states are left as they are.
        /// </summary>
        public static bool Restore()
        {
            if (Status != States.End && Status != States.Idle && Status != States.None && Status != States.WaitForSMSEstimatedTime)
            {
                Status = States.Idle;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Runs the whole request on the calling thread, blocking until the machine reaches End.
        /// Each pass applies _NextStatus, notifies listeners, and runs one state handler.
        /// </summary>
        public static void StartAssistance()
        {
            int TotalTime = Environment.TickCount;

            // A fresh run starts only from Idle or None; otherwise the loop continues from the
            // current _NextStatus, and if _Status is already End the loop body does not run.
            if (_Status == States.Idle || _Status == States.None)
                _NextStatus = States.Start;

            while (_Status != States.End)
            {
                Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::ChangeStatus] Old Status: " + _Status.ToString() + " New Status: " + _NextStatus.ToString());
                _PreviousStatus = _Status;
                //to avoid registry writing only if status value THIS HIS NEW VALUE                
                if (_PreviousStatus != _NextStatus)
                    Status = _NextStatus;
                try
                {
                    if (StatusChanged != null)
                    {
                        StatusChanged(_PreviousStatus, _Status);
                    }
                }
                catch (Exception ex)
                {
                    Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::ChangeStatus] Exception: " + ex.Message);
                }
                try
                {
                    // Each working state first subtracts the time since the last mark from the
                    // budget. With TIMEOUT_T1 at 60000 and 5000 ms spent connecting, SendDataGPRS
                    // waits at most 55000 ms; an SMS fallback then adds TIMEOUT_T2 on top of what
                    // remains.
                    switch (_Status)
                    {
                        case States.Idle:
                            //Do nothing
                            break;
                        case States.Start:
                            _IsRunning = true;
                            // Starts a new budget and time mark for this run.
                            TickCounter = Environment.TickCount;
                            TimeOut = ANSParameters.TIMEOUT_T1;
                            Start();
                            break;
                        case States.CheckForGPRS:
                            _IsRunning = true;
                            TimeOut = TimeOut - (Environment.TickCount - TickCounter);
                            TickCounter = Environment.TickCount;
                            CheckFoGPRS();
                            break;
                        case States.SendDataGPRS:
                            _IsRunning = true;
                            TimeOut = TimeOut - (Environment.TickCount - TickCounter);
                            TickCounter = Environment.TickCount;
                            SendDataGPRS();
                            break;
                        case States.SendDataSMS:
                            _IsRunning = true;
                            TimeOut = TimeOut - (Environment.TickCount - TickCounter);
                            TickCounter = Environment.TickCount;
                            TimeOut += ANSParameters.TIMEOUT_T2;
                            SendDataSMS();
                            break;
                        case States.SendRequestGPRS:
                            _IsRunning = true;
                            TimeOut = TimeOut - (Environment.TickCount - TickCounter);
                            TickCounter = Environment.TickCount;
                            // The extra allowance is added only when coming directly from
                            // SendDataGPRS; a session obtained by SMS has already received
                            // TIMEOUT_T2 in SendDataSMS.
                            if (_PreviousStatus == States.SendDataGPRS) //if i was not abble to send gprs data (timeout - cannot establish mobile connection)
                                TimeOut += ANSParameters.TIMEOUT_T2;
                            SendRequestGPRS();
                            break;
                        case States.WaitDossier:
                            _IsRunning = true;
                            TimeOut = TimeOut - (Environment.TickCount - TickCounter);
                            TickCounter = Environment.TickCount;
                            WaitDossier();
                            break;
                        // The run ends here without waiting; a later ETA SMS is still handled by
                        // the SMS callback and raises ETAreceived.
                        case States.WaitForSMSEstimatedTime:
                            _IsRunning = true;                            
                            _NextStatus = States.End;
                            break;
                        case States.Error:
                            _IsRunning = true;
                            //flush modemmanager queue
                            BRARITIA.Utils.ModemManager.ClearSendingQueue();
                            // Cleared a second time if items are still queued after the first
                            // clear.
                            if (BRARITIA.Utils.ModemManager.SendingQueueDimension > 0)
                                BRARITIA.Utils.ModemManager.ClearSendingQueue();
                            //disconnect modemmanager 
                            BRARITIA.Utils.ModemManager.Disconnect();
                            Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::ChangeStatus] ERROR--->" + _LastError.ToString() + " in state: " + _PreviousStatus.ToString());
                            _NextStatus = States.End;
                            break;
                    }
                    Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::AssistanceRequest] Current TimeOut=" + TimeOut);
                }
                catch (Exception exc)
                {
                    BRARITIA.Utils.ModemManager.Disconnect();
                    Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::AssistanceRequest] Exception during Assistance Request: " + exc.Message);
                    _NextStatus = States.Error;
                }
            }
            // Reached only once _Status is End. The link is dropped, total elapsed milliseconds
            // are logged, End is persisted for Restore, and IsRunning goes false.
            BRARITIA.Utils.ModemManager.Disconnect();   
            TotalTime = Environment.TickCount - TotalTime;
            Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::AssistanceRequest] ASSISTANCE END, Error Code:" + _LastError.ToString());
            Fenvilia.Convergence.Logging.LogManager.WriteLine("[AssistanceStateMachine::AssistanceRequest] ASSISTANCE END, Total Time:" + TotalTime);
			Status = States.End;
            _IsRunning = false;
        }
    }
    /// <summary>
    /// Driver ID and phone number stored as one text value in the form DriverId|PhoneNumber.
    /// </summary>
    public struct StructDriverInfo
    {
        public string PhoneNumber;
        public string DriverId;
        public override string ToString()
        {
            return DriverId + "|" + PhoneNumber;
        }
        /// <summary>
        /// Reverses ToString: "D1|P1" gives DriverId D1 and PhoneNumber P1, and fields after the
        /// second are ignored. Text without a '|' or a null string throws inside the try, and both
        /// fields come back empty.
        /// </summary>
        public static StructDriverInfo Parse(string s)
        {
            StructDriverInfo driverInfo;
            try
            {
                string[] substring = s.Split(new char[] { '|' });                
                driverInfo.DriverId = substring[0];
                driverInfo.PhoneNumber = substring[1];
            }
            catch
            {
                driverInfo.DriverId = "";
                driverInfo.PhoneNumber = "";                
            }
            return driverInfo;
        }
    }

}
