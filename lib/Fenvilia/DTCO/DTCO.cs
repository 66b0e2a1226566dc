/*
 * Drives a tachograph over a CAN diagnostic link in two phases: a remote company-card
 * authentication exchange, then a resumable download of the requested data sections.
 * Authentication runs as caller-driven steps (BeginAuthentication, AuthenticationStep,
 * CompleteAuthentication), and each step opens a remote diagnostic session and sends one
 * routine-control record tagged by a subfunction byte. DataDownload then queues
 * DataDownload_DoWork on a pool thread. That worker pulls each section block by block through
 * TransferDataSection, appends the blocks to a per-section file and saves the counters to an XML
 * status file, so a later run can resume. Shared flags coordinate interrupts between callers, the
 * worker and a driver-card signal listener thread.
 */
using System;
using System.Collections.Generic;

using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using Fenvilia.UDS;
using Fenvilia.Transport;
using Fenvilia.Logging;
using Fenvilia.DiagnosticsUtilities;
using Fenvilia.Configuration;
using Fenvilia.ECU;

using Microsoft.Win32;
using Fenvilia.Convergence.RegistryManager;
using Microsoft.Automotive.VehicleNetworking.SignalService;
using Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps;
using ConvergenceMaps = Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps;
using Microsoft.Automotive.Power;


namespace Fenvilia.DTCO
{
    /// <summary>
    /// The representation class of the tachograph device, which is able to support Download and Authentication tasks.
    /// </summary>
	public class Tachograph : GenericECU
	{
        #region private constants

        /// <summary>
        /// Indentifier of the router activation.
        /// </summary>
        private const uint REMOTE_TACHOGRAPH_CARD_DATA_TRANSFER = 0x180;

        /// <summary>
        /// Remote authentication subfunction = RemoteCompanyCardReady.
        /// </summary>
        private const byte REMOTE_COMPANY_CARD_READY = 0x01;
        /// <summary>
        /// Remote authentication subfunction = VUReady.
        /// </summary>
        private const byte VU_READY = 0x02;
        /// <summary>
        /// Remote authentication subfunction = CompanyCardToVUData.
        /// </summary>
        private const byte COMPANY_CARD_TO_VU_DATA = 0x03;
        /// <summary>
        /// Remote authentication subfunction = VUToCompanyCardData.
        /// </summary>
        private const byte VU_TO_COMPANY_CARD_DATA = 0x04;
        /// <summary>
        /// Remote authentication subfunction = RemoteAuthenticationSucceeded.
        /// </summary>
        private const byte REMOTE_AUTHENTICATION_SUCCEEDED = 0x06;
        /// <summary>
        /// Remote authentication subfunction = RemoteDownloadDataRequest.
        /// </summary>
        private const byte REMOTE_DOWNLOAD_DATA_REQUEST = 0x07;
        /// <summary>
        /// Remote authentication subfunction = RemoteDownloadAccessGranted.
        /// </summary>
        private const byte REMOTE_DOWNLOAD_ACCESS_GRANTED = 0x08;
        /// <summary>
        /// Remote authentication subfunction = CloseRemoteAuthentication.
        /// </summary>
        private const byte CLOSE_REMOTE_AUTHENTICATION = 0x09;
        /// <summary>
        /// Remote authentication subfunction = RemoteAuthenticationClosed.
        /// </summary>
        private const byte REMOTE_AUTHENTICATION_CLOSED = 0x0A;
        /// <summary>
        /// Remote authentication subfunction = APDUError.
        /// </summary>
        private const byte APDU_ERROR = 0xC;
        /// <summary>
        /// Remote authentication subfunction = AuthenticationError.
        /// </summary>
        private const byte AUTHENTICATION_ERROR = 0x0E;
        /// <summary>
        /// Remote authentication subfunction = TooManyAuthenticationErrors.
        /// </summary>
        private const byte TOO_MANY_AUTHENTICATION_ERRORS = 0x10;

        /// <summary>
        /// Maximum size of the routineControlOptionRecord, necessary when there are Company Cards to authenticate.
        /// </summary>
        private const int ROUTINE_CONTROL_OPTION_RECORD_MAX_SIZE = 0xFB;

        /// <summary>
        /// The initial value of the block sequence counter.
        /// </summary>
        private const byte BLOCK_SEQUENCE_COUNTER_INIT_VALUE = 0x01;
        /// <summary>
        /// The initial value of the wrap around counter.
        /// </summary>
        private const byte WRAP_AROUND_COUNTER_INIT_VALUE = 0x00;

        /// <summary>
        /// The file where the overview is kept when downloading
        /// </summary>
        private const string OVERVIEW_DATA_FILENAME = "data_Overview.dat";
        /// <summary>
        /// The file where events and faults is kept when downloading.
        /// </summary>
        private const string EVENTS_AND_FAULTS_DATA_FILENAME = "data_EventsAndFaults.dat";
        /// <summary>
        /// The file where detailed speed is kept when downloading.
        /// </summary>
        private const string DETAILED_SPEED_DATA_FILENAME = "data_DetailedSpeed.dat";
        /// <summary>
        /// The file where the technical data is kept when downloading.
        /// </summary>
        private const string TECHNICAL_DATA_DATA_FILENAME = "data_TechnicalData.dat";
        /// <summary>
        /// The file where the driver activities data is kept when downloading
        /// </summary>
        private const string ACTIVITIES_DATA_FILENAME = "data_Activities.dat";
        /// <summary>
        /// The file where the driver card downloaded data is kept when downloading
        /// </summary>
        private const string CARD_1_DOWNLOAD_DATA_FILENAME = "data_CardDownload_1.dat";
        /// <summary>
        /// The file where the driver card downloaded data is kept when downloading
        /// </summary>
        private const string CARD_2_DOWNLOAD_DATA_FILENAME = "data_CardDownload_2.dat";

        #endregion


        #region private attributes

        /// <summary>
        /// The diagnostic session where the tachograph currently is.
        /// </summary>
        private DiagnosticSessionType currentDiagnosticSession;

        /// <summary>
        /// TesterPresent ISO/DIS 15765-3 session mantainer
        /// </summary>
        private TesterPresent testerPresent;

        /// <summary>
        /// ATR received from the external reader.
        /// </summary>
        private CardAnswerToReset atr;
        /// <summary>
        /// The routineControlOptionRecord of the first authentication step, which contains the ATR.
        /// </summary>
        private byte[] atrRoutineControlOptionRecord;

        /// <summary>
        /// The list of required data downloading entities, provided by the fleet management system.
        /// </summary>
        private DownloadRequestList downloadRequestList;
        /// <summary>
        /// The status of data downloading per each type.
        /// </summary>
        private DownloadStatus downloadStatus;
        /// <summary>
        /// Path of the XML file that holds the serialized DownloadStatus, read from the
        /// DownloadStatusFileName app setting in init. If the file exists when DataDownload_DoWork
        /// starts, the worker resumes instead of starting over. deleteStatus removes it.
        /// </summary>
        private string downloadStatusFilename;
        /// <summary>
        /// The list of downloaded entities per each downloading entity requested.
        /// </summary>
        private DownloadInfo downloadInfo;

        /// <summary>
        /// The callback function to call at the end of the data download process.
        /// </summary>
        private WaitCallback downloadCompleteCallbackFunction;

        /// <summary>
        /// CAN settings read from the CanParameters configuration element in init. Only
        /// DataLink.CanPort is used, and it serves both diagnostic end points.
        /// </summary>
        private CanParameters canConfiguration;

        /// <summary>
        /// Flag indicating if the authentication process has been completed.
        /// </summary>
        private bool authenticationCompleted;
        /// <summary>
        /// Flag indicating if the authentication process is going on.
        /// </summary>
        private bool authenticationInProgress;
        /// <summary>
        /// Flag indicating if the data download process is in progress.
        /// </summary>
        private bool downloadInProgress;
        /// <summary>
        /// The number of download sections requested.
        /// </summary>
        private int numberOfRequestedDownloadSections;
        /// <summary>
        /// The number of download sections downloaded at a given time.
        /// </summary>
        private int numberOfCurrentlyDownloadedSections;

        /// <summary>
        /// Flag to be set to request to interrupt the data download task.
        /// </summary>
        private bool interruptDataDownloadRequested;
        /// <summary>
        /// Flag to be set to request to interrupt the authentication task.
        /// </summary>
        private bool interruptAuthenticationRequested;

        /// <summary>
        /// Driver-card slot signals of the CAN map chosen by LoadMessageMap. ForceDriverCardUpdate
        /// reads them and TrackDriverCardSignal watches them. They stay unset when internal
        /// driver-card management is off or no map could be loaded.
        /// </summary>
        private Signal driverCard1Signal;
        private Signal driverCard2Signal;
        /// <summary>
        /// Signal service opened by one of the Load… methods. The same instance serves both the
        /// one-off reads and the change handlers.
        /// </summary>
        private SignalService signalService;

        /// <summary>
        /// Slot presence flags, written by ProcessDriverCard on the listener thread and read by
        /// TransferDataSection on the download thread before a card download. They change only
        /// through ProcessDriverCard, so while nothing feeds it they stay false and card downloads
        /// report the card as missing.
        /// </summary>
        private bool driverCard1Present;
        private bool driverCard2Present;

        /// <summary>
        /// Chosen by the constructor. When true, init loads a CAN signal map and queues the
        /// driver-card listener that feeds the presence flags.
        /// </summary>
        private bool internalDriverCardManagement;
        #endregion


        #region getters and setters

        /// <summary>
        /// Set true as soon as the RemoteCompanyCardReady request in BeginAuthentication gets any
        /// reply, before that reply is checked. It is cleared when access is granted, when
        /// InterruptAuthentication closes the exchange, and by manageAbortedAuthentication or an
        /// unexpected reply in the later steps.
        /// </summary>
        public bool AuthenticationInProgress
        {
            get
            {
                return this.authenticationInProgress;
            }
        }

        #endregion

        #region inherited methods and properties from GenericECU

        #endregion

        #region public methods and properties

        /// <summary>
        /// Keeps internal driver-card management on and passes no configuration object to init.
        /// </summary>
        public Tachograph()
            : this(true)
        {
        }

        /// <summary>
        /// Same as the parameterless form, but lets the caller turn off the CAN driver-card
        /// listener. init still receives null as its configuration object.
        /// </summary>
        public Tachograph(bool internalDriverCardManagement)
        {
            this.internalDriverCardManagement = internalDriverCardManagement;
            this.init(null);
        }
		
        /// <summary>
        /// Reads configuration from the given XML path and keeps internal driver-card management
        /// on.
        /// </summary>
        public Tachograph(string XmlConfigPath)
            : this(XmlConfigPath, true)
        {
        }

        /// <summary>
        /// The flag has to be stored before init runs, because init reads it to decide whether to
        /// load the signal map and queue the listener thread.
        /// </summary>
        public Tachograph(string XmlConfigPath, bool internalDriverCardManagement)
        {
            this.internalDriverCardManagement = internalDriverCardManagement;
            this.init(XmlConfigPath);
        }        
        
        /// <summary>
        /// Takes configuration from an XML document that is already loaded, with internal
        /// driver-card management on.
        /// </summary>
        public Tachograph(XmlDocument XmlConfigDocument)
            : this(XmlConfigDocument, true)
        {
        }

        /// <summary>
        /// Same as the path form. init accepts the document as a plain object and hands it to both
        /// configuration readers.
        /// </summary>
        public Tachograph(XmlDocument XmlConfigDocument, bool internalDriverCardManagement)
        {
            this.internalDriverCardManagement = internalDriverCardManagement;
            this.init(XmlConfigDocument);
        }

        /// <summary>
        /// First authentication step: sends RemoteCompanyCardReady carrying the card ATR, expects
        /// VUReady back and returns AuthenticationProceed. Before sending, it wipes the status file
        /// and all section files, so any resumable download state is lost whenever authentication
        /// restarts. A pending interrupt request short-circuits to InterruptAuthentication.
        /// Failures reach the caller as AuthenticationTimeout, RequestSequenceError,
        /// AuthenticationError or a wrapped Exception. Unlike the later steps, this method throws
        /// them directly and does not run manageAbortedAuthentication.
        /// </summary>
        public AuthenticationStepInfo BeginAuthentication(CardAnswerToReset cardATR)
        {
            // Clear all produced files regardless of authentication success
            this.deleteStatus();
            Logger.Write("Start BeginAuthentication", TraceEventType.Information);
            // Set by RequestInterruptAuthentication. It is checked before anything is sent, so the
            // close request takes the place of this step.
            if (this.interruptAuthenticationRequested == true)
            {
                Logger.Write("Calling InterruptAuthentication", TraceEventType.Information);
                return this.InterruptAuthentication();
            }
            else
            {
                // A fresh exchange clears completion and any leftover data-download interrupt, so
                // an earlier InterruptDataDownload does not cancel the next DataDownload.
                this.authenticationCompleted = false;
                this.interruptDataDownloadRequested = false;

                // Kept for the rest of the exchange. cardATR and its atr array are read right
                // away, so neither may be null.
                this.atr = cardATR;

                // The record is one subfunction byte followed by the ATR bytes; for example, a
                // 3-byte ATR gives the 4-byte record [REMOTE_COMPANY_CARD_READY, a0, a1, a2]. It
                // is kept in a field because manageAbortedAuthentication sends it again when a
                // later step fails.
                this.atrRoutineControlOptionRecord = new byte[1 + cardATR.atr.Length];
                this.atrRoutineControlOptionRecord[0] = REMOTE_COMPANY_CARD_READY;
                Utils.bufferCopy(cardATR.atr, 0, (uint)cardATR.atr.Length, this.atrRoutineControlOptionRecord, 1, (uint)this.atrRoutineControlOptionRecord.Length);
                RoutineControlResponseData[] routineControlResponseDataArray = null;
                bool normalEnd = false;


                // Retrying loop to empty buffers if there are byte cues
                bool endOfLoop = false;
                // Shared by the no-response and conditionsNotCorrect handlers. Each failure adds
                // one, and the fifth failure (counter 5 > 4) ends the loop with an exception, so
                // at most five attempts are made in total across both kinds.
                int retryCounter = 0;
                while (!endOfLoop)
                {
                    try
                    {
                       
                        // The session is reopened on every attempt. StartDiagnosticSession maps
                        // its own failures to its own exception types before they reach the
                        // handlers below.
                        this.StartDiagnosticSession(DiagnosticSessionType.remoteSession);

                        
                           
                            routineControlResponseDataArray = this.udsECU.remoteActivationOfRoutine.RoutineControl(RoutineControlTypeEnum.startRoutine, REMOTE_TACHOGRAPH_CARD_DATA_TRANSFER, this.atrRoutineControlOptionRecord);
                        
                        
                            this.authenticationInProgress = true;

                        endOfLoop = true;
                        normalEnd = true;
                    }
                    catch (requestSequenceErrorException requestSequenceErrorEx)
                    {
                            // A request-sequence error is not retried. An exception thrown inside
                            // a catch block is not seen by the sibling catch clauses, so
                            // RequestSequenceError leaves the method directly (the finally still
                            // runs).
                            Logger.Write("Received a requestSequenceErrorException while sending RemoteCompanyCardReady(ATR)", TraceEventType.Error);
                            endOfLoop = true;
                            this.currentDiagnosticSession = DiagnosticSessionType.noActiveSession;
                            throw new RequestSequenceError();
                       
                    }
                    catch (NoUdsResponseForRequest noUdsResponseForRequestEx)
                    {
                            // A missing reply counts against the shared retry budget. While the
                            // budget is not used up, the loop sends the same record again.
                            Logger.Write("Received an AuthenticationTimeout while sending RemoteCompanyCardReady(ATR)", TraceEventType.Error);
                            retryCounter++;
                            Logger.Write("[3] --> retryCounter = " + retryCounter, TraceEventType.Information);
                            if (retryCounter > 4)
                            {
                                endOfLoop = true;
                                this.currentDiagnosticSession = DiagnosticSessionType.noActiveSession;
                                throw new AuthenticationTimeout();
                           }
                    }
                    catch (SocketTimeoutException socketEx)
                    {
                        Logger.Write("Received an SocketTimeoutException while sending RemoteCompanyCardReady(ATR)", TraceEventType.Error);
                        // Socket timeouts are not retried. The socket exception is kept as the
                        // InternalException of the AuthenticationTimeout.
                        AuthenticationTimeout authenticationTimeoutException = new AuthenticationTimeout();
                        authenticationTimeoutException.InternalException = socketEx;

                        endOfLoop = true;
                        this.currentDiagnosticSession = DiagnosticSessionType.noActiveSession;
                        throw authenticationTimeoutException;
                    }
                    catch (SocketFailureException socketFailureEx)
                    {

                        endOfLoop = true;
                        // throwAuthenticationErrorException always throws, so setting endOfLoop
                        // only marks the exit. The session is marked inactive and the caller gets
                        // an AuthenticationError that wraps the cause.
                        this.throwAuthenticationErrorException(socketFailureEx, "Received a " + socketFailureEx.GetType().Name + " while sending RemoteCompanyCardReady(ATR)");
                    }
                    catch (subFunctionNotSupportedException ex)
                    {
                        endOfLoop = true;
                        this.throwAuthenticationErrorException(ex, "Received a " + ex.GetType().Name + " while sending RemoteCompanyCardReady(ATR)");
                    }
                    catch (incorrectMessageLengthOrInvalidFormatException ex)
                    {
                        endOfLoop = true;
                        this.throwAuthenticationErrorException(ex, "Received a " + ex.GetType().Name + " while sending RemoteCompanyCardReady(ATR)");
                    }
                    catch (conditionsNotCorrectException cex)
                    {
                            // conditionsNotCorrect is the other retryable case and shares
                            // retryCounter with the no-response handler. For example, two timeouts
                            // followed by three conditionsNotCorrect replies use up all five
                            // attempts.
                            Logger.Write("[2] --> retryCounter = " + retryCounter, TraceEventType.Information);
                            retryCounter++;
                             if (retryCounter > 4)
                             {
                                endOfLoop = true;
                                this.throwAuthenticationErrorException(cex, "Received a " + cex.GetType().Name + " while sending RemoteCompanyCardReady(ATR)");
                             }
                    }
                    catch (requestOutOfRangeException ex)
                    {
                        endOfLoop = true;
                        this.throwAuthenticationErrorException(ex, "Received a " + ex.GetType().Name + " while sending RemoteCompanyCardReady(ATR)");
                    }
                    catch (securityAccessDeniedException ex)
                    {
                        endOfLoop = true;
                        this.throwAuthenticationErrorException(ex, "Received a " + ex.GetType().Name + " while sending RemoteCompanyCardReady(ATR)");
                    }
                    catch (generalProgrammingFailureException ex)
                    {
                        endOfLoop = true;
                        this.throwAuthenticationErrorException(ex, "Received a " + ex.GetType().Name + " while sending RemoteCompanyCardReady(ATR)");
                    }
                    catch (Exception ex)
                    {
                        endOfLoop = true;
                        // Any exception not listed above is wrapped as "Unmanaged exception", with
                        // the cause kept as the inner exception, and the session is marked
                        // inactive.
                        Logger.Write("[BA]Received an Exception while sending RemoteCompanyCardReady(ATR): " + ex.Message, TraceEventType.Error);
                        this.currentDiagnosticSession = DiagnosticSessionType.noActiveSession;
                        throw new System.Exception("Unmanaged exception", ex);
                    }
                    finally
                    {
                        // Runs after every failed attempt, including attempts that will be
                        // retried, and clears a pending authentication interrupt. A successful
                        // attempt leaves the flag for the next step to act on.
                        if (normalEnd == false)
                        {
                            this.interruptAuthenticationRequested = false;
                        }
                    }                   


                } // End of while


                //check the received answer
                if (routineControlResponseDataArray[0].routineStatusRecord[0] != VU_READY ||
                    routineControlResponseDataArray[0].routineControlType != RoutineControlTypeEnum.startRoutine ||
                    routineControlResponseDataArray[0].routineId != REMOTE_TACHOGRAPH_CARD_DATA_TRANSFER)
                {
                    // The reply must carry VU_READY as its first status byte and echo startRoutine
                    // and the routine id. Anything else ends the exchange with a plain Exception,
                    // and no close request is sent.
                    Logger.Write("Not received the positive response (VUReady)", TraceEventType.Error);

                    this.interruptAuthenticationRequested = false;
                    throw new System.Exception("not received VUReady");
                }
                else
                {
                    Logger.Write("Received the positive response (VUReady)", TraceEventType.Information);

                    // If the caller passes this object on to AuthenticationStep, it has no
                    // requiredAuthenticationData, so that step sends COMPANY_CARD_TO_VU_DATA with
                    // no payload.
                    AuthenticationStepInfo stepInfo = new AuthenticationStepInfo();
                    stepInfo.status = AuthenticationStatus.AuthenticationProceed;

                    Logger.Write("End BeginAuthentication with status AuthenticationProceed", TraceEventType.Information);
                    return stepInfo;
                }

            }

        }

        /// <summary>
        /// One round of the exchange between card and unit: the card's bytes go to the unit as
        /// COMPANY_CARD_TO_VU_DATA, and the unit's reply decides the next step. VUToCompanyCardData
        /// returns AuthenticationProceed with bytes for the card. RemoteAuthenticationSucceeded
        /// returns AuthenticationStepsTerminated. RemoteDownloadAccessGranted returns
        /// AuthenticationCompleted. APDU, authentication and too-many-errors replies, like most
        /// transport errors, go through manageAbortedAuthentication, which resets the exchange on
        /// the unit and rethrows.
        /// </summary>
        public AuthenticationStepInfo AuthenticationStep(AuthenticationStepInfo thisStepData)
        {
            Logger.Write("Start AuthenticationStep", TraceEventType.Information);

            if (this.interruptAuthenticationRequested == true)
            {
                Logger.Write("Calling InterruptAuthentication", TraceEventType.Information);
                return this.InterruptAuthentication();
            }
            else
            {
                AuthenticationStepInfo nextStepData = new AuthenticationStepInfo();

                byte[] routineControlOptionRecord;
                // A null step, null data or empty data all give a one-byte record holding only the
                // subfunction. Otherwise the data follows that byte; for example, 5 card bytes
                // make a 6-byte record.
                if (thisStepData != null && thisStepData.requiredAuthenticationData != null && thisStepData.requiredAuthenticationData.Length > 0)
                {
                    routineControlOptionRecord = new byte[1 + thisStepData.requiredAuthenticationData.Length];
                    Utils.bufferCopy(thisStepData.requiredAuthenticationData, 0, (uint)thisStepData.requiredAuthenticationData.Length, routineControlOptionRecord, 1, (uint)routineControlOptionRecord.Length);
                }
                else
                {
                    routineControlOptionRecord = new byte[1];
                }
                routineControlOptionRecord[0] = COMPANY_CARD_TO_VU_DATA;
                RoutineControlResponseData[] routineControlResponseDataArray = null;
                bool normalEnd = false;


                // Retrying loop to empty buffers if there are byte cues
                bool endOfLoop = false;
                // Same five-attempt budget as BeginAuthentication, shared between no-response and
                // conditionsNotCorrect failures.
                int retryCounter = 0;
                while (!endOfLoop)
                {
                    try
                    {
                        this.StartDiagnosticSession(DiagnosticSessionType.remoteSession);
                        routineControlResponseDataArray = this.udsECU.remoteActivationOfRoutine.RoutineControl(RoutineControlTypeEnum.startRoutine, REMOTE_TACHOGRAPH_CARD_DATA_TRANSFER, routineControlOptionRecord);
                        endOfLoop = true;
                        normalEnd = true;
                    }
                    catch (requestSequenceErrorException requestSequenceErrorEx)
                    {
                        Logger.Write("Received an requestSequenceErrorException while sending CompanyCardToVUData", TraceEventType.Error);
                        endOfLoop = true;
                        // manageAbortedAuthentication never returns normally, so this handler and
                        // every later one that calls it leaves the method by exception. The caller
                        // gets RequestSequenceError unless the reset itself fails first.
                        this.manageAbortedAuthentication(new RequestSequenceError());
                    }
                    catch (NoUdsResponseForRequest noUdsResponseForRequestEx)
                    {
                        Logger.Write("Received an AuthenticationTimeout while sending CompanyCardToVUData", TraceEventType.Error);
                        retryCounter++;
                        Logger.Write("[1] --> retryCounter = " + retryCounter, TraceEventType.Information);
                        if (retryCounter > 4)
                        {
                            endOfLoop = true;
                            AuthenticationTimeout authenticationTimeoutException = new AuthenticationTimeout();
                            authenticationTimeoutException.InternalException = noUdsResponseForRequestEx;
                            // After the fifth missing reply, the timeout is wrapped with the
                            // original exception as InternalException and the unit is reset
                            // through manageAbortedAuthentication.
                            this.manageAbortedAuthentication(authenticationTimeoutException);
                        }
                    }
                    catch (SocketTimeoutException socketEx)
                    {
                        Logger.Write("Received an SocketTimeoutException while sending CompanyCardToVUData", TraceEventType.Error);

                        endOfLoop = true;
                        AuthenticationTimeout authenticationTimeoutException = new AuthenticationTimeout();
                        authenticationTimeoutException.InternalException = socketEx;

                        this.manageAbortedAuthentication(authenticationTimeoutException);
                    }
                    catch (SocketFailureException socketFailureEx)
                    {
                        endOfLoop = true;
                        // manageAuthenticationErrorException logs the message, wraps the cause in
                        // AuthenticationError and passes it to manageAbortedAuthentication. These
                        // protocol errors therefore also reset the exchange before reaching the
                        // caller.
                        this.manageAuthenticationErrorException(socketFailureEx, "Received an " + socketFailureEx.GetType().Name + " while sending CompanyCardToVUData");
                    }
                    catch (subFunctionNotSupportedException ex)
                    {
                        endOfLoop = true;
                        this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending CompanyCardToVUData");
                    }
                    catch (incorrectMessageLengthOrInvalidFormatException ex)
                    {
                        endOfLoop = true;
                        this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending CompanyCardToVUData");
                    }
                    catch (conditionsNotCorrectException cex)
                    {
                        retryCounter++;
                        Logger.Write("[2] --> retryCounter = " + retryCounter, TraceEventType.Information);
                        if (retryCounter > 4)
                        {
                            endOfLoop = true;
                            this.manageAuthenticationErrorException(cex, "Received an " + cex.GetType().Name + " while sending CompanyCardToVUData");
                        }
                    }
                    catch (requestOutOfRangeException ex)
                    {
                        endOfLoop = true;
                        this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending CompanyCardToVUData");
                    }
                    catch (securityAccessDeniedException ex)
                    {
                        endOfLoop = true;
                        this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending CompanyCardToVUData");
                    }
                    catch (generalProgrammingFailureException ex)
                    {
                        endOfLoop = true;
                        this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending CompanyCardToVUData");
                    }
                    catch (Exception ex)
                    {
                        endOfLoop = true;
                        Logger.Write("Received an Exception  " + ex.Message + " while sending CompanyCardToVUData", TraceEventType.Error);
                        this.manageAbortedAuthentication(new System.Exception("Unmanaged exception", ex));
                    }
                    finally
                    {
                        if (normalEnd == false)
                        {
                            // As in BeginAuthentication, every failed attempt clears a pending
                            // authentication interrupt, including attempts that are then retried.
                            this.interruptAuthenticationRequested = false;
                        }
                    }

                } // End of while

                
                //check the answer
                if (routineControlResponseDataArray[0].routineStatusRecord[0] == VU_TO_COMPANY_CARD_DATA &&
                    routineControlResponseDataArray[0].routineControlType == RoutineControlTypeEnum.startRoutine &&
                    routineControlResponseDataArray[0].routineId == REMOTE_TACHOGRAPH_CARD_DATA_TRANSFER)
                {
                    // Only this branch also checks the routine control type and id. The branches
                    // after it look at the first status byte alone.
                    Logger.Write("Received a positive response (VUToCompanyCardData)", TraceEventType.Information);
                    //notify the next step
                    nextStepData.status = AuthenticationStatus.AuthenticationProceed;
                    // Status byte 0 is the subfunction and the remaining bytes are the payload for
                    // the card. A status record of n bytes returns n - 1 bytes, copied from index
                    // 1.
                    nextStepData.requiredAuthenticationData = new byte[routineControlResponseDataArray[0].routineStatusRecord.Length - 1];
                    Utils.bufferCopy(routineControlResponseDataArray[0].routineStatusRecord, 1, (uint)routineControlResponseDataArray[0].routineStatusRecord.Length, nextStepData.requiredAuthenticationData, 0, (uint)(routineControlResponseDataArray[0].routineStatusRecord.Length - 1));

                }
                else if (routineControlResponseDataArray[0].routineStatusRecord[0] == REMOTE_AUTHENTICATION_SUCCEEDED)
                {
                    Logger.Write("Received a positive response (RemoteAuthenticationSucceeded)", TraceEventType.Information);
                    // The steps are over, but access is not granted yet. CompleteAuthentication
                    // sends the request list, which can earn RemoteDownloadAccessGranted.
                    nextStepData.status = AuthenticationStatus.AuthenticationStepsTerminated;
                }
                else if (routineControlResponseDataArray[0].routineStatusRecord[0] == REMOTE_DOWNLOAD_ACCESS_GRANTED)
                {
                    Logger.Write("Received a positive response (RemoteDownloadAccessGranted)", TraceEventType.Information);
                    nextStepData.status = AuthenticationStatus.AuthenticationCompleted;
                    // Access can already be granted at this point. InterruptDataDownload uses
                    // authenticationCompleted to decide whether an interrupt counts as gentle.
                    this.authenticationCompleted = true;
                    this.authenticationInProgress = false;
                }
                else if (routineControlResponseDataArray[0].routineStatusRecord[0] == APDU_ERROR)
                {
                    Logger.Write("Received an error response (APDUError)", TraceEventType.Error);
                    // Error subfunctions from the unit abort the exchange. After the reset, the
                    // caller gets the matching typed exception.
                    this.manageAbortedAuthentication(new APDUError());
                }
                else if (routineControlResponseDataArray[0].routineStatusRecord[0] == AUTHENTICATION_ERROR)
                {
                    Logger.Write("Received a negative response (AuthenticationError)", TraceEventType.Error);
                    this.manageAbortedAuthentication(new AuthenticationError());
                }
                else if (routineControlResponseDataArray[0].routineStatusRecord[0] == TOO_MANY_AUTHENTICATION_ERRORS)
                {
                    Logger.Write("Received a negative response (TooManyAuthenticationErrors)", TraceEventType.Error);
                    this.manageAbortedAuthentication(new TooManyAuthenticationErrors());
                }
                else
                {
                    Logger.Write("Received an unknown response", TraceEventType.Error);
                    // An unrecognised status byte ends the exchange on this side only: no close
                    // request is sent, the session is marked inactive and both flags are cleared
                    // before throwing.
                    this.currentDiagnosticSession = DiagnosticSessionType.noActiveSession;                    
                    this.interruptAuthenticationRequested = false;
                    this.authenticationInProgress = false;
                    throw new System.Exception("not received valid response to CompanyCardToVUData");
                }

                Logger.Write("End AuthenticationStep with status " + nextStepData.status, TraceEventType.Information);
                return nextStepData;

            }
        }

        /// <summary>
        /// Sends RemoteDownloadDataRequest, listing the wanted sections as type/length/value blocks
        /// after the subfunction byte, and stores the list for the download phase. A
        /// RemoteDownloadAccessGranted reply completes authentication. A VUToCompanyCardData reply
        /// returns AuthenticationProceed with bytes for the card. The request is sent once with no
        /// retry. StartDiagnosticSession runs outside the try, so its exceptions reach the caller
        /// without the abort sequence.
        /// </summary>
        public AuthenticationStepInfo CompleteAuthentication(DownloadRequestList downloadRequestList)
        {
            Logger.Write("Start CompleteAuthentication", TraceEventType.Information);
           
            // Is an interruption requested?
            if (this.interruptAuthenticationRequested == true)
            {
                Logger.Write("Calling InterruptAuthentication", TraceEventType.Information);
                return this.InterruptAuthentication();
            }
            else
            {
                // Stored before the request is sent. DataDownload,
                // calculateRequestedDownloadSections and DataDownload_DoWork read this field
                // later, and setDownloadRequestList can overwrite it. Its members are read
                // straight away, so the list must not be null.
                this.downloadRequestList = downloadRequestList;
                Logger.Write("Received the following Download Request List:", TraceEventType.Information);
                Logger.Write(" - Overview: " + this.downloadRequestList.Overview, TraceEventType.Information);
                Logger.Write(" - EventsAndFaults: " + this.downloadRequestList.EventsAndFaults, TraceEventType.Information);
                Logger.Write(" - DetailedSpeed: " + this.downloadRequestList.DetailedSpeed, TraceEventType.Information);
                Logger.Write(" - TechnicalData: " + this.downloadRequestList.TechnicalData, TraceEventType.Information);
                Logger.Write(" - CardDownload: " + this.downloadRequestList.CardDownload, TraceEventType.Information);
                if (downloadRequestList.CalendarDayActivities != null)
                {
                    Logger.Write(" - Number of Day Activities: " + this.downloadRequestList.CalendarDayActivities.Length, TraceEventType.Information);
                    foreach (CalendarDay calendarDay in this.downloadRequestList.CalendarDayActivities)
                    {
                        Logger.Write("   - Date type: " + calendarDay._DataInputType, TraceEventType.Information);
                        Logger.Write("   - Date: " + calendarDay._CalendarDateTime.ToLongDateString(), TraceEventType.Information);
                    }
                }
		

                // Create the routine control option record as request to transfer data
                byte[] bufferRoutineControlOptionRecord = new byte[ROUTINE_CONTROL_OPTION_RECORD_MAX_SIZE];
                // The index always points at the last byte written. That is why every write uses a
                // pre-increment and the final length is index + 1.
                int indexRoutineControlOptionRecord = 0;

                bufferRoutineControlOptionRecord[0] = REMOTE_DOWNLOAD_DATA_REQUEST;
                int routineControlOptionRecordLength = 0;
                // Each flag adds a two-byte block: its TransferDataType code followed by a zero
                // length. For example, Overview and TechnicalData alone give
                // [REMOTE_DOWNLOAD_DATA_REQUEST, Overview, 0, TechnicalData, 0]: index 4, length
                // 5.
                if (downloadRequestList.Overview)
                {
                    bufferRoutineControlOptionRecord[++indexRoutineControlOptionRecord] = (byte)TransferDataType.Overview; // Overview
                    bufferRoutineControlOptionRecord[++indexRoutineControlOptionRecord] = 0x00;                            // Length of block = 0
                }
                if (downloadRequestList.EventsAndFaults)
                {
                    bufferRoutineControlOptionRecord[++indexRoutineControlOptionRecord] = (byte)TransferDataType.EventsAndFaults; // EventsAndFaults
                    bufferRoutineControlOptionRecord[++indexRoutineControlOptionRecord] = 0x00;                                   // Length of block = 0
                }
                if (downloadRequestList.DetailedSpeed)
                {
                    bufferRoutineControlOptionRecord[++indexRoutineControlOptionRecord] = (byte)TransferDataType.DetailedSpeed; // DetailedSpeed
                    bufferRoutineControlOptionRecord[++indexRoutineControlOptionRecord] = 0x00;                                   // Length of block = 0
                }
                if (downloadRequestList.TechnicalData)
                {
                    bufferRoutineControlOptionRecord[++indexRoutineControlOptionRecord] = (byte)TransferDataType.TechnicalData; // TechnicalData
                    bufferRoutineControlOptionRecord[++indexRoutineControlOptionRecord] = 0x00;                                     // Length of block = 0
                }
                // CardDownload 1 selects card 1, 2 selects card 2 and 3 selects both. Each card
                // adds a three-byte block: the CardDownload1 code as type, length 1, and the card
                // number 1 or 2 as value. With all four flags and CardDownload 3, the record ends
                // at index 14, so it is 15 bytes long.
                if ((downloadRequestList.CardDownload == 1) ||
                    (downloadRequestList.CardDownload == 3))
                {
                    bufferRoutineControlOptionRecord[++indexRoutineControlOptionRecord] = (byte)TransferDataType.CardDownload1; // CardDownload
                    bufferRoutineControlOptionRecord[++indexRoutineControlOptionRecord] = (byte)0x01;                                     // Length of block = 1
                    bufferRoutineControlOptionRecord[++indexRoutineControlOptionRecord] = 0x01;                                     // DriverCard1
                }
                if ((downloadRequestList.CardDownload == 2) ||
                    (downloadRequestList.CardDownload == 3))
                {
                    bufferRoutineControlOptionRecord[++indexRoutineControlOptionRecord] = (byte)TransferDataType.CardDownload1; // CardDownload
                    bufferRoutineControlOptionRecord[++indexRoutineControlOptionRecord] = (byte)0x01;                                     // Length of block = 1
                    bufferRoutineControlOptionRecord[++indexRoutineControlOptionRecord] = 0x02;                                     // DriverCard2
                }
                // This is the length when no calendar days are appended; the activity branch below
                // recomputes it.
                routineControlOptionRecordLength = indexRoutineControlOptionRecord + 1;
                // Each requested day becomes 5 bytes: a one-byte input type (Specific 1,
                // PeriodStart 2, PeriodEnd 3), then the seconds since the Unix epoch as a
                // big-endian 32-bit value. All days go in one block of type 2, whose length byte
                // is 5 times the day count. The whole record has to fit in the
                // ROUTINE_CONTROL_OPTION_RECORD_MAX_SIZE buffer.
                if (downloadRequestList.CalendarDayActivities != null && downloadRequestList.CalendarDayActivities.Length > 0)
                {
                    byte[] activityBlock = new byte[downloadRequestList.CalendarDayActivities.Length * 5];
                    int indexActivityBlock = 0;
                    for (int i = 0; i < downloadRequestList.CalendarDayActivities.Length; ++i)
                    {
                        switch (downloadRequestList.CalendarDayActivities[i]._DataInputType)
                        {
                            case DataInputType.Specific: activityBlock[indexActivityBlock] = 0x01; break;
                            case DataInputType.PeriodStart: activityBlock[indexActivityBlock] = 0x02; break;
                            case DataInputType.PeriodEnd: activityBlock[indexActivityBlock] = 0x03; break;
                        }
                        TimeSpan ts = downloadRequestList.CalendarDayActivities[i]._CalendarDateTime - new DateTime(1970, 1, 1);
                        // For example, a day exactly 1 000 000 seconds after the epoch gives
                        // 0x000F4240, written as 0x00, 0x0F, 0x42, 0x40. DateTime subtraction
                        // ignores Kind, and the cast drops fractional seconds.
                        UInt32 unixDate = (uint)ts.TotalSeconds;
                        activityBlock[++indexActivityBlock] = (byte)(unixDate >> 24);
                        activityBlock[++indexActivityBlock] = (byte)((unixDate >> 16) & 0xFF);
                        activityBlock[++indexActivityBlock] = (byte)((unixDate >> 8) & 0xFF);
                        activityBlock[++indexActivityBlock] = (byte)((unixDate & 0xFF));
                        // The type byte of each entry is written at the current index and the four
                        // date bytes after a pre-increment each. This extra step moves the index
                        // to the start of the next entry, so entry i occupies bytes 5i to 5i+4.
                        ++indexActivityBlock;
                    }                    
                    // The index ends on the length byte. The pre-increment in the copy call moves
                    // it to the first activity byte p, and the record spans p plus the block
                    // length. For example, a list ending at index 4 plus two days puts the type at
                    // 5, length 10 at 6 and the days at 7 to 16, for 17 bytes in total.
                    bufferRoutineControlOptionRecord[++indexRoutineControlOptionRecord] = 0x02;  // Type of block
                    bufferRoutineControlOptionRecord[++indexRoutineControlOptionRecord] = (byte)activityBlock.Length; // Length of block
                    Utils.bufferCopy(activityBlock, 0, (uint)activityBlock.Length, bufferRoutineControlOptionRecord, (uint)(++indexRoutineControlOptionRecord), (uint)(indexRoutineControlOptionRecord + activityBlock.Length));
                    routineControlOptionRecordLength = indexRoutineControlOptionRecord + activityBlock.Length;
                }
		
                // Trims the scratch buffer down to the bytes actually built.
                byte[] routineControlOptionRecord = new byte[routineControlOptionRecordLength];
                Utils.bufferCopy(bufferRoutineControlOptionRecord, 0, (uint)routineControlOptionRecordLength, routineControlOptionRecord, 0, (uint)routineControlOptionRecordLength);

                RoutineControlResponseData[] routineControlResponseDataArray = null;
                bool normalEnd = false;

                // Called outside the try, so a failure to open the session propagates as
                // StartDiagnosticSession raised it, with no abort sequence.
                this.StartDiagnosticSession(DiagnosticSessionType.remoteSession);
                try
                {
                    routineControlResponseDataArray = this.udsECU.remoteActivationOfRoutine.RoutineControl(RoutineControlTypeEnum.startRoutine, REMOTE_TACHOGRAPH_CARD_DATA_TRANSFER, routineControlOptionRecord);
                    normalEnd = true;
                }
                catch (requestSequenceErrorException requestSequenceErrorEx)
                {
                    Logger.Write("Received a requestSequenceErrorException while sending RemoteDownloadDataRequest(RequestList)", TraceEventType.Error);
                    // From here on every failure, including a missing reply, goes through
                    // manageAbortedAuthentication once, with no retry.
                    this.manageAbortedAuthentication(new RequestSequenceError());
                }
                catch (NoUdsResponseForRequest noUdsResponseForRequestEx)
                {
                    Logger.Write("Received an AuthenticationTimeout while sending RemoteDownloadDataRequest(RequestList)", TraceEventType.Error);
                    AuthenticationTimeout authenticationTimeoutException = new AuthenticationTimeout();
                    authenticationTimeoutException.InternalException = noUdsResponseForRequestEx;
                    this.manageAbortedAuthentication(authenticationTimeoutException);
                }
                catch (SocketTimeoutException socketEx)
                {
                    Logger.Write("Received a SocketTimeoutException while sending RemoteDownloadDataRequest(RequestList)", TraceEventType.Error);
                    AuthenticationTimeout authenticationTimeoutException = new AuthenticationTimeout();
                    authenticationTimeoutException.InternalException = socketEx;
                    this.manageAbortedAuthentication(authenticationTimeoutException);
                }
                catch (SocketFailureException socketFailureEx)
                {
                    this.manageAuthenticationErrorException(socketFailureEx, "Received a " + socketFailureEx.GetType().Name + " while sending RemoteDownloadDataRequest(RequestList)");
                }
                catch (subFunctionNotSupportedException ex)
                {
                    this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending RemoteDownloadDataRequest(RequestList)");
                }
                catch (incorrectMessageLengthOrInvalidFormatException ex)
                {
                    this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending RemoteDownloadDataRequest(RequestList)");
                }
                catch (conditionsNotCorrectException ex)
                {
                    this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending RemoteDownloadDataRequest(RequestList)");
                }
                catch (requestOutOfRangeException ex)
                {
                    this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending RemoteDownloadDataRequest(RequestList)");
                }
                catch (securityAccessDeniedException ex)
                {
                    this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending RemoteDownloadDataRequest(RequestList)");
                }
                catch (generalProgrammingFailureException ex)
                {
                    this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending RemoteDownloadDataRequest(RequestList)");
                }
                catch (Exception ex)
                {
                    Logger.Write("Received an Exception while sending RemoteDownloadDataRequest(RequestList)", TraceEventType.Error);
                    this.manageAbortedAuthentication(new System.Exception("Unmanaged exception", ex));
                }
                finally
                {
                    if (normalEnd == false)
                    {
                        this.interruptAuthenticationRequested = false;
                    }
                }


                AuthenticationStepInfo stepInfo = new AuthenticationStepInfo();

                //check the answer
                if (routineControlResponseDataArray[0].routineStatusRecord[0] == REMOTE_DOWNLOAD_ACCESS_GRANTED &&
                    routineControlResponseDataArray[0].routineControlType == RoutineControlTypeEnum.startRoutine &&
                    routineControlResponseDataArray[0].routineId == REMOTE_TACHOGRAPH_CARD_DATA_TRANSFER)
                {
                    Logger.Write("Received a positive response (RemoteDownloadAccessGranted)", TraceEventType.Information);
                    // Completion is recorded here; InterruptDataDownload later checks
                    // authenticationCompleted.
                    stepInfo.status = AuthenticationStatus.AuthenticationCompleted;

                    this.authenticationCompleted = true;
                    this.authenticationInProgress = false;
                }
                else if (routineControlResponseDataArray[0].routineStatusRecord[0] == VU_TO_COMPANY_CARD_DATA &&
                        routineControlResponseDataArray[0].routineControlType == RoutineControlTypeEnum.startRoutine &&
                        routineControlResponseDataArray[0].routineId == REMOTE_TACHOGRAPH_CARD_DATA_TRANSFER)
                {
                    Logger.Write("Received a positive response (VUToCompanyCardData)", TraceEventType.Information);
                    //here we are ready to notify the next step
                    stepInfo.status = AuthenticationStatus.AuthenticationProceed;
                    // The unit wants more card data, so the payload after the subfunction byte is
                    // returned for the card; for example, a 9-byte status record yields 8 bytes.
                    stepInfo.requiredAuthenticationData = new byte[routineControlResponseDataArray[0].routineStatusRecord.Length - 1];
                    Utils.bufferCopy(routineControlResponseDataArray[0].routineStatusRecord, 1, (uint)routineControlResponseDataArray[0].routineStatusRecord.Length, stepInfo.requiredAuthenticationData, 0, (uint)stepInfo.requiredAuthenticationData.Length);
                }
                else
                {
                    Logger.Write("Received an unexpected response", TraceEventType.Error);

                    // An unexpected reply ends the exchange without a close request being sent.
                    this.interruptAuthenticationRequested = false;
                    this.authenticationInProgress = false;
                    throw new System.Exception("not received neither VUToCompanyCardData nor RemoteDownloadAccessGranted");
                }

                Logger.Write("End CompleteAuthentication with status " + stepInfo.status, TraceEventType.Information);
                return stepInfo;
            }

        }

        /// <summary>
        /// Closes the remote authentication on the unit with CloseRemoteAuthentication, returns to
        /// the default session and reports AuthenticationInterrupted. The three step methods call
        /// it in place of their own request when an interrupt was requested. RequestUpload and
        /// DataDownload_DoWork call it after some failures. A serviceNotSupportedInActiveSession
        /// reply means no exchange is open, and AuthenticationNotInProgress is returned without an
        /// exception.
        /// </summary>
        public AuthenticationStepInfo InterruptAuthentication()
        {
            Logger.Write("Start InterruptAuthentication", TraceEventType.Information);

            RoutineControlResponseData[] routineControlResponseDataArray = null;

            // Opened before the try, so a failure to open the session propagates directly.
            // StartDiagnosticSession still clears the interrupt request on that failure.
            this.StartDiagnosticSession(DiagnosticSessionType.remoteSession);
            byte[] routineControlOptionRecord = new byte[1];
            try
            {
                routineControlOptionRecord[0] = CLOSE_REMOTE_AUTHENTICATION;
                routineControlResponseDataArray = this.udsECU.remoteActivationOfRoutine.RoutineControl(RoutineControlTypeEnum.startRoutine, REMOTE_TACHOGRAPH_CARD_DATA_TRANSFER, routineControlOptionRecord);
                Logger.Write("Sent the CloseRemoteAuthentication", TraceEventType.Information);
            }
            catch (requestSequenceErrorException requestSequenceErrorEx)
            {
                Logger.Write("Received a requestSequenceErrorException while sending CloseRemoteAuthentication", TraceEventType.Error);
                // A sequence error drops to the default session and reports RequestSequenceError
                // with the cause. It does not run the abort sequence that the other handlers use.
                this.StartDiagnosticSession(DiagnosticSessionType.defaultSession);
                this.currentDiagnosticSession = DiagnosticSessionType.noActiveSession;
                this.authenticationInProgress = false;
                throw new RequestSequenceError("Request sequence error", requestSequenceErrorEx);
            }
            catch (NoUdsResponseForRequest noUdsResponseForRequestEx)
            {
                Logger.Write("Received an AuthenticationTimeout while sending CloseRemoteAuthentication", TraceEventType.Error);
                AuthenticationTimeout authenticationTimeoutException = new AuthenticationTimeout();
                authenticationTimeoutException.InternalException = noUdsResponseForRequestEx;
                // Timeouts and protocol errors take the abort path, which sends the ATR again and
                // then sends another close.
                this.manageAbortedAuthentication(authenticationTimeoutException);
            }
            catch (SocketTimeoutException socketEx)
            {
                Logger.Write("Received a SocketTimeoutException while sending CloseRemoteAuthentication", TraceEventType.Error);
                AuthenticationTimeout authenticationTimeoutException = new AuthenticationTimeout();
                authenticationTimeoutException.InternalException = socketEx;
                this.manageAbortedAuthentication(authenticationTimeoutException);
            }
            catch (SocketFailureException socketFailureEx)
            {
                this.manageAuthenticationErrorException(socketFailureEx, "Received a " + socketFailureEx.GetType().Name + " while sending CloseRemoteAuthentication");
            }
            catch (subFunctionNotSupportedException ex)
            {
                this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending CloseRemoteAuthentication");
            }
            catch (incorrectMessageLengthOrInvalidFormatException ex)
            {
                this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending CloseRemoteAuthentication");
            }
            catch (conditionsNotCorrectException ex)
            {
                this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending CloseRemoteAuthentication");
            }
            catch (requestOutOfRangeException ex)
            {
                this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending CloseRemoteAuthentication");
            }
            catch (securityAccessDeniedException ex)
            {
                this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending CloseRemoteAuthentication");
            }
            catch (generalProgrammingFailureException ex)
            {
                this.manageAuthenticationErrorException(ex, "Received an " + ex.GetType().Name + " while sending CloseRemoteAuthentication");
            }
            catch (serviceNotSupportedInActiveSessionException)
            {
                AuthenticationStepInfo retvalProg = new AuthenticationStepInfo();
                retvalProg.status = AuthenticationStatus.AuthenticationNotInProgress;
                this.interruptAuthenticationRequested = false;
                this.authenticationInProgress = false;
                return retvalProg;
            }
            catch (Exception ex)
            {
                Logger.Write("Received an Exception while sending CloseRemoteAuthentication", TraceEventType.Error);
                this.manageAbortedAuthentication(new System.Exception("Unmanaged exception", ex));
            }

            // A reply other than RemoteAuthenticationClosed throws and leaves
            // authenticationInProgress and the interrupt request unchanged.
            if (routineControlResponseDataArray[0].routineStatusRecord[0] != REMOTE_AUTHENTICATION_CLOSED ||
                routineControlResponseDataArray[0].routineControlType != RoutineControlTypeEnum.startRoutine ||
                routineControlResponseDataArray[0].routineId != REMOTE_TACHOGRAPH_CARD_DATA_TRANSFER)
            {
                Logger.Write("Not received the positive response (RemoteAuthenticationClosed)", TraceEventType.Error);
                throw new System.Exception("Not received RemoteAuthenticationClosed");
            }
            else
            {
                // Only after a confirmed close does the unit return to the default session and do
                // both authentication flags get cleared.
                this.StartDiagnosticSession(DiagnosticSessionType.defaultSession);
                
                AuthenticationStepInfo retval = new AuthenticationStepInfo();
                retval.status = AuthenticationStatus.AuthenticationInterrupted;
                Logger.Write("End InterruptAuthentication with status " + retval.status, TraceEventType.Information);
                this.interruptAuthenticationRequested = false;
                this.authenticationInProgress = false;
                return retval;
            }

        }

        /// <summary>
        /// Accepted only while no download is running. The next BeginAuthentication,
        /// AuthenticationStep or CompleteAuthentication call then acts on the flag. During a
        /// download it returns false, and InterruptDataDownload applies instead. Any failed
        /// StartDiagnosticSession or failed attempt in a step clears the flag before it is seen.
        /// </summary>
        public bool RequestInterruptAuthentication()
        {
            Logger.Write("Start RequestInterruptAuthentication", TraceEventType.Information);
            if (this.downloadInProgress == false)
            {
                this.interruptAuthenticationRequested = true;
                Logger.Write("Interrupt authentication flag set", TraceEventType.Information);
                return true;
            }
            else
            {
                Logger.Write("End RequestInterruptAuthentication", TraceEventType.Information);
                return false;
            }
        }

        /// <summary>
        /// Starts the download phase and returns at once; results arrive later through
        /// callbackFunction, as a DownloadInfo holding the status and the sections read back from
        /// the data files. The request list stored by CompleteAuthentication or
        /// setDownloadRequestList decides what is fetched, and it must be set first. Returns false
        /// only when the remote session cannot be opened after two attempts; the callback has then
        /// already received DownloadFailed. A pending data-download interrupt reports
        /// DownloadInterrupted synchronously, and the method still returns true.
        /// </summary>
        public bool DataDownload(WaitCallback callbackFunction)
        {
            Logger.Write("Start DataDownload", TraceEventType.Information);

            // Stored first because every exit, including the synchronous failure paths below, ends
            // in DownloadFinished, which invokes this callback.
            this.downloadCompleteCallbackFunction = callbackFunction;

            // A fresh result container for each run. DownloadUpdate appends to it as sections
            // finish, and DownloadFinished rebuilds it from the files.
            this.downloadInfo = new DownloadInfo();
            this.downloadInfo.data = new List<DownloadData>();
			
            // Computed before the interrupt check, so DataDownloadStatus has a denominator as soon
            // as downloadInProgress becomes true.
            this.numberOfRequestedDownloadSections = this.calculateRequestedDownloadSections();
			
            // abort the download if an interruption has been requested
            if (this.interruptDataDownloadRequested == false)
            {
                // Set before the session is opened. This changes how openRemoteDiagnosticSession
                // handles a missing reply: during a download it retries without limit until the
                // unit answers or a data-download interrupt is requested.
                this.downloadInProgress = true;

                DownloadState downloadState = new DownloadState();
                // UpdateCallback runs on the worker thread after each section. FinishedCallback
                // carries the final DownloadResponse.
                downloadState.UpdateCallback = this.DownloadUpdate;
                downloadState.FinishedCallback = this.DownloadFinished;

                // Any exception from opening the session counts. The first one is retried; the
                // second (counter 2 > 1) reports DownloadFailed.
                int retryCounter = 0;
                bool endOfLoop = false;
                while (!endOfLoop)
                {
                    try
                    {
                        this.openRemoteDiagnosticSession();
                        endOfLoop = true;
                    }
                    catch (Exception ex)
                    {
                        retryCounter++;
                        if (retryCounter > 1)
                        {
                            this.DownloadFinished(DownloadResponse.DownloadFailed);
                            Logger.Write("Exiting DataDownload retry loop after " + retryCounter + " attempts!", TraceEventType.Error);
                            endOfLoop = true;
                            return false;
                        }
                    }
                }

                // The worker runs on the thread pool. From here on, downloadInProgress, the
                // section counters and downloadInfo are shared between that thread and callers of
                // DataDownloadStatus and InterruptDataDownload.
                ThreadPool.QueueUserWorkItem(DataDownload_DoWork, downloadState);
                Logger.Write("Started the DataDownload_DoWork thread", TraceEventType.Information);
            }
            else
            {
                Logger.Write("Not started the DataDownload_DoWork thread, because it has been requested a data download interrupt", TraceEventType.Information);
                // The interrupt was requested before the worker started. DownloadFinished clears
                // the flag and reports no sections, because only completed statuses read the files
                // back.
                this.DownloadFinished(DownloadResponse.DownloadInterrupted);
            }

            Logger.Write("End DataDownload", TraceEventType.Information);
            return true;
        }

        /// <summary>
        /// Returns progress as the whole percentage of requested sections finished; for example, 2
        /// of 3 sections gives 66. Throws RequestSequenceError when no download is running. All
        /// calendar days together count as one section. Sections skipped as already complete on
        /// resume are not counted.
        /// </summary>
        public int DataDownloadStatus()
        {
            Logger.Write("Start DataDownloadStatus", TraceEventType.Information);

            if (this.downloadInProgress == false)
            {
                Logger.Write("There is no download in progress at the current moment", TraceEventType.Error);
                throw new RequestSequenceError();
            }
            else if (this.numberOfRequestedDownloadSections == 0)
            {
                Logger.Write("There are no requested download sections", TraceEventType.Error);
                throw new System.Exception("Tachograph internal error");
            }
            else
            {
                Logger.Write("End DataDownloadStatus", TraceEventType.Information);
                // Both counts are converted to double before dividing, so the ratio does not
                // truncate to 0. The final cast to int then truncates the percentage.
                return (int)(((double)this.numberOfCurrentlyDownloadedSections / (double)this.numberOfRequestedDownloadSections) * 100);
            }
        }


        /// <summary>
        /// Always sets the interrupt flag; the return value only tells whether a download was
        /// running after completed authentication. The worker polls the flag between sections,
        /// inside TransferDataSection's loops and in WaitForKeyOn, and it ends in
        /// DownloadInterrupted with the collected data cleared. If no download is running, the flag
        /// stays set until DownloadFinished or BeginAuthentication clears it, so the next
        /// DataDownload ends at once as interrupted.
        /// </summary>
        public bool InterruptDataDownload()
        {
            if (this.authenticationCompleted == true && this.downloadInProgress == true)
            {
                // the download can be interrupted gently
                this.interruptDataDownloadRequested = true;
                Logger.Write("Interrupt Data Download Request accepted", TraceEventType.Information);
                return true;
            }
            else
            {
                // the download cannot be interrupted gently

                this.interruptDataDownloadRequested = true;
                Logger.Write("Interrupt Data Download Request brutally forced", TraceEventType.Information);
                return false;
            }
        }

        public bool DownloadInProgress
        {
            get
            {
                return this.downloadInProgress;
            }
        }


        /// <summary>
        /// Fixed identification strings reported to GenericECU callers.
        /// </summary>
        public override String GetEcuName()
        {
            return "Siemens DTCO-1381";
        }

        public override String GetEcuVersion()
        {
            return "Version 1.3";
        }

        /// <summary>
        /// Names the diagnostic standard of the Ecu157653 object that init creates.
        /// </summary>
        public override String GetEcuImplementation()
        {
            return "15765-3";
        }
        #endregion

        #region private methods and properties

        /// <summary>
        /// Builds the CAN diagnostic client from configuration and resets all state. The status
        /// file name is read before the bus check, so deleteStatus works even without CAN. udsECU,
        /// testerPresent and downloadStatus are created only when a bus is present. Every
        /// exception, including one from a missing or malformed setting, is logged and swallowed,
        /// so the constructor always returns; members not yet assigned keep their default values.
        /// </summary>
        private void init(Object configObject)
        {
            try
            {
                ConfigurationManager conf = new ConfigurationManager(configObject);
                this.canConfiguration = (CanParameters)conf.GetConfigurationElement("CanParameters", typeof(CanParameters));

                Fenvilia.Convergence.VehiclePerformanceRecord.SignalAbstraction device = Fenvilia.Convergence.VehiclePerformanceRecord.SignalAbstraction.Instance;
                ConfigurationSettings debugConfiguration = new ConfigurationSettings(configObject);
                this.downloadStatusFilename = debugConfiguration.AppSettings.Get("DownloadStatusFileName");
                
                string sAddr = string.Empty;
                // The client-address key depends on the vehicle class reported by the signal
                // abstraction; for any other DeviceType the key stays an empty string.
                if (device.DeviceType == "HEAVY") sAddr = "ClientAddress24V";
                if (device.DeviceType == "LIGHT") sAddr = "ClientAddress12V";
                // Without an initialised bus, no diagnostic client is built and the state resets
                // below are skipped too.
                if (SignalService.CANBusType == CanBusType.None)
                {
                    Logger.Write("CAN Bus not initilaized. Quitting init", TraceEventType.Information);
                    return;
                }
                // Addresses are parsed as hexadecimal text (for example "F1" gives 241), while the
                // tester-present timeout and resolution are parsed as decimal.
                int iClientAddr = Convert.ToInt32(debugConfiguration.AppSettings.Get(sAddr), 16);
                Logger.Write("Client address = 0x" + iClientAddr.ToString("X2"), TraceEventType.Information);
                int iTachoAddr = Convert.ToInt32(debugConfiguration.AppSettings.Get("TachographAddress"), 16);
                int iTesterPresentTimeout = Convert.ToInt32(debugConfiguration.AppSettings.Get("TesterPresentTimeout"), 10);
                int iTesterPresentResolution = Convert.ToInt32(debugConfiguration.AppSettings.Get("TesterPresentResolution"), 10);
                bool bTesterPresentSuppressResponse = Convert.ToBoolean(debugConfiguration.AppSettings.Get("TesterPresentSuppressResponse"));
                // Both end points use the configured CAN port. The client connects to the
                // tachograph address and keeps a tester present running to hold the diagnostic
                // session open.
                CanC3DiagnosticsEndPoint clientEP = new CanC3DiagnosticsEndPoint(iClientAddr, this.canConfiguration.DataLink.CanPort);
                CanC3DiagnosticsEndPoint serverEP = new CanC3DiagnosticsEndPoint(iTachoAddr, this.canConfiguration.DataLink.CanPort);
                CanC3DiagnosticsClient client = new CanC3DiagnosticsClient(clientEP);
                client.Connect(serverEP);
                this.testerPresent = new TesterPresent(iTesterPresentTimeout, bTesterPresentSuppressResponse, iTesterPresentResolution);
                client.StartTesterPresent(this.testerPresent);
                // All later requests go through this ECU wrapper around the connected client.
                // StartDiagnosticSession casts it back to GenericUdsECU to restart the tester
                // present.
                this.udsECU = new Ecu157653(client);

                this.downloadStatus = new DownloadStatus();
                this.authenticationCompleted = false;
                this.downloadInProgress = false;

                this.interruptAuthenticationRequested = false;
                // Flags and counters start cleared. DataDownload_DoWork replaces downloadStatus
                // again when a download starts.
                this.interruptDataDownloadRequested = false;
                this.numberOfRequestedDownloadSections = 0;
                this.numberOfCurrentlyDownloadedSections = 0;

                // Map loading failures are logged and ignored, and the listener thread is queued
                // anyway. That thread logs its own failure if the signals were never set.
                if (this.internalDriverCardManagement)
                {
                    // Load driver card message map
                    try
                    {
                        LoadMessageMap();
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("[1] An exception occured while opening CAN: " + ex.Message, TraceEventType.Information);
                    }

                    // Besides receiving commands the tacho also needs to be able to
                    // send processed processed driver cards to heavy (TCO1)
                    ThreadPool.QueueUserWorkItem(this.TrackDriverCardSignal);
                }
            }
            catch (Exception ex)
            {
                Logger.Write("general exception while init" + ex.Message, TraceEventType.Error);
            }
        }

        /// <summary>
        /// Wraps the cause in an AuthenticationError and runs the abort sequence. Like
        /// manageAbortedAuthentication, it never returns normally.
        /// </summary>
        private void manageAuthenticationErrorException(Exception ex, String message)
        {
            Logger.Write(message, TraceEventType.Error);
            AuthenticationError authenticationException = new AuthenticationError(message, ex);
            this.manageAbortedAuthentication(authenticationException);
        }

        /// <summary>
        /// Used by BeginAuthentication and StartDiagnosticSession. It marks the session inactive
        /// and throws AuthenticationError directly, without talking to the unit.
        /// </summary>
        private void throwAuthenticationErrorException(Exception ex, String message)
        {
            Logger.Write(message, TraceEventType.Error);
            this.currentDiagnosticSession = DiagnosticSessionType.noActiveSession;
            throw new AuthenticationError(message, ex);
        }

        /// <summary>
        /// Used by openRemoteDiagnosticSession. It marks the session inactive and throws
        /// RemoteSessionInactive with the cause.
        /// </summary>
        private void throwRemoteSessionInactiveException(Exception ex, String message)
        {
            Logger.Write(message, TraceEventType.Error);
            this.currentDiagnosticSession = DiagnosticSessionType.noActiveSession;
            throw new RemoteSessionInactive(message, ex);
        }

        /// <summary>
        /// Requests the given diagnostic session, records the session type the unit reports and
        /// restarts the tester present. A missing reply becomes AuthenticationTimeout during
        /// authentication, but during a download it is rethrown unchanged so the download's own
        /// handling applies. Socket and negative-response failures become AuthenticationTimeout or
        /// AuthenticationError, with the session marked inactive. Every failure also clears a
        /// pending authentication interrupt.
        /// </summary>
        private DiagnosticSessionControl_157653_Response StartDiagnosticSession(DiagnosticSessionType sessionType)
        {
            DiagnosticSessionControl_157653_Response diagnoticSessionControlResponseData = null;

            bool normalEnd = false;
            try
            {
                // The session type is sent as its numeric value. The reply is cast to the 15765-3
                // response type, whose diagnosticSessionType is stored once the request succeeds.
                diagnoticSessionControlResponseData = (DiagnosticSessionControl_157653_Response)this.udsECU.diagnosticAndCommunicationManagement.DiagnosticSessionControl((uint)sessionType);
                normalEnd = true;
            }
            catch (NoUdsResponseForRequest noUdsResponseForRequestEx)
            {
                Logger.Write("Received an NoUdsResponseForRequest while executing StartDiagnosticSession for session type " + sessionType, TraceEventType.Error);
                this.currentDiagnosticSession = DiagnosticSessionType.noActiveSession;
                if (this.downloadInProgress)
                {
                    throw noUdsResponseForRequestEx;
                }
                else
                {
                    // A new AuthenticationTimeout with no cause attached, unlike the
                    // socket-timeout case below.
                    throw new AuthenticationTimeout();
                }
            }
            catch (SocketTimeoutException socketEx)
            {
                Logger.Write("Received a SocketTimeoutException while executing StartDiagnosticSession for session type " + sessionType, TraceEventType.Error);
                AuthenticationTimeout authenticationTimeoutException = new AuthenticationTimeout();
                authenticationTimeoutException.InternalException = socketEx;
                this.currentDiagnosticSession = DiagnosticSessionType.noActiveSession;
                throw authenticationTimeoutException;
            }
            catch (SocketFailureException socketFailureEx)
            {
                this.throwAuthenticationErrorException((Exception)socketFailureEx, "Received a " + socketFailureEx.GetType().Name + " while executing StartDiagnosticSession for session type " + sessionType);
            }
            catch (subFunctionNotSupportedException ex)
            {
                this.throwAuthenticationErrorException((Exception)ex, "Received a " + ex.GetType().Name + " while executing StartDiagnosticSession for session type " + sessionType);
            }
            catch (incorrectMessageLengthOrInvalidFormatException ex)
            {
                this.throwAuthenticationErrorException((Exception)ex, "Received a " + ex.GetType().Name + " while executing StartDiagnosticSession for session type " + sessionType);
            }
            catch (conditionsNotCorrectException ex)
            {
                this.throwAuthenticationErrorException((Exception)ex, "Received a " + ex.GetType().Name + " while executing StartDiagnosticSession for session type " + sessionType);
            }
            catch (Exception ex)
            {
                Logger.Write("Received an Exception while starting diagnostic session of type " + sessionType, TraceEventType.Error);
                throw (Exception)ex;
            }
            finally
            {
                if (normalEnd == false)
                {
                    // Runs on every failure path, including the converted ones, so any failure
                    // here consumes a pending authentication interrupt.
                    this.interruptAuthenticationRequested = false;
                }
            }

            // after establishing a diagnostic session, I always start the tester present
            // as defined in ISO/DIS 15765-3 , section 5.4.2.2
            this.currentDiagnosticSession = (DiagnosticSessionType)diagnoticSessionControlResponseData.diagnosticSessionType;
            // The tester present is restarted after each session change. A failure there is logged
            // and rethrown unchanged.
            try
            {
                ((GenericUdsECU)this.udsECU).TransportClient.StartTesterPresent(this.testerPresent);
            }
            catch (Exception ex)
            {
                Logger.Write("Received an Exception while starting the tester present.", TraceEventType.Error);
                throw (Exception)ex;
            }
            return diagnoticSessionControlResponseData;
        }

        /// <summary>
        /// Opens the remote session for the download path. While a download is in progress, a
        /// missing reply is retried without limit. The loop ends only on a reply, on
        /// ClearRequestedException when a data-download interrupt is pending, or on another
        /// exception. Outside a download, a missing reply and the listed transport and
        /// negative-response errors become RemoteSessionInactive. Unlike StartDiagnosticSession, it
        /// leaves the authentication interrupt flag alone.
        /// </summary>
        private DiagnosticSessionControl_157653_Response openRemoteDiagnosticSession()
        {
            DiagnosticSessionType sessionType = DiagnosticSessionType.remoteSession;
            DiagnosticSessionControl_157653_Response diagnoticSessionControlResponseData = null;
            bool loop = true;
            while (loop)
            {
                try
                {
                    // Cleared before the request, so any handler that does not set it again ends
                    // the loop. Only the missing-reply case during a download sets it back.
                    loop = false;
                    diagnoticSessionControlResponseData = (DiagnosticSessionControl_157653_Response)this.udsECU.diagnosticAndCommunicationManagement.DiagnosticSessionControl((uint)sessionType);
                }
                catch (NoUdsResponseForRequest noUdsResponseForRequestEx)
                {
                    if (this.downloadInProgress == true)
                    {
                        // A pending interrupt turns the endless retry into
                        // ClearRequestedException, which DataDownload_DoWork maps to
                        // DownloadInterrupted when it reaches that handler.
                        if (this.interruptDataDownloadRequested == true) throw new ClearRequestedException();
                        // The same request is sent again immediately, with no pause between
                        // attempts.
                        loop = true;
                        Logger.Write("Retrying after a NoUdsResponseForRequest exception while starting session", TraceEventType.Warning);
                    }
                    else
                    {
                        throwRemoteSessionInactiveException(noUdsResponseForRequestEx, "Received a NoUdsResponseForRequest while executing openRemoteDiagnosticSession for session type " + sessionType);
                    }
                }
                catch (SocketTimeoutException eSockTo)
                {
                    throwRemoteSessionInactiveException(eSockTo, "Received a SocketTimeoutException while executing openRemoteDiagnosticSession for session type " + sessionType);
                }
                catch (SocketFailureException eSockF)
                {
                    throwRemoteSessionInactiveException(eSockF, "Received a SocketFailureException while executing openRemoteDiagnosticSession for session type " + sessionType);
                }
                catch (subFunctionNotSupportedException e)
                {
                    throwRemoteSessionInactiveException(e, "Received a subFunctionNotSupportedException while executing openRemoteDiagnosticSession for session type " + sessionType);
                }
                catch (incorrectMessageLengthOrInvalidFormatException ex)
                {
                    throwRemoteSessionInactiveException(ex, "Received a incorrectMessageLengthOrInvalidFormatException while executing openRemoteDiagnosticSession for session type " + sessionType);
                }
                catch (conditionsNotCorrectException ex)
                {
                    throwRemoteSessionInactiveException(ex, "Received a conditionsNotCorrectException while executing openRemoteDiagnosticSession for session type " + sessionType);
                }
                catch (Exception ex)
                {
                    Logger.Write("Received an Exception while starting diagnostic session of type " + sessionType, TraceEventType.Error);
                    // Any other exception is logged and rethrown unchanged.
                    throw (Exception)ex;
                }
            }

            // after establishing a diagnostic session, I always start the tester present
            // as defined in ISO/DIS 15765-3 , section 5.4.2.2
            this.currentDiagnosticSession = (DiagnosticSessionType)diagnoticSessionControlResponseData.diagnosticSessionType;
            try
            {
                ((GenericUdsECU)this.udsECU).TransportClient.StartTesterPresent(this.testerPresent);
            }
            catch (Exception ex)
            {
                Logger.Write("Received an Exception while starting the tester present.", TraceEventType.Error);
                throw (Exception)ex;
            }
            return diagnoticSessionControlResponseData;
        }

        /// <summary>
        /// Resets the unit's authentication state after a failed step, then throws
        /// authenticationEx, so it never returns normally. It sends the stored
        /// RemoteCompanyCardReady record again and expects VUReady, then sends
        /// CloseRemoteAuthentication and switches to the default session. If that resend fails or
        /// is not answered with VUReady, the session is marked inactive and authenticationEx is
        /// thrown at once. Failures in the later close or session changes surface as their own
        /// exceptions instead.
        /// </summary>
        private void manageAbortedAuthentication(Exception authenticationEx)
        {
            Logger.Write("Start manageAbortedAuthentication", TraceEventType.Information);

            // A pending interrupt is consumed here, because this sequence closes the exchange
            // anyway.
            this.interruptAuthenticationRequested = false;

            // A failure to open the session here propagates in place of authenticationEx.
            this.StartDiagnosticSession(DiagnosticSessionType.remoteSession);

            RoutineControlResponseData[] routineControlResponseDataArray;
            try
            {
                // Sends the ATR record that BeginAuthentication built. That record exists only
                // after BeginAuthentication has run.
                routineControlResponseDataArray = this.udsECU.remoteActivationOfRoutine.RoutineControl(RoutineControlTypeEnum.startRoutine, REMOTE_TACHOGRAPH_CARD_DATA_TRANSFER, this.atrRoutineControlOptionRecord);
                Logger.Write("Sent the RemoteCompanyCardReady(ATR)", TraceEventType.Information);
            }
            catch (Exception ex)
            {
                Logger.Write("[mAA]Received an Exception while sending RemoteCompanyCardReady(ATR)" +
                    ex.Message, TraceEventType.Error);
                this.currentDiagnosticSession = DiagnosticSessionType.noActiveSession;
                throw authenticationEx;
            }
            //check the received answer
            if (routineControlResponseDataArray[0].routineStatusRecord[0] != VU_READY ||
                routineControlResponseDataArray[0].routineControlType != RoutineControlTypeEnum.startRoutine ||
                routineControlResponseDataArray[0].routineId != REMOTE_TACHOGRAPH_CARD_DATA_TRANSFER)
            {
                Logger.Write("Not received the positive response (VUReady)", TraceEventType.Error);
                this.currentDiagnosticSession = DiagnosticSessionType.noActiveSession;
                throw authenticationEx;
            }


            this.currentDiagnosticSession = DiagnosticSessionType.noActiveSession;

            this.StartDiagnosticSession(DiagnosticSessionType.remoteSession);
            byte[] routineControlOptionRecord = new byte[1];
            routineControlOptionRecord[0] = CLOSE_REMOTE_AUTHENTICATION;
            // The close reply is not examined; only an exception from the request stops the
            // sequence.
            routineControlResponseDataArray = this.udsECU.remoteActivationOfRoutine.RoutineControl(RoutineControlTypeEnum.startRoutine, REMOTE_TACHOGRAPH_CARD_DATA_TRANSFER, routineControlOptionRecord);
            Logger.Write("Sent the CloseRemoteAuthentication", TraceEventType.Information);

            // Cleared before switching to the default session, so it is already false even if that
            // last switch fails.
            this.authenticationInProgress = false;

            this.StartDiagnosticSession(DiagnosticSessionType.defaultSession);
            Logger.Write("End manageAbortedAuthentication throwing the authenticationEx: " + authenticationEx.Message, TraceEventType.Information);
            throw authenticationEx;
        }

        /// <summary>
        /// Opens the remote session and sends RequestUpload with fixed address and size fields. The
        /// reply is accepted only if the first maxNumberOfBlockLength byte is 0xFF. On an exception
        /// or any other value, it reports DownloadFailed through errorCallbackFunction with no
        /// sections, closes the authentication via InterruptAuthentication and returns false. The
        /// session is opened outside the try, so its failures propagate directly.
        /// </summary>
        public bool RequestUpload(WaitCallback errorCallbackFunction)
        {
            RequestUploadResponseData[] requestUploadResponseDataArray = null;

            this.openRemoteDiagnosticSession();
            try
            {
                requestUploadResponseDataArray = this.udsECU.uploadDownload.RequestUpload(0, 4, new byte[] { 0x00, 0x00, 0x00, 0x00 }, 4, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                Logger.Write("Sent the RequestUpload", TraceEventType.Information);
            }
            catch (Exception ex)
            {
                Logger.Write("Received an Exception " + ex.GetType().Name + " while sending RequestUpload", TraceEventType.Error);

                // report the exception through the standard callback function, because
                // this method is not a part of the Tachograph interface, hence the standard
                // callback may be waiting for this exception to raise, because the Download
                // has been initiated and is going on.

                this.downloadCompleteCallbackFunction = errorCallbackFunction;
                this.downloadInfo = new DownloadInfo();
                this.downloadInfo.data = new List<DownloadData>();
                this.DownloadFinished(DownloadResponse.DownloadFailed);
                this.InterruptAuthentication();
                return false;
            }

            //check the DTCO response
            if (requestUploadResponseDataArray[0].maxNumberOfBlockLength[0] != 0xFF)
            {
                Logger.Write("Not received the positive response (0xFF)", TraceEventType.Error);

                // report the exception through the standard callback function, because
                // this method is not a part of the Tachograph interface, hence the standard
                // callback may be waiting for this exception to raise, because the Download
                // has been initiated and is going on.

                this.downloadCompleteCallbackFunction = errorCallbackFunction;
                this.downloadInfo = new DownloadInfo();
                this.downloadInfo.data = new List<DownloadData>();
                this.DownloadFinished(DownloadResponse.DownloadFailed);
                this.InterruptAuthentication();
                return false;
            }
            else
            {
                Logger.Write("End RequestUpload", TraceEventType.Information);
                return true;
            }
        }

        /// <summary>
        /// Shared failure path for DataDownload_DoWork: logs the exception type and stack trace,
        /// sets the out result to DownloadFailed and empties downloadInfo.data.
        /// </summary>
        private void terminateDownloadForException(out DownloadResponse downloadResult, Exception ex)
        {
            try
            {
                Logger.Write("Data download process failed due to a " + ex.GetType().Name + " exception.", TraceEventType.Error);
                Logger.Write("Downloaing exception stack dump: " + ex.StackTrace, TraceEventType.Error);
            }
            catch
            {
                Logger.Write("Exception dumping the stack", TraceEventType.Error);
            }
            downloadResult = DownloadResponse.DownloadFailed;
            // Only the in-memory list is cleared. The section files and the status file stay on
            // disk, and DownloadFinished does not read them back for a failed status.
            this.downloadInfo.data.Clear();
            Logger.Write("Downloaded data cleared after exception", TraceEventType.Information);
        }

        /// <summary>
        /// Shorter overloads. Sections without a card pass Card.noCard, and sections without a day
        /// pass DateTime.Now, which only the Activities case reads.
        /// </summary>
        private byte[] TransferDataSection(TransferDataType transferDataType, byte blockSequenceCounter, byte wrapAroundCounter)
        {
            return TransferDataSection(transferDataType, blockSequenceCounter, wrapAroundCounter, DateTime.Now, Card.noCard);
        }

        private byte[] TransferDataSection(TransferDataType transferDataType, byte blockSequenceCounter, byte wrapAroundCounter, Card cardNumber)
        {
            return TransferDataSection(transferDataType, blockSequenceCounter, wrapAroundCounter, DateTime.Now, cardNumber);
        }

        private byte[] TransferDataSection(TransferDataType transferDataType, byte blockSequenceCounter, byte wrapAroundCounter, DateTime activityDay)
        {
            return TransferDataSection(transferDataType, blockSequenceCounter, wrapAroundCounter, activityDay, Card.noCard);
        }

        /// <summary>
        /// Transfer a section of data from the Tachograph to wLab
        /// </summary>
        /// <param name="transferDataType">the type (overview, speeds, events and faults, etc)</param>
        /// <param name="blockSequenceCounter">the current block sequence counter</param>
        /// <param name="wrapAroundCounter">the current wrap around counter</param>
        /// <param name="activityDay">each section related to activities contains all data for a particular day</param>
        /// <returns>the transferred data</returns>
        private byte[] TransferDataSection(TransferDataType transferDataType, byte blockSequenceCounter, byte wrapAroundCounter, DateTime activityDay, Card cardNumber)
        {

            // Each pass of the outer loop opens the remote session, sends one TransferData request
            // for the block named by the counters, checks the echo and sorts the reply by length.
            // A 253-byte reply is a full block (two echo bytes plus 251 data bytes): it is
            // appended to the section file and the counters advance. A reply of 3 to 252 bytes is
            // a partial block, accepted on its second consecutive occurrence. Exactly 2 bytes ends
            // the section. The counters are local copies, saved after every full block, so a
            // resumed run continues with the next block.
            bool partialBlockFlag = false;
            // Holds only the blocks fetched in this call. Blocks from an earlier interrupted run
            // are in the section file but not in the returned array.
            List<Byte> buffer = new List<byte>();
            byte[] transferRequestParameterRecord;

            TransferDataResponseData[] transferDataResponseDataArray = null;

            bool normalEnd = false;

            // retry transfer data if there is a key on/off - start
            while (normalEnd == false)
            {
                // Checked on every pass, so a data-download interrupt ends the section with
                // ClearRequestedException.
                if (interruptDataDownloadRequested == true) throw new ClearRequestedException();
                
                // Reopened on every pass. During a download, this waits through missing replies
                // instead of failing.
                this.openRemoteDiagnosticSession();

                //set envelope (partialy deprecated)
                bool envelopeCommandSent = false;
                bool retryTransferData = true;

                try
                {
                    switch (transferDataType)
                    {
                        case TransferDataType.Overview:
                        case TransferDataType.EventsAndFaults:
                        case TransferDataType.DetailedSpeed:
                        case TransferDataType.TechnicalData:
                            // The four plain sections send only the wrap-around counter and the
                            // section type as parameters.
                            envelopeCommandSent = false;
                            retryTransferData = true;
                            while (envelopeCommandSent == false)
                            {
                                //bail out of loop if data download is canceled 
                                if (interruptDataDownloadRequested == true) throw new ClearRequestedException();

                                try
                                {
                                    // The request is held back until IsKeyOn reports key on with
                                    // the engine not running.
                                    WaitForKeyOn();//wait for a keyon if there is a keyoff
                                    transferDataResponseDataArray = this.udsECU.uploadDownload.TransferData(blockSequenceCounter, new byte[] { wrapAroundCounter, (byte)transferDataType });
                                    envelopeCommandSent = true;
                                    retryTransferData = true;
                                }
                                catch (serviceNotSupportedInActiveSessionException ex)
                                {
                                    Logger.Write("TransferData:Service not supperted in active session!!!", TraceEventType.Error);
                                    // retryTransferData is always true in this case, so both
                                    // recoverable errors wait for key-on, try to reopen the remote
                                    // session and loop to send the same block again. Errors from
                                    // that reopen are logged and ignored.
                                    if (retryTransferData == true)
                                    {
                                        try
                                        {
                                            Logger.Write("Trying again when key is on", TraceEventType.Error);
                                            WaitForKeyOn();//wait for a keyon if there is a keyoff
                                            Logger.Write("Key is on ... trying starting session again", TraceEventType.Error);
                                            this.StartDiagnosticSession(DiagnosticSessionType.remoteSession);
                                        }
                                        catch
                                        {
                                            Logger.Write("Catch di catch :-)", TraceEventType.Error);
                                        }
                                    }
                                    else
                                        Logger.Write("Not trying again !!!", TraceEventType.Error);

                                }
                                catch (NoUdsResponseForRequest ex)
                                {
                                    Logger.Write("TransferData:NoUdsResponseForRequest!!!", TraceEventType.Error);
                                    if (retryTransferData == true)
                                    {
                                        try
                                        {
                                            Logger.Write("(2)Trying again when key is on", TraceEventType.Error);
                                            WaitForKeyOn();//wait for a keyon if there is a keyoff
                                            Logger.Write("(2)Key is on ... trying starting session again", TraceEventType.Error);
                                            this.StartDiagnosticSession(DiagnosticSessionType.remoteSession);
                                        }
                                        catch
                                        {
                                            Logger.Write("(2)Catch di catch :-)", TraceEventType.Error);
                                        }
                                    }
                                    else
                                        Logger.Write("(2)Not trying again !!!", TraceEventType.Error);
                                }
                                catch (Exception ex)
                                {
                                    // Any other exception leaves the section. The outer catch logs
                                    // the stack and rethrows it to DataDownload_DoWork.
                                    Logger.Write("TD Exception (1). blockSequenceCounter=" + blockSequenceCounter + " wrapAroundCounter=" + wrapAroundCounter, TraceEventType.Error);
                                    Logger.Write("Received an Exception 1 " + ex.GetType().Name + " while sending TransferData", TraceEventType.Error);
                                    envelopeCommandSent = false;
                                    throw ex;
                                }
                            }
                            break;

                        case TransferDataType.Activities:
                            // DateTime.MinValue is rejected. Other days are sent as seconds since
                            // the Unix epoch, big-endian, after the wrap-around counter and
                            // section type; for example, a day 86 400 s after the epoch goes out
                            // as 0x00, 0x01, 0x51, 0x80.
                            if (activityDay == DateTime.MinValue)
                            {
                                throw new ArgumentException("activityDay");
                            }
                            TimeSpan ts = activityDay - new DateTime(1970, 1, 1);
                            UInt32 unixDate = (uint)ts.TotalSeconds;
                            envelopeCommandSent = false;
                            retryTransferData = true;
                            while (envelopeCommandSent == false)
                            {
                                if (interruptDataDownloadRequested == true) throw new ClearRequestedException();

                                try
                                {
                                    WaitForKeyOn();//wait for a keyon if there is a keyoff

                                    Logger.Write("§§--------§§ Activities TransferData: T =" + activityDay.ToString() , TraceEventType.Information);                                    
                                    transferDataResponseDataArray = this.udsECU.uploadDownload.TransferData(blockSequenceCounter, new byte[] {wrapAroundCounter, (byte)transferDataType, (byte)(unixDate >> 24), (byte)((unixDate >> 16) & 0xFF), (byte)((unixDate >> 8) & 0xFF), (byte)(unixDate & 0xFF) });
                                    envelopeCommandSent = true;
                                    // Only the missing-reply case is retried here. There is no
                                    // separate handler for serviceNotSupportedInActiveSession, so
                                    // that exception goes to the generic handler and ends the
                                    // section.
                                    retryTransferData = false;
                                }
                                catch (NoUdsResponseForRequest ex)
                                {
                                    Logger.Write("(3)TransferData:NoUdsResponseForRequest!!!", TraceEventType.Error);
                                    if (retryTransferData == true)
                                    {
                                        try
                                        {
                                            Logger.Write("(3)Trying again when key is on", TraceEventType.Error);
                                            WaitForKeyOn();//wait for a keyon if there is a keyoff
                                            Logger.Write("(3)Key is on ... trying starting session again", TraceEventType.Error);
                                            this.StartDiagnosticSession(DiagnosticSessionType.remoteSession);
                                        }
                                        catch
                                        {
                                            Logger.Write("(3)Catch di catch :-)", TraceEventType.Error);
                                        }
                                    }
                                    else
                                        Logger.Write("(3)Not trying again !!!", TraceEventType.Error);


                                }
                                catch (Exception ex)
                                {
                                    Logger.Write("TD Exception (2). blockSequenceCounter=" + blockSequenceCounter + " wrapAroundCounter=" + wrapAroundCounter, TraceEventType.Error);
                                    Logger.Write("Received an Exception 2 " + ex.GetType().Name + " while sending TransferData", TraceEventType.Error);
                                    envelopeCommandSent = false;
                                    throw ex;
                                }
                            }
                            break;

                        case TransferDataType.CardDownload1:
                        case TransferDataType.CardDownload2:
                            envelopeCommandSent = false;
                            retryTransferData = true;
                            while (envelopeCommandSent == false)
                            {
                                if (interruptDataDownloadRequested == true) throw new ClearRequestedException();

                                try
                                {
                                    WaitForKeyOn();//wait for a keyon if there is a keyoff
                                    // A card is requested only while the listener reports its slot
                                    // as occupied. An empty slot raises
                                    // conditionsNotCorrectException; the handler below rethrows
                                    // it, and DataDownload_DoWork turns it into
                                    // DownloadCompletedWithoutDriverCard1 or 2. The request
                                    // carries the wrap-around counter, a fixed type byte and the
                                    // card number taken from the Card value.
                                    if ((cardNumber == Card.card1 && driverCard1Present == true) ||
                                        (cardNumber == Card.card2 && driverCard2Present == true))
                                    {
                                        Logger.Write("Beginning CardDownload Transfer data", TraceEventType.Information);
                                        Logger.Write("wAC=" + wrapAroundCounter + " tDT=0x06 cN=" + cardNumber, TraceEventType.Information);
                                        transferDataResponseDataArray = this.udsECU.uploadDownload.TransferData(blockSequenceCounter, new byte[] { wrapAroundCounter, 0x06, (byte)cardNumber });
                                        Logger.Write("CardDownload Transfer data succeded: WAC = " + wrapAroundCounter, TraceEventType.Information);
                                        envelopeCommandSent = true;
                                    }
                                    else
                                    {
                                        Logger.Write("Aborting driver card download. Selected card not inserted", TraceEventType.Error);
                                        throw new conditionsNotCorrectException();
                                    }
                                }
                                catch (conditionsNotCorrectException ex)
                                {
                                    Logger.Write("Received an Exception 3 " + ex.GetType().Name + " while sending TransferData", TraceEventType.Error);
                                    // A conditionsNotCorrect reply from the unit while the card is
                                    // still reported present is not rethrown. The loop goes round,
                                    // waits for key-on again and resends the same block.
                                    if ((cardNumber == Card.card1 && driverCard1Present == false) ||
                                        (cardNumber == Card.card2 && driverCard2Present == false))
                                    {
                                        Logger.Write("Missing Driver Card " + cardNumber, TraceEventType.Error);
                                        envelopeCommandSent = false;
                                        throw ex;
                                    }
                                }
                                catch (serviceNotSupportedInActiveSessionException ex)
                                {
                                    // For cards, session loss and missing replies are retried
                                    // without limit after waiting for key-on and reopening the
                                    // remote session.
                                    try
                                    {
                                        Logger.Write("Trying again when key is on", TraceEventType.Error);
                                        WaitForKeyOn();//wait for a keyon if there is a keyoff
                                        Logger.Write("Key is on ... trying starting session again", TraceEventType.Error);
                                        this.StartDiagnosticSession(DiagnosticSessionType.remoteSession);
                                    }
                                    catch(Exception exp) {
                                        Logger.Write("Exception retrying to resume driver card download: " + exp.Message, TraceEventType.Error);
                                    }
                                }
                                catch (NoUdsResponseForRequest ex)
                                {
                                    try
                                    {
                                        Logger.Write("(4)Trying again when key is on", TraceEventType.Error);
                                        WaitForKeyOn();//wait for a keyon if there is a keyoff
                                        Logger.Write("(4)Key is on ... trying starting session again", TraceEventType.Error);
                                        this.StartDiagnosticSession(DiagnosticSessionType.remoteSession);
                                    }
                                    catch (Exception exp)
                                    {
                                        Logger.Write("(4)Exception retrying to resume driver card download: " + exp.Message, TraceEventType.Error);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Write("TD Exception (4). blockSequenceCounter=" + blockSequenceCounter + " wrapAroundCounter=" + wrapAroundCounter + " cardNumber=" + cardNumber, TraceEventType.Error);
                                    Logger.Write("Received an Exception 4 " + ex.GetType().Name + " while sending TransferData", TraceEventType.Error);
                                    Logger.Write("Exception message" + ex.Message, TraceEventType.Error);
                                    envelopeCommandSent = false;
                                    // A bare throw keeps the original stack trace for the outer
                                    // handler's dump.
                                    throw;
                                }
                            }
                            break;
                    }
                    // retry transfer data if key is on - end    
                    if (interruptDataDownloadRequested == true)
                    {
                        // An interrupt noticed after the reply arrived discards that reply. The
                        // outer catch rethrows this plain Exception, and DataDownload_DoWork
                        // reports DownloadInterrupted because the flag is still set.
                        throw new Exception("Download interrupt requested");
                    }

                    //check the DTCO response
                    uint respBSC;
                    try
                    {
                        // If the reply lacks these fields, the catch sends the outer loop round
                        // again: the same block is requested without advancing the counters, and
                        // the finally below still runs. A record shorter than 2 bytes takes this
                        // path at the next check.
                        respBSC = transferDataResponseDataArray[0].blockSequenceCounter;
                    }
                    catch
                    {
                        Logger.Write("[1] Eccoooola!!!!!!", TraceEventType.Error);
                        continue;
                    }
                    uint respWAC;
                    uint respDT;
                    try
                    {
                        respWAC = transferDataResponseDataArray[0].transferResponseParameterRecord[0];
                        respDT = transferDataResponseDataArray[0].transferResponseParameterRecord[1];
                    }
                    catch
                    {
                        Logger.Write("[2] Eccoooola!!!!!!", TraceEventType.Error);
                        continue;
                    }

                    TransferDataType transferDataType2 = transferDataType;
                    // Replies for card 2 are compared against the CardDownload1 code, so both card
                    // sections expect the same echoed type byte.
                    if (transferDataType == TransferDataType.CardDownload2) transferDataType2 = TransferDataType.CardDownload1;
                    // The block sequence counter, the wrap-around counter and the type must all be
                    // echoed. Any mismatch fails the section with a plain Exception.
                    if (transferDataResponseDataArray[0].blockSequenceCounter != blockSequenceCounter ||
                        transferDataResponseDataArray[0].transferResponseParameterRecord[0] != wrapAroundCounter ||
                        transferDataResponseDataArray[0].transferResponseParameterRecord[1] != (byte)transferDataType2)
                    {
                        Logger.Write("Not received the positive response to TransferData", TraceEventType.Error);
                        Logger.Write("blockSequenceCounter wrapAroundCounter : " + blockSequenceCounter + " " + wrapAroundCounter, TraceEventType.Error);
                        Logger.Write("transferDataResponseDataArray[0].blockSequenceCounter == blockSequenceCounter" + transferDataResponseDataArray[0].blockSequenceCounter + "==" + blockSequenceCounter, TraceEventType.Information);
                        Logger.Write("transferDataResponseDataArray[0].transferResponseParameterRecord[0] == wrapAroundCounter" + transferDataResponseDataArray[0].transferResponseParameterRecord[0] + "==" + wrapAroundCounter, TraceEventType.Information);
                        Logger.Write("transferDataResponseDataArray[0].transferResponseParameterRecord[1] =" + transferDataResponseDataArray[0].transferResponseParameterRecord[1], TraceEventType.Information);
                        throw new System.Exception("Not received positive response to TransferData");
                    }

                    // get the real data: from position 2 until end
                    int transferResponseParameterRecordLen = transferDataResponseDataArray[0].transferResponseParameterRecord.Length;
                    int dataLen = transferResponseParameterRecordLen - 2;
                    // For example, a 253-byte record gives dataLen 251. Those bytes go to the
                    // section file and the buffer, and the counters advance; block 0xFF with wrap
                    // 0x00 becomes block 0x00 with wrap 0x01, which is saved before the next
                    // request.
                    if (transferResponseParameterRecordLen == 253)
                    {
                        // a full transferDataResponseData has arrived
                        transferRequestParameterRecord = new byte[dataLen];
                        Utils.bufferCopy(transferDataResponseDataArray[0].transferResponseParameterRecord, 2, (uint)transferResponseParameterRecordLen, transferRequestParameterRecord, 0, (uint)dataLen);
                        buffer.AddRange(transferRequestParameterRecord);

                        // The block is appended to the section file before the counters move on
                        // and are saved.
                        this.writeData(transferDataType, transferRequestParameterRecord);
                        // prepare the next block sequence counter                
                        incrementCounters(ref blockSequenceCounter, ref wrapAroundCounter);
                        saveCountersStatus(transferDataType, blockSequenceCounter, wrapAroundCounter, activityDay, cardNumber);
                        partialBlockFlag = false;
                    }
                    else if ((transferResponseParameterRecordLen < 253) && (transferResponseParameterRecordLen > 2))
                    {
                        Logger.Write("Received a partial block of data :" + transferResponseParameterRecordLen, TraceEventType.Information);
                        // The first short reply only sets the flag and loops to request the same
                        // block again. A second consecutive short reply is taken as the final
                        // block; for example, two 100-byte replies end the section with 98 data
                        // bytes appended once.
                        if (partialBlockFlag == true)
                        {
                            // another section needs to be downloaded
                            partialBlockFlag = false;
                            transferRequestParameterRecord = new byte[dataLen];
                            Utils.bufferCopy(transferDataResponseDataArray[0].transferResponseParameterRecord, 2, (uint)transferResponseParameterRecordLen, transferRequestParameterRecord, 0, (uint)dataLen);

                            // During a key off this partial block may be a sequence of zeroes, so it is dropped
                            SystemPowerState state = AutomotivePowerNotifications.GetSystemPowerState();
                            if (((state.FootprintAndStateMask & PowerState.FastBoot) == PowerState.FastBoot) &&
                                   (state.ExtendedState == ExtendedAutomotivePowerState.KeyOn_EngineCranking ||
                                    state.ExtendedState == ExtendedAutomotivePowerState.KeyOff_AccOn))
                            {
                                // We'll drop this partial block cause the power state says so 
                                Logger.Write("Partial block of data (< 251 bytes) ignored, because of KeyOff", TraceEventType.Information);
                            }
                            else
                            {
                                // Otherwise the partial block is accepted and ends the transfer
                                buffer.AddRange(transferRequestParameterRecord);
                                Logger.Write("Partial block taken into consideration", TraceEventType.Information);
                                this.writeData(transferDataType, transferRequestParameterRecord);
                                normalEnd = true;
                            }
                        }
                        else
                        {
                            // a new download is needed, because
                            // about some condition, the received section is not complete
                            // the download may finish
                            // this branch is tested and works fine.

                            // retry the download
                            // please note that we're not ending the data transfer
                            // process
                            Logger.Write("Partial block download retry !!!", TraceEventType.Information);
                            partialBlockFlag = true;
                        }
                    }
                    else if (transferResponseParameterRecordLen == 2)
                    {
                        // A bare two-byte echo ends the section without writing anything.
                        Logger.Write("Received an empty block of data (0 bytes)", TraceEventType.Information);
                        // this situation can happen if the tacho sends data
                        // ending with exactly: 1kB | 1kB | ... | 4 bytes
                        normalEnd = true;
                    }
                    else
                    {
                        // Reached only for records longer than 253 bytes, because records shorter
                        // than 2 bytes already looped back at the echo check.
                        Logger.Write("Received a block of data with wrong size in bytes: " + transferResponseParameterRecordLen, TraceEventType.Error);
                        throw new System.Exception("wrong data transfer message length");
                    }
                } //end try
                catch (NoUdsResponseForRequest noUdrNse)
                {
                    // This line means that we're waiting for data (or key on)
                    Logger.Write("Received a NoUdsResponseForRequest exception", TraceEventType.Warning);
                    // Passed on unchanged. DataDownload_DoWork reports it as
                    // DownloadFailedForSocketTimeoutException and keeps downloadInfo.data.
                    throw noUdrNse;
                }
                catch (Exception ex)
                {
                    String stackTrace = "Exception stack dump: " + ex.StackTrace;
                    Logger.Write(stackTrace, TraceEventType.Error);
                    throw ex;
                }
                finally
                {
                    // Every pass that does not end the section clears a pending authentication
                    // interrupt, including passes that only retry.
                    if (normalEnd == false)
                    {
                        this.interruptAuthenticationRequested = false;
                    }
                }

            } //end while

            return buffer.ToArray();

        }

        /// <summary>
        /// Opens the remote session and sends RequestTransferExit with a single zero parameter
        /// byte. The reply must start with 0x00, or a plain Exception is thrown. Exceptions from
        /// the request are logged and rethrown unchanged.
        /// </summary>
        public void RequestTransferExit()
        {
            RequestTransferExitResponseData[] requestTransferExitResponseDataArray = null;

            this.openRemoteDiagnosticSession();
            try
            {
                requestTransferExitResponseDataArray = this.udsECU.uploadDownload.RequestTransferExit(new byte[0x01]);
            }
            catch (Exception ex)
            {
                Logger.Write("Received an Exception " + ex.GetType().Name + " while sending RequestTransferExit", TraceEventType.Error);
                throw;

            }
            //check the DTCO response
            if (requestTransferExitResponseDataArray[0].transferResponseParameterRecord[0] != 0x00)
            {
                Logger.Write("Not received the positive response to RequestTransferExit", TraceEventType.Error);
                throw new System.Exception("Not received positive response to RequestTransferExit");
            }
        }

        /**
         * Deletes the download status file and the downloaded data files
         */
        public void deleteStatus()
        {
            // delete status file
            if (File.Exists(this.downloadStatusFilename))
            {
                // File.Exists returns false for a null name, so an unset status path is skipped.
                // Only IOException is caught; other errors from File.Delete reach the caller, so
                // BeginAuthentication does not start its exchange.
                try
                {
                    File.Delete(this.downloadStatusFilename);
                }
                catch (IOException ioe)
                {
                    Logger.Write("I/O error while deleting the status file " + this.downloadStatusFilename, TraceEventType.Error);                    
                }
            }

            // delete data files
            if (File.Exists(OVERVIEW_DATA_FILENAME))
            {
                // The data file names have no directory, so they resolve against the process's
                // current directory, the same place writeData and readData use.
                try
                {
                    File.Delete(OVERVIEW_DATA_FILENAME);
                }
                catch (IOException ioe)
                {
                    Logger.Write("I/O error while deleting the data file " + OVERVIEW_DATA_FILENAME, TraceEventType.Error);
                }
            }
            if (File.Exists(EVENTS_AND_FAULTS_DATA_FILENAME))
            {
                try
                {
                    File.Delete(EVENTS_AND_FAULTS_DATA_FILENAME);
                }
                catch (IOException ioe)
                {
                    Logger.Write("I/O error while deleting the data file " + EVENTS_AND_FAULTS_DATA_FILENAME, TraceEventType.Error);
                }
            }
            if (File.Exists(DETAILED_SPEED_DATA_FILENAME))
            {
                try
                {
                    File.Delete(DETAILED_SPEED_DATA_FILENAME);
                }
                catch (IOException ioe)
                {
                    Logger.Write("I/O error while deleting the data file " + DETAILED_SPEED_DATA_FILENAME, TraceEventType.Error);
                }
            }
            if (File.Exists(TECHNICAL_DATA_DATA_FILENAME))
            {
                try
                {
                    File.Delete(TECHNICAL_DATA_DATA_FILENAME);
                }
                catch (IOException ioe)
                {
                    Logger.Write("I/O error while deleting the data file " + TECHNICAL_DATA_DATA_FILENAME, TraceEventType.Error);
                }
            }
            if (File.Exists(CARD_1_DOWNLOAD_DATA_FILENAME))
            {
                try
                {
                    File.Delete(CARD_1_DOWNLOAD_DATA_FILENAME);
                }
                catch (IOException ioe)
                {
                    Logger.Write("I/O error while deleting the data file " + CARD_1_DOWNLOAD_DATA_FILENAME, TraceEventType.Error);
                }
            }
            if (File.Exists(CARD_2_DOWNLOAD_DATA_FILENAME))
            {
                try
                {
                    File.Delete(CARD_2_DOWNLOAD_DATA_FILENAME);
                }
                catch (IOException ioe)
                {
                    Logger.Write("I/O error while deleting the data file " + CARD_2_DOWNLOAD_DATA_FILENAME, TraceEventType.Error);
                }
            }
            if (File.Exists(ACTIVITIES_DATA_FILENAME))
            {
                try
                {
                    File.Delete(ACTIVITIES_DATA_FILENAME);
                }
                catch (IOException ioe)
                {
                    Logger.Write("I/O error while deleting the data file " + ACTIVITIES_DATA_FILENAME, TraceEventType.Error);
                }
            }
        }

        /// <summary>
        /// Blocks the download thread, checking IsKeyOn every 1.5 s with no time limit. Only a
        /// data-download interrupt (ClearRequestedException) ends the wait early. The counter
        /// limits the warning: it is logged on the first pass, then the counter runs up to 81 and
        /// resets, so the next warning comes 81 passes (about 2 minutes) later.
        /// </summary>
        private void WaitForKeyOn()
        {
            // If call of this method slows down anything, you could check if CheckRoutine is turned on 
            // and execute IF statement bellow only if it is.
            int coutner = 0;
            while ( !IsKeyOn )
            {
                if (this.interruptDataDownloadRequested == true) throw new ClearRequestedException();
                Thread.Sleep(1500);
                if (coutner == 0)
                {
                    Logger.Write("Tachograph::WaitForKeyOn   waiting for key on state", TraceEventType.Warning);
                    coutner++;
                }
                else 
                {
                    coutner++;
                    if (coutner > 80)
                        coutner = 0;
                }
            }
        }

        /// <summary>
        /// True only when the power state name is exactly "keyon" and the extended state is
        /// KeyOn_EngineNotRunning. With the engine running, during cranking or in any key-off
        /// state, it is false and WaitForKeyOn keeps waiting.
        /// </summary>
        private bool IsKeyOn
        {
            get 
            {
                string powerState = string.Empty;
                ExtendedAutomotivePowerState extendedPowerState = ExtendedAutomotivePowerState.Off;

                AutomotivePowerNotifications.GetSystemPowerState(out powerState, out extendedPowerState);

                if (powerState == "keyon" && extendedPowerState == ExtendedAutomotivePowerState.KeyOn_EngineNotRunning )
                    return true;
                else 
                    return false;
            }
        }

        /// <summary>
        /// Worker body queued by DataDownload. It loads the status file if one exists (resuming) or
        /// else starts a fresh status. It then fetches the requested sections in a fixed order:
        /// overview, activities, events and faults, detailed speed, technical data, card 1, card 2.
        /// A section is skipped if its status says completed, and no new section starts once a
        /// data-download interrupt is set. Exceptions are mapped to a DownloadResponse, which is
        /// reported through DownloadFinished.
        /// </summary>
        private void DataDownload_DoWork(object state)
        {
            Logger.Write("Start DataDownload_DoWork", TraceEventType.Warning);

            DownloadState downloadState = (DownloadState)state;
            // Stays DownloadCompleted unless a card is found missing or an exception handler
            // replaces it.
            DownloadResponse response = DownloadResponse.DownloadCompleted;

            // A leftover status file means an earlier run stopped part way. Its counters and
            // completed flags decide where each section resumes.
            if (File.Exists(this.downloadStatusFilename))            
                ResumeDownloadStatus();            
            else            
                this.CreateNewDownloadStatus();
            

            try
            {
                if ((downloadRequestList.Overview == true) && (this.interruptDataDownloadRequested == false))
                {
                    // On first use, the status entry is created with the block counter at 1 and
                    // the wrap-around counter at 0. An existing incomplete entry keeps the
                    // counters saved after its last full block.
                    if (this.downloadStatus.OverviewStatus == null || this.downloadStatus.OverviewStatus.completed == false)
                    {
                        if (this.downloadStatus.OverviewStatus == null)
                        {
                            this.downloadStatus.OverviewStatus = new BasicStatus();
                            this.downloadStatus.OverviewStatus.completed = false;
                            this.downloadStatus.OverviewStatus.blockSequenceCounter = BLOCK_SEQUENCE_COUNTER_INIT_VALUE;
                            this.downloadStatus.OverviewStatus.wrapAroundCounter = WRAP_AROUND_COUNTER_INIT_VALUE;
                        }

                        byte[] downloadedData = this.TransferDataSection(TransferDataType.Overview,
                                                                         this.downloadStatus.OverviewStatus.blockSequenceCounter,
                                                                         this.downloadStatus.OverviewStatus.wrapAroundCounter);

                        Logger.Write("Downloaded the Overview data", TraceEventType.Information);

                        DownloadData downloadData = new DownloadData();
                        downloadData.type = TransferDataType.Overview;
                        downloadData.rawData = downloadedData;

                        // update status
                        this.downloadStatus.OverviewStatus.completed = true;                        
                        // completed is set before UpdateCallback because DownloadUpdate serializes
                        // the status, so the flag reaches the file together with the section.
                        downloadState.UpdateCallback(downloadData);
                    }
                }

                // All requested days form one section. ExecuteDownloadActivities calls
                // UpdateCallback itself once every day is handled, and its return value is not
                // used here.
                if (downloadRequestList.CalendarDayActivities != null &&
                    downloadRequestList.CalendarDayActivities.Length > 0 &&
                    this.interruptDataDownloadRequested == false)
                {
                    DownloadData downloadData = this.ExecuteDownloadActivities(downloadState);
                    Logger.Write("Downloaded the activities section", TraceEventType.Information);
                }

                if (downloadRequestList.EventsAndFaults == true && this.interruptDataDownloadRequested == false)
                {
                    if (this.downloadStatus.EventsAndFaultsStatus == null || this.downloadStatus.EventsAndFaultsStatus.completed == false)
                    {
                        if (this.downloadStatus.EventsAndFaultsStatus == null)
                        {
                            this.downloadStatus.EventsAndFaultsStatus = new BasicStatus();
                            this.downloadStatus.EventsAndFaultsStatus.completed = false;
                            this.downloadStatus.EventsAndFaultsStatus.blockSequenceCounter = BLOCK_SEQUENCE_COUNTER_INIT_VALUE;
                            this.downloadStatus.EventsAndFaultsStatus.wrapAroundCounter = WRAP_AROUND_COUNTER_INIT_VALUE;
                        }
                        
                        byte[] downloadedData = this.TransferDataSection(TransferDataType.EventsAndFaults,
                                                                         downloadStatus.EventsAndFaultsStatus.blockSequenceCounter,
                                                                         downloadStatus.EventsAndFaultsStatus.wrapAroundCounter);
                        
                        Logger.Write("Downloaded the EventsAndFaults data", TraceEventType.Information);

                        DownloadData downloadData = new DownloadData();
                        downloadData.type = TransferDataType.EventsAndFaults;
                        downloadData.rawData = downloadedData;

                        // update status
                        this.downloadStatus.EventsAndFaultsStatus.completed = true;                        
                        downloadState.UpdateCallback(downloadData);
                    }
                }

                if (downloadRequestList.DetailedSpeed == true && this.interruptDataDownloadRequested == false)
                {
                    if (this.downloadStatus.DetailedSpeedStatus == null || this.downloadStatus.DetailedSpeedStatus.completed == false)
                    {
                        if (this.downloadStatus.DetailedSpeedStatus == null)
                        {
                            this.downloadStatus.DetailedSpeedStatus = new BasicStatus();
                            this.downloadStatus.DetailedSpeedStatus.completed = false;
                            this.downloadStatus.DetailedSpeedStatus.blockSequenceCounter = BLOCK_SEQUENCE_COUNTER_INIT_VALUE;
                            this.downloadStatus.DetailedSpeedStatus.wrapAroundCounter = WRAP_AROUND_COUNTER_INIT_VALUE;
                        }
                        
                        byte[] downloadedData = this.TransferDataSection(TransferDataType.DetailedSpeed,
                                                                         downloadStatus.DetailedSpeedStatus.blockSequenceCounter,
                                                                         downloadStatus.DetailedSpeedStatus.wrapAroundCounter);

                        Logger.Write("Downloaded the DetailedSpeed data", TraceEventType.Information);

                        DownloadData downloadData = new DownloadData();
                        downloadData.type = TransferDataType.DetailedSpeed;
                        downloadData.rawData = downloadedData;

                        // update status
                        this.downloadStatus.DetailedSpeedStatus.completed = true;                        
                        downloadState.UpdateCallback(downloadData);
                    }
                }

                if (downloadRequestList.TechnicalData == true && this.interruptDataDownloadRequested == false)
                {
                    if (this.downloadStatus.TechnicalDataStatus == null || this.downloadStatus.TechnicalDataStatus.completed == false)
                    {
                        if (this.downloadStatus.TechnicalDataStatus == null)
                        {
                            this.downloadStatus.TechnicalDataStatus = new BasicStatus();
                            this.downloadStatus.TechnicalDataStatus.completed = false;
                            this.downloadStatus.TechnicalDataStatus.blockSequenceCounter = BLOCK_SEQUENCE_COUNTER_INIT_VALUE;
                            this.downloadStatus.TechnicalDataStatus.wrapAroundCounter = WRAP_AROUND_COUNTER_INIT_VALUE;
                        }

                        byte[] downloadedData = this.TransferDataSection(TransferDataType.TechnicalData,
                                                                         downloadStatus.TechnicalDataStatus.blockSequenceCounter,
                                                                         downloadStatus.TechnicalDataStatus.wrapAroundCounter);

                        Logger.Write("Downloaded the TechnicalData data", TraceEventType.Information);

                        DownloadData downloadData = new DownloadData();
                        downloadData.type = TransferDataType.TechnicalData;
                        downloadData.rawData = downloadedData;

                        // update status
                        this.downloadStatus.TechnicalDataStatus.completed = true;                        
                        downloadState.UpdateCallback(downloadData);
                    }
                }

                // Driver card downloader is no longer waiting for card to be inserted. 
                // There is an external mechanism, DriverCards.exe + wLab.DriverCards that start 
                // DriverCardServant on each key on, so this code that expects DriverCardServant 
                // to turn automaticly on key on is no longer valid. 
                if ((downloadRequestList.CardDownload == 1 || downloadRequestList.CardDownload == 3) && this.interruptDataDownloadRequested == false)
                {
                    // A missing card (conditionsNotCorrectException) skips only this section: the
                    // response becomes DownloadCompletedWithoutDriverCard1 and the download goes
                    // on. A conditionsNotCorrect reply from the unit while the card is present is
                    // retried inside TransferDataSection instead.
                    try
                    {
                        if (this.downloadStatus.Card1Status == null || this.downloadStatus.Card1Status.completed == false)
                        {
                            if (this.downloadStatus.Card1Status == null)
                            {
                                this.downloadStatus.Card1Status = new BasicStatus();
                                this.downloadStatus.Card1Status.completed = false;
                                this.downloadStatus.Card1Status.blockSequenceCounter = BLOCK_SEQUENCE_COUNTER_INIT_VALUE;
                                this.downloadStatus.Card1Status.wrapAroundCounter = WRAP_AROUND_COUNTER_INIT_VALUE;
                            }

                            byte[] downloadedData = this.TransferDataSection(TransferDataType.CardDownload1,
                                                                             downloadStatus.Card1Status.blockSequenceCounter,
                                                                             downloadStatus.Card1Status.wrapAroundCounter,
                                                                             Card.card1);

                            Logger.Write("Downloaded the Card1 data", TraceEventType.Information);
                            DownloadData downloadData = new DownloadData();
                            downloadData.type = TransferDataType.CardDownload1;
                            downloadData.rawData = downloadedData;

                            // update status
                            this.downloadStatus.Card1Status.completed = true;                            
                            downloadState.UpdateCallback(downloadData);
                        }
                    }
                    catch (conditionsNotCorrectException cncEx)
                    {
                        response = DownloadResponse.DownloadCompletedWithoutDriverCard1;
                    }
                }

                // With CardDownload 3 and both cards missing, this assignment runs last, so the
                // result is DownloadCompletedWithoutDriverCard2.
                if ((downloadRequestList.CardDownload == 2 || downloadRequestList.CardDownload == 3) && this.interruptDataDownloadRequested == false)
                {
                    try
                    {
                        if (this.downloadStatus.Card2Status == null || this.downloadStatus.Card2Status.completed == false)
                        {
                            if (this.downloadStatus.Card2Status == null)
                            {
                                this.downloadStatus.Card2Status = new BasicStatus();
                                this.downloadStatus.Card2Status.completed = false;
                                this.downloadStatus.Card2Status.blockSequenceCounter = BLOCK_SEQUENCE_COUNTER_INIT_VALUE;
                                this.downloadStatus.Card2Status.wrapAroundCounter = WRAP_AROUND_COUNTER_INIT_VALUE;
                            }

                            byte[] downloadedData = this.TransferDataSection(TransferDataType.CardDownload2,
                                                                             downloadStatus.Card2Status.blockSequenceCounter,
                                                                             downloadStatus.Card2Status.wrapAroundCounter,
                                                                             Card.card2);

                            Logger.Write("Downloaded the Card2 data", TraceEventType.Information);
                            DownloadData downloadData = new DownloadData();
                            downloadData.type = TransferDataType.CardDownload2;
                            downloadData.rawData = downloadedData;

                            // update status
                            this.downloadStatus.Card2Status.completed = true;                            
                            downloadState.UpdateCallback(downloadData);
                        }
                    }
                    catch (conditionsNotCorrectException cncEx)
                    {
                        Logger.Write("Firstc catch conditionsNotCorrectException DC2", TraceEventType.Error);
                        response = DownloadResponse.DownloadCompletedWithoutDriverCard2;
                    }
                }
            }
            catch (NoUdsResponseForRequest)
            {
                // Missing replies and socket timeouts keep downloadInfo.data, while socket
                // failures and request sequence errors clear it. The remaining handled errors go
                // through terminateDownloadForException.
                Logger.Write("Data download process failed due to a NoUdsResponseForRequest exception.", TraceEventType.Information);
                response = DownloadResponse.DownloadFailedForSocketTimeoutException;
            }
            catch (SocketFailureException ex)
            {
                Logger.Write("Data download process failed due to a socket exception.", TraceEventType.Information);
                response = DownloadResponse.DownloadFailedForSocketException;
                this.downloadInfo.data.Clear();
                Logger.Write("Downloaded data cleared", TraceEventType.Information);
            }
            catch (SocketTimeoutException ex)
            {
                Logger.Write("Data download process failed due to a socket timeout exception.", TraceEventType.Information);
                response = DownloadResponse.DownloadFailedForSocketTimeoutException;
            }
            catch (generalRejectException ex)
            {
                // A general reject also closes the remote authentication through
                // InterruptAuthentication after the data is cleared.
                this.terminateDownloadForException(out response, ex);
                this.InterruptAuthentication();
            }
            catch (serviceNotSupportedException ex)
            {
                this.terminateDownloadForException(out response, ex);
            }
            catch (incorrectMessageLengthOrInvalidFormatException ex)
            {
                this.terminateDownloadForException(out response, ex);
            }
            catch (busyRepeatRequestException ex)
            {
                this.terminateDownloadForException(out response, ex);
            }
            catch (conditionsNotCorrectException ex)
            {
                this.terminateDownloadForException(out response, ex);
            }
            catch (requestSequenceErrorException ex)
            {
                Logger.Write("Data download process failed due to a requestSequenceErrorException.", TraceEventType.Information);
                response = DownloadResponse.DownloadFailedForRequestSequenceError;
                this.downloadInfo.data.Clear();
                Logger.Write("Downloaded data cleared", TraceEventType.Information);
            }
            catch (requestOutOfRangeException ex)
            {
                Logger.Write("Entering requestOutOfRangeException handler", TraceEventType.Information);
                this.terminateDownloadForException(out response, ex);
            }
            catch (transferDataSuspendedException ex)
            {
                this.terminateDownloadForException(out response, ex);
            }
            catch (wrongBlockSequenceCounterException ex)
            {
                this.terminateDownloadForException(out response, ex);
            }
            catch (responsePendingException ex)
            {
                this.terminateDownloadForException(out response, ex);
            }
            catch (serviceNotSupportedInActiveSessionException ex)
            {
                this.terminateDownloadForException(out response, ex);
            }
            catch (securityAccessDeniedException ex)
            {
                this.terminateDownloadForException(out response, ex);
            }
            catch (uploadDownloadNotAcceptedException ex)
            {
                this.terminateDownloadForException(out response, ex);
            }
            catch (ClearRequestedException ex)
            {
                // An interrupt noticed during a transfer or a key-on wait ends here.
                // DownloadFinished is called directly and the trailing steps are skipped.
                this.DownloadFinished(DownloadResponse.DownloadInterrupted);
                return;
            }
            catch (Exception ex)
            {
                String stackTrace = "Exception stack dump: " + ex.StackTrace;
                Logger.Write(stackTrace, TraceEventType.Error);                
                Logger.Write("Entering exception (generic) handler", TraceEventType.Information);
                this.terminateDownloadForException(out response, ex);
            }

            // An interrupt that arrived while the last section was finishing, or that caused a
            // handler above to report a failure, still turns the result into DownloadInterrupted
            // with the data cleared.
            if (this.interruptDataDownloadRequested == true)
            {
                response = DownloadResponse.DownloadInterrupted;
                this.downloadInfo.data.Clear();
                Logger.Write("Download interrupted and downloaded data cleared", TraceEventType.Information);
            }

            Logger.Write("End DataDownload_DoWork", TraceEventType.Warning);
            // DownloadFinished reads the section files back, resets the download flags and calls
            // the caller's callback on this worker thread.
            downloadState.FinishedCallback(response);
        }

        /// <summary>
        /// A fresh status with no sections started and an empty day list. Section entries are
        /// created the first time each section runs.
        /// </summary>
        private void CreateNewDownloadStatus()
        {
            Logger.Write("The Download Status File does not exist.", TraceEventType.Information);
            this.downloadStatus = new DownloadStatus();
            this.downloadStatus.CalendarDayActivitiesStatus = new List<DailyActivityStatus>();            
            Logger.Write("A new Download Status object has been created.", TraceEventType.Information);
        }

        /// <summary>
        /// Loads the status written by DownloadUpdate or saveCountersStatus. The deserializer is
        /// told about BasicStatus and the day list type. If the file cannot be read, deleteStatus
        /// removes it together with every data file, so the download restarts from nothing with no
        /// partial section files left to append to.
        /// </summary>
        private void ResumeDownloadStatus()
        {            
            Logger.Write("The Download Status File exists", TraceEventType.Information);
            XmlSerializer deserializer = new XmlSerializer(typeof(DownloadStatus), new Type[] { typeof(BasicStatus), typeof(List<DailyActivityStatus>) });
            try
            {
                using (FileStream stream = new FileStream(this.downloadStatusFilename, FileMode.Open, FileAccess.Read))
                {
                    this.downloadStatus = (DownloadStatus)deserializer.Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                Logger.Write("The Download Status File could not be loaded: " + ex.Message, TraceEventType.Error);
                this.deleteStatus();
                this.CreateNewDownloadStatus();
                return;
            }
            Logger.Write("The Download Status has been loaded from file " + this.downloadStatusFilename, TraceEventType.Information);            
        }

        /// <summary>
        /// Downloads activity data day by day and returns it as one Activities section. A Specific
        /// entry fetches one day. A PeriodStart entry only sets the start, and the next PeriodEnd
        /// fetches every day from there up to its own date inclusive, one day at a time; for
        /// example, a start on day D and an end on day D+2 fetch D, D+1 and D+2. Days already
        /// completed are skipped. A requestOutOfRange reply marks the day completed with no data.
        /// </summary>
        private DownloadData ExecuteDownloadActivities(DownloadState downloadState)
        {
            List<byte> rawData = new List<byte>();
            DailyActivityStatus calendarDayStatus;
            DateTime dateIterator = DateTime.MinValue;
            foreach (CalendarDay calendarDay in downloadRequestList.CalendarDayActivities)
            {
                if (calendarDay._DataInputType == DataInputType.Specific)
                {
                    // Days are matched with DateTime.Equals, so the time part must equal the one
                    // recorded in the status.
                    calendarDayStatus = this.getDailyActivityStatus(calendarDay._CalendarDateTime);
                    if (calendarDayStatus == null || calendarDayStatus.completed == false)
                    {
                        if (calendarDayStatus == null)
                        {
                            calendarDayStatus = new DailyActivityStatus();
                            calendarDayStatus.calendarDay = calendarDay._CalendarDateTime;
                            calendarDayStatus.completed = false;
                            calendarDayStatus.blockSequenceCounter = BLOCK_SEQUENCE_COUNTER_INIT_VALUE;
                            calendarDayStatus.wrapAroundCounter = WRAP_AROUND_COUNTER_INIT_VALUE;
                            // New day entries are added to the status before the transfer, so
                            // saveCountersStatus finds them and a resumed run picks up their
                            // counters.
                            this.downloadStatus.CalendarDayActivitiesStatus.Add(calendarDayStatus);
                        }
                        try
                        { 
                            rawData.AddRange(this.TransferDataSection(TransferDataType.Activities,
                                                                  calendarDayStatus.blockSequenceCounter,
                                                                  calendarDayStatus.wrapAroundCounter,
                                                                  calendarDay._CalendarDateTime));
                            calendarDayStatus.completed = true;
                        }
                        catch (requestOutOfRangeException ex) { calendarDayStatus.completed = true;  }
                    }
                }
                else if (calendarDay._DataInputType == DataInputType.PeriodStart)
                {
                    dateIterator = calendarDay._CalendarDateTime;
                }
                else if (calendarDay._DataInputType == DataInputType.PeriodEnd)
                {
                    // If no PeriodStart came first, the iterator is still DateTime.MinValue, and
                    // TransferDataSection rejects that day with ArgumentException, which fails the
                    // download. After the loop, the iterator sits one day past the end date.
                    for (; dateIterator <= calendarDay._CalendarDateTime; dateIterator = dateIterator.AddDays(1.0))
                    {
                        calendarDayStatus = this.getDailyActivityStatus(dateIterator);
                        if (calendarDayStatus == null || calendarDayStatus.completed == false)
                        {
                            if (calendarDayStatus == null)
                            {
                                calendarDayStatus = new DailyActivityStatus();
                                calendarDayStatus.calendarDay = dateIterator;
                                calendarDayStatus.completed = false;
                                calendarDayStatus.blockSequenceCounter = BLOCK_SEQUENCE_COUNTER_INIT_VALUE;
                                calendarDayStatus.wrapAroundCounter = WRAP_AROUND_COUNTER_INIT_VALUE;
                                this.downloadStatus.CalendarDayActivitiesStatus.Add(calendarDayStatus);
                            }

                            try
                            { 
                                rawData.AddRange(this.TransferDataSection(TransferDataType.Activities,
                                                                      calendarDayStatus.blockSequenceCounter,
                                                                      calendarDayStatus.wrapAroundCounter,
                                                                      dateIterator));
                                calendarDayStatus.completed = true;
                            }
                            catch (requestOutOfRangeException ex) { calendarDayStatus.completed = true;  }
                        }
                    }
                }
            }
            Logger.Write("Downloaded the Activities data", TraceEventType.Information);
            DownloadData downloadedData = new DownloadData();
            downloadedData.type = TransferDataType.Activities;
            downloadedData.rawData = rawData.ToArray();
            // Progress and the status file are updated once for all days together. rawData holds
            // only the days fetched in this run.
            downloadState.UpdateCallback(downloadedData);
            return downloadedData;
        }

        /// <summary>
        /// Target of UpdateCallback. It records one finished section in downloadInfo, counts it for
        /// DataDownloadStatus and rewrites the status file with FileMode.Create, so the file holds
        /// the latest snapshot. Errors while writing the file are ignored.
        /// </summary>
        private void DownloadUpdate(object state)
        {
            Logger.Write("Start DownloadUpdate", TraceEventType.Information);

            DownloadData downloadedData = (DownloadData)state;
            this.downloadInfo.data.Add(downloadedData);
            this.numberOfCurrentlyDownloadedSections++;
            Logger.Write("Number of currently downloaded sections = " + this.numberOfCurrentlyDownloadedSections, TraceEventType.Information);

            // log the downloaded amount of bytes for debug purposes
            int downloadedDataLength = downloadedData.rawData.Length;
            Logger.Write("Downloaded data: " + downloadedDataLength + " bytes", TraceEventType.Information);

            // update download status file
            XmlSerializer serializer = new XmlSerializer(typeof(DownloadStatus));
            try
            {
                using (FileStream stream = new FileStream(this.downloadStatusFilename, FileMode.Create, FileAccess.Write))
                {
                    serializer.Serialize(stream, this.downloadStatus);
                }
            }
            catch (Exception)
            {
            }
            Logger.Write("Added the downloaded data section for " + downloadedData.type + " to the list of downloaded data sections", TraceEventType.Information);
            Logger.Write("End DownloadUpdate", TraceEventType.Information);
        }

        /// <summary>
        /// Target of FinishedCallback and the place where a download run ends. For the completed
        /// statuses (full, partial, or without one driver card), it reads the sections back from
        /// their files, which also hold blocks from earlier resumed runs. For any other status, the
        /// section list stays empty. It then resets the download flags, counters and session state
        /// and invokes the stored callback with downloadInfo.
        /// </summary>
        private void DownloadFinished(object state)
        {
            Logger.Write("Start DownloadFinished", TraceEventType.Information);

            this.downloadInfo.status = (DownloadResponse)state;

            // The sections collected by DownloadUpdate are discarded here. What the callback
            // receives comes only from the files.
            this.downloadInfo.data = new List<DownloadData>();

            byte[] data = null;
            DownloadData downloadedData = null;

            // Every section file that exists is added, whether or not that section was requested
            // in this run. deleteStatus at the start of authentication is what removes files left
            // by earlier runs.
            if (this.downloadInfo.status == DownloadResponse.DownloadCompleted ||
                this.downloadInfo.status == DownloadResponse.DownloadCompletedPartially ||
                this.downloadInfo.status == DownloadResponse.DownloadCompletedWithoutDriverCard1 ||
                this.downloadInfo.status == DownloadResponse.DownloadCompletedWithoutDriverCard2)
            {
                if ((data = this.readData(TransferDataType.Overview)) != null)
                {
                    downloadedData = new DownloadData();
                    downloadedData.type = TransferDataType.Overview;
                    downloadedData.rawData = data;
                    this.downloadInfo.data.Add(downloadedData);
                }
                if ((data = this.readData(TransferDataType.EventsAndFaults)) != null)
                {
                    downloadedData = new DownloadData();
                    downloadedData.type = TransferDataType.EventsAndFaults;
                    downloadedData.rawData = data;
                    this.downloadInfo.data.Add(downloadedData);
                }
                if ((data = this.readData(TransferDataType.DetailedSpeed)) != null)
                {
                    downloadedData = new DownloadData();
                    downloadedData.type = TransferDataType.DetailedSpeed;
                    downloadedData.rawData = data;
                    this.downloadInfo.data.Add(downloadedData);
                }
                if ((data = this.readData(TransferDataType.TechnicalData)) != null)
                {
                    downloadedData = new DownloadData();
                    downloadedData.type = TransferDataType.TechnicalData;
                    downloadedData.rawData = data;
                    this.downloadInfo.data.Add(downloadedData);
                }
                if ((data = this.readData(TransferDataType.Activities)) != null)
                {
                    downloadedData = new DownloadData();
                    downloadedData.type = TransferDataType.Activities;
                    downloadedData.rawData = data;
                    this.downloadInfo.data.Add(downloadedData);
                }
                if ((data = this.readData(TransferDataType.CardDownload1)) != null)
                {
                    downloadedData = new DownloadData();
                    downloadedData.type = TransferDataType.CardDownload1;
                    downloadedData.rawData = data;
                    this.downloadInfo.data.Add(downloadedData);
                }
                if ((data = this.readData(TransferDataType.CardDownload2)) != null)
                {
                    downloadedData = new DownloadData();
                    downloadedData.type = TransferDataType.CardDownload2;
                    downloadedData.rawData = data;
                    this.downloadInfo.data.Add(downloadedData);
                }
            }

            // Cleared before the callback runs, so DownloadInProgress is already false inside it.
            this.downloadInProgress = false;
            this.numberOfRequestedDownloadSections = 0;
            this.numberOfCurrentlyDownloadedSections = 0;
            // This also consumes any data-download interrupt, so the next DataDownload starts
            // normally.
            this.interruptDataDownloadRequested = false;
            this.currentDiagnosticSession = DiagnosticSessionType.noActiveSession;

            int downloadedBytes = 0;
            // Total bytes across the returned sections, used only for the log.
            foreach (DownloadData downloadData in this.downloadInfo.data)
                downloadedBytes += downloadData.rawData.Length;
            Logger.Write("Downloaded " + downloadedBytes + " bytes", TraceEventType.Warning);
            Logger.Write("Sections available: " + this.downloadInfo.data.Count, TraceEventType.Information);

            Logger.Write("End DownloadFinished", TraceEventType.Information);
            this.downloadCompleteCallbackFunction(this.downloadInfo);
        }

        /// <summary>
        /// Counts sections the same way DataDownloadStatus measures them: one for each of the four
        /// plain sections, one for all calendar days together and one per selected card. For
        /// example, Overview plus three days plus CardDownload 3 gives 4.
        /// </summary>
        private int calculateRequestedDownloadSections()
        {
            Logger.Write("Start calculateRequestedDownloadSections", TraceEventType.Information);
            int numberOfRequestedDownloadSections = 0;
            if (this.downloadRequestList.Overview == true)
            {
                numberOfRequestedDownloadSections++;
            }
            if (this.downloadRequestList.CalendarDayActivities != null && this.downloadRequestList.CalendarDayActivities.Length > 0)
            {
                numberOfRequestedDownloadSections++;
            }
            if (this.downloadRequestList.EventsAndFaults == true)
            {
                numberOfRequestedDownloadSections++;
            }
            if (this.downloadRequestList.DetailedSpeed == true)
            {
                numberOfRequestedDownloadSections++;
            }
            if (this.downloadRequestList.TechnicalData == true)
            {
                numberOfRequestedDownloadSections++;
            }
            if (this.downloadRequestList.CardDownload == 1 || this.downloadRequestList.CardDownload == 3)
            {
                numberOfRequestedDownloadSections++;
            }
            if (this.downloadRequestList.CardDownload == 2 || this.downloadRequestList.CardDownload == 3)
            {
                numberOfRequestedDownloadSections++;
            }
            Logger.Write("End calculateRequestedDownloadSections", TraceEventType.Information);
            return numberOfRequestedDownloadSections;
        }

        #region attempt to detect daily or stralis CAN

        /// <summary>
        /// 11-bit bus: any failure while loading the map is swallowed without a log entry, and the
        /// signals stay unset.
        /// </summary>
        private void TryLoad11Bit()
        {
            try
            {
                Load11BitDaily2006();
            }
            catch { }
        }
        /// <summary>
        /// Opens the signal service on the 11-bit CCAN map and takes the TCO1 driver-card signals
        /// from it.
        /// </summary>
        private void Load11BitDaily2006()
        {            
            Logger.Write("[TACHO] Heavy detected", TraceEventType.Warning);
            signalService = SignalService.Open(SignalAccess.Create, ConvergenceMaps.Map11BIT.CCAN.MapId);
            driverCard1Signal = ConvergenceMaps.Map11BIT.CCAN.TCO1.driver_card_1Signal;
            driverCard2Signal = ConvergenceMaps.Map11BIT.CCAN.TCO1.driver_card_2Signal;
        }

        /// <summary>
        /// Same as the 11-bit loader, for the 29-bit CCAN map.
        /// </summary>
        private void Load29BitDaily2011()
        {            
            Logger.Write("[TACHO] Daily 29bit detected", TraceEventType.Warning);
            signalService = SignalService.Open(SignalAccess.Create, ConvergenceMaps.Map29BIT.CCAN.MapId);
            driverCard1Signal = ConvergenceMaps.Map29BIT.CCAN.TCO1.driver_card_1Signal;
            driverCard2Signal = ConvergenceMaps.Map29BIT.CCAN.TCO1.driver_card_2Signal;
        }

        /// <summary>
        /// Same as the 11-bit loader, for the 29-bit FMS map.
        /// </summary>
        private void Load29BitStralis()
        {            
            Logger.Write("[TACHO] Daily 11bit detected", TraceEventType.Warning);
            signalService = SignalService.Open(SignalAccess.Create, ConvergenceMaps.Map29BIT.FMS.MapId);
            driverCard1Signal = ConvergenceMaps.Map29BIT.FMS.TCO1.driver_card_1Signal;
            driverCard2Signal = ConvergenceMaps.Map29BIT.FMS.TCO1.driver_card_2Signal;
        }

        /// <summary>
        /// Chooses the 29-bit map from the registry flag read by IsDaily2011: a set flag selects
        /// CCAN, otherwise FMS. Failures are logged.
        /// </summary>
        private void TryLoad29Bit()
        {
            try
            {
                if (IsDaily2011()) {
                    Load29BitDaily2011();
                }  
                else {
                    Load29BitStralis();
                }
            }
            catch (Exception e)
            {
                Logger.Write("[TACHO] Exception loading maps: " + e.Message, TraceEventType.Error);
            }
        }

        /// <summary>
        /// Reads the value isDaily under the key Ident of the local machine registry through
        /// RegistryMgr. Returns true only for the exact text "1". A missing or empty value counts
        /// as "0", and a read exception leaves the text empty, which also gives false.
        /// </summary>
        public bool IsDaily2011()
        {
            string sRetVal = string.Empty;
            try
            {
                object oRetVal = new object();
                RegistryMgr.ReadRegistry(Registry.LocalMachine, "Ident", "isDaily", out oRetVal);
                if (oRetVal != null && !String.IsNullOrEmpty(oRetVal.ToString()))
                {
                    sRetVal = oRetVal.ToString();
                }
                else sRetVal = "0";

                Logger.Write("[Tachograph::IsDaily2011] retval = " + sRetVal, TraceEventType.Information);
            }
            catch (Exception e)
            {
                Logger.Write("[Tachograph::IsDaily2011] Exception " + e.Message, TraceEventType.Information);
            }


            if (sRetVal == "1") return true;
            else return false;

        }

        /// <summary>
        /// Chooses the CAN signal map from the bus type that SignalService reports. An unsupported
        /// bus type is logged and leaves the signal fields unset, so the listener thread queued by
        /// init fails and logs.
        /// </summary>
        private void LoadMessageMap()
        {
            try
            {
                switch (SignalService.CANBusType)
                {
                    case CanBusType.CAN29bit:
                        TryLoad29Bit();
                        break;
                    case CanBusType.CAN11bit:
                        TryLoad11Bit();
                        break;
                    default:
                        Logger.Write("[TACHO] does not support bus type " + SignalService.CANBusType + ".  Shutting down...", TraceEventType.Error);
                        return;
                }
            }
            catch (Exception e)
            {
                Logger.Write("[TACHO] An exception occured while opening CAN: " + e.Message, TraceEventType.Error);
            }
        }

        /// <summary>
        /// Reads both slot signals once and updates the presence flags, card 1 first.
        /// ProcessDriverCard throws for error, not-available and unknown values, so such a value on
        /// card 1 stops card 2 from being updated in this call. A signal map must have been loaded.
        /// </summary>
        public void ForceDriverCardUpdate()
        {
            ProcessDriverCard((int)this.signalService.GetSignal(this.driverCard1Signal), Card.card1);
            ProcessDriverCard((int)this.signalService.GetSignal(this.driverCard2Signal), Card.card2);
        }

        /**
         * Threaded
         * 
         * Reads the current driver card states, then opens up a CAN signal
         * listener that tracks the presence of the driver cards.
         * */
        private void TrackDriverCardSignal(object obj)
        {
            // The first read sets the presence flags before any change event, so a card already
            // inserted at start-up counts as present. If that read throws, the handlers are never
            // registered; the exception is logged and the method ends.
            try
            {
                ForceDriverCardUpdate();

                // The filters fire on any change of a slot signal. ProcessSignalChanges is then
                // called on this pool thread.
                SignalFilter driverCard1Filter = new SignalFilterComparison(this.driverCard1Signal, SignalComparisonOperator.IsNotEqualOrChange);
                SignalFilter driverCard2Filter = new SignalFilterComparison(this.driverCard2Signal, SignalComparisonOperator.IsNotEqualOrChange);
                signalService.RegisterSignalChangeHandler(driverCard1Filter, this.DriverCard1ChangeHandler);
                signalService.RegisterSignalChangeHandler(driverCard2Filter, this.DriverCard2ChangeHandler);

                Logger.Write("TrackDriverCardSignal ... starting CAN signal listener", TraceEventType.Information);
                signalService.ProcessSignalChanges();
            }
            catch (Exception e)
            {
                Logger.Write("TrackDriverCardSignal: error on processing driver card signals. Exception: " + e.Message, TraceEventType.Information);
            }
        }

        /// <summary>
        /// Maps a raw slot signal onto the presence flags: 0 clears and 1 sets the flag of the
        /// given card. Values 2 and 3, and any other value, throw after logging and leave the flag
        /// as it was, so a card seen as present stays present.
        /// </summary>
        private void ProcessDriverCard(int cardValue, Card card)
        {
            switch (cardValue)
            {
                case 0: // not present
                    Logger.Write("driverCard " + card + " not present", TraceEventType.Information);
                    if (card == Card.card1)
                    {
                        this.driverCard1Present = false;
                    }
                    else
                    {
                        this.driverCard2Present = false;
                    }
                    break;
                case 1: // present
                    Logger.Write("driverCard " + card + " present", TraceEventType.Information);
                    if (card == Card.card1)
                    {
                        this.driverCard1Present = true;
                    }
                    else
                    {
                        this.driverCard2Present = true;
                    }
                    break;
                case 2: // error
                    Logger.Write("driverCard " + card + " error", TraceEventType.Information);
                    throw new System.Exception("driverCard " + card + " error");
                case 3: // not available
                    Logger.Write("driverCard " + card + " not available", TraceEventType.Information);
                    throw new System.Exception("driverCard " + card + " not available");
                default: // unknown value
                    Logger.Write("driverCard " + card + " with unknown value", TraceEventType.Information);
                    throw new System.Exception("driverCard " + card + " with unknown value");
            }
        }

        /// <summary>
        /// Change handler for slot 1. Invalid signal values are logged and ignored, and exceptions
        /// from ProcessDriverCard are logged rather than passed back to the signal service.
        /// </summary>
        private void DriverCard1ChangeHandler(object sender, SignalChangedEventArgs e)
        {
            try
            {
                if (e.SignalValue is InvalidSignalValue)
                {
                    Logger.Write("Invalid signal received.  Cause: " + ((InvalidSignalValue)e.SignalValue).Cause, TraceEventType.Information);
                    return;
                }
                this.ProcessDriverCard(e.SignalValue.ToInt32(), Card.card1);
            }
            catch (Exception ex)
            {
                Logger.Write("DriverCard1ChangeHandler: error on processing driver card1 signals. Exception: " + ex.Message, TraceEventType.Information);
            }
        }
        /// <summary>
        /// Same as the slot 1 handler, for slot 2.
        /// </summary>
        private void DriverCard2ChangeHandler(object sender, SignalChangedEventArgs e)
        {
            try
            {
                if (e.SignalValue is InvalidSignalValue)
                {
                    Logger.Write("Invalid signal received.  Cause: " + ((InvalidSignalValue)e.SignalValue).Cause, TraceEventType.Information);
                    return;
                }
                this.ProcessDriverCard(e.SignalValue.ToInt32(), Card.card2);
            }
            catch (Exception ex)
            {
                Logger.Write("DriverCard2ChangeHandler: error on processing driver card2 signals. Exception: " + ex.Message, TraceEventType.Information);
            }
        }

        #endregion

        #region Saving and reading the state of the transfer

        /// <summary>
        /// Advances the two-byte block address. Normally only the block counter goes up. At 0xFF
        /// the block counter rolls to 0x00 and the wrap-around counter goes up; the wrap-around
        /// counter itself rolls from 0xFF to 0x01, skipping 0x00. For example, (0xFE, 0x00) becomes
        /// (0xFF, 0x00), then (0x00, 0x01); (0xFF, 0xFF) becomes (0x00, 0x01).
        /// </summary>
        private void incrementCounters(ref byte blockSequenceCounter, ref byte wrapAroundCounter)
        {
            if (blockSequenceCounter == 0xFF)
            {
                // reset of block sequence counter
                blockSequenceCounter = 0x00;
                if (wrapAroundCounter == 0xFF)
                {
                    // reset wrap around counter
                    wrapAroundCounter = 0x01;
                }
                else
                {
                    // increment wrap around counter
                    wrapAroundCounter++;
                }
            }
            else
            {
                // increment block sequence counter
                blockSequenceCounter++;
            }
        }

        /// <summary>
        /// Stores the next block's counters in the matching status entry and rewrites the whole
        /// status file, so a resumed run continues after the last full block written. For
        /// activities, the day entry is found by date or created. Card counters are chosen by
        /// cardNumber, not by the type. The plain and card entries must already exist;
        /// DataDownload_DoWork creates them before calling TransferDataSection. File errors are
        /// ignored.
        /// </summary>
        private void saveCountersStatus(TransferDataType transferDataType, byte blockSequenceCounter, byte wrapAroundCounter, DateTime activityDay, Card cardNumber)
        {
            DailyActivityStatus calendarDayStatus;

            // update status
            switch (transferDataType)
            {
                case TransferDataType.Overview:
                    this.downloadStatus.OverviewStatus.blockSequenceCounter = blockSequenceCounter;
                    this.downloadStatus.OverviewStatus.wrapAroundCounter = wrapAroundCounter;
                    break;
                case TransferDataType.EventsAndFaults:
                    this.downloadStatus.EventsAndFaultsStatus.blockSequenceCounter = blockSequenceCounter;
                    this.downloadStatus.EventsAndFaultsStatus.wrapAroundCounter = wrapAroundCounter;
                    break;
                case TransferDataType.DetailedSpeed:
                    this.downloadStatus.DetailedSpeedStatus.blockSequenceCounter = blockSequenceCounter;
                    this.downloadStatus.DetailedSpeedStatus.wrapAroundCounter = wrapAroundCounter;
                    break;
                case TransferDataType.TechnicalData:
                    this.downloadStatus.TechnicalDataStatus.blockSequenceCounter = blockSequenceCounter;
                    this.downloadStatus.TechnicalDataStatus.wrapAroundCounter = wrapAroundCounter;
                    break;
                case TransferDataType.Activities:
                    calendarDayStatus = this.getDailyActivityStatus(activityDay);
                    if (calendarDayStatus != null)
                    {
                        calendarDayStatus.blockSequenceCounter = blockSequenceCounter;
                        calendarDayStatus.wrapAroundCounter = wrapAroundCounter;
                    }
                    else
                    {
                        // A day with no entry gets one here. completed keeps its default value.
                        calendarDayStatus = new DailyActivityStatus();
                        calendarDayStatus.calendarDay = activityDay;
                        calendarDayStatus.blockSequenceCounter = blockSequenceCounter;
                        calendarDayStatus.wrapAroundCounter = wrapAroundCounter;
                        this.downloadStatus.CalendarDayActivitiesStatus.Add(calendarDayStatus);
                    }
                    break;
                case TransferDataType.CardDownload1:
                case TransferDataType.CardDownload2:
                    if (cardNumber == Card.card1)
                    {
                        this.downloadStatus.Card1Status.blockSequenceCounter = blockSequenceCounter;
                        this.downloadStatus.Card1Status.wrapAroundCounter = wrapAroundCounter;
                    }
                    else if (cardNumber == Card.card2)
                    {
                        this.downloadStatus.Card2Status.blockSequenceCounter = blockSequenceCounter;
                        this.downloadStatus.Card2Status.wrapAroundCounter = wrapAroundCounter;
                    }
                    break;
            }

            // update status file
            XmlSerializer serializer = new XmlSerializer(typeof(DownloadStatus));
            try
            {
                using (FileStream stream = new FileStream(this.downloadStatusFilename, FileMode.Create, FileAccess.Write))
                {
                    serializer.Serialize(stream, this.downloadStatus);
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Appends the bytes to the section's file, creating the file when needed, so consecutive
        /// blocks and blocks from resumed runs follow each other in one file. getDataFilename
        /// chooses the file.
        /// </summary>
        private void writeData(TransferDataType transferDataType, byte[] data)
        {
            String fileName = "";
            fileName = getDataFilename(transferDataType, fileName);

            // write the data accordingly
            FileStream dataStream = new FileStream(fileName, FileMode.Append, FileAccess.Write);
            BinaryWriter writer = new BinaryWriter(dataStream);
            writer.Write(data);
            writer.Close();
            dataStream.Close();
        }

        /// <summary>
        /// Returns the whole file of the given section, or null when the file does not exist.
        /// DownloadFinished uses the null to leave that section out.
        /// </summary>
        private byte[] readData(TransferDataType transferDataType)
        {
            String fileName = "";
            fileName = getDataFilename(transferDataType, fileName);

            byte[] buffer = null;

            if (File.Exists(fileName))
            {
                FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);

                buffer = new byte[fileStream.Length];
                fileStream.Read(buffer, 0, Convert.ToInt32(fileStream.Length));

                fileStream.Close();
            }

            return buffer;
        }

        /// <summary>
        /// Maps each section type to its fixed file name. A type not in the switch returns
        /// dataFilename unchanged, and callers pass an empty string for it.
        /// </summary>
        private static String getDataFilename(TransferDataType transferDataType, String dataFilename)
        {
            switch (transferDataType)
            {
                case TransferDataType.Overview:
                    dataFilename = OVERVIEW_DATA_FILENAME;
                    break;
                case TransferDataType.EventsAndFaults:
                    dataFilename = EVENTS_AND_FAULTS_DATA_FILENAME;
                    break;
                case TransferDataType.DetailedSpeed:
                    dataFilename = DETAILED_SPEED_DATA_FILENAME;
                    break;
                case TransferDataType.TechnicalData:
                    dataFilename = TECHNICAL_DATA_DATA_FILENAME;
                    break;
                case TransferDataType.Activities:
                    dataFilename = ACTIVITIES_DATA_FILENAME;
                    break;
                case TransferDataType.CardDownload1:
                    dataFilename = CARD_1_DOWNLOAD_DATA_FILENAME;
                    break;
                case TransferDataType.CardDownload2:
                    dataFilename = CARD_2_DOWNLOAD_DATA_FILENAME;
                    break;
            }
            return dataFilename;
        }
        #endregion

        #region Tachograph GUI Requests

        /**
         * Checks if a specific day has been completely downloaded.
         */
        private bool isCalendarDayDownloaded(DateTime day)
        {
            // True only if an entry for exactly this DateTime exists and is completed. Entries are
            // compared with DateTime.Equals, so the time part matters.
            foreach (DailyActivityStatus c in this.downloadStatus.CalendarDayActivitiesStatus)
            {
                if (c.calendarDay.Equals(day) && c.completed == true)
                {
                    return true;
                }
            }
            return false;
        }

        /**
         * Returns the download status of a specific day
         */
        private CalendarDayStatus getCalendarDayStatus(DateTime day)
        {
            // An entry that exists but is not completed means that day's download stopped part
            // way. No entry means it never started.
            foreach (DailyActivityStatus c in this.downloadStatus.CalendarDayActivitiesStatus)
            {
                if (c.calendarDay.Equals(day))
                {
                    return (c.completed ? CalendarDayStatus.DownloadCompleted : CalendarDayStatus.DownloadInterruptedDuringProcessing);
                }
            }
            return CalendarDayStatus.DownloadNotStarted;
        }

        /**
         *   Returns the status of a specific daily activities
         */
        private DailyActivityStatus getDailyActivityStatus(DateTime day)
        {
            // Returns the first entry for the given moment, or null. ExecuteDownloadActivities and
            // saveCountersStatus both create a new entry when they get null.
            foreach (DailyActivityStatus da in this.downloadStatus.CalendarDayActivitiesStatus)
            {
                if (da.calendarDay.Equals(day))
                {
                    return da;
                }
            }
            return null;
        }


        #endregion

        #region new gui related methods

        #endregion

        #region setters

        /// <summary>
        /// Replaces the request list that DataDownload and the worker read, without going through
        /// CompleteAuthentication, so no download request is sent to the unit.
        /// </summary>
        public void setDownloadRequestList(DownloadRequestList downloadRequestList)
        {
            this.downloadRequestList = downloadRequestList;
        }

        #endregion


        #endregion

	
		

	}

}
